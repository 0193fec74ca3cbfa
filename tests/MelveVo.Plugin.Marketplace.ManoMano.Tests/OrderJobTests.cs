/*
 * Exercises the ManoMano order jobs end to end against the host: import, acceptance, shipment
 * declaration, store cancellation, retry and clean-up. Each public job entry point is first shown
 * returning a licence error and changing nothing. The same work is then driven through
 * BehindLicenceAsync or the manager's shipment methods, with an account whose import window
 * AccountAsync widens. OrderTest gives both test classes the helpers they rely on: repository
 * tables, lookups from a ManoMano reference to its record, store order and notes, settings
 * changes, store shipments and a forced run of the scheduled import task. Assertions read back
 * both the store's rows and the orders held on the API side in Api.Orders.
 */
using System.Reflection;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// What the order tests share: the store's rows, the account import behind the licence check, store shipments
/// </summary>
public abstract class OrderTest : PluginTest
{
    /// <summary>
    /// Wide enough for Static to find non-public static helpers of ManoManoManager by name.
    /// </summary>
    protected const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Queries the host's repository on each call, so every helper below sees rows as they are at
    /// that moment rather than a cached copy.
    /// </summary>
    protected IQueryable<T> Table<T>() where T : BaseEntity => Host.Get<IRepository<T>>().Table;

    /// <summary>
    /// Single throws when a reference has no record or several, so each lookup also asserts that
    /// the import kept exactly one record per reference.
    /// </summary>
    protected ManoManoOrder Record(string reference) => Table<ManoManoOrder>().Single(record => record.OrderReference == reference);

    /// <summary>
    /// Goes through the record's OrderId and throws unless exactly one store order matches, so it
    /// is only used for references that were actually imported.
    /// </summary>
    protected Order StoreOrder(string reference) => Table<Order>().Single(order => order.Id == Record(reference).OrderId);

    /// <summary>
    /// Joins every note of the store order with newlines so tests can use Contains on one string;
    /// an order without notes gives an empty string.
    /// </summary>
    protected string Notes(int orderId) => string.Join("\n", Table<OrderNote>().Where(note => note.OrderId == orderId).Select(note => note.Note));

    /// <summary>
    /// The order as the API side holds it after a run, used to check the statuses, shippings and
    /// refunds the plugin sent.
    /// </summary>
    protected ManoManoApi.StubOrder ApiOrder(string reference) => Api.Orders.Single(order => order.Reference == reference);

    /// <summary>
    /// Resolved from the host on each access, like the other services used here.
    /// </summary>
    protected ManoManoOrderService Orders => Host.Get<ManoManoOrderService>();

    /// <summary>The seeded account; the import window reaches the seed's B2B order, changed a day before the account existed</summary>
    protected async Task<ManoManoAccount> AccountAsync(Action<ManoManoAccount> change = null)
    {
        var account = await GetAccountAsync();
        // Set before change runs, so a test can still narrow or clear ImportOrdersFromUtc through
        // change.
        account.ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-5);
        change?.Invoke(account);
        return account;
    }

    /// <summary>The import of one account behind the licence check</summary>
    protected async Task<ManoManoRunResult> ImportAsync(ManoManoAccount account)
    {
        // ImportOrdersAsync fills this result in place; the value the method itself returns is
        // ignored.
        var result = new ManoManoRunResult();
        await BehindLicenceAsync<object>("ImportOrdersAsync", account, result);
        return result;
    }

    /// <summary>
    /// Calls the named helper with a null target, which works only for static methods. A misspelt
    /// name leaves GetMethod returning null, so Invoke fails; a wrong T fails at the cast. A single
    /// null argument has to be wrapped in an object array by the caller, as
    /// StatusAndDateHelpersNormaliseWhatManoManoSends does.
    /// </summary>
    protected static T Static<T>(string name, params object[] args) => (T)typeof(ManoManoManager).GetMethod(name, Members)!.Invoke(null, args);

    protected async Task SettingsAsync(Action<ManoManoMarketplaceSettings> change)
    {
        // Saved through the setting service so that later manager calls, which load the settings
        // themselves, see the change.
        var settingService = Host.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ManoManoMarketplaceSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    /// <summary>A store shipment of every item of the order, shipped by the host unless told otherwise</summary>
    protected async Task<Shipment> ShipAsync(Order order, string trackingNumber, bool ship = true)
    {
        var shipments = Host.Get<IShipmentService>();
        var shipment = new Shipment { OrderId = order.Id, TrackingNumber = trackingNumber, CreatedOnUtc = DateTime.UtcNow };
        // Inserted first so that the shipment has an Id for its items.
        await shipments.InsertShipmentAsync(shipment);
        // Every order item goes into the shipment with its full quantity, so the declared products
        // match the order lines.
        foreach (var item in await Host.Get<IOrderService>().GetOrderItemsAsync(order.Id))
            await shipments.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });
        // ShipAsync marks the shipment shipped without notifying the customer;
        // ShippedStoreShipmentQueuesAFailedShipmentAgain shows the plugin reacting to this.
        // Passing ship false leaves the shipment unshipped, so a test can set ShippedDateUtc
        // itself and call QueueShipmentAsync directly.
        if (ship)
            await Host.Get<IOrderProcessingService>().ShipAsync(shipment, false);

        return shipment;
    }

    /// <summary>Runs the order import task as the host's scheduler does; the import itself meets the licence refusal</summary>
    protected async Task RunImportTaskAsync()
    {
        var runner = Host.Get<IScheduleTaskRunner>();
        // Single fails unless exactly one scheduled task has the plugin's import task type.
        var task = (await Host.Get<IScheduleTaskService>().GetAllTasksAsync()).Single(task => task.Type == ManoManoDefaults.ImportOrdersTask.Type);
        // forceRun ignores the task's schedule. The clean-up tests below still see their
        // deletions, so that work takes effect even though the run ends with the licence error
        // checked next.
        await runner.ExecuteAsync(task, forceRun: true);
        Assert.Contains("licence", runner.LastError);
    }
}

/// <summary>
/// The order jobs, each from its start (the licence refusal where it is licensed) and from just behind the check
/// </summary>
public class OrderJobTests : OrderTest
{
    [Fact]
    public async Task ImportOrdersCreatesStoreOrdersAcceptsPendingOnesReconcilesAndAdvancesTheCursor()
    {
        // The public job returns exactly one licence error and writes nothing; the rest of the
        // test therefore imports through ImportAsync.
        Assert.Contains("licence", (await Manager.ImportOrdersAsync()).Errors.Single());
        Assert.Empty(Table<ManoManoOrder>());
        // A local record the API does not hold, last seen two days ago, so reconciliation has to
        // find it missing.
        var (_, gone) = await Host.PlaceOrderAsync("M250009999", ManoManoDefaults.OrderStatusPreparation);
        gone.LastSeenOnUtc = DateTime.UtcNow.AddDays(-2);

        var account = await AccountAsync();
        var result = await ImportAsync(account);

        // Processed, succeeded and failed are compared as one tuple. The five seeded references
        // checked below all import without a failure.
        Assert.Equal((5, 5, 0), (result.Processed, result.Succeeded, result.Failed));
        // The sync cursor moves to the time of the run.
        Assert.True(account.LastOrdersSyncUtc > DateTime.UtcNow.AddMinutes(-1));
        // With the seeded account these three end in PREPARATION at the API, the status a pending
        // order is moved to when it is accepted, and they get an acceptance time and a note on the
        // store side.
        foreach (var reference in new[] { "M250001001", "M250001004", "M250001005" })
        {
            Assert.Equal("PREPARATION", ApiOrder(reference).Status);
            Assert.NotNull(Record(reference).AcceptedOnUtc);
            Assert.Contains("accepted at the marketplace", Notes(Record(reference).OrderId));
        }

        //relay point order: own customer, relay in the shipping address only, items, totals and tax rates, stock
        var relay = StoreOrder("M250001001");
        // The buyer gets a customer of their own, built from the buyer data of the order.
        var customer = Table<Customer>().Single(customer => customer.Id == relay.CustomerId);
        Assert.Equal(("marie.dupont.m1@marketplace.example", "Dupont"), (customer.Email, customer.LastName));
        var shippingAddress = Table<Address>().Single(address => address.Id == relay.ShippingAddressId);
        // The relay point description is written into Address2 of the shipping address only; the
        // next line checks that the billing address keeps an empty Address2.
        Assert.Equal(("Lyon", "Relay Relais Pickup Tabac du Parc, 4 place du Parc, 69006 Lyon"), (shippingAddress.City, shippingAddress.Address2));
        Assert.Equal("", Table<Address>().Single(address => address.Id == relay.BillingAddressId).Address2);
        Assert.EndsWith(ManoManoDefaults.RelayPointSuffix, relay.ShippingMethod);
        var item = Table<OrderItem>().Single(orderItem => orderItem.OrderId == relay.Id);
        // 2 × 24.99 = 49.98 including tax; at 20 % that is 49.98 / 1.2 = 41.65 excluding tax.
        Assert.Equal((1, 2, 24.99M, 49.98M, 41.65M), (item.ProductId, item.Quantity, item.UnitPriceInclTax, item.PriceInclTax, item.PriceExclTax));
        // Item tax 49.98 − 41.65 = 8.33, plus shipping tax 5.90 − 5.90 / 1.2 ≈ 0.98, gives 9.31,
        // stored as rate:amount; in TaxRates. The total is 49.98 + 5.90 = 55.88.
        Assert.Equal(("20:9.31;", 9.31M, 49.98M, 5.9M, 55.88M), (relay.TaxRates, relay.OrderTax, relay.OrderSubtotalInclTax, relay.OrderShippingInclTax, relay.OrderTotal));
        Assert.Contains("ManoMano order M250001001; platform=FR; seller contract=1000123", Notes(relay.Id));
        Assert.Equal([23, 3], Table<Product>().Where(product => product.Id <= 2).Select(product => product.StockQuantity)); //the MMF order takes no stock

        //B2B order with a combination
        var b2b = StoreOrder("M250001002");
        Assert.True(Record("M250001002").IsB2b);
        // The store's VatNumber and the EU VAT number in the note come from two different fields
        // of the API data.
        Assert.Equal(("30326504500018", "20:31.81;"), (b2b.VatNumber, b2b.TaxRates));
        Assert.Contains("EU VAT: FR40303265045", Notes(b2b.Id));
        var b2bItems = Table<OrderItem>().Where(orderItem => orderItem.OrderId == b2b.Id).ToList();
        Assert.Equal([119M, 59.9M], b2bItems.Select(orderItem => orderItem.PriceInclTax));
        // The second line is the one with the combination; its stock is taken from the single
        // combination row rather than from the product.
        Assert.Equal("Size: Large", b2bItems[1].AttributeDescription);
        Assert.Equal(6, Table<ProductAttributeCombination>().Single().StockQuantity);
        // Each ManoMano item line keeps the seller SKU it was ordered under, in the order of the
        // API data.
        Assert.Equal(["SKU-2", "SKU-COMBO"], Table<ManoManoOrderItem>().Where(line => line.ManoManoOrderId == Record("M250001002").Id).Select(line => line.SellerSku));

        //fulfilled by ManoMano: complete, nothing to declare
        var mmf = StoreOrder("M250001003");
        // Nothing is left for the store to ship, so no shipment will be declared for this order.
        Assert.Equal((OrderStatus.Complete, ShippingStatus.Shipped, ManoManoShipmentStatus.NotRequired), (mmf.OrderStatus, mmf.ShippingStatus, Record("M250001003").ShipmentStatus));

        //another currency, converted to the primary one
        var pound = StoreOrder("M250001004");
        // Amounts are divided by the order's rate: for example, 99 GBP / 0.85 ≈ 116.47 in the
        // primary currency.
        Assert.Equal(("GBP", 0.85M, 99M / 0.85M, 107.5M / 0.85M), (pound.CustomerCurrencyCode, pound.CurrencyRate, pound.OrderSubtotalInclTax, pound.OrderTotal));

        //unknown seller SKU: an unpublished placeholder product
        var placeholder = Table<Product>().Single(product => product.Sku == "ManoMano#SKU-UNKNOWN");
        Assert.Equal(("Produit sans correspondance", false, 15M), (placeholder.Name, placeholder.Published, placeholder.Price));
        Assert.Equal(placeholder.Id, Table<OrderItem>().Single(orderItem => orderItem.OrderId == Record("M250001005").OrderId).ProductId);

        //a stale order ManoMano no longer knows
        Assert.Equal(ManoManoShipmentStatus.NotRequired, gone.ShipmentStatus);
        Assert.Contains("M250009999 no longer exists at ManoMano", Notes(gone.OrderId));
    }

    [Fact]
    public async Task SendShipmentsAcceptsPendingOrdersFirstThenDeclaresShippedStoreShipments()
    {
        // As with the import, the public job only returns the licence error.
        Assert.Contains("licence", (await Manager.SendShipmentsAsync()).Errors.Single());
        // Auto acceptance is off, so both orders are still pending at the API; ShipRecordsAsync
        // has to accept them before it can declare anything.
        var account = await AccountAsync(account => account.AutoAcceptOrders = false);
        await ImportAsync(account);
        await ShipAsync(StoreOrder("M250001001"), "6A123");
        // A shipped shipment without a tracking number, to show what is held back.
        var untracked = await ShipAsync(StoreOrder("M250001002"), null);

        // Only records whose next attempt is due by the given time are returned, up to the batch
        // size.
        var records = await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, ManoManoDefaults.ShipmentBatchSize);
        var result = new ManoManoRunResult();
        await Manager.ShipRecordsAsync(account, records, result);

        // Sorted, because the query does not promise any order.
        Assert.Equal(["M250001001", "M250001002"], records.Select(record => record.OrderReference).Order());
        // Two processed and one succeeded: the shipment without a tracking number is neither a
        // success nor a failure, so it stays queued.
        Assert.Equal((2, 1, 0), (result.Processed, result.Succeeded, result.Failed));
        var shipping = ApiOrder("M250001001").Shippings.Single();
        // The carrier and tracking URL come from the account's carrier resolution; the products
        // list the seller SKU with the quantity that was shipped.
        Assert.Equal(("SHIPPED", "Colissimo", "6A123", "https://www.laposte.fr/outils/suivre-vos-envois?code=6A123", "SKU-1", 2),
            (ApiOrder("M250001001").Status, (string)shipping["carrier"], (string)shipping["tracking_number"], (string)shipping["tracking_url"],
            (string)shipping["products"]![0]!["seller_sku"], (int)shipping["products"]![0]!["quantity"]!));
        var sent = Record("M250001001");
        Assert.NotNull(sent.AcceptedOnUtc);
        // QuantitySent on each ManoMano line records what has been declared, and the record's
        // status follows the API.
        Assert.Equal((ManoManoShipmentStatus.Sent, "SHIPPED", 2), (sent.ShipmentStatus, sent.ManoManoStatus, Table<ManoManoOrderItem>().Single(line => line.ManoManoOrderId == sent.Id).QuantitySent));
        Assert.Contains("has been sent to ManoMano (Colissimo, Tracking number: 6A123)", Notes(sent.OrderId));

        //without a tracking number nothing is declared and the order is taken again on the next run
        Assert.Empty(ApiOrder("M250001002").Shippings);
        Assert.Contains(Table<ManoManoLog>(), log => log.Message == $"Shipment #{untracked.Id} of order #{StoreOrder("M250001002").CustomOrderNumber} has no tracking number yet. It will be retried on the next run.");
        // Still due at the same time, so the next run picks it up again.
        Assert.Single(await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, ManoManoDefaults.ShipmentBatchSize));
    }

    [Fact]
    public async Task ImportTaskDeletesThePersonalDataOfOrdersClosedLongAgo()
    {
        var (closed, record) = await Host.PlaceOrderAsync("M250001003", ManoManoDefaults.OrderStatusShipped);
        // 91 days against 89 for the second order puts the two on either side of a 90-day limit
        // since the last status change.
        record.StatusUpdatedUtc = DateTime.UtcNow.AddDays(-91);
        // The billing address carries a company and a phone number so that clearing those fields
        // can be checked.
        var billing = new Address { FirstName = "Jeanne", LastName = "Martin", Company = "Martin SARL", City = "Lyon", PhoneNumber = "0600000000" };
        await Host.Get<IRepository<Address>>().InsertAsync(billing);
        closed.BillingAddressId = billing.Id;
        var (recent, recentRecord) = await Host.PlaceOrderAsync("M250001004", ManoManoDefaults.OrderStatusShipped);
        recentRecord.StatusUpdatedUtc = DateTime.UtcNow.AddDays(-89);

        await RunImportTaskAsync();

        foreach (var address in Table<Address>().Where(address => address.Id == closed.ShippingAddressId || address.Id == closed.BillingAddressId))
        {
            // Both addresses of the old order get the removal text in their names and first line,
            // and lose their phone number and company.
            Assert.Equal((ManoManoDefaults.PiiRemovedText, ManoManoDefaults.PiiRemovedText, ManoManoDefaults.PiiRemovedText, null, null),
                (address.FirstName, address.LastName, address.Address1, address.PhoneNumber, address.Company));
        }
        // Only the old order's two addresses carry the marker, and their City values survive.
        Assert.Equal(["Paris", "Lyon"], Table<Address>().Where(address => address.FirstName == ManoManoDefaults.PiiRemovedText).Select(address => address.City));
        Assert.NotNull(record.PiiDeletedOnUtc);
        // The order inside the 90 days keeps its personal data.
        Assert.Equal("Jeanne", Table<Address>().Single(address => address.Id == recent.ShippingAddressId).FirstName);
    }

    [Fact]
    public async Task ImportTaskDeletesOldLogRecords()
    {
        var logs = Host.Get<IRepository<ManoManoLog>>();
        // 31 and 29 days old, on either side of a 30-day retention.
        await logs.InsertAsync(new ManoManoLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });
        await logs.InsertAsync(new ManoManoLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-29) });

        await RunImportTaskAsync();

        Assert.Equal(["recent"], logs.Table.Select(log => log.Message));
    }

    [Fact]
    public async Task ShippedStoreShipmentQueuesAFailedShipmentAgain()
    {
        var account = await AccountAsync();
        await ImportAsync(account);
        var record = Record("M250001002");
        (record.ShipmentStatus, record.ShipmentAttempts, record.NextShipmentAttemptOnUtc) = (ManoManoShipmentStatus.Failed, 3, DateTime.UtcNow.AddHours(1));

        // Shipping a store shipment is enough to put the record back in the queue.
        await ShipAsync(StoreOrder("M250001002"), "6A123");

        Assert.Equal((ManoManoShipmentStatus.Pending, 0, null), (record.ShipmentStatus, record.ShipmentAttempts, record.NextShipmentAttemptOnUtc));
        // Attempts and the retry time are cleared, so the record is due at once.
        Assert.Equal([record.Id], (await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, 50)).Select(due => due.Id));
    }

    [Fact]
    public async Task CancelledStoreOrderMeetsTheLicenceRefusalBeforeReachingManoMano()
    {
        // Auto acceptance is off, so the order is still PENDING at the API when it is cancelled.
        var account = await AccountAsync(account => account.AutoAcceptOrders = false);
        await ImportAsync(account);
        var order = StoreOrder("M250001001");

        // Cancelling without notifying the customer triggers the plugin's attempt to cancel at
        // ManoMano, which stops at the licence.
        await Host.Get<IOrderProcessingService>().CancelOrderAsync(order, false);

        var record = Record("M250001001");
        // The record leaves shipment processing, but both the local and the API status remain
        // PENDING.
        Assert.Equal((ManoManoShipmentStatus.NotRequired, "PENDING", "PENDING"), (record.ShipmentStatus, record.ManoManoStatus, ApiOrder("M250001001").Status));
        // The note text is stored HTML-encoded, hence the numeric entity for the dash.
        Assert.Contains("Annulation de la commande ManoMano impossible &#8211; The licence", Notes(order.Id));

        //what follows the check: the refusal of a pending order, the refund of an accepted one
        var client = Host.Get<ManoManoHttpClient>();
        // A pending order is refused; a null ErrorMessage on the single content entry means the
        // API accepted it.
        var refusal = await client.RefuseOrdersAsync(account, ["M250001001"]);
        Assert.Null(refusal.Data.Content.Single().ErrorMessage);
        // A refund names the order, the contract and every seller SKU with a quantity.
        var refund = await client.RefundOrdersAsync(account, [new()
        {
            OrderReference = "M250001002", SellerContractId = account.SellerContractId, RefundReason = ManoManoDefaults.RefundReasonNoStock, RefundShippingFees = true,
            Products = [new() { SellerSku = "SKU-2", Quantity = 1 }, new() { SellerSku = "SKU-COMBO", Quantity = 1 }]
        }]);
        Assert.Null(refund.Data.Content.Single().ErrorMessage);
        Assert.Equal(("REFUSED", "REFUNDING", "NO_STOCK"), (ApiOrder("M250001001").Status, ApiOrder("M250001002").Status, (string)ApiOrder("M250001002").Refunds.Single()["refund_reason"]));
        // A second refusal does not fail the call; the error comes back on the order's content
        // entry instead.
        var again = await client.RefuseOrdersAsync(account, ["M250001001"]);
        Assert.StartsWith("[INVALID_ORDER_STATUS]", again.Data.Content.Single().ErrorMessage);
    }

    [Fact]
    public async Task AcceptOrdersNowIsRefusedFromItsStartAndAcceptsBehindTheCheck()
    {
        var account = await AccountAsync(account => account.AutoAcceptOrders = false);
        await ImportAsync(account);
        // Only the records are selected here; the API still holds both orders as PENDING.
        var records = new[] { "M250001001", "M250001004" }.Select(Record).ToList();

        Assert.Contains("licence", (await Manager.AcceptOrdersNowAsync(records.Select(record => record.Id).ToList())).Errors.Single());
        Assert.Equal(["PENDING", "PENDING"], records.Select(record => ApiOrder(record.OrderReference).Status));

        // The tuple holds the number accepted, the number failed and whether the run has to stop,
        // as AcceptanceCountsEachOrderAndStopsAtTheAttemptCap shows.
        Assert.Equal((2, 0, false), await BehindLicenceAsync<(int, int, bool)>("AcceptRecordsAsync", account, records));
        foreach (var record in records)
        {
            Assert.Equal(("PREPARATION", "PREPARATION"), (record.ManoManoStatus, ApiOrder(record.OrderReference).Status));
            Assert.NotNull(record.AcceptedOnUtc);
            Assert.Contains("ManoMano: the order was accepted at the marketplace.", Notes(record.OrderId));
        }
    }

    [Fact]
    public async Task RetryImportForgetsSkippedOrdersSoTheNextRunImportsThem()
    {
        // With SkipOrder, the order with an unknown SKU gets a record but no store order.
        var account = await AccountAsync(account => account.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder);
        Assert.Equal(1, (await ImportAsync(account)).Skipped);
        var skipped = Record("M250001005");
        // A skipped order is not accepted at the API either.
        Assert.Equal((ManoManoOrderImportStatus.Skipped, 0, "PENDING"), (skipped.ImportStatus, skipped.OrderId, ApiOrder("M250001005").Status));
        Assert.Equal("Product SKU 'SKU-UNKNOWN', MPN 'Produit sans correspondance' was not found.", skipped.LastError);

        // Only one of the two ids is counted: the imported record is left alone and the skipped
        // one is forgotten.
        Assert.Equal(1, await Manager.RetryImportAsync([skipped.Id, Record("M250001001").Id]));
        // The record is deleted, so the next import treats the order as new.
        Assert.DoesNotContain(Table<ManoManoOrder>(), record => record.OrderReference == "M250001005");

        account.UnknownProductBehaviour = UnknownProductBehaviour.UseOneVirtualProduct;
        await ImportAsync(account);
        Assert.Equal(ManoManoOrderImportStatus.Imported, Record("M250001005").ImportStatus);
        // Once the behaviour is changed, the line goes to the shared virtual product.
        Assert.Equal(ManoManoDefaults.VirtualProductSku, Table<Product>().Single(product => product.Id == Table<OrderItem>().Single(item => item.OrderId == Record("M250001005").OrderId).ProductId).Sku);
    }

    [Fact]
    public async Task SendShipmentsNowIsRefusedFromItsStartAndSendsAnAbandonedOrderBehindTheCheck()
    {
        var account = await AccountAsync();
        await ImportAsync(account);
        await ShipAsync(StoreOrder("M250001004"), "6A123");
        var record = Record("M250001004");
        (record.ShipmentStatus, record.ShipmentAttempts) = (ManoManoShipmentStatus.Abandoned, 0);

        Assert.Contains("licence", (await Manager.SendShipmentsNowAsync([record.Id])).Errors.Single());
        Assert.Empty(ApiOrder("M250001004").Shippings);
        // The refused job leaves the abandoned record out of the normal queue.
        Assert.Empty(await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, 50));

        var result = new ManoManoRunResult();
        // Passing the record directly bypasses both the due query and the abandoned status.
        await Manager.ShipRecordsAsync(account, [record], result);

        Assert.Equal(1, result.Succeeded);
        Assert.Equal(("SHIPPED", ManoManoShipmentStatus.Sent), (ApiOrder("M250001004").Status, record.ShipmentStatus));
        Assert.Equal("SKU-2", (string)ApiOrder("M250001004").Shippings.Single()["products"]![0]!["seller_sku"]);
    }
}
