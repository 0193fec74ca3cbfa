using Nop.Core;

namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents an item of a ManoMano order
/// </summary>
public class ManoManoOrderItem : BaseEntity
{
    /// <summary>
    /// Gets or sets the ManoMano order record identifier
    /// </summary>
    public int ManoManoOrderId { get; set; }

    /// <summary>
    /// Gets or sets the store order item identifier
    /// </summary>
    public int OrderItemId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano seller SKU
    /// </summary>
    public string SellerSku { get; set; }

    /// <summary>
    /// Gets or sets the product title
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the ordered quantity
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>
    /// Gets or sets the quantity declared as shipped
    /// </summary>
    public int QuantitySent { get; set; }

    /// <summary>
    /// Gets or sets the carrier chosen by the buyer
    /// </summary>
    public string Carrier { get; set; }

    /// <summary>
    /// Gets or sets the unit price including tax in the order currency
    /// </summary>
    public decimal UnitPriceInclTax { get; set; }

    /// <summary>
    /// Gets or sets the unit price excluding tax in the order currency
    /// </summary>
    public decimal UnitPriceExclTax { get; set; }

    /// <summary>
    /// Gets or sets the VAT rate
    /// </summary>
    public decimal VatRate { get; set; }
}
