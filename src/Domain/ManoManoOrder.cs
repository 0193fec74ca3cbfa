using Nop.Core;

namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents a ManoMano order known to the plugin
/// </summary>
public class ManoManoOrder : BaseEntity
{
    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano order reference
    /// </summary>
    public string OrderReference { get; set; }

    /// <summary>
    /// Gets or sets the store order identifier; 0 when not imported
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano platform code
    /// </summary>
    public string Platform { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano order status
    /// </summary>
    public string ManoManoStatus { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order is fulfilled by ManoMano
    /// </summary>
    public bool IsMmf { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order is a B2B order
    /// </summary>
    public bool IsB2b { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC the order was placed
    /// </summary>
    public DateTime? OrderPlacedUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last ManoMano status change
    /// </summary>
    public DateTime? StatusUpdatedUtc { get; set; }

    /// <summary>
    /// Gets or sets the import status identifier
    /// </summary>
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the shipment status identifier
    /// </summary>
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC the order was accepted
    /// </summary>
    public DateTime? AcceptedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the number of failed acceptance attempts
    /// </summary>
    public int AcceptAttempts { get; set; }

    /// <summary>
    /// Gets or sets the number of failed shipment attempts
    /// </summary>
    public int ShipmentAttempts { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the next shipment attempt
    /// </summary>
    public DateTime? NextShipmentAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC the order was last seen at ManoMano
    /// </summary>
    public DateTime? LastSeenOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC the personal data were deleted
    /// </summary>
    public DateTime? PiiDeletedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the record creation
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last record update
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the import status
    /// </summary>
    public ManoManoOrderImportStatus ImportStatus
    {
        get => (ManoManoOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    /// <summary>
    /// Gets or sets the shipment status
    /// </summary>
    public ManoManoShipmentStatus ShipmentStatus
    {
        get => (ManoManoShipmentStatus)ShipmentStatusId;
        set => ShipmentStatusId = (int)value;
    }
}
