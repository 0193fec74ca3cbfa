using ManoMano.Example;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The plugin as the host starts it: registration, schedule tasks, event consumer, widgets
/// </summary>
public class StartTests : PluginTest
{
    [Fact]
    public async Task EachScheduleTaskRunsAndReportsTheLicenceRefusalToTheHost()
    {
        var runner = Host.Get<IScheduleTaskRunner>();
        var tasks = await Host.Get<IScheduleTaskService>().GetAllTasksAsync();

        Assert.Equal(4, tasks.Count);
        foreach (var task in tasks)
        {
            await runner.ExecuteAsync(task, forceRun: true);
            Assert.Contains("licence", runner.LastError);
            Assert.NotNull(task.LastStartUtc);
        }
    }

    [Fact]
    public async Task ShippedStoreShipmentQueuesItsManoManoOrder()
    {
        var (order, record) = await Host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation);
        var shipment = new Shipment { OrderId = order.Id, TrackingNumber = "6A1", CreatedOnUtc = DateTime.UtcNow };
        await Host.Get<IShipmentService>().InsertShipmentAsync(shipment);

        await Host.Get<IOrderProcessingService>().ShipAsync(shipment, false);

        Assert.Equal(ManoManoShipmentStatus.Pending, (await Host.Get<ManoManoOrderService>().GetByIdsAsync([record.Id])).Single().ShipmentStatus);
    }

    [Fact]
    public async Task CancelledStoreOrderReachesTheManagerThroughTheConsumer()
    {
        var (order, record) = await Host.PlaceOrderAsync("M250001001", ManoManoDefaults.OrderStatusPending);

        await Host.Get<IOrderProcessingService>().CancelOrderAsync(order, false);

        Assert.Equal(ManoManoShipmentStatus.NotRequired, record.ShipmentStatus);
        var notes = await Host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        Assert.Contains(notes, note => note.Note.Contains("licence"));
    }

    [Fact]
    public async Task OrderDetailsZoneRendersThePanelView()
    {
        var (order, _) = await Host.PlaceOrderAsync("M250001002", ManoManoDefaults.OrderStatusPreparation);
        Host.GrantPermissions("Marketplace.ManoMano.Orders.View");

        var html = await Host.RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = order.Id });

        Assert.Contains("M250001002", html);
        Assert.Contains("SKU-1", html);
    }

    [Fact]
    public async Task TestConnectionReadsTheSellersOffersAndOrders()
    {
        var (message, error, _) = await Manager.TestConnectionAsync(await GetAccountAsync());

        Assert.Null(error);
        Assert.Contains("seller 1000123", message);
        Assert.Contains("orders 5", message);
        Assert.Contains(Host.Get<IRepository<ManoManoLog>>().Table, log => log.LogType == ManoManoLogType.Connection && log.LogLevel == ManoManoLogLevel.Success);
    }
}
