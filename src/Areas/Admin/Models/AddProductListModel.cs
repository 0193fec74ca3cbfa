using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Represents a paging list of products available for adding to MANO MANO
/// </summary>
public record AddProductListModel : BasePagedListModel<AddProductModel>
{
}
