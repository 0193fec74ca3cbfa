/*
 * Holds one order line for the panel: SKU, title, quantity ordered, quantity sent and carrier, all
 * plain settable values.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

public record OrderPanelItemModel : BaseNopModel
{
    public string? SellerSku { get; set; }
    public string? Title { get; set; }
    public int Quantity { get; set; }

    public int QuantitySent { get; set; }
    public string? Carrier { get; set; }
}
