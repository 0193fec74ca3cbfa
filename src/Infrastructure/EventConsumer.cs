using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.ManoMano.Infrastructure;

/// <summary>
/// Represents the plugin event consumer
/// </summary>
public class EventConsumer : IConsumer<OrderCancelledEvent>, IConsumer<ShipmentSentEvent>
{
    #region Fields

    protected readonly ManoManoManager _manoManoManager;

    #endregion

    #region Ctor

    public EventConsumer(ManoManoManager manoManoManager)
    {
        _manoManoManager = manoManoManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handles the order cancelled event: the ManoMano order is refused or refunded
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _manoManoManager.OrderUpdatedAsync(eventMessage.Order);
    }

    /// <summary>
    /// Handles the shipment sent event: the ManoMano order is queued for the shipment sending
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _manoManoManager.QueueShipmentAsync(eventMessage.Shipment);
    }

    #endregion
}
