/*
 * Exercises the plugin's admin screens through the test host. The order and product panels are
 * rendered by raising their admin widget zones with an OrderModel or ProductModel, and each is
 * checked by HTML fragments. The account validator and the model factory are called directly. Each
 * test seeds state through services taken from Host, grants permissions with
 * Host.GrantPermissions, and only then renders or calls, so what appears follows from that setup.
 * A panel that must not appear is checked as exactly the empty string, and validator cases compare
 * installed locale messages, not resource keys.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;
using Xunit;
using L = MelveVo.Plugin.Marketplace.ManoMano.MelveVoPluginMarketplaceManomanoLocalizationDefaults;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The admin screens: order and product panels, account form rules, model factory
/// </summary>
public class AdminTests : PluginTest
{
    /// <summary>
    /// System names of the order permissions. Tests grant View alone or with Accept, showing that
    /// the accept button, and the send-shipments button with it, depend on Accept.
    /// </summary>
    private const string View = "Marketplace.ManoMano.Orders.View", Accept = "Marketplace.ManoMano.Orders.Accept";

    /// <summary>
    /// Each zone is raised with the model type it serves. The empty-render cases pass the other
    /// model type to the same zone.
    /// </summary>
    private Task<string> RenderOrderAsync(int orderId) => Host.RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = orderId });

    private Task<string> RenderProductAsync(int productId) => Host.RenderWidgetZoneAsync(AdminWidgetZones.ProductDetailsBlock, new ProductModel { Id = productId });

    /// <summary>
    /// Stores true under the given key for the current work-context customer. The panel tests then
    /// still expect the card, with the collapsed-card class, so hiding folds the block rather than
    /// dropping it.
    /// </summary>
    private async Task HideBlockAsync(string key) =>
        await Host.Get<IGenericAttributeService>().SaveAttributeAsync(await Host.Get<IWorkContext>().GetCurrentCustomerAsync(), key, true);

    [Fact]
    public async Task OrderPanelShowsTheManoManoOrderWithItsItemsAndActions()
    {
        // The order and its ManoMano record come back together. The panel only sees the record's
        // B2B flag and last error after UpdateAsync stores them.
        var (order, record) = await Host.PlaceOrderAsync("M250001001", ManoManoDefaults.OrderStatusPending);
        record.IsB2b = true;
        record.LastError = "Acceptance refused";
        await Host.Get<ManoManoOrderService>().UpdateAsync(record);
        // One log line tied to this order, which the panel counts as "Log records 1".
        await Host.Get<ManoManoLogService>().LogAsync(await GetAccountAsync(), ManoManoLogType.Order, ManoManoLogLevel.Info, "seen", orderId: order.Id);
        await HideBlockAsync(ManoManoDefaults.HideOrderBlock);
        Host.GrantPermissions(View, Accept);

        var html = await RenderOrderAsync(order.Id);

        Assert.Contains("class=\"card card-default manomano-order collapsed-card\"", html);
        Assert.Contains("<div class=\"card-header\">ManoMano M250001001</div>", html);
        Assert.Contains("<th>Account</th><td>ManoMano France", html);
        Assert.Contains("<th>ManoMano status</th><td>PENDING</td>", html);
        Assert.Contains("<th>B2B order</th><td>True</td>", html);
        Assert.Contains("<th>Import status</th><td>Imported</td>", html);
        Assert.Contains("<th>Shipment status</th><td>Waiting For Shipment", html);
        Assert.Contains("<th>Last error</th><td>Acceptance refused</td>", html);
        Assert.Contains("<th>Log records</th><td>1</td>", html);
        Assert.Contains("<td>SKU-1</td><td>Cordless drill 18V</td><td>0 / 2</td>", html);
        // The accept button carries the ManoMano record id, not the nopCommerce order id.
        Assert.Contains($"name=\"manomano-accept\" data-id=\"{record.Id}\">Accept on ManoMano</button>", html);
        Assert.Contains("name=\"manomano-send-shipments\"", html);
    }

    [Theory]
    [InlineData("zone")]
    [InlineData("permission")]
    [InlineData("no record")]
    [InlineData("no order")]
    public async Task OrderPanelRendersNothingWhereZonePermissionOrDataSaySo(string missing)
    {
        // Each case removes one condition and expects exactly the empty string: "zone" passes a
        // ProductModel to the order zone, "permission" grants nothing, "no record" deletes the
        // ManoMano record, and "no order" asks for order id 0.
        var (order, record) = await Host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation);
        if (missing == "no record")
            await Host.Get<ManoManoOrderService>().DeleteAsync(record);
        // ManageConnections is granted as well, so only the condition named by the case is
        // missing.
        if (missing != "permission")
            Host.GrantPermissions(View, Accept, ManoManoPermissions.ManageConnections);

        var html = missing == "zone"
            ? await Host.RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsBlock, new ProductModel { Id = order.Id })
            : await RenderOrderAsync(missing == "no order" ? 0 : order.Id);

        Assert.Equal(string.Empty, html);
    }

    /// <summary>
    /// Rows read: status, Accept granted, account uploads shipments, then which buttons show.
    /// PENDING with everything allowed shows both buttons, and without Accept it shows neither.
    /// PREPARATION and REFUSED show only send. PENDING with uploads off shows only accept. SHIPPED
    /// with shipment not required shows neither.
    /// </summary>
    [Theory]
    [InlineData("PENDING", true, true, true, true)]
    [InlineData("PENDING", false, true, false, false)]
    [InlineData("PREPARATION", true, true, false, true)]
    [InlineData("REFUSED", true, true, false, true)]
    [InlineData("PENDING", true, false, true, false)]
    [InlineData("SHIPPED", true, true, false, false)]
    public async Task OrderPanelOffersAcceptAndSendByPermissionStatusAndAccount(string status, bool mayAccept, bool uploadShipments, bool accept, bool send)
    {
        var (order, record) = await Host.PlaceOrderAsync("M250001001", status);
        // Accepted statuses get an acceptance date, and SHIPPED gets the NotRequired shipment
        // status that its row expects to leave no send button.
        record.AcceptedOnUtc = status is "PREPARATION" or "SHIPPED" ? DateTime.UtcNow : null;
        record.ShipmentStatus = status == "SHIPPED" ? ManoManoShipmentStatus.NotRequired : record.ShipmentStatus;
        await Host.Get<ManoManoOrderService>().UpdateAsync(record);
        var account = await GetAccountAsync();
        // The account's shipment upload switch is saved before rendering, because the send button
        // depends on it.
        account.UploadShipments = uploadShipments;
        await Host.Get<ManoManoAccountService>().UpdateAccountAsync(account);
        Host.GrantPermissions(mayAccept ? [View, Accept] : [View]);

        var html = await RenderOrderAsync(order.Id);

        Assert.Contains("M250001001", html);
        Assert.Equal(accept, html.Contains("manomano-accept"));
        Assert.Equal(send, html.Contains("manomano-send-shipments"));
    }

    [Fact]
    public async Task ProductPanelShowsTheQueuedOffersOfTheProductForTheActiveAccounts()
    {
        // Queues offers of products 1 and 3 for account 1. The panel for product 3 must then show
        // exactly one offer row.
        await Manager.EnqueueProductsAsync(1, [1, 3]);
        var offer = (await Host.Get<ManoManoOfferService>().GetOffersByProductAsync(3, 1)).Single();
        (offer.IdMeLink, offer.LastStock) = ("p/drill-bits-77", 7);
        // The link has no leading slash, yet the row shows it joined to the France domain with a
        // single slash.
        await Host.Get<ManoManoOfferService>().UpdateOfferAsync(offer);
        // A log line with no account but with product 3 still counts on this product's panel.
        await Host.Get<ManoManoLogService>().LogAsync(null, ManoManoLogType.Offer, ManoManoLogLevel.Info, "seen", productId: 3);
        await HideBlockAsync(ManoManoDefaults.HideProductBlock);
        // A second account with no queued offer for this product. Its name must not appear in the
        // panel.
        await Host.Get<ManoManoAccountService>().InsertAccountAsync(new ManoManoAccount { Name = "ManoMano Belgium", Platform = "BE" });
        Host.GrantPermissions(ManoManoPermissions.ManageConnections);

        var html = await RenderProductAsync(3);

        Assert.Contains("class=\"card card-default manomano-product collapsed-card\"", html);
        Assert.Contains("<p>Log records: 1</p>", html);
        Assert.Contains("ManoMano offers: Drill bit set</div>", html);
        Assert.Contains("<h4 class=\"manomano-account\" data-id=\"1\">ManoMano France", html);
        Assert.DoesNotContain("ManoMano Belgium", html);
        // Splitting on the row marker and skipping the text before the first marker leaves one
        // piece per offer row, so Single checks there is exactly one.
        var row = Assert.Single(html.Split("<tr class=\"manomano-offer\"").Skip(1));
        Assert.Contains("<td>Drill bit set #1</td>", row);
        Assert.Contains("<td>4012345678901</td>", row);
        Assert.Contains("<a href=\"https://maison-et-travaux.manomano.fr/p/drill-bits-77\">SKU-COMBO</a>", row);
        Assert.Contains("<td>Pending</td>", row);
        Assert.Contains("<td>7</td>", row);
        Assert.DoesNotContain("manomano-ineligible", html);
    }

    /// <summary>
    /// The reason column reads three ways: an empty string means the panel renders nothing, null
    /// means the card shows with no ineligible paragraph, and any other text is that paragraph's
    /// content. Product 3 is expected to be eligible though no offer was queued.
    /// </summary>
    [Theory]
    [InlineData(4, "", "EAN is missing.")]
    [InlineData(1, "limited", "Product is not mapped to the account store.")]
    [InlineData(1, "deleted", "Only simple non-deleted products can be exported.")]
    [InlineData(1, "grouped", "Only simple non-deleted products can be exported.")]
    [InlineData(1, "mpn", "No product key is configured or resolved.")]
    [InlineData(3, "", null)]
    [InlineData(1, "permission", "")]
    [InlineData(1, "inactive", "")]
    [InlineData(99, "", "")]
    [InlineData(1, "zone", "")]
    public async Task ProductPanelTellsWhyAProductWithoutOfferIsNotEligibleOrRendersNothing(int productId, string change, string reason)
    {
        var product = await Host.Get<IProductService>().GetProductByIdAsync(productId);
        var account = await GetAccountAsync();
        switch (change)
        {
            case "limited": product.LimitedToStores = true; break;
            case "deleted": product.Deleted = true; break;
            case "grouped": product.ProductType = ProductType.GroupedProduct; break;
            case "mpn": account.ProductKey = ProductKey.ManufacturerPartNumber; break;
            case "inactive": account.Active = false; break;
        }
        // The account is saved in every case, so the mpn and inactive changes reach the panel.
        await Host.Get<ManoManoAccountService>().UpdateAccountAsync(account);
        if (change != "permission")
            Host.GrantPermissions(ManoManoPermissions.ManageConnections);

        var html = change == "zone"
            ? await Host.RenderWidgetZoneAsync(AdminWidgetZones.ProductDetailsBlock, new OrderModel { Id = productId })
            : await RenderProductAsync(productId);

        if (reason == string.Empty)
            Assert.Equal(string.Empty, html);
        else
        {
            Assert.Contains($"ManoMano offers: {product.Name}</div>", html);
            // Takes the captured paragraph text, or null when the paragraph is absent or empty, so
            // the eligible row compares null with null.
            Assert.Equal(reason, Regex.Match(html, "<p class=\"manomano-ineligible\">(.*)</p>").Groups[1].Value is { Length: > 0 } shown ? shown : null);
        }
    }

    /// <summary>
    /// A model that passes every rule, as the first AccountRules row shows. Each case then breaks
    /// one field of it.
    /// </summary>
    private static AccountModel ValidAccount() => new()
    {
        Name = "ManoMano France", StoreId = 1, Platform = "fr", SellerContractId = 1000123, ApiKey = "mm-test-key-1000123", CarrierGridName = "Standard",
        ShippingTimeMin = 1, ShippingTimeMax = 3, DefaultWeight = 1M, ImportOrders = true, VirtualCustomerEmail = "orders@m4e.manomano.com"
    };

    /// <summary>
    /// Each row changes one field and names the resource whose message must be the only error. The
    /// first row changes nothing and expects no error. Platform "UK" fails just as null does, and
    /// markups of -91 and 1001 fail on either side of the allowed range.
    /// </summary>
    public static TheoryData<Action<AccountModel>, string> AccountRules => new()
    {
        { _ => { }, null },
        { m => m.Name = " ", L.Name },
        { m => m.StoreId = 0, L.StoreId },
        { m => m.Platform = "UK", L.Platform },
        { m => m.Platform = null, L.Platform },
        { m => m.SellerContractId = 0, L.SellerContractId },
        { m => m.ReferencePrefix = new string('P', 51), L.ReferencePrefix },
        { m => m.CarrierGridName = "", L.CarrierGridName },
        { m => m.CarrierGridName = new string('C', 101), L.CarrierGridName },
        { m => m.ShippingTimeMin = 100, L.ShippingTime },
        { m => m.ShippingTimeMax = -1, L.ShippingTime },
        { m => m.DefaultWeight = 0M, L.DefaultWeight },
        { m => m.EcoParticipation = -0.01M, L.EcoParticipation },
        { m => m.PriceMarkupPercent = -91M, L.PriceMarkupPercent },
        { m => m.PriceMarkupPercent = 1001M, L.PriceMarkupPercent },
        { m => m.StockReserve = -1, L.StockReserve },
        { m => m.MaxStock = -1, L.MaxStock },
        { m => m.DefaultStock = -1, L.DefaultStock },
        { m => m.DefaultCarrier = new string('D', 101), L.DefaultCarrier }
    };

    /// <summary>
    /// Rules that depend on another field. An empty API key passes only once HasApiKey is set.
    /// ShippingTimeMax 0 fails against the minimum of 1, while equal times pass. The virtual
    /// customer email is needed only when orders are imported, but a value that is given must still
    /// be an address even with import off.
    /// </summary>
    public static TheoryData<Action<AccountModel>, string> ConditionalAccountRules => new()
    {
        { m => m.ApiKey = "", L.ApiKey },
        { m => (m.ApiKey, m.HasApiKey) = ("", true), null },
        { m => m.ShippingTimeMax = 0, L.ShippingTime },
        { m => m.ShippingTimeMax = m.ShippingTimeMin, null },
        { m => m.VirtualCustomerEmail = null, L.VirtualEmail },
        { m => m.VirtualCustomerEmail = "orders@", L.VirtualEmail },
        { m => (m.ImportOrders, m.VirtualCustomerEmail) = (false, null), null },
        { m => (m.ImportOrders, m.VirtualCustomerEmail) = (false, "not an address"), L.VirtualEmail }
    };

    [Theory]
    [MemberData(nameof(AccountRules))]
    [MemberData(nameof(ConditionalAccountRules))]
    public async Task AccountValidatorGivesTheInstalledMessageOfEachBrokenRule(Action<AccountModel> change, string resource)
    {
        var localization = Host.Get<ILocalizationService>();
        var model = ValidAccount();
        change(model);

        // Distinct folds repeats of one message. The later comparison with a one-item list then
        // demands exactly one distinct message.
        var errors = new AccountValidator(localization).Validate(model).Errors.Select(error => error.ErrorMessage).Distinct().ToList();

        if (resource is null)
            Assert.Empty(errors);
        else
        {
            var message = await localization.GetResourceAsync(resource);
            // Guards that the message is not just the key itself, so the case checks an installed
            // text.
            Assert.NotEqual(resource, message);
            Assert.Equal([message], errors);
        }
    }

    [Fact]
    public async Task AccountListListsInactiveAccountsAndChoosesAnActiveOneByDefault()
    {
        // Belgium, which the test name marks as inactive, gets display order -1, so it is listed
        // before France ("2" before "1").
        await Host.Get<ManoManoAccountService>().InsertAccountAsync(new ManoManoAccount { Name = "ManoMano Belgium", Platform = "BE", DisplayOrder = -1 });
        var factory = Host.Get<ManoManoModelFactory>();
        var items = new List<SelectListItem>();

        // With 0, meaning no account asked for, the factory returns account 1 and marks it
        // selected. Asking for 2 returns 2 and selects it.
        var chosen = await factory.PrepareAccountsAsync(items, 0);

        Assert.Equal(1, chosen);
        Assert.Equal(["2", "1"], items.Select(item => item.Value));
        Assert.Equal("1", Assert.Single(items, item => item.Selected).Value);
        Assert.StartsWith("ManoMano Belgium", items[0].Text);

        items.Clear();
        Assert.Equal(2, await factory.PrepareAccountsAsync(items, 2));
        Assert.Equal("2", Assert.Single(items, item => item.Selected).Value);
    }

    [Fact]
    public async Task OfferRowShowsPriceWithCurrencyProductLinkAndRetryDateOfFailedRows()
    {
        // Queues product 2 for account 1. The offer then gets last sent values and a failed status
        // with a retry an hour ahead.
        await Manager.EnqueueProductsAsync(1, [2]);
        var offer = (await Host.Get<ManoManoOfferService>().GetOffersByProductAsync(2, 1)).Single();
        (offer.LastPrice, offer.LastRetailPrice, offer.LastStock, offer.IdMeLink) = (89M, 99M, 5, "/p/circular-saw-123");
        (offer.Status, offer.NextAttemptOnUtc) = (ManoManoOfferStatus.Error, DateTime.UtcNow.AddHours(1));
        var factory = Host.Get<ManoManoModelFactory>();
        var product = await Host.Get<IProductService>().GetProductByIdAsync(2);

        var row = await factory.PrepareOfferModelAsync(offer, product, await GetAccountAsync());

        Assert.Equal(("Circular saw", "5901234123457", "SKU-2", "Error", 5), (row.ProductName, row.Ean, row.Reference, row.Status, row.LastStock));
        // Price, then currency code, then retail price must appear in that order in the formatted
        // text.
        Assert.Matches("^89.*EUR.*99", row.LastPrice);
        // The leading-slash link is joined to the France domain without a doubled slash.
        Assert.Equal("https://maison-et-travaux.manomano.fr/p/circular-saw-123", row.ProductUrl);
        Assert.Equal(offer.NextAttemptOnUtc, row.NextAttemptOn);

        offer.Status = ManoManoOfferStatus.Online;
        offer.LastRetailPrice = null;
        // Without product and account, the row falls back to a name ending in the product id 2 and
        // shows no currency and no link. With status Online it gives no retry date.
        row = await factory.PrepareOfferModelAsync(offer, null, null);

        Assert.EndsWith("2", row.ProductName);
        Assert.Equal((null, null), (row.ProductUrl, row.NextAttemptOn));
        Assert.StartsWith("89", row.LastPrice);
        Assert.DoesNotContain("EUR", row.LastPrice);
    }

    [Fact]
    public async Task RunResultTextCountsTheRunAndAddsItsErrors()
    {
        // A test resource with four placeholders, filled with Processed, Succeeded, Failed and
        // Skipped in that order, as the counts 4, 3, 0, 1 show below.
        await Host.Get<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Test.Run"] = "{0} processed, {1} sent, {2} failed, {3} skipped" });
        await Manager.EnqueueProductsAsync(1, [1]);
        var factory = Host.Get<ManoManoModelFactory>();

        // This run ends with zero counts and one error mentioning the licence. The error follows
        // the count line after a newline, and success is false.
        var run = await Manager.UploadOffersNowAsync([1]);
        var (text, success) = await factory.FormatRunResultAsync(run, "Test.Run");

        Assert.False(success);
        Assert.Equal($"0 processed, 0 sent, 0 failed, 0 skipped{Environment.NewLine}{run.Errors.Single()}", text);
        Assert.Contains("licence", text);

        // Success needs no failed item and no busy flag. Three of four sent with one skipped
        // succeeds, and one failure does not. A busy run gives a text without the count line.
        Assert.Equal(("4 processed, 3 sent, 0 failed, 1 skipped", true),
            await factory.FormatRunResultAsync(new ManoManoRunResult { Processed = 4, Succeeded = 3, Skipped = 1 }, "Test.Run"));
        Assert.False((await factory.FormatRunResultAsync(new ManoManoRunResult { Processed = 1, Failed = 1 }, "Test.Run")).Success);
        var busy = await factory.FormatRunResultAsync(new ManoManoRunResult { IsBusy = true, Processed = 1 }, "Test.Run");
        Assert.False(busy.Success);
        Assert.DoesNotContain("processed", busy.Text);
    }
}
