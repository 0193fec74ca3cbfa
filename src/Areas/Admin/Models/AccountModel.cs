/*
 * Holds one account's settings as the admin form binds them, as a record built on
 * BaseNopEntityModel. Each editable setting carries a resource key that the label is read from.
 * Every setting that is picked from a dropdown pairs a value property with an
 * IList<SelectListItem> of options. The constructor starts those option lists empty. The four
 * unlabelled strings at the end carry plain text beside the ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// As a record, two instances are equal when every property matches. The option lists are compared
/// by reference, not by their items.
/// </summary>
public record AccountModel : BaseNopEntityModel
{
    /// <summary>
    /// Each option list starts empty rather than null, so code that enumerates or adds to it works
    /// before any options are filled in. For an IList target, the [] expression builds a
    /// List&lt;SelectListItem&gt;.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = [];
        AvailablePlatforms = [];
        AvailableOfferModes = [];
        AvailableProductKeys = [];
        AvailableUnknownProductBehaviours = [];
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.Active")]
    public bool Active { get; set; }

    /// <summary>
    /// Holds the Value of the chosen AvailableStores item. SelectListItem.Value is text, so model
    /// binding converts it to int. A form that omits the field leaves the default 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.StoreId")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Platform is a string, so the chosen AvailablePlatforms value binds as-is, with none of the
    /// number conversion the int id fields need.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.Platform")]
    public string Platform { get; set; }

    public IList<SelectListItem> AvailablePlatforms { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.SellerContractId")]
    public long SellerContractId { get; set; }

    /// <summary>
    /// NoTrim stops nopCommerce's binder from trimming leading or trailing spaces from the key. The
    /// Password data type makes the editor render a password input instead of plain text.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ApiKey")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string ApiKey { get; set; }

    public bool HasApiKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UseSandbox")]
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Like ProductKeyId and UnknownProductBehaviourId, this binds from the Value of the matching
    /// option list's selected item, converted to int.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.OfferMode")]
    public int OfferModeId { get; set; }

    public IList<SelectListItem> AvailableOfferModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }

    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ReferencePrefix")]
    public string ReferencePrefix { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.CarrierGridName")]
    public string CarrierGridName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ShippingTimeMin")]
    public int ShippingTimeMin { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ShippingTimeMax")]
    public int ShippingTimeMax { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.DefaultWeight")]
    public decimal DefaultWeight { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.EcoParticipation")]
    public decimal EcoParticipation { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.SendRetailPrice")]
    public bool SendRetailPrice { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UploadStock")]
    public bool UploadStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.StockReserve")]
    public int StockReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.MaxStock")]
    public int MaxStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.DefaultStock")]
    public int DefaultStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// UIHint selects the DateTimeNullable editor template. Because the type is nullable, an empty
    /// input binds to null instead of causing a binding error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ImportOrdersFrom")]
    [UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// Has a label but no UIHint, so it falls back to the default editor for DateTime?.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.AutoAcceptOrders")]
    public bool AutoAcceptOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.ImportMmfOrders")]
    public bool ImportMmfOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UseOneCustomerForAllOrders")]
    public bool UseOneCustomerForAllOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }

    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.CancelOnManoMano")]
    public bool CancelOnManoMano { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.UploadShipments")]
    public bool UploadShipments { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.DefaultCarrier")]
    public string DefaultCarrier { get; set; }

    /// <summary>
    /// The whole mapping lives in one string. This model sets no format for it and does no parsing.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; }

    /// <summary>
    /// These strings have no label or editor attributes. OfferMode is separate from OfferModeId, so
    /// the text and the bound id can differ. OfferCounts is a string, so any counts are set already
    /// formatted as text.
    /// </summary>
    public string StoreName { get; set; }
    public string PlatformName { get; set; }
    public string OfferMode { get; set; }
    public string OfferCounts { get; set; }
}
