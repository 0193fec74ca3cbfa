using Nop.Core;
using System;

namespace MelveVo.Plugin.Marketplace.ManoMano.Domain;

/// <summary>
/// Represents a product or product combination linked to a ManoMano catalog line
/// </summary>
public class ManoManoOffer : BaseEntity
{
    /// <summary>
    /// Gets or sets the parent account identifier
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano seller reference including the optional prefix
    /// </summary>
    public string Reference { get; set; }

    /// <summary>
    /// Gets or sets the selected product key value without prefix
    /// </summary>
    public string ProductKeyValue { get; set; }

    /// <summary>
    /// Gets or sets the nopCommerce product identifier
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the product attribute combination identifier
    /// </summary>
    public int? ProductAttributeCombinationId { get; set; }

    /// <summary>
    /// Gets or sets the normalized 13-digit GTIN or ASIN-marked barcode
    /// </summary>
    public string Ean { get; set; }

    /// <summary>
    /// Gets or sets the normalized platform currency amount
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// Gets or sets the normalized platform currency retail price
    /// </summary>
    public decimal? RetailPrice { get; set; }

    /// <summary>
    /// Gets or sets the requested offer quantity
    /// </summary>
    public int Stock { get; set; }

    /// <summary>
    /// Gets or sets the effective offer weight in the configured offer measure unit
    /// </summary>
    public decimal Weight { get; set; }

    /// <summary>
    /// Gets or sets the hash of the outbound offer data
    /// </summary>
    public string DataHash { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano offer identifier returned by the Offers API
    /// </summary>
    public string OfferIdentifier { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the offer is deactivated
    /// </summary>
    public bool Deactivated { get; set; }

    /// <summary>
    /// Gets or sets the last synchronization result message
    /// </summary>
    public string LastSyncMessage { get; set; }

    /// <summary>
    /// Gets or sets the last synchronization attempt date and time in UTC
    /// </summary>
    public DateTime? LastSyncDateUtc { get; set; }
}
