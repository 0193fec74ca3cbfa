using Nop.Core;

namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents a ManoMano seller account linked to a store
/// </summary>
public class ManoManoAccount : BaseEntity
{
    /// <summary>
    /// Gets or sets the account name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the account is active
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the display order
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano platform code
    /// </summary>
    public string Platform { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano seller contract identifier
    /// </summary>
    public long SellerContractId { get; set; }

    /// <summary>
    /// Gets or sets the API key
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the sandbox environment is used
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Gets or sets the offer mode identifier
    /// </summary>
    public int OfferModeId { get; set; }

    /// <summary>
    /// Gets or sets the product key identifier
    /// </summary>
    public int ProductKeyId { get; set; }

    /// <summary>
    /// Gets or sets the seller reference prefix
    /// </summary>
    public string ReferencePrefix { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano carrier grid name
    /// </summary>
    public string CarrierGridName { get; set; }

    /// <summary>
    /// Gets or sets the minimum shipping time in days
    /// </summary>
    public int ShippingTimeMin { get; set; }

    /// <summary>
    /// Gets or sets the maximum shipping time in days
    /// </summary>
    public int ShippingTimeMax { get; set; }

    /// <summary>
    /// Gets or sets the weight used when a product has none
    /// </summary>
    public decimal DefaultWeight { get; set; }

    /// <summary>
    /// Gets or sets the eco participation amount (France)
    /// </summary>
    public decimal EcoParticipation { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the retail price is sent
    /// </summary>
    public bool SendRetailPrice { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether prices are uploaded
    /// </summary>
    public bool UploadPrices { get; set; }

    /// <summary>
    /// Gets or sets the price markup percentage
    /// </summary>
    public decimal PriceMarkupPercent { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether stocks are uploaded
    /// </summary>
    public bool UploadStock { get; set; }

    /// <summary>
    /// Gets or sets the stock kept back from ManoMano
    /// </summary>
    public int StockReserve { get; set; }

    /// <summary>
    /// Gets or sets the maximum stock sent to ManoMano; 0 for no limit
    /// </summary>
    public int MaxStock { get; set; }

    /// <summary>
    /// Gets or sets the stock sent for products whose inventory is not tracked
    /// </summary>
    public int DefaultStock { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether orders are imported
    /// </summary>
    public bool ImportOrders { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the oldest order to import
    /// </summary>
    public DateTime? ImportOrdersFromUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last completed order import
    /// </summary>
    public DateTime? LastOrdersSyncUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether pending orders are accepted automatically
    /// </summary>
    public bool AutoAcceptOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether orders fulfilled by ManoMano are imported
    /// </summary>
    public bool ImportMmfOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether one customer is used for all orders
    /// </summary>
    public bool UseOneCustomerForAllOrders { get; set; }

    /// <summary>
    /// Gets or sets the email of the customer used for all orders
    /// </summary>
    public string VirtualCustomerEmail { get; set; }

    /// <summary>
    /// Gets or sets the unknown product behaviour identifier
    /// </summary>
    public int UnknownProductBehaviourId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether cancelled store orders are cancelled on ManoMano
    /// </summary>
    public bool CancelOnManoMano { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether shipments are sent to ManoMano
    /// </summary>
    public bool UploadShipments { get; set; }

    /// <summary>
    /// Gets or sets the carrier sent when no mapping matches
    /// </summary>
    public string DefaultCarrier { get; set; }

    /// <summary>
    /// Gets or sets the carrier mapping lines (shipping method=carrier|tracking URL)
    /// </summary>
    public string CarrierMapping { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the account creation
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last account update
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the offer mode
    /// </summary>
    public OfferMode OfferMode
    {
        get => (OfferMode)OfferModeId;
        set => OfferModeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the product key
    /// </summary>
    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    /// <summary>
    /// Gets or sets the unknown product behaviour
    /// </summary>
    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }
}
