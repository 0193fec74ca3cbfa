/*
 * Resource key names for the account form's validation messages, each built from one shared prefix
 * plus a field name and a suffix naming the broken rule: Required, Wrong or Length.
 * ManoManoPlugin.GetResources uses these constants as dictionary keys, and the prefix sits under
 * the Admin.MelveVo.Plugin.Marketplace.ManoMano group that uninstall deletes.
 */
namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents the resource names of the account form messages
/// </summary>
public static class MelveVoPluginMarketplaceManomanoLocalizationDefaults
{
    private const string Prefix = "Admin.MelveVo.Plugin.Marketplace.ManoMano.Account.Fields.";

    public const string Name = Prefix + "Name.Required";
    public const string StoreId = Prefix + "StoreId.Required";
    public const string Platform = Prefix + "Platform.Wrong";
    public const string SellerContractId = Prefix + "SellerContractId.Required";
    public const string ApiKey = Prefix + "ApiKey.Required";
    public const string ReferencePrefix = Prefix + "ReferencePrefix.Length";
    public const string CarrierGridName = Prefix + "CarrierGridName.Wrong";
    public const string ShippingTime = Prefix + "ShippingTime.Wrong";
    public const string DefaultWeight = Prefix + "DefaultWeight.Wrong";
    public const string EcoParticipation = Prefix + "EcoParticipation.Wrong";
    public const string PriceMarkupPercent = Prefix + "PriceMarkupPercent.Wrong";
    public const string StockReserve = Prefix + "StockReserve.Wrong";
    public const string MaxStock = Prefix + "MaxStock.Wrong";
    public const string DefaultStock = Prefix + "DefaultStock.Wrong";
    /// <summary>
    /// The key's field part is VirtualCustomerEmail although the constant is named VirtualEmail.
    /// </summary>
    public const string VirtualEmail = Prefix + "VirtualCustomerEmail.Wrong";
    public const string DefaultCarrier = Prefix + "DefaultCarrier.Length";
}
