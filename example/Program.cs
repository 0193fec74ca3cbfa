// The example host: starts the plugin as nopCommerce does and runs each of its entry points once.
using ManoMano.Example;
using MelveVo.Plugin.Marketplace.ManoMano;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;

// await using disposes the host when the program ends, which stops the local API server and closes
// the database.
await using var host = await ExampleHost.StartAsync(args);
// Api is null when ManoMano:ApiUrl named an external server, so "external" is printed instead of
// an address.
Console.WriteLine($"ManoMano API replacement: {host.Api?.BaseAddress.ToString() ?? "external"}");
Console.WriteLine("Schema: " + string.Join(", ", await host.GetSchemaAsync()));
Console.WriteLine("Installed tasks: " + string.Join(", ", (await host.Get<IScheduleTaskService>().GetAllTasksAsync()).Select(task => task.Name)));

var manager = host.Get<ManoManoManager>();
// First throws if no account exists. This works because StartAsync installs and seeds by default,
// which inserts one account.
var account = (await host.Get<ManoManoAccountService>().GetAllAccountsAsync(true)).First();
var connection = await manager.TestConnectionAsync(account);
Console.WriteLine($"Test connection: {connection.Message ?? connection.Error} {connection.Warning}");

// Ids 1 to 4 are the four seeded products, including the bit set with its combination and the
// gloves without GTIN.
var (queued, errors) = await manager.EnqueueProductsAsync(account.Id, [1, 2, 3, 4]);
Console.WriteLine($"Queued offer rows: {queued}; errors: {string.Join(" | ", errors)}");

// Two orders: one in preparation, to be shipped below, and one pending, with no acceptance time,
// to be cancelled below.
var (shippedOrder, shippedRecord) = await host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation);
var (cancelledOrder, cancelledRecord) = await host.PlaceOrderAsync("M250001001", ManoManoDefaults.OrderStatusPending);

var runner = host.Get<IScheduleTaskRunner>();
foreach (var task in await host.Get<IScheduleTaskService>().GetAllTasksAsync())
{
    // forceRun runs every task once regardless of its schedule. LastError stays null on success,
    // so "done" is printed.
    await runner.ExecuteAsync(task, forceRun: true);
    Console.WriteLine($"Task {task.Name}: {runner.LastError ?? "done"}");
}

var shipment = new Shipment { OrderId = shippedOrder.Id, TrackingNumber = "6A12345678901", CreatedOnUtc = DateTime.UtcNow };
var shipmentService = host.Get<IShipmentService>();
await shipmentService.InsertShipmentAsync(shipment);
var orderItem = (await host.Get<IOrderService>().GetOrderItemsAsync(shippedOrder.Id)).First();
// The shipment covers the whole quantity of the order's first item, so it ships that item in full.
await shipmentService.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = orderItem.Id, Quantity = orderItem.Quantity });
await host.Get<IOrderProcessingService>().ShipAsync(shipment, false);
Console.WriteLine($"Shipment shipped: ManoMano order {shippedRecord.OrderReference} shipment status {shippedRecord.ShipmentStatus}");

// The order is cancelled without notifying the customer, and the last note of the order is printed
// afterwards.
await host.Get<IOrderProcessingService>().CancelOrderAsync(cancelledOrder, false);
var notes = await host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(cancelledOrder.Id);
Console.WriteLine($"Order cancelled: ManoMano order {cancelledRecord.OrderReference} shipment status {cancelledRecord.ShipmentStatus}; note: {notes.LastOrDefault()?.Note}");

// The panels below render only what these permissions allow.
host.GrantPermissions("Marketplace.ManoMano.Orders.View", "Marketplace.ManoMano.Orders.Accept", ManoManoPermissions.ManageConnections);
Console.WriteLine("Order panel:");
Console.WriteLine(await host.RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = shippedOrder.Id }));
Console.WriteLine("Product panel:");
// Product 3 is the drill bit set, the seeded product that has an attribute combination.
Console.WriteLine(await host.RenderWidgetZoneAsync(AdminWidgetZones.ProductDetailsBlock, new ProductModel { Id = 3 }));
// Counts every ManoMano log record written by the steps above.
Console.WriteLine($"ManoMano log records: {host.Get<IRepository<ManoManoLog>>().Table.Count()}");
