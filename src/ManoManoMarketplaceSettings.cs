using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class ManoManoMarketplaceSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether debug messages (API calls) are written to the log
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the number of failed attempts after which an offer, an acceptance or a shipment is abandoned
    /// </summary>
    public int MaxAttempts { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of offers uploaded per account and run
    /// </summary>
    public int OffersPerRun { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of price and stock updates per account and run
    /// </summary>
    public int PriceStockPerRun { get; set; }

    /// <summary>
    /// Gets or sets the number of days the log records are kept; 0 to keep them
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of days after which the personal data of closed orders are deleted; 0 to keep them
    /// </summary>
    public int PiiRetentionDays { get; set; }
}
