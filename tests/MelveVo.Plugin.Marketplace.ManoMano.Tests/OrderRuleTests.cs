/*
 * Pins down, one at a time, the rules the order jobs depend on. These cover how a known order
 * follows ManoMano's status, how unknown SKUs and buyers are mapped, carrier resolution, tax
 * arithmetic, normalisation helpers, the attempt caps and retry delays for acceptance and
 * shipments, shipment queueing, what a store cancellation does before the licence check, paging
 * and the reasons a new order is skipped. ApiOrderDataAsync fetches an order's data through the
 * HTTP client so a test can alter it before ImportOneAsync passes that one order to
 * ImportOrderAsync past the licence check. Other tests call the manager's helpers directly through
 * Static.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Customers;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The rules the order jobs rest on
/// </summary>
public class OrderRuleTests : OrderTest
{
    /// <summary>
    /// Reads one order through the plugin's own HTTP client and returns the order data the API
    /// sent.
    /// </summary>
    private async Task<OrderDto> ApiOrderDataAsync(ManoManoAccount account, string reference) =>
        (await Host.Get<ManoManoHttpClient>().GetOrderAsync(account, reference)).Data.Content;

    /// <summary>
    /// A null record stands for an order seen for the first time; passing an existing record
    /// updates it instead.
    /// </summary>
    private async Task<ManoManoRunResult> ImportOneAsync(ManoManoAccount account, OrderDto data, ManoManoOrder record = null)
    {
        var result = new ManoManoRunResult();
        // ImportOrderAsync fills the result in place; its bool return value is ignored.
        await BehindLicenceAsync<bool>("ImportOrderAsync", account, data, record, result);
        return result;
    }

    [Theory]
    [InlineData("PENDING", "PREPARATION", false, OrderStatus.Processing, ShippingStatus.NotYetShipped, ManoManoShipmentStatus.WaitingForShipment, "ManoMano order is being prepared.")]
    [InlineData("PREPARATION", "SHIPPED", false, OrderStatus.Complete, ShippingStatus.Shipped, ManoManoShipmentStatus.NotRequired, "ManoMano order has been shipped.")]
    [InlineData("PREPARATION", "SHIPPED", true, OrderStatus.Complete, ShippingStatus.Shipped, ManoManoShipmentStatus.Sent, "ManoMano order has been shipped.")]
    [InlineData("PENDING", "REFUSED", false, OrderStatus.Cancelled, ShippingStatus.NotYetShipped, ManoManoShipmentStatus.NotRequired, "ManoMano cancelled the order. Status REFUSED.")]
    [InlineData("PREPARATION", "REFUNDED", true, OrderStatus.Processing, ShippingStatus.NotYetShipped, ManoManoShipmentStatus.WaitingForShipment, "but the order is not cancellable in nopCommerce")]
    [InlineData("PREPARATION", "PENDING", false, OrderStatus.Processing, ShippingStatus.NotYetShipped, ManoManoShipmentStatus.WaitingForShipment, null)]
    public async Task KnownOrderFollowsTheManoManoStatus(string from, string to, bool itemSent, OrderStatus orderStatus, ShippingStatus shippingStatus,
        ManoManoShipmentStatus shipmentStatus, string note)
    {
        var (order, record) = await Host.PlaceOrderAsync("M250001001", from);
        // Whether any item was already declared as sent decides between rows: SHIPPED becomes Sent
        // instead of NotRequired, and REFUNDED can no longer cancel the store order.
        Table<ManoManoOrderItem>().Single().QuantitySent = itemSent ? 1 : 0;
        // Only the reference, status and time of change are set; the rest of the order data is
        // left empty.
        var data = new OrderDto { OrderReference = "M250001001", Status = to, StatusUpdatedAt = ManoManoApi.ManoManoApiState.FormatDate(DateTime.UtcNow) };

        await BehindLicenceAsync<object>("UpdateImportedOrderAsync", await GetAccountAsync(), record, data, true);

        Assert.Equal((orderStatus, shippingStatus, shipmentStatus), (order.OrderStatus, order.ShippingStatus, record.ShipmentStatus));
        // In the PREPARATION to PENDING row the status would move backwards, so the record keeps
        // its old status and no note is written.
        Assert.Equal(note == null ? from : to, record.ManoManoStatus);
        // Every row except the refusal leaves the order counted as accepted.
        Assert.Equal(to != "REFUSED", record.AcceptedOnUtc.HasValue);
        var notes = Notes(order.Id);
        if (note == null)
            Assert.Empty(notes);
        else
            Assert.Contains($"[ManoMano] ManoMano status updated from {from} to {to}.", notes);
        // With no note expected this checks for the empty string, which always passes; the Empty
        // check above covers that case.
        Assert.Contains(note ?? "", notes);
        Assert.DoesNotContain("licence", notes);
    }

    [Theory]
    [InlineData(UnknownProductBehaviour.CreateUnpublishedProduct, "ManoMano#SKU-UNKNOWN", "Produit sans correspondance", 15)]
    [InlineData(UnknownProductBehaviour.UseOneVirtualProduct, "MANOMANO-ZENDATRA", "ManoMano order", 0)]
    [InlineData(UnknownProductBehaviour.SkipOrder, null, null, 0)]
    public async Task UnknownSellerSkuFollowsTheAccountsBehaviour(UnknownProductBehaviour behaviour, string sku, string name, decimal price)
    {
        var account = await AccountAsync(account => account.UnknownProductBehaviour = behaviour);
        var data = await ApiOrderDataAsync(account, "M250001005");

        var result = await ImportOneAsync(account, data);

        var record = Record("M250001005");
        if (sku == null)
        {
            // A skipped order counts as skipped rather than succeeded, and its record has no store
            // order (OrderId 0).
            Assert.Equal((1, 0, ManoManoOrderImportStatus.Skipped, 0), (result.Skipped, result.Succeeded, record.ImportStatus, record.OrderId));
            Assert.Contains("SKU-UNKNOWN", record.LastError);
            Assert.Empty(Table<Order>());
            // The log line is the reference followed by the record's LastError.
            Assert.Contains(Table<ManoManoLog>(), log => log.Message == "Order skipped: M250001005 - " + record.LastError);
            return;
        }

        var product = Table<Product>().Single(product => product.Sku == sku);
        Assert.Equal((name, false, price), (product.Name, product.Published, product.Price));
        Assert.Equal((1, ManoManoOrderImportStatus.Imported), (result.Succeeded, record.ImportStatus));

        //the next order with that SKU takes the same product
        data.OrderReference = "M250001005-2";
        await ImportOneAsync(account, data);
        Assert.Equal([product.Id, product.Id], Table<OrderItem>().Select(item => item.ProductId));
        // Still one product for the SKU after two orders.
        Assert.Single(Table<Product>(), product => product.Sku == sku);
    }

    [Theory]
    [InlineData(false, null, "marie.dupont.m1@marketplace.example")]
    [InlineData(true, null, "orders@m4e.manomano.com")]
    [InlineData(false, "marie.dupont.m1@marketplace.example", "orders@m4e.manomano.com")]
    [InlineData(true, "orders@m4e.manomano.com", null)]
    public async Task BuyerGetsAnOwnCustomerOrTheSharedOne(bool oneCustomer, string storeCustomerEmail, string expectedEmail)
    {
        var account = await AccountAsync(account => account.UseOneCustomerForAllOrders = oneCustomer);
        if (storeCustomerEmail != null)
            await Host.Get<ICustomerService>().InsertCustomerAsync(new Customer { Email = storeCustomerEmail, Active = true });
        var data = await ApiOrderDataAsync(account, "M250001001");

        var result = await ImportOneAsync(account, data);

        var record = Record("M250001001");
        if (expectedEmail == null)
        {
            // In the last row the shared customer's email is already used by the customer inserted
            // above, so the order fails without a store order.
            Assert.Equal((1, ManoManoOrderImportStatus.Failed, 0), (result.Failed, record.ImportStatus, record.OrderId));
            Assert.Equal("The email orders@m4e.manomano.com is already used by another customer (customer ID 1).", record.LastError);
            return;
        }

        var customer = Table<Customer>().Single(customer => customer.Id == StoreOrder("M250001001").CustomerId);
        // Only a customer created for the buyer gets the buyer's first name; the shared customer
        // has none.
        Assert.Equal((expectedEmail, oneCustomer || storeCustomerEmail != null ? null : "Marie"), (customer.Email, customer.FirstName));
        // Both the buyer's customer and the shared customer are put in the plugin's customer role.
        Assert.True(await Host.Get<ICustomerService>().IsInCustomerRoleAsync(customer, ManoManoDefaults.CustomerRoleSystemName));

        //a next order of the same buyer finds the same customer
        data.OrderReference = "M250001001-2";
        await ImportOneAsync(account, data);
        Assert.Equal(customer.Id, StoreOrder("M250001001-2").CustomerId);
    }

    [Theory]
    [InlineData("ZENDATRA_ManoMano_=Colissimo|https://track.example/?c=N/A", null, null, "Colissimo", "https://track.example/?c=N/A")]
    [InlineData("=GLS\nno separator\nmanomano_ =\r\nmanomano_=DPD", null, null, "DPD", null)]
    [InlineData("fixedbyweight= Chronopost |", "UPS", null, "Chronopost", null)]
    [InlineData("Pickup=DHL", " UPS ", "GLS", "UPS", null)]
    [InlineData("", null, " GLS ", "GLS", null)]
    [InlineData(null, " ", "", "Autre transporteur", null)]
    public void ResolveCarrierMapsTheShippingMethodThenFallsBack(string mapping, string defaultCarrier, string buyerCarrier, string carrier, string url)
    {
        var account = new ManoManoAccount { CarrierMapping = mapping, DefaultCarrier = defaultCarrier };
        var order = new Order { ShippingMethod = "ZENDATRA_ManoMano_ FR", ShippingRateComputationMethodSystemName = "Shipping.FixedByWeight" };

        Assert.Equal((carrier, url), ManoManoManager.ResolveCarrier(account, order, buyerCarrier));
    }

    [Theory]
    [InlineData(49.98, "20", 41.65)]
    [InlineData(15, " 21 ", 12.40)]
    [InlineData(0.05, "5.5", 0.05)]
    [InlineData(10, "0", 10)]
    [InlineData(10, "-5", 10)]
    [InlineData(10, "20%", 10)]
    [InlineData(10, null, 10)]
    public void AmountExcludingTaxComesFromTheParsedRate(double inclTax, string rate, double exclTax)
    {
        // ParseRate's result is passed straight to GetAmountExclTax, so each row tests both
        // helpers together.
        Assert.Equal((decimal)exclTax, Static<decimal>("GetAmountExclTax", (decimal)inclTax, Static<decimal>("ParseRate", rate)));
    }

    [Fact]
    public void StatusAndDateHelpersNormaliseWhatManoManoSends()
    {
        // Statuses are trimmed and upper-cased; null becomes an empty string.
        Assert.Equal("REFUNDED", Static<string>("NormalizeStatus", " refunded "));
        Assert.Equal("", Static<string>("NormalizeStatus", new object[] { null }));
        // Only REFUSED, REFUNDING and REFUNDED count as cancelled, whatever their case or padding;
        // null does not.
        Assert.Equal([true, true, true, false, false, false], new[] { "REFUSED", "refunding ", "Refunded", "SHIPPED", "PENDING", null }
            .Select(status => Static<bool>("IsCancelledStatus", status)));
        // An offset is applied: 03:04:05 at +02:00 is 01:04:05 UTC.
        Assert.Equal(new DateTime(2025, 1, 2, 1, 4, 5, DateTimeKind.Utc), Static<DateTime?>("ParseDate", "2025-01-02T03:04:05+02:00"));
        // Without an offset the clock time is kept as written.
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5), Static<DateTime?>("ParseDate", "2025-01-02T03:04:05"));
        Assert.Null(Static<DateTime?>("ParseDate", "yesterday"));
    }

    [Fact]
    public async Task AcceptanceCountsEachOrderAndStopsAtTheAttemptCap()
    {
        // A cap of two attempts lets the second run below reach it.
        await SettingsAsync(settings => settings.MaxAttempts = 2);
        var account = await GetAccountAsync();
        var pending = (await Host.PlaceOrderAsync("M250001001", "PENDING")).Record;
        var inPreparation = (await Host.PlaceOrderAsync("M250001002", "PENDING")).Record;
        var unknown = (await Host.PlaceOrderAsync("M250009999", "PENDING")).Record;
        // Records still under two acceptance attempts, up to the bulk batch size.
        var toAccept = await Orders.GetOrdersToAcceptAsync(account.Id, 2, ManoManoDefaults.BulkOrderBatchSize);

        // One accepted and two failed. The order the API already has in PREPARATION and the one it
        // does not know fail one by one without stopping the run.
        Assert.Equal((1, 2, false), await BehindLicenceAsync<(int, int, bool)>("AcceptRecordsAsync", account, toAccept));
        // A successful acceptance leaves the attempt count at zero.
        Assert.Equal(("PREPARATION", "PREPARATION", 0), (pending.ManoManoStatus, ApiOrder("M250001001").Status, pending.AcceptAttempts));
        Assert.Equal((1, "Accept: [INVALID_ORDER_STATUS] Order M250001002 is PREPARATION; expected PENDING."), (inPreparation.AcceptAttempts, inPreparation.LastError));
        Assert.Equal((1, null), (unknown.AcceptAttempts, unknown.AcceptedOnUtc));
        Assert.StartsWith("Accept: [ORDER_NOT_FOUND]", unknown.LastError);

        // The failed records are still selectable after one attempt.
        toAccept = await Orders.GetOrdersToAcceptAsync(account.Id, 2, ManoManoDefaults.BulkOrderBatchSize);
        Assert.Equal((0, 2, false), await BehindLicenceAsync<(int, int, bool)>("AcceptRecordsAsync", account, toAccept));
        Assert.Equal([2, 2], new[] { inPreparation, unknown }.Select(record => record.AcceptAttempts));
        // Reaching the cap writes a note on the store order, and the query then returns none.
        Assert.Contains("the order could not be accepted after 2 attempts", Notes(unknown.OrderId));
        Assert.Empty(await Orders.GetOrdersToAcceptAsync(account.Id, 2, ManoManoDefaults.BulkOrderBatchSize));

        //a refused API key fails the batch and stops the run
        account.ApiKey = "mm-unknown-key";
        // A rejected API key fails the whole batch and sets the stop flag; the record was passed
        // explicitly despite the cap, so its count goes on to 3.
        Assert.Equal((0, 1, true), await BehindLicenceAsync<(int, int, bool)>("AcceptRecordsAsync", account, new List<ManoManoOrder> { inPreparation }));
        Assert.Equal(3, inPreparation.AcceptAttempts);
        Assert.Contains("SELLER_ACCOUNT_NOT_FOUND", inPreparation.LastError);
    }

    [Fact]
    public async Task RefusedShipmentIsRetriedAfterItsDelayThenAbandoned()
    {
        // Zero and one attempts both wait 5 minutes, two wait 15, and from some point up to 9 the
        // delay is capped at 1440 minutes, one day, which 50 attempts also get.
        Assert.Equal([5, 5, 15, 1440, 1440], new[] { 0, 1, 2, 9, 50 }.Select(attempts => Static<TimeSpan>("GetRetryDelay", attempts).TotalMinutes));
        await SettingsAsync(settings => settings.MaxAttempts = 2);
        var account = await GetAccountAsync();
        var (order, record) = await Host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation); //SKU-1 is no line of that order
        await ShipAsync(order, "6A123");

        // The first try fails at the API because the shipped SKU does not match the order.
        await Manager.ShipRecordsAsync(account, await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, 50), new ManoManoRunResult());

        Assert.Equal((ManoManoShipmentStatus.Failed, 1), (record.ShipmentStatus, record.ShipmentAttempts));
        Assert.Equal("[INVALID_PRODUCT] Product SKU-1 x2 does not match a line of order M250001002.", record.LastError);
        // After one attempt the next one is set about 5 minutes ahead.
        Assert.InRange(record.NextShipmentAttemptOnUtc!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
        Assert.Empty(await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, 50));
        // Six minutes on, the record is due again.
        var due = await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow.AddMinutes(6), 50);

        var result = new ManoManoRunResult();
        await Manager.ShipRecordsAsync(account, due, result);

        Assert.Equal((1, 1), (result.Processed, result.Failed));
        // The second failure reaches MaxAttempts 2, so the record is abandoned and its retry time
        // is cleared.
        Assert.Equal((ManoManoShipmentStatus.Abandoned, 2, null), (record.ShipmentStatus, record.ShipmentAttempts, record.NextShipmentAttemptOnUtc));
        Assert.Contains("ManoMano shipment not sent after 2 attempts: [INVALID_PRODUCT]", Notes(order.Id));
        // Abandoned records stay out of the queue even two days later, and nothing was declared at
        // the API.
        Assert.Empty(await Orders.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow.AddDays(2), 50));
        Assert.Empty(ApiOrder("M250001002").Shippings);
    }

    [Theory]
    [InlineData("shipped", ManoManoShipmentStatus.Pending)]
    [InlineData("not shipped", ManoManoShipmentStatus.Failed)]
    [InlineData("nothing to declare", ManoManoShipmentStatus.NotRequired)]
    [InlineData("already sent", ManoManoShipmentStatus.Sent)]
    [InlineData("account sends no shipments", ManoManoShipmentStatus.Failed)]
    public async Task OnlyAShippedShipmentOfAnOrderToDeclareIsQueued(string situation, ManoManoShipmentStatus expected)
    {
        var (order, record) = await Host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation);
        // Every situation other than these two starts from a failed shipment.
        record.ShipmentStatus = situation switch
        {
            "nothing to declare" => ManoManoShipmentStatus.NotRequired,
            "already sent" => ManoManoShipmentStatus.Sent,
            _ => ManoManoShipmentStatus.Failed
        };
        // Two earlier attempts, so a reset to zero shows that the record was queued again.
        record.ShipmentAttempts = 2;
        (await GetAccountAsync()).UploadShipments = situation != "account sends no shipments";
        // The shipment is left unshipped so that QueueShipmentAsync below is the only call that
        // can queue it.
        var shipment = await ShipAsync(order, "6A123", ship: false);
        shipment.ShippedDateUtc = situation == "not shipped" ? null : DateTime.UtcNow;

        await Manager.QueueShipmentAsync(shipment);

        // Only the row with a failed shipment, a ship date and uploads switched on goes back to
        // Pending with its attempts reset; every other row keeps status and attempts.
        Assert.Equal((expected, expected == ManoManoShipmentStatus.Pending ? 0 : 2), (record.ShipmentStatus, record.ShipmentAttempts));
    }

    [Theory]
    [InlineData("item sent", "Commande ManoMano M250001001 deja expediee, non annulee chez ManoMano.")]
    [InlineData("shipped", "Commande ManoMano M250001001 deja expediee, non annulee chez ManoMano.")]
    [InlineData("cancellations off", "Commande ManoMano M250001001 non annulee chez ManoMano.")]
    [InlineData("no API key", "Commande ManoMano M250001001 non annulee chez ManoMano.")]
    [InlineData("already refunded", null)]
    public async Task CancelledStoreOrderStopsBeforeTheLicenceCheckWhenManoManoHasNothingToCancel(string situation, string note)
    {
        // A shipped or refunded ManoMano status, an item already sent, cancellations turned off or
        // an empty API key each give ManoMano nothing to cancel.
        var (order, record) = await Host.PlaceOrderAsync("M250001001", situation switch { "shipped" => "SHIPPED", "already refunded" => "REFUNDED", _ => "PENDING" });
        Table<ManoManoOrderItem>().Single().QuantitySent = situation == "item sent" ? 1 : 0;
        var account = await GetAccountAsync();
        account.CancelOnManoMano = situation != "cancellations off";
        account.ApiKey = situation == "no API key" ? "" : account.ApiKey;

        await Manager.OrderUpdatedAsync(order);

        // In every row the record leaves shipment processing.
        Assert.Equal(ManoManoShipmentStatus.NotRequired, record.ShipmentStatus);
        var notes = Notes(order.Id);
        Assert.DoesNotContain("licence", notes);
        // Compares all but the note's last character, after the [ManoMano] prefix; with no note
        // expected, the empty prefix always matches.
        Assert.StartsWith(note == null ? "" : "[ManoMano] " + note[..^1], notes);
        // At most one note, and none for an order already refunded.
        Assert.Equal(note == null ? 0 : 1, Table<OrderNote>().Count());
        // None of these rows reaches the API.
        Assert.Equal("PENDING", ApiOrder("M250001001").Status);
    }

    [Fact]
    public async Task AFullPageWithAnOrderWithoutReferenceIsFollowedByTheNextPage()
    {
        // Api.Orders is changed only while Api.Sync is held, the lock that guards it.
        lock (Api.Sync)
            for (var i = 0; i < ManoManoDefaults.OrdersPageSize; i++)
            {
                var data = ApiOrder("M250001003").Data.DeepClone().AsObject();
                (data["order_reference"], data["status"], data["status_updated_at"]) = (i == 0 ? " " : $"M25900{i:D4}", "REFUSED", ManoManoApi.ManoManoApiState.FormatDate(DateTime.UtcNow.AddDays(-2)));
                Api.Orders.Add(new ManoManoApi.StubOrder(data));
            }

        await ImportAsync(await AccountAsync());

        // Importing M250001001 shows that paging went on past the full page in spite of the blank
        // reference.
        Assert.Equal(ManoManoOrderImportStatus.Imported, Record("M250001001").ImportStatus);
    }

    [Theory]
    [InlineData("REFUSED", false, "canceled and therefore unsupported order status (REFUSED)")]
    [InlineData("PREPARATION", true, "order does not belong to ManoMano marketplace")]
    [InlineData("PREPARATION", false, "is out of scope")]
    [InlineData("WAITING_PAYMENT", false, null)]
    [InlineData("REMORSE_PERIOD", false, null)]
    public async Task NewOrderIsSkippedForItsStatusOriginOrDate(string status, bool mmf, string reason)
    {
        var account = await AccountAsync(account =>
        {
            // MMF import is turned off only for the MMF row, so no other row is skipped for its
            // origin.
            account.ImportMmfOrders = !mmf;
            // The other rows clear the window, so only the date row can be skipped for its date.
            account.ImportOrdersFromUtc = reason == "is out of scope" ? DateTime.UtcNow.AddDays(-1) : null;
        });
        var data = await ApiOrderDataAsync(account, "M250001003");
        (data.Status, data.IsMmf) = (status, mmf);

        var result = await ImportOneAsync(account, data);

        Assert.Equal((1, 1, 0), (result.Processed, result.Skipped, result.Succeeded));
        Assert.Empty(Table<Order>());
        // A skip with a reason keeps a record; the waiting-payment and remorse-period orders leave
        // no record, so a later run sees them as new.
        Assert.Equal(reason != null, Table<ManoManoOrder>().Any());
        if (reason != null)
        {
            var record = Record("M250001003");
            Assert.Equal((ManoManoOrderImportStatus.Skipped, ManoManoShipmentStatus.NotRequired), (record.ImportStatus, record.ShipmentStatus));
            Assert.EndsWith(reason, record.LastError);

            //a skipped order keeps its ManoMano status up to date and stays skipped
            data.Status = "SHIPPED";
            Assert.Equal(1, (await ImportOneAsync(account, data, record)).Skipped);
            Assert.Equal(("SHIPPED", ManoManoOrderImportStatus.Skipped), (record.ManoManoStatus, record.ImportStatus));
        }
    }
}
