using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Reprezentuje modelu wyszukiwania zamówień ManoMano.
/// </summary>
public record ManoManoOrderSearchModel : BaseSearchModel
{
    /// <summary>
    /// Inicjalizuje instancję <see cref="ManoManoOrderSearchModel"/>.
    /// </summary>
    public ManoManoOrderSearchModel()
    {
        AvailableAccounts = [];
        AvailableImportStatuses = [];
        AvailableShipmentStatuses = [];
    }

    #region Properties

    /// <summary>
    /// Pobiera lub ustawia identyfikator konta.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.Account")]
    public int AccountId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia listę kont dostępnych w systemie.
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Pobiera lub ustawia identyfikator statusu importu.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia listę statusów importu dostępnych w systemie.
    /// </summary>
    public IList<SelectListItem> AvailableImportStatuses { get; set; }

    /// <summary>
    /// Pobiera lub ustawia identyfikator statusu wysyłki.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.ShipmentStatus")]
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia listę statusów wysyłki dostępnych w systemie.
    /// </summary>
    public IList<SelectListItem> AvailableShipmentStatuses { get; set; }

    /// <summary>
    /// Pobiera lub ustawia identyfikator zamówienia w serwisie ManoMano.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.OrderReference")]
    public string OrderReference { get; set; }

    /// <summary>
    /// Pobiera lub ustawia identyfikator zamówienia w systemie.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.OrderId"), UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia okres złożenia zamówienia.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.PlacedFrom"), UIHint("DateNullable")]
    public DateTime? PlacedFrom { get; set; }

    /// <summary>
    /// Pobiera lub ustawia okres złożenia zamówienia.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.PlacedTo"), UIHint("DateNullable")]
    public DateTime? PlacedTo { get; set; }

    /// <summary>
    /// Pobiera lub ustawia wartość informującą, czy wyświetlani są nie zaakceptowane zamówienia
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Search.NotAccepted")]
    public bool NotAccepted { get; set; }

    #endregion
}
