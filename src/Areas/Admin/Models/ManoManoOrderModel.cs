/*
 * Carries one ManoMano order as a flat record for the admin area, pairing the marketplace's own
 * fields with the store's order id and number. Properties marked with NopResourceDisplayName take
 * their labels from those localization resource keys, while the unmarked ones carry no label of
 * their own. The record holds no logic, so whatever code builds it decides every value.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Represents a ManoMano order model for admin
/// </summary>
public record ManoManoOrderModel : BaseNopEntityModel
{
    #region Properties

    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Account")]
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderReference")]
    public string OrderReference { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderId")]
    public int OrderId { get; set; }

    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Store")]
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Platform")]
    public string Platform { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ManoManoStatus")]
    public string ManoManoStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.AcceptedOn")]
    public DateTime? AcceptedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsMmf")]
    public bool IsMmf { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsB2b")]
    public bool IsB2b { get; set; }

    /// <summary>
    /// The numeric id and the ImportStatus text are separate properties that nothing here keeps in
    /// step, so code filling the model must set both.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// As with the import status, the id and the text are set independently.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ShipmentStatus")]
    public string ShipmentStatus { get; set; }

    public DateTime? NextShipmentAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Unlike the nullable dates above, this is a plain DateTime, so if it is never set it holds
    /// default(DateTime), which is DateTime.MinValue, not null.
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}
