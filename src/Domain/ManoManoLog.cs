using Nop.Core;

namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents a ManoMano log record
/// </summary>
public class ManoManoLog : BaseEntity
{
    /// <summary>
    /// Gets or sets the account identifier; 0 when not related to an account
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the log type identifier
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the log level identifier
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the store order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the product identifier
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano reference (seller SKU or order reference)
    /// </summary>
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the message
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the details
    /// </summary>
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the record creation
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the log type
    /// </summary>
    public ManoManoLogType LogType
    {
        get => (ManoManoLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    public ManoManoLogLevel LogLevel
    {
        get => (ManoManoLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
