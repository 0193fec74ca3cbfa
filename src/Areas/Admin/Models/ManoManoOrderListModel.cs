using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Reprezentuje model listy zamówień ManoMano.
/// </summary>
public record ManoManoOrderListModel : BasePagedListModel<ManoManoOrderModel>;
