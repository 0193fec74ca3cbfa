namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents the product value used as the ManoMano seller reference
/// </summary>
public enum ProductKey
{
    /// <summary>
    /// Product or combination SKU
    /// </summary>
    Sku = 0,

    /// <summary>
    /// Product identifier
    /// </summary>
    Id = 1,

    /// <summary>
    /// Product or combination GTIN
    /// </summary>
    Gtin = 2,

    /// <summary>
    /// Product or combination manufacturer part number
    /// </summary>
    ManufacturerPartNumber = 3
}

/// <summary>
/// Represents the way products are added to the offer queue
/// </summary>
public enum OfferMode
{
    /// <summary>
    /// Products are queued by the administrator
    /// </summary>
    Manual = 0,

    /// <summary>
    /// Products are selected by the upload task
    /// </summary>
    Automatic = 1
}

/// <summary>
/// Represents what an order import does with a seller SKU that matches no product
/// </summary>
public enum UnknownProductBehaviour
{
    /// <summary>
    /// Create an unpublished placeholder product per unknown SKU
    /// </summary>
    CreateUnpublishedProduct = 0,

    /// <summary>
    /// Use one virtual product for all unknown SKUs
    /// </summary>
    UseOneVirtualProduct = 1,

    /// <summary>
    /// Skip the order
    /// </summary>
    SkipOrder = 2
}

/// <summary>
/// Represents the offer status
/// </summary>
public enum ManoManoOfferStatus
{
    /// <summary>
    /// Queued for the upload
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Sent, waiting for ManoMano processing
    /// </summary>
    Submitted = 10,

    /// <summary>
    /// Online on ManoMano
    /// </summary>
    Online = 20,

    /// <summary>
    /// Known by ManoMano, but not online
    /// </summary>
    Offline = 30,

    /// <summary>
    /// Failed, retried later
    /// </summary>
    Error = 40,

    /// <summary>
    /// Failed too often, not retried
    /// </summary>
    Abandoned = 50,

    /// <summary>
    /// Not uploaded for a reason
    /// </summary>
    Skipped = 60,

    /// <summary>
    /// Rejected by ManoMano
    /// </summary>
    Rejected = 70,

    /// <summary>
    /// Removed by the administrator
    /// </summary>
    Removed = 80
}

/// <summary>
/// Represents the order import status
/// </summary>
public enum ManoManoOrderImportStatus
{
    /// <summary>
    /// Imported as a store order
    /// </summary>
    Imported = 10,

    /// <summary>
    /// Not imported for a reason
    /// </summary>
    Skipped = 20,

    /// <summary>
    /// Import failed
    /// </summary>
    Failed = 30
}

/// <summary>
/// Represents the shipment status of a ManoMano order
/// </summary>
public enum ManoManoShipmentStatus
{
    /// <summary>
    /// No shipment has to be declared
    /// </summary>
    None = 0,

    /// <summary>
    /// No shipment has to be declared
    /// </summary>
    NotRequired = None,

    /// <summary>
    /// No shipment has to be declared
    /// </summary>
    NotApplicable = None,

    /// <summary>
    /// Waiting for a store shipment
    /// </summary>
    WaitingForShipment = 10,

    /// <summary>
    /// A store shipment is queued for sending
    /// </summary>
    Pending = 20,

    /// <summary>
    /// Sending failed, retried later
    /// </summary>
    Failed = 30,

    /// <summary>
    /// Sending failed too often, not retried
    /// </summary>
    Abandoned = 40,

    /// <summary>
    /// Some items are declared as shipped
    /// </summary>
    PartiallySent = 50,

    /// <summary>
    /// All items are declared as shipped
    /// </summary>
    Sent = 60,

    /// <summary>
    /// All items are declared as shipped
    /// </summary>
    Shipped = Sent,

    /// <summary>
    /// All items are declared as shipped
    /// </summary>
    ShippedByPlugin = Sent
}

/// <summary>
/// Represents the log record type
/// </summary>
public enum ManoManoLogType
{
    /// <summary>
    /// General information
    /// </summary>
    Info = 0,

    /// <summary>
    /// Connection test
    /// </summary>
    Connection = 10,

    /// <summary>
    /// Offer upload and status
    /// </summary>
    Offer = 20,

    /// <summary>
    /// Price and stock update
    /// </summary>
    PriceStock = 30,

    /// <summary>
    /// Order
    /// </summary>
    Order = 40,

    /// <summary>
    /// Order
    /// </summary>
    Orders = Order,

    /// <summary>
    /// Order import
    /// </summary>
    OrderImport = 50,

    /// <summary>
    /// Order acceptance
    /// </summary>
    Acceptance = 60,

    /// <summary>
    /// Order acceptance or cancellation at ManoMano
    /// </summary>
    Cancellation = 70,

    /// <summary>
    /// Store order cancellation
    /// </summary>
    OrderCancel = 80,

    /// <summary>
    /// Shipment declaration
    /// </summary>
    Shipment = 90
}

/// <summary>
/// Represents the log record level
/// </summary>
public enum ManoManoLogLevel
{
    /// <summary>
    /// Debug
    /// </summary>
    Debug = 0,

    /// <summary>
    /// Information
    /// </summary>
    Info = 10,

    /// <summary>
    /// Information
    /// </summary>
    Information = Info,

    /// <summary>
    /// Success
    /// </summary>
    Success = 20,

    /// <summary>
    /// Warning
    /// </summary>
    Warning = 30,

    /// <summary>
    /// Error
    /// </summary>
    Error = 40
}
