using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents the ManoMano order service
/// </summary>
public class ManoManoOrderService
{
    #region Fields

    protected readonly IRepository<ManoManoOrder> _orderRepository;
    protected readonly IRepository<ManoManoOrderItem> _orderItemRepository;

    //the statuses after which nothing more happens to an order
    protected static readonly string[] _closedStatuses = [ManoManoDefaults.OrderStatusShipped, .. ManoManoDefaults.CancelledStatuses];

    #endregion

    #region Ctor

    public ManoManoOrderService(IRepository<ManoManoOrder> orderRepository, IRepository<ManoManoOrderItem> orderItemRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
    }

    #endregion

    #region Methods

    #region Orders

    /// <summary>
    /// Inserts an order record
    /// </summary>
    /// <param name="record">Order record</param>
    public virtual async Task InsertAsync(ManoManoOrder record)
    {
        await _orderRepository.InsertAsync(record);
    }

    /// <summary>
    /// Updates an order record
    /// </summary>
    /// <param name="record">Order record</param>
    public virtual async Task UpdateAsync(ManoManoOrder record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderRepository.UpdateAsync(record);
    }

    /// <summary>
    /// Deletes an order record with its items
    /// </summary>
    /// <param name="record">Order record</param>
    public virtual async Task DeleteAsync(ManoManoOrder record)
    {
        await _orderItemRepository.DeleteAsync(item => item.ManoManoOrderId == record.Id);
        await _orderRepository.DeleteAsync(record);
    }

    /// <summary>
    /// Gets the order records by identifiers
    /// </summary>
    /// <param name="recordIds">Record identifiers</param>
    public virtual async Task<IList<ManoManoOrder>> GetByIdsAsync(IList<int> recordIds)
    {
        return await _orderRepository.GetByIdsAsync(recordIds);
    }

    /// <summary>
    /// Gets the order record of a store order
    /// </summary>
    /// <param name="orderId">Store order identifier</param>
    public virtual async Task<ManoManoOrder> GetByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return null;

        return await _orderRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    /// <summary>
    /// Gets the order record by ManoMano order reference
    /// </summary>
    /// <param name="orderReference">ManoMano order reference</param>
    public virtual async Task<ManoManoOrder> GetByOrderReferenceAsync(string orderReference)
    {
        return await _orderRepository.Table.FirstOrDefaultAsync(record => record.OrderReference == orderReference);
    }

    /// <summary>
    /// Gets the order records by ManoMano order references
    /// </summary>
    /// <param name="orderReferences">ManoMano order references</param>
    /// <returns>Order records by reference</returns>
    public virtual async Task<IDictionary<string, ManoManoOrder>> GetByOrderReferencesAsync(IList<string> orderReferences)
    {
        var references = orderReferences.Select(reference => reference.Trim()).ToList();

        return (await _orderRepository.Table.Where(record => references.Contains(record.OrderReference)).ToListAsync())
            .ToDictionary(record => record.OrderReference);
    }

    /// <summary>
    /// Gets the imported orders still pending at ManoMano that can be accepted
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="maxAttempts">Orders with as many failed attempts are not loaded</param>
    /// <param name="limit">Maximum number of records</param>
    public virtual async Task<IList<ManoManoOrder>> GetOrdersToAcceptAsync(int accountId, int maxAttempts, int limit)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 && record.AcceptedOnUtc == null
                && record.ManoManoStatus == ManoManoDefaults.OrderStatusPending && record.AcceptAttempts < maxAttempts)
            .OrderBy(record => record.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders not closed yet that were not seen in the order list for a while
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="seenBeforeUtc">Orders seen after this date are not loaded</param>
    /// <param name="limit">Maximum number of records</param>
    public virtual async Task<IList<ManoManoOrder>> GetOrdersToReconcileAsync(int accountId, DateTime seenBeforeUtc, int limit)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 && !_closedStatuses.Contains(record.ManoManoStatus)
                && (record.LastSeenOnUtc == null || record.LastSeenOnUtc < seenBeforeUtc))
            .OrderBy(record => record.LastSeenOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders whose shipments are queued or partially sent, and the failed ones whose next attempt is due
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="utcNow">Current date and time in UTC</param>
    /// <param name="limit">Maximum number of records</param>
    public virtual async Task<IList<ManoManoOrder>> GetOrdersForShipmentAsync(int accountId, DateTime utcNow, int limit)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0
                && (record.ShipmentStatusId == (int)ManoManoShipmentStatus.Pending || record.ShipmentStatusId == (int)ManoManoShipmentStatus.PartiallySent
                    || record.ShipmentStatusId == (int)ManoManoShipmentStatus.Failed && record.NextShipmentAttemptOnUtc <= utcNow))
            .OrderBy(record => record.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the closed orders whose personal data are to be deleted
    /// </summary>
    /// <param name="closedBeforeUtc">Orders closed after this date are not loaded</param>
    /// <param name="limit">Maximum number of records</param>
    public virtual async Task<IList<ManoManoOrder>> GetOrdersForPiiCleanupAsync(DateTime closedBeforeUtc, int limit)
    {
        return await _orderRepository.Table
            .Where(record => record.OrderId > 0 && record.PiiDeletedOnUtc == null && _closedStatuses.Contains(record.ManoManoStatus)
                && (record.StatusUpdatedUtc ?? record.UpdatedOnUtc) < closedBeforeUtc)
            .OrderBy(record => record.Id)
            .Take(limit)
            .ToListAsync();
    }

    #endregion

    #region Items

    /// <summary>
    /// Gets the items of an order record
    /// </summary>
    /// <param name="recordId">Order record identifier</param>
    public virtual async Task<IList<ManoManoOrderItem>> GetItemsAsync(int recordId)
    {
        return await _orderItemRepository.Table.Where(item => item.ManoManoOrderId == recordId).OrderBy(item => item.Id).ToListAsync();
    }

    /// <summary>
    /// Inserts an order item
    /// </summary>
    /// <param name="item">Order item</param>
    public virtual async Task InsertItemAsync(ManoManoOrderItem item)
    {
        await _orderItemRepository.InsertAsync(item);
    }

    /// <summary>
    /// Updates an order item
    /// </summary>
    /// <param name="item">Order item</param>
    public virtual async Task UpdateItemAsync(ManoManoOrderItem item)
    {
        await _orderItemRepository.UpdateAsync(item);
    }

    #endregion

    #endregion
}
