using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models
{
    /// <summary>
    /// Offer list model for admin area
    /// </summary>
    public record OfferListModel : BasePagedListModel<OfferModel>
    {
    }
}
