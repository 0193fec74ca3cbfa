using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents the ManoMano log service
/// </summary>
public class ManoManoLogService
{
    #region Fields

    protected readonly IRepository<ManoManoLog> _logRepository;

    #endregion

    #region Ctor

    public ManoManoLogService(IRepository<ManoManoLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Shortens a text to the maximum length
    /// </summary>
    /// <param name="value">Text</param>
    /// <param name="maxLength">Maximum length</param>
    public static string Truncate(string value, int maxLength)
    {
        return string.IsNullOrEmpty(value) || value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Writes a log record
    /// </summary>
    /// <param name="account">Account; null when the record is not related to an account</param>
    /// <param name="logType">Log type</param>
    /// <param name="logLevel">Log level</param>
    /// <param name="message">Message</param>
    /// <param name="details">Details</param>
    /// <param name="orderId">Store order identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="reference">ManoMano reference (seller SKU or order reference)</param>
    public virtual async Task LogAsync(ManoManoAccount account, ManoManoLogType logType, ManoManoLogLevel logLevel, string message,
        string details = null, int orderId = 0, int productId = 0, string reference = null)
    {
        await _logRepository.InsertAsync(new ManoManoLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            ProductId = productId,
            Sku = CommonHelper.EnsureMaximumLength(reference, 400),
            Message = CommonHelper.EnsureMaximumLength(message, 4000),
            Details = Truncate(details, ManoManoDefaults.MaxLoggedBodyLength),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Deletes the log records created before the date
    /// </summary>
    /// <param name="olderThanUtc">Date and time in UTC</param>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    /// <summary>
    /// Counts the log records of a store order
    /// </summary>
    /// <param name="orderId">Store order identifier</param>
    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    /// <summary>
    /// Counts the log records of a product
    /// </summary>
    /// <param name="productId">Product identifier</param>
    public virtual async Task<int> CountByProductAsync(int productId)
    {
        return await _logRepository.Table.CountAsync(log => log.ProductId == productId);
    }

    #endregion
}
