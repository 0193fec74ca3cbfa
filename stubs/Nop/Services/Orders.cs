// Stand-in for nopCommerce (the host): order, order processing (cancel, ship), custom number and shipment services.
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Shipping;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);
        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => _orderItemRepository.GetAllAsync(q => q.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));
        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);
        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) => _orderNoteRepository.GetAllAsync(q => q.Where(n => n.OrderId == orderId).OrderBy(n => n.Id));
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public interface IOrderProcessingService
    {
        bool CanCancelOrder(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IOrderService _orderService;
        private readonly IShipmentService _shipmentService;

        public OrderProcessingService(IEventPublisher eventPublisher, IOrderService orderService, IShipmentService shipmentService)
        {
            _eventPublisher = eventPublisher;
            _orderService = orderService;
            _shipmentService = shipmentService;
        }

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
        public bool CanCancelOrder(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            return order.OrderStatus != OrderStatus.Cancelled;
        }

        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (!CanCancelOrder(order))
                throw new NopException("Cannot do cancel for order.");

            // notifyCustomer is ignored here: only the status, a note and the event change.
            // nopCommerce also notifies the customer when the flag is true and reverses the
            // order's stock and other effects.
            order.OrderStatus = OrderStatus.Cancelled;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been cancelled");
            await _eventPublisher.PublishAsync(new OrderCancelledEvent(order));
        }

        public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            ArgumentNullException.ThrowIfNull(shipment);
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
            if (shipment.ShippedDateUtc.HasValue)
                throw new NopException("This shipment is already shipped");

            // notifyCustomer is ignored here as well, while nopCommerce sends the customer a
            // shipment notice when it is true.
            shipment.ShippedDateUtc = DateTime.UtcNow;
            await _shipmentService.UpdateShipmentAsync(shipment);

            //the order is shipped when every item quantity is covered by shipped shipments
            var shipped = new Dictionary<int, int>();
            foreach (var sent in await _shipmentService.GetShipmentsByOrderIdAsync(order.Id, shipped: true))
            foreach (var item in await _shipmentService.GetShipmentItemsByShipmentIdAsync(sent.Id))
                shipped[item.OrderItemId] = shipped.GetValueOrDefault(item.OrderItemId) + item.Quantity;

            var allShipped = (await _orderService.GetOrderItemsAsync(order.Id)).All(item => shipped.GetValueOrDefault(item.Id) >= item.Quantity);
            order.ShippingStatus = allShipped ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
            await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        }
    }

    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }

    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        /// <summary>
        /// This always returns the order id as text. nopCommerce applies the store's custom order
        /// number mask when one is set.
        /// </summary>
        public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null);
        Task InsertShipmentAsync(Shipment shipment);
        Task UpdateShipmentAsync(Shipment shipment);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
    }

    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null) =>
            _shipmentRepository.GetAllAsync(q => q.Where(s => s.OrderId == orderId && (shipped == null || s.ShippedDateUtc.HasValue == shipped.Value)).OrderBy(s => s.Id));
        public Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);
        public Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);
        public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
            _shipmentItemRepository.GetAllAsync(q => q.Where(i => i.ShipmentId == shipmentId).OrderBy(i => i.Id));
        public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
    }
}
