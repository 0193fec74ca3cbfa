using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Marketplace.ManoMano
{
    /// <summary>
    /// Represents constants and declarations for the ManoMano marketplace plugin
    /// </summary>
    public class ManoManoDefaults
    {
        #region Plugin

        /// <summary>
        /// Gets the plugin system name
        /// </summary>
        public static string SystemName => "MelveVo.Plugin.Marketplace.ManoMano";

        /// <summary>
        /// Gets the resource prefix
        /// </summary>
        public static string ResourcePrefix => "Admin.Plugins.Marketplace.ManoMano";

        /// <summary>
        /// Gets the configuration route name
        /// </summary>
        public static string ConfigurationRouteName => "Plugin.Marketplace.ManoMano.Configure";

        /// <summary>
        /// Gets the path of the product details panel view
        /// </summary>
        public static string ProductInformationViewPath => "~/Plugins/Marketplace.ManoMano/Areas/Admin/Views/Components/ManoManoProductPanel.cshtml";

        #endregion

        #region Schedule tasks

        /// <summary>
        /// Gets the import orders task
        /// </summary>
        public static (string Name, string Type, int Seconds) ImportOrdersTask => ("ManoMano orders import (ZENDATRA)", "MelveVo.Plugin.Marketplace.ManoMano.ImportOrdersTask", 10 * 60);

        /// <summary>
        /// Gets the send shipments task
        /// </summary>
        public static (string Name, string Type, int Seconds) SendShipmentsTask => ("ManoMano shipments sending (ZENDATRA)", "MelveVo.Plugin.Marketplace.ManoMano.SendShipmentsTask", 10 * 60);

        /// <summary>
        /// Gets the upload offers task
        /// </summary>
        public static (string Name, string Type, int Seconds) UploadOffersTask => ("ManoMano offers upload (ZENDATRA)", "MelveVo.Plugin.Marketplace.ManoMano.UploadOffersTask", 30 * 60);

        /// <summary>
        /// Gets the sync price and stock task
        /// </summary>
        public static (string Name, string Type, int Seconds) SyncPriceStockTask => ("ManoMano price and stock sync (ZENDATRA)", "MelveVo.Plugin.Marketplace.ManoMano.SyncPriceStockTask", 15 * 60);

        #endregion

        #region Defaults

        /// <summary>
        /// Gets the payment method system name
        /// </summary>
        public static string PaymentMethodSystemName => SystemName;

        /// <summary>
        /// Gets the shipping rate computation method system name
        /// </summary>
        public static string ShippingRateComputationMethodSystemName => SystemName;

        /// <summary>
        /// Gets the production API base URL
        /// </summary>
        public static string ProductionBaseUrl => "https://api.marketplace.manomano.com";

        /// <summary>
        /// Gets the sandbox API base URL
        /// </summary>
        public static string SandboxBaseUrl => "https://api.staging.marketplace.manomano.com";

        /// <summary>
        /// Gets the header carrying the API key (case-insensitive)
        /// </summary>
        public static string ApiKeyHeader => "Mano-Api-Key";

        /// <summary>
        /// Gets the orders endpoint path
        /// </summary>
        public static string OrdersPath => "/v1/orders";

        /// <summary>
        /// Gets the endpoint path for accepting an order
        /// </summary>
        public static string AcceptOrdersPath => "/v1/orders/acceptances";

        /// <summary>
        /// Gets the endpoint path for refusing an order
        /// </summary>
        public static string RefuseOrdersPath => "/v1/orders/refusals";

        /// <summary>
        /// Gets the shipping declaration endpoint path
        /// </summary>
        public static string ShippingsPath => "/v1/orders/shippings";

        /// <summary>
        /// Gets the refunds endpoint path
        /// </summary>
        public static string RefundsPath => "/v1/refunds";

        /// <summary>
        /// Gets the endpoint path for finding platform products by EAN
        /// </summary>
        public static string EanSearchPath => "/v1/listings/eans/platform-products";

        /// <summary>
        /// Gets the offers endpoint path
        /// </summary>
        public static string OffersPath => "/v2/offers";

        /// <summary>
        /// Gets the offer info endpoint path
        /// </summary>
        public static string OfferInfoPath => "/v2/offers/info";

        /// <summary>
        /// Gets the endpoint path for fine updates of existing offers
        /// </summary>
        public static string OfferUpdatePath => "/v2/offers";

        /// <summary>
        /// Gets the default user agent
        /// </summary>
        public static string UserAgent => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1} (nopCommerce/{2})", SystemName, 1M, Nop.Core.NopVersion.CURRENT_VERSION);

        /// <summary>
        /// Gets the request timeout
        /// </summary>
        public static int RequestTimeoutSeconds => 60;

        /// <summary>
        /// Gets the maximum number of attempts per request (1 initial + 2 retries)
        /// </summary>
        public static int MaxAttemptsPerRequest => 3;

        /// <summary>
        /// Gets the cap applied to retry delays
        /// </summary>
        public static System.TimeSpan MaxRetryDelay => System.TimeSpan.FromSeconds(20);

        /// <summary>
        /// Gets the error code identifying quota exhaustion in a 429 body
        /// </summary>
        public static string QuotaErrorCode => "manomano_quota_is_used";

        /// <summary>
        /// Gets the maximum length of the raw request/response bodies kept in log messages
        /// </summary>
        public static int MaxLoggedBodyLength => 100000;

        /// <summary>
        /// Gets the maximum number of offers sent by a single offers request
        /// </summary>
        public static int OffersPutBatchSize => 20;

        /// <summary>
        /// Gets the maximum number of EANs sent in a single platform-product search request
        /// </summary>
        public static int EanSearchBatchSize => 200;

        /// <summary>
        /// Gets the page size used when reading offer info pages
        /// </summary>
        public static int OfferInfoPageSize => 50;

        /// <summary>
        /// Gets the maximum number of SKUs sent in a single offer info request
        /// </summary>
        public static int OfferInfoSkusPerRequest => 50;

        /// <summary>
        /// Gets the maximum number of offers sent by a single offer update request
        /// </summary>
        public static int OfferUpdateBatchSize => 100;

        /// <summary>
        /// Gets the safety cap on pages read for a single query (protects against a misbehaving next link)
        /// </summary>
        public static int MaxOfferPagesPerLink => 50;

        /// <summary>
        /// Gets the page size used when listing orders
        /// </summary>
        public static int OrdersPageSize => 50;

        /// <summary>
        /// Gets the safety cap on order list pages read during a single import run
        /// </summary>
        public static int MaxOrderPagesPerRun => 20;

        /// <summary>
        /// Gets the overlap applied when listing orders
        /// </summary>
        public static System.TimeSpan OrdersOverlap => System.TimeSpan.FromDays(1);

        /// <summary>
        /// Gets the maximum age of a listed order
        /// </summary>
        public static System.TimeSpan MaxOrdersAge => System.TimeSpan.FromDays(90);

        /// <summary>
        /// Gets the bulk order batch size
        /// </summary>
        public static int BulkOrderBatchSize => 50;

        /// <summary>
        /// Gets the delay after which orders are reconciled
        /// </summary>
        public static System.TimeSpan ReconcileAfter => System.TimeSpan.FromHours(24);

        /// <summary>
        /// Gets the maximum number of orders reconciled during one task execution
        /// </summary>
        public static int ReconcilePerRun => 50;

        /// <summary>
        /// Gets the maximum number of shippings sent by a single POST /v1/orders/shippings request
        /// </summary>
        public static int ShipmentBatchSize => 50;

        /// <summary>
        /// Gets the page size used when checking connection permissions
        /// </summary>
        public static int ConnectionTestPageSize => 1;

        /// <summary>
        /// Gets the platform code for France
        /// </summary>
        public static string PlatformFrance => "FR";

        /// <summary>
        /// Gets the ManoMano platforms
        /// </summary>
        public static IReadOnlyList<ManoManoPlatformInfo> Platforms { get; } = new[]
        {
            new ManoManoPlatformInfo("FR", "FR", "France", "EUR", "fr_FR", "fr-FR", "maison-et-travaux.manomano.fr"),
            new ManoManoPlatformInfo("BE", "BE", "Belgium", "EUR", "fr_BE", "fr-BE", "maison-et-travaux.manomano.be"),
            new ManoManoPlatformInfo("DE", "DE", "Germany", "EUR", "de_DE", "de-DE", "heimwerker.manomano.de"),
            new ManoManoPlatformInfo("ES", "ES", "Spain", "EUR", "es_ES", "es-ES", "casaojardin.manomano.es"),
            new ManoManoPlatformInfo("IT", "IT", "Italy", "EUR", "it_IT", "it-IT", "fai-da-te.manomano.it"),
        };

        /// <summary>
        /// Gets the order statuses that are not actionable
        /// </summary>
        public static string[] NotActionableStatuses { get; } = new[] { "WAITING_PAYMENT", "REMORSE_PERIOD" };

        /// <summary>
        /// Gets the statuses that represent cancelled orders
        /// </summary>
        public static string[] CancelledStatuses { get; } = new[] { "REFUSED", "REFUNDING", "REFUNDED" };

        /// <summary>
        /// Gets the carrier names sent to ManoMano for a shipping declaration
        /// </summary>
        public static string[] CarrierNames { get; } = new[] { "Autre transporteur", "Gefco", "CHRONOPOST", "CHRONOPOST PACK PRO", "CHRONOPOST CHRONOFRESH", "Colissimo", "DHL", "DHL Express", "DPD", "France Express", "GEODIS", "GEODIS PACK", "GLS", "HOP! POINT", "KERRYLOGISTICS", "KERRYLOGISTICS PACK", "LA POSTE INTERNATIONAL", "UPS", "Carrier 19", "Carrier 20", "Carrier 21" };

        /// <summary>
        /// Gets the delays before the next delivery attempt; further attempts repeat the last delay
        /// </summary>
        public static System.TimeSpan[] RetryDelays { get; } = new[] { System.TimeSpan.FromMinutes(5), System.TimeSpan.FromMinutes(15), System.TimeSpan.FromMinutes(30), System.TimeSpan.FromHours(1), System.TimeSpan.FromHours(2), System.TimeSpan.FromHours(4), System.TimeSpan.FromHours(8), System.TimeSpan.FromHours(12), System.TimeSpan.FromHours(24) };

        /// <summary>
        /// Gets the line separators used when parsing mapping supplements and the blocked shipping methods list
        /// </summary>
        public static char[] LineSeparators { get; } = new[] { '\r', '\n' };

        /// <summary>
        /// Gets the platform product url for the specified platform and ManoMano public id link (null when it cannot be built)
        /// </summary>
        public static string GetProductUrl(string platformCode, string idMeLink)
        {
            ManoManoPlatformInfo platform = GetPlatform(platformCode);

            if (platform == null || string.IsNullOrWhiteSpace(idMeLink))
                return null;

            string link = idMeLink.Trim();

            if (link.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                return link;

            return "https://" + platform.Domain + (link.StartsWith('/') ? link : "/" + link);
        }

        /// <summary>
        /// Gets the platform info for the specified ISO code (null when not found)
        /// </summary>
        public static ManoManoPlatformInfo GetPlatform(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            return Platforms.FirstOrDefault(platform => platform.Code.Equals(code.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Offer batch defaults

        /// <summary>
        /// Gets the minimum accepted offer price
        /// </summary>
        public static decimal MinPrice => 0.01M;

        /// <summary>
        /// Gets the maximum accepted offer sku length
        /// </summary>
        public static int MaxReferenceLength => 100;

        /// <summary>
        /// Gets the maximum generated offer title length
        /// </summary>
        public static int MaxTitleLength => 400;

        /// <summary>
        /// Gets the maximum number of products enqueued per product selection task run
        /// </summary>
        public static int AutoEnqueuePerRun => 1000;

        /// <summary>
        /// Gets the system keyword of the measure weight the offer weights are sent in
        /// </summary>
        public static string OfferMeasureWeightSystemKeyword => "kg";
        
        #endregion

        #region Offer status defaults

        /// <summary>
        /// Gets the marker prefix for products that must not be uploaded
        /// </summary>
        public static string SkippedProductMarkerPrefix => "ZENDATRA_ManoMano_SkipProduct.";

        /// <summary>
        /// Gets the marker prefix for manually linked offers
        /// </summary>
        public static string LinkedOfferMarkerPrefix => "ZENDATRA_ManoMano_LinkedOffer.";

        /// <summary>
        /// Gets the maximum number of mapped products refreshed by the product status refresh task in a single run
        /// </summary>
        public static int StatusRefreshPerRun => 200;

        /// <summary>
        /// Gets the age after which a product status becomes a refresh candidate
        /// </summary>
        public static System.TimeSpan StatusRefreshInterval => System.TimeSpan.FromHours(24);

        /// <summary>
        /// Gets the delay after which an offer submitted by the upload task becomes a refresh candidate
        /// </summary>
        public static System.TimeSpan SubmittedRefreshDelay => System.TimeSpan.FromMinutes(10);

        /// <summary>
        /// Gets the maximum number of products a single admin controller request may target
        /// </summary>
        public static int MaxRowsPerAdminRequest => 50;

        /// <summary>
        /// Gets the offer info job status
        /// </summary>
        public static string OfferInfoStatusInProgress => "IN_PROGRESS";

        /// <summary>
        /// Gets the offer info job status
        /// </summary>
        public static string OfferInfoStatusError => "ERROR";

        /// <summary>
        /// Gets the offer info job status
        /// </summary>
        public static string OfferInfoStatusCompleted => "COMPLETED";

        /// <summary>
        /// Gets the reason sent when disabling an offer whose stock dropped to zero
        /// </summary>
        public static string InactiveReasonOutOfStock => "out_of_stock";

        /// <summary>
        /// Gets the error code returned when an offer has no changes (it is not a real failure)
        /// </summary>
        public static string UnchangedOfferErrorCode => "unchanged_offer";

        /// <summary>
        /// Gets the skip reason of an offer whose product attribute combination no longer exists
        /// </summary>
        public static string CombinationNotFoundReason => "product attribute combination does not exist";

        /// <summary>
        /// Gets the start of the message logged when a live offer is no longer eligible
        /// </summary>
        public static string LiveCheckMessagePrefix => "Live offer ";

        /// <summary>
        /// Gets the middle of the message logged when a live offer is no longer eligible, before the reason
        /// </summary>
        public static string AutomaticVerificationSkippedPrefix => " is no longer updated automatically: ";

        /// <summary>
        /// Gets the reason of a skipped product marker that holds no reason of its own
        /// </summary>
        public static string NotSelectedProductReason => "product was not selected by the automatic product selection";

        /// <summary>
        /// Gets the start of the error of an offer whose price cannot be computed
        /// </summary>
        public static string PriceErrorPrefix => "Price: ";

        /// <summary>
        /// Gets the start of the error of a failed catalog EAN search
        /// </summary>
        public static string CatalogEanSearchErrorPrefix => "Catalog EAN search failed: ";

        /// <summary>
        /// Gets the error of an EAN that the platform catalog does not hold (0: EAN, 1: platform)
        /// </summary>
        public static string EanNotEnabledFormat => "EAN {0} is not in the ManoMano catalog of platform {1}";

        /// <summary>
        /// Gets the error of an EAN that cannot be published (0: EAN, 1: platform, 2: reason)
        /// </summary>
        public static string EanNotEnabledWithReasonFormat => "EAN {0} cannot be published on platform {1}: {2}";

        /// <summary>
        /// Gets the key of the inactive reasons in the stored offer reasons
        /// </summary>
        public static string InactiveReasonsKey => "inactiveReasons";

        /// <summary>
        /// Gets the error of an offer that ManoMano rejected without a description
        /// </summary>
        public static string RequestRejectedLog => "ManoMano rejected the offer";

        /// <summary>
        /// Gets the error of an offer that is not visible on ManoMano
        /// </summary>
        public static string OfferNotVisibleHeader => "Offer is not visible on ManoMano";

        /// <summary>
        /// Gets the end of the message logged when an offer goes online
        /// </summary>
        public static string OfferVisibleSuffix => " is online on ManoMano";

        /// <summary>
        /// Gets the middle of the message logged when an offer goes offline, before the reason
        /// </summary>
        public static string OfferHiddenPrefix => " is offline on ManoMano: ";

        /// <summary>
        /// Gets the end of the message logged when an offer waits for ManoMano processing
        /// </summary>
        public static string OfferSubmittedForReviewSuffix => " is submitted and waits for ManoMano processing";

        #endregion

        #region Order import defaults

        /// <summary>
        /// Gets the order status waiting for payment
        /// </summary>
        public static string OrderStatusWaitingPayment => "WAITING_PAYMENT";

        /// <summary>
        /// Gets the order status pending
        /// </summary>
        public static string OrderStatusPending => "PENDING";

        /// <summary>
        /// Gets the order status preparation
        /// </summary>
        public static string OrderStatusPreparation => "PREPARATION";

        /// <summary>
        /// Gets the order status shipped
        /// </summary>
        public static string OrderStatusShipped => "SHIPPED";

        /// <summary>
        /// Gets the order status refused
        /// </summary>
        public static string OrderStatusRefused => "REFUSED";

        /// <summary>
        /// Gets the order status refunding
        /// </summary>
        public static string OrderStatusRefunding => "REFUNDING";

        /// <summary>
        /// Gets the order status refunded
        /// </summary>
        public static string OrderStatusRefunded => "REFUNDED";

        /// <summary>
        /// Gets the order status remorse period
        /// </summary>
        public static string OrderStatusRemorsePeriod => "REMORSE_PERIOD";

        /// <summary>
        /// Gets the refund reason for a customer cancellation
        /// </summary>
        public static string RefundReasonCustomerCancel => "CUSTOMER_CANCEL";

        /// <summary>
        /// Gets the refund reason for missing stock
        /// </summary>
        public static string RefundReasonNoStock => "NO_STOCK";

        /// <summary>
        /// Gets the default virtual customer email
        /// </summary>
        public static string DefaultVirtualCustomerEmail => "orders@m4e.manomano.com";

        /// <summary>
        /// Gets the system name of the customer role assigned to the virtual ManoMano customer
        /// </summary>
        public static string CustomerRoleSystemName => "Guests";

        /// <summary>
        /// Gets the virtual customer role name
        /// </summary>
        public static string CustomerRoleName => "Guests";

        /// <summary>
        /// Gets the virtual ManoMano product SKU
        /// </summary>
        public static string VirtualProductSku => "MANOMANO-ZENDATRA";

        /// <summary>
        /// Gets the virtual ManoMano product name
        /// </summary>
        public static string VirtualProductName => "ManoMano order";

        /// <summary>
        /// Gets the prefix of the virtual product SKU used for reference IDs with no matching product
        /// </summary>
        public static string UnknownProductSkuPrefix => "ManoMano#";

        /// <summary>
        /// Gets the prefix of the custom shipping method names
        /// </summary>
        public static string ShippingMethodPrefix => "ZENDATRA_ManoMano_";

        /// <summary>
        /// Gets the suffix of the relay point shipping methods
        /// </summary>
        public static string RelayPointSuffix => "Point Relais ";

        /// <summary>
        /// Gets the ManoMano custom shipping method
        /// </summary>
        public static string MmfShippingMethod => "ZENDATRA_ManoMano_MMF";

        /// <summary>
        /// Gets the text written over removed personal data
        /// </summary>
        public static string PiiRemovedText => "PII removed";

        #endregion

        #region PII cleanup defaults

        /// <summary>
        /// Gets the batch size of the PII cleanup task
        /// </summary>
        public static int PiiCleanupBatchSize => 500;

        #endregion

        #region Auto fulfillment defaults

        /// <summary>
        /// Gets the default carrier name sent to ManoMano
        /// </summary>
        public static string DefaultCarrier => "Autre transporteur";

        /// <summary>
        /// Gets the placeholder ManoMano requires when a shipping has no trackingCode
        /// </summary>
        public static string TrackingPlaceholder => "N/A";

        /// <summary>
        /// Gets the maximum time a manual "Run now" from the admin UI waits for the run to finish
        /// </summary>
        public static System.TimeSpan ManualRunWait => System.TimeSpan.FromSeconds(60);

        #endregion

        #region Generic attributes and admin blocks

        /// <summary>
        /// Gets the generic attribute prefix
        /// </summary>
        public static string GenericAttributePrefix => "ManoMano.";

        /// <summary>
        /// Gets the generic attribute marking a shipment as sent
        /// </summary>
        public static string ShipmentSentAttribute => "ManoMano.ShipmentSent";

        /// <summary>
        /// Gets the format of the date stored in the shipment sent attribute
        /// </summary>
        public static string DateFormat => "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Gets the key for hiding the general block
        /// </summary>
        public static string HideGeneralBlock => "ManoMano.HideGeneralBlock";

        /// <summary>
        /// Gets the key for hiding the tasks block
        /// </summary>
        public static string HideTasksBlock => "ManoMano.HideTasksBlock";

        /// <summary>
        /// Gets the key for hiding the license block
        /// </summary>
        public static string HideLicenseBlock => "ManoMano.HideLicenseBlock";

        /// <summary>
        /// Gets the key for hiding the offer search block
        /// </summary>
        public static string HideOfferSearchBlock => "ManoMano.HideOfferSearchBlock";

        /// <summary>
        /// Gets the key for hiding the order search block
        /// </summary>
        public static string HideOrderSearchBlock => "ManoMano.HideOrderSearchBlock";

        /// <summary>
        /// Gets the key for hiding the log search block
        /// </summary>
        public static string HideLogSearchBlock => "ManoMano.HideLogSearchBlock";

        /// <summary>
        /// Gets the key for hiding the product block
        /// </summary>
        public static string HideProductBlock => "ManoMano.HideProductBlock";

        /// <summary>
        /// Gets the key for hiding the order block
        /// </summary>
        public static string HideOrderBlock => "ManoMano.HideOrderBlock";

        #endregion
    }
}
