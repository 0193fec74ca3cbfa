/*
 * Holds one offer as a plain data record for the admin pages, with no behaviour of its own; the
 * base entity model supplies its identifier. Properties tagged with a resource display name take
 * their on-screen label from the localized string stored under that key, and untagged ones get no
 * label from this record.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models
{
    /// <summary>
    /// Offer model for admin area
    /// </summary>
    public record OfferModel : BaseNopEntityModel
    {
        #region Properties

        public int AccountId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Product")]
        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public int CombinationId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Ean")]
        public string Ean { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Reference")]
        public string Reference { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.ManoManoProduct")]
        public string Mmid { get; set; }

        public string CatalogTitle { get; set; }

        public string IdMe { get; set; }

        public string ProductUrl { get; set; }

        /// <summary>
        /// Numeric status kept alongside the text Status; this record does not tie the two
        /// together.
        /// </summary>
        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.IsOnline")]
        public bool IsOnline { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.ManoManoStatus")]
        public string ManoManoStatus { get; set; }

        /// <summary>
        /// Holds the price as text rather than a number, so whatever formatting it was given is
        /// carried along unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastPrice")]
        public string LastPrice { get; set; }

        /// <summary>
        /// Nullable so that having no stock figure is distinct from a stock of zero.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastStock")]
        public int? LastStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastError")]
        public string LastError { get; set; }

        public string LastReasons { get; set; }

        public int Attempts { get; set; }

        /// <summary>
        /// Nullable dates stay null until a value is assigned, unlike UpdatedOn, which defaults to
        /// DateTime.MinValue if never set.
        /// </summary>
        public DateTime? NextAttemptOn { get; set; }

        public DateTime? SubmittedOn { get; set; }

        public DateTime? LastStatusCheck { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        #endregion
    }
}
