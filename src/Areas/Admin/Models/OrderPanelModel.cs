/*
 * Holds what an admin view shows for one marketplace order: text, date and flag fields with a
 * NopResourceDisplayName key for their label, unlabeled ids, counters and action flags, and a list
 * of order lines. Nothing is computed here; whatever builds the record sets every value, and the
 * view only reads them.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

public record OrderPanelModel : BaseNopEntityModel
{
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Account")]
    public string? AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderReference")]
    public string? OrderReference { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Platform")]
    public string? Platform { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ManoManoStatus")]
    public string? ManoManoStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.AcceptedOn")]
    public DateTime? AcceptedOn { get; set; }

    public int AcceptAttempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsMmf")]
    public bool IsMmf { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsB2b")]
    public bool IsB2b { get; set; }

    /// <summary>
    /// ImportStatusId and ImportStatus are set separately, and nothing here keeps the number and
    /// the text in step, so whoever fills one must fill the other.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ImportStatus")]
    public string? ImportStatus { get; set; }

    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ShipmentStatus")]
    public string? ShipmentStatus { get; set; }

    public DateTime? NextShipmentAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.LastError")]
    public string? LastError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Starts as an empty list, so a view can loop over Items without a null check unless a caller
    /// assigns null.
    /// </summary>
    public IList<OrderPanelItemModel> Items { get; set; } = new List<OrderPanelItemModel>();

    /// <summary>
    /// These flags have no logic of their own; their values depend entirely on whoever builds the
    /// model.
    /// </summary>
    public bool CanAccept { get; set; }

    public bool CanSendShipments { get; set; }

    public int LogCount { get; set; }
}
