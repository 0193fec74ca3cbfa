/*
 * Installs and removes the plugin's settings, schedule tasks and locale resources, and puts two
 * panels on the admin order and product detail pages. GetTasks and GetResources feed InstallAsync,
 * and GetTasks also drives UninstallAsync, so a task added to that list is created on install and
 * deleted on uninstall. Resources are deleted by key prefix rather than by the dictionary, so a
 * new key only goes away on uninstall if it starts with one of the three prefixes used there.
 * GetWidgetZonesAsync and GetWidgetViewComponent must list the same zones, since a zone without a
 * branch gets no component.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents the ManoMano marketplace plugin
/// </summary>
public class ManoManoPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    /// <summary>
    /// Only install and uninstall use these services; the static T method resolves its own
    /// localization service from the engine instead.
    /// </summary>
    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public ManoManoPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the schedule tasks of the plugin
    /// </summary>
    protected static (string Name, string Type, int Seconds)[] GetTasks()
    {
        // Each tuple comes from ManoManoDefaults as task name, task type and run interval in
        // seconds; the type is the key used to find an existing task on install and uninstall.
        return [ManoManoDefaults.ImportOrdersTask, ManoManoDefaults.SendShipmentsTask, ManoManoDefaults.UploadOffersTask, ManoManoDefaults.SyncPriceStockTask];
    }

    /// <summary>
    /// Gets the locale resources the plugin reads
    /// </summary>
    protected static Dictionary<string, string> GetResources()
    {
        // Index initializers call the dictionary setter, so a key written twice does not throw:
        // the later text wins. Keys mix literal names and constants from
        // MelveVoPluginMarketplaceManomanoLocalizationDefaults, whose prefix falls under the
        // Admin.MelveVo.Plugin.Marketplace.ManoMano group deleted on uninstall.
        var resources = new Dictionary<string, string>
        {
            ["Plugins.MelveVo.ManoMano.Shipping.AcceptFailed"] = "The ManoMano order could not be accepted before its shipment.",
            ["Plugins.MelveVo.ManoMano.Shipping.PrepareFailed"] = "The ManoMano shipment could not be prepared for order",
            ["Plugins.MelveVo.ManoMano.Shipping.Recipients"] = "ManoMano shipments were not sent",
            ["Plugins.MelveVo.ManoMano.Shipping.Item"] = "shipment refused for order",

            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.Name] = "Enter the account name.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.StoreId] = "Select the store.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.Platform] = "Select a ManoMano platform.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.SellerContractId] = "Enter the seller contract ID.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.ApiKey] = "Enter the API key.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.ReferencePrefix] = "The reference prefix may hold 50 characters at most.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.CarrierGridName] = "Enter the carrier grid name (100 characters at most).",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.ShippingTime] = "The shipping times lie between 0 and 99 days, the maximum not below the minimum.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultWeight] = "The default weight must be greater than 0.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.EcoParticipation] = "The eco participation cannot be negative.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.PriceMarkupPercent] = "The price markup lies between -90 and 1000 percent.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.StockReserve] = "The stock reserve cannot be negative.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.MaxStock] = "The maximum stock cannot be negative.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultStock] = "The default stock cannot be negative.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.VirtualEmail] = "Enter a valid customer email for the imported orders.",
            [MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultCarrier] = "The default carrier may hold 100 characters at most.",

            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Title"] = "ManoMano",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Account"] = "Account",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderReference"] = "ManoMano order",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Platform"] = "Platform",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ManoManoStatus"] = "ManoMano status",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.OrderPlaced"] = "Placed on",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.AcceptedOn"] = "Accepted on",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsMmf"] = "Fulfilled by ManoMano",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.IsB2b"] = "B2B order",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ImportStatus"] = "Import status",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.ShipmentStatus"] = "Shipment status",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.LastError"] = "Last error",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.PiiDeletedOn"] = "Personal data deleted on",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.Accept"] = "Accept on ManoMano",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Order.SendShipments"] = "Send shipments to ManoMano",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Title"] = "ManoMano offers",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Product"] = "Product",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Ean"] = "EAN",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Reference"] = "Seller SKU",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Status"] = "Status",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastPrice"] = "Price",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastStock"] = "Stock",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.LastError"] = "Last error",
            ["Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Count"] = "Log records"
        };

        //the enum names the panels show
        foreach (var type in new[] { typeof(ManoManoOfferStatus), typeof(ManoManoOrderImportStatus), typeof(ManoManoShipmentStatus) })
        {
            // Each member gets the key Enums.<full type name>.<member name>, with a space put
            // between a lowercase letter and a following uppercase one, so PendingRetry reads
            // Pending Retry; runs of capitals and digits are not split. The name is parsed to its
            // value and GetName is asked for that value, so members sharing one value all get the
            // text of the single name GetName returns. Uninstall removes these keys only while the
            // enums' full names start with MelveVo.Plugin.Marketplace.ManoMano.
            foreach (var name in Enum.GetNames(type))
                resources[$"Enums.{type.FullName}.{name}"] = Regex.Replace(Enum.GetName(type, Enum.Parse(type, name))!, "(?<=[a-z])(?=[A-Z])", " ");
        }

        return resources;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the installed text of a locale resource
    /// </summary>
    /// <param name="key">Resource name</param>
    public static string T(string key)
    {
        // Being static, T resolves the service on every call and blocks on the asynchronous lookup
        // so synchronous code can get the installed text.
        return EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(key).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Gets the widget zones
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Only these two admin zones receive the widget; each needs a matching branch below.
        return Task.FromResult<IList<string>>([AdminWidgetZones.OrderDetailsBlock, AdminWidgetZones.ProductDetailsBlock]);
    }

    /// <summary>
    /// Gets the view component of a widget zone
    /// </summary>
    /// <param name="widgetZone">Widget zone</param>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        if (widgetZone == AdminWidgetZones.OrderDetailsBlock)
            return typeof(ManoManoOrderPanelViewComponent);

        if (widgetZone == AdminWidgetZones.ProductDetailsBlock)
            return typeof(ManoManoProductPanelViewComponent);

        // Any other zone gets no view component.
        return null;
    }

    /// <summary>
    /// Installs the plugin: settings, schedule tasks and locale resources
    /// </summary>
    public override async Task InstallAsync()
    {
        // Writes these defaults for every settings property on each install; showDebugInfo keeps
        // its default false, so debug messages are off until enabled.
        await _settingService.SaveSettingAsync(new ManoManoMarketplaceSettings
        {
            MaxAttempts = 5,
            OffersPerRun = 500,
            PriceStockPerRun = 1000,
            LogRetentionDays = 30,
            PiiRetentionDays = 90
        });

        foreach (var (name, type, seconds) in GetTasks())
        {
            // Tasks are matched by type, so a task left by an earlier install keeps its own name,
            // interval and enabled state and is not inserted a second time.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                continue;

            // StopOnError false keeps the task scheduled after a failed run instead of disabling
            // it.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Type = type,
                Seconds = seconds,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        // Existing keys get their text updated, new keys are added.
        await _localizationService.AddOrUpdateLocaleResourceAsync(GetResources());

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstalls the plugin: settings, schedule tasks and locale resources
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<ManoManoMarketplaceSettings>();

        // The same list as install is used, so every task the plugin creates is looked up again by
        // its type.
        foreach (var (_, type, _) in GetTasks())
        {
            // A task already removed by hand is not found and is skipped.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // Each call removes every resource whose name starts with the given prefix, covering the
        // shipping texts, the admin and account form texts, and the enum display names.
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.MelveVo.ManoMano");
        await _localizationService.DeleteLocaleResourcesAsync("Admin.MelveVo.Plugin.Marketplace.ManoMano");
        await _localizationService.DeleteLocaleResourcesAsync("Enums.MelveVo.Plugin.Marketplace.ManoMano");

        await base.UninstallAsync();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => false;

    #endregion
}
