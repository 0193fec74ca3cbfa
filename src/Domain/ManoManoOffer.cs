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
    public int CombinationId { get; set; }

    /// <summary>
    /// Gets or sets the normalized 13-digit GTIN or ASIN-marked barcode
    /// </summary>
    public string Ean { get; set; }

    /// <summary>
    /// Gets or sets the normalized platform currency amount
    /// </summary>
    public decimal? LastPrice { get; set; }

    /// <summary>
    /// Gets or sets the normalized platform currency retail price
    /// </summary>
    public decimal? LastRetailPrice { get; set; }

    /// <summary>
    /// Gets or sets the requested offer quantity
    /// </summary>
    public int? LastStock { get; set; }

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

    /// <summary>
    /// Gets or sets the offer status identifier
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano product identifier found by the EAN search
    /// </summary>
    public long? Mmid { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano catalog title found by the EAN search
    /// </summary>
    public string CatalogTitle { get; set; }

    /// <summary>
    /// Gets or sets the number of failed attempts
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the next attempt
    /// </summary>
    public DateTime? NextAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the last reasons reported by ManoMano (JSON)
    /// </summary>
    public string LastReasons { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the offer is online on ManoMano
    /// </summary>
    public bool IsOnline { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano offer status
    /// </summary>
    public string ManoManoStatus { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano public product identifier
    /// </summary>
    public long? IdMe { get; set; }

    /// <summary>
    /// Gets or sets the ManoMano public product link
    /// </summary>
    public string IdMeLink { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last submission to ManoMano
    /// </summary>
    public DateTime? SubmittedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last status check
    /// </summary>
    public DateTime? LastStatusCheckUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the record creation
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time in UTC of the last record update
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the offer status
    /// </summary>
    public ManoManoOfferStatus Status
    {
        get => (ManoManoOfferStatus)StatusId;
        set => StatusId = (int)value;
    }
}
