/*
 * Carries the filter values for an admin offer search plus the option lists that its select
 * controls are built from, while paging fields come from the base search model.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models
{
    /// <summary>
    /// Offer search model for admin area
    /// </summary>
    public record OfferSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// Starting every list empty lets code add options or a view render them without checking
        /// for null.
        /// </summary>
        public OfferSearchModel()
        {
            AvailableAccounts = [];
            AvailableStatuses = [];
            AvailableCategories = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// Like StatusId and CategoryId, an unset value stays 0, the int default.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Search.Account")]
        public int AccountId { get; set; }

        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Search.Status")]
        public int StatusId { get; set; }

        public IList<SelectListItem> AvailableStatuses { get; set; }

        /// <summary>
        /// Null when no text is supplied.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Search.SearchText")]
        public string SearchText { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Search.Category")]
        public int CategoryId { get; set; }

        public IList<SelectListItem> AvailableCategories { get; set; }

        #endregion
    }
}
