// The host's part of the example: what nopCommerce does for the plugin, on the stand-ins of stubs/.
using System.Text.Encodings.Web;
using FluentMigrator.Runner;
using ManoManoApi;
using MelveVo.Plugin.Marketplace.ManoMano;
using MelveVo.Plugin.Marketplace.ManoMano.Data;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Infrastructure;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace ManoMano.Example;

/// <summary>
/// Starts the plugin as nopCommerce does: registers the host's services and the plugin's NopStartup, runs the
/// plugin's schema migration on SQLite, installs the plugin and seeds one store
/// </summary>
public sealed class ExampleHost : IAsyncDisposable
{
    /// <summary>
    /// Kept open from start to DisposeAsync because a shared-cache in-memory SQLite database is
    /// deleted once its last connection closes. The migration runner and the repositories open
    /// their own connections to it, and they need the data to outlive them.
    /// </summary>
    private SqliteConnection _database;

    /// <summary>
    /// Private, so a host is only built through StartAsync, which fills Services, ConnectionString
    /// and the database in the order they depend on each other.
    /// </summary>
    private ExampleHost()
    {
    }

    /// <summary>The ManoMano API replacement the plugin's HTTP client is pointed at</summary>
    public ManoManoApiServer Api { get; private set; }

    /// <summary>The host's services</summary>
    public IServiceProvider Services { get; private set; }

    /// <summary>The connection string of the database the schema migration ran on</summary>
    public string ConnectionString { get; private set; }

    /// <summary>
    /// Builds the host: starts the API replacement (unless the setting ManoMano:ApiUrl names a running one), registers
    /// the services, runs the schema migration and, unless told otherwise, installs the plugin and seeds the store
    /// </summary>
    public static async Task<ExampleHost> StartAsync(string[] args = null, bool install = true)
    {
        var host = new ExampleHost();
        // A null args becomes an empty array. The content root is the output folder rather than
        // the working directory, so files copied beside the binaries are found wherever the
        // example is launched from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Scope validation is off so that Get<T> can resolve scoped services, such as
        // ManoManoPlugin registered with AddScoped, straight from the root provider without
        // creating a scope.
        builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

        var apiUrl = builder.Configuration["ManoMano:ApiUrl"];
        // With no ManoMano:ApiUrl setting, a local API server is started and its base address is
        // used. Api stays null when an external URL is given, which DisposeAsync and Program rely
        // on.
        if (string.IsNullOrEmpty(apiUrl))
        {
            host.Api = await ManoManoApiServer.StartAsync();
            apiUrl = host.Api.BaseAddress.ToString();
        }

        builder.Services.AddNopStandIn();
        new NopStartup().ConfigureServices(builder.Services, builder.Configuration);
        // Each request of the plugin's typed ManoManoHttpClient goes through a
        // LoopbackRedirectHandler built on apiUrl. The lambda is called for each new handler
        // pipeline the factory creates, so each pipeline gets its own handler instance.
        builder.Services.AddHttpClient<ManoManoHttpClient>().AddHttpMessageHandler(() => new LoopbackRedirectHandler(new Uri(apiUrl)));
        builder.Services.AddScoped<ManoManoPlugin>();
        // Adding the plugin assembly as an application part lets MVC discover its controllers and
        // view components. RenderWidgetZoneAsync needs this to invoke the widget's view component.
        builder.Services.AddControllersWithViews().AddApplicationPart(typeof(ManoManoPlugin).Assembly);

        var app = builder.Build();
        host.Services = app.Services;
        // Code that resolves services through EngineContext rather than through injection gets
        // this same provider.
        EngineContext.Current.ServiceProvider = app.Services;

        // A new GUID per host gives each host its own in-memory database, so two hosts in one
        // process never share tables, while Cache=Shared lets every connection with this string
        // reach the same one.
        host.ConnectionString = $"Data Source=manomano-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        host._database = new SqliteConnection(host.ConnectionString);
        await host._database.OpenAsync();
        // The migration runs after the connection above is open, so the tables it creates survive
        // the runner's own connection closing, and before installation and seeding insert rows.
        host.Migrate(down: false);

        // With install false the caller gets only the migrated schema, with no installation and no
        // seeded rows.
        if (install)
        {
            await host.Services.GetRequiredService<ManoManoPlugin>().InstallAsync();
            await host.SeedAsync();
        }

        return host;
    }

    /// <summary>
    /// Runs the plugin's schema migration up (install) or down (uninstall) through FluentMigrator's runner
    /// </summary>
    public void Migrate(bool down)
    {
        // The migration runner gets its own small service collection rather than the host's. It is
        // disposed at the end of the call, and it works through ConnectionString on the same
        // in-memory database.
        using var provider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(ConnectionString).ScanIn(typeof(SchemaMigration).Assembly).For.Migrations())
            .BuildServiceProvider(false);
        var runner = provider.GetRequiredService<IMigrationRunner>();
        // MigrateDown(0) reverts every applied migration down to version 0. MigrateUp applies
        // every migration found in the scanned assembly that is not yet applied.
        if (down)
            runner.MigrateDown(0);
        else
            runner.MigrateUp();
    }

    /// <summary>
    /// Gets the names of the tables and indexes of the database
    /// </summary>
    public async Task<IList<string>> GetSchemaAsync()
    {
        await using var command = _database.CreateCommand();
        // Each row reads as the type then the name, such as "table X" or "index Y". Sorting type
        // descending puts every table before every index, since "table" sorts after "index".
        // SQLite's LIKE ignores ASCII case, and the pattern keeps only names containing the
        // prefix.
        command.CommandText = "SELECT type || ' ' || name FROM sqlite_master WHERE name LIKE @prefix ORDER BY type DESC, name";
        command.Parameters.AddWithValue("@prefix", "%ManoManoMarketplace%");
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            names.Add(reader.GetString(0));

        return names;
    }

    /// <summary>
    /// Gets a host service
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Seeds one store: EUR and GBP, France, a French language, weights, four products (one with a combination, one
    /// without GTIN) and one ManoMano account of the API replacement's seller
    /// </summary>
    private async Task SeedAsync()
    {
        // The hard-coded identifiers 1 used later (StoreId, CountryId, ProductId, AccountId) rely
        // on each table starting empty, so the first row inserted gets Id 1.
        await Get<IRepository<Store>>().InsertAsync(new Store { Name = "Example store", Url = "https://store.example/" });
        var euro = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1M, Published = true };
        // GBP's rate of 0.85 is expressed against EUR, which has rate 1 and is made the primary
        // store currency below.
        await Get<IRepository<Currency>>().InsertAsync([euro, new Currency { Name = "Pound", CurrencyCode = "GBP", Rate = 0.85M, Published = true }]);
        var kilogram = new MeasureWeight { Name = "kg", SystemKeyword = "kg", Ratio = 1M };
        await Get<IRepository<MeasureWeight>>().InsertAsync(kilogram);
        var settings = Get<ISettingService>();
        // euro.Id and kilogram.Id are read after their inserts, which fill in the identifiers the
        // settings point at.
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id });
        await settings.SaveSettingAsync(new MeasureSettings { BaseWeightId = kilogram.Id });
        await Get<IRepository<Country>>().InsertAsync([new Country { Name = "France", TwoLetterIsoCode = "FR", Published = true }, new Country { Name = "Belgium", TwoLetterIsoCode = "BE", Published = true }]);
        await Get<IRepository<Language>>().InsertAsync(new Language { Name = "Français", LanguageCulture = "fr-FR", Published = true });

        var products = Get<IRepository<Product>>();
        // A local factory that gives the four products the same defaults: weight 1.5, published,
        // and order quantity limited to 1 to 100.
        Product NewProduct(string name, string sku, string gtin, decimal price, int stock) => new()
        {
            Name = name, Sku = sku, Gtin = gtin, Price = price, StockQuantity = stock, Weight = 1.5M, Published = true, VisibleIndividually = true,
            OrderMinimumQuantity = 1, OrderMaximumQuantity = 100, ManageInventoryMethod = ManageInventoryMethod.ManageStock,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        var drill = NewProduct("Cordless drill 18V", "SKU-1", "4006381333931", 19.90M, 25);
        var saw = NewProduct("Circular saw", "SKU-2", "5901234123457", 89M, 5);
        saw.OldPrice = 99M;
        // The bit set has stock 0 of its own. With ManageStockByAttributes, its stock is taken
        // from the attribute combination inserted below, which has 7.
        var bits = NewProduct("Drill bit set", "SKU-3", null, 10M, 0);
        bits.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
        var gloves = NewProduct("Work gloves", "SKU-4", null, 5M, 40);
        // Inserted in this order, the products get Ids 1 to 4: drill, saw, bits, gloves.
        // PlaceOrderAsync uses product 1 with SKU-1, and Program queues 1 to 4 and opens product
        // 3.
        await products.InsertAsync([drill, saw, bits, gloves]);

        var size = new ProductAttribute { Name = "Size" };
        await Get<IRepository<ProductAttribute>>().InsertAsync(size);
        var mapping = new ProductAttributeMapping { ProductId = bits.Id, ProductAttributeId = size.Id };
        await Get<IRepository<ProductAttributeMapping>>().InsertAsync(mapping);
        var large = new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "Large", PriceAdjustment = 2.5M };
        await Get<IRepository<ProductAttributeValue>>().InsertAsync(large);
        // AttributesXml names the mapping and value by their Ids, so the combination can only be
        // built after both inserts have assigned them.
        await Get<IRepository<ProductAttributeCombination>>().InsertAsync(new ProductAttributeCombination
        {
            ProductId = bits.Id, Sku = "SKU-COMBO", Gtin = "4012345678901", StockQuantity = 7,
            AttributesXml = $"<Attributes><ProductAttribute ID=\"{mapping.Id}\"><ProductAttributeValue><Value>{large.Id}</Value></ProductAttributeValue></ProductAttribute></Attributes>"
        });

        // The account gets Id 1 and store 1, which PlaceOrderAsync hard-codes. OfferMode.Manual
        // means products reach the offer queue only when queued explicitly, as Program does with
        // EnqueueProductsAsync.
        await Get<ManoManoAccountService>().InsertAccountAsync(new ManoManoAccount
        {
            Name = "ManoMano France", Active = true, StoreId = 1, Platform = "FR", SellerContractId = 1000123, ApiKey = "mm-test-key-1000123",
            OfferMode = OfferMode.Manual, ProductKey = ProductKey.Sku, CarrierGridName = "Standard", ShippingTimeMin = 1, ShippingTimeMax = 3,
            DefaultWeight = 1M, UploadPrices = true, UploadStock = true, DefaultStock = 10, ImportOrders = true, AutoAcceptOrders = true,
            ImportMmfOrders = true, VirtualCustomerEmail = "orders@m4e.manomano.com", CancelOnManoMano = true, UploadShipments = true,
            CarrierMapping = "ZENDATRA_ManoMano_=Colissimo|https://www.laposte.fr/outils/suivre-vos-envois?code=N/A"
        });
    }

    /// <summary>
    /// Places one store order of a ManoMano order, as an earlier import did: the order, its item, its address and the
    /// ManoMano record with its item
    /// </summary>
    public async Task<(Order Order, ManoManoOrder Record)> PlaceOrderAsync(string orderReference, string status, int quantity = 2)
    {
        // The email is built from orderReference, so each placed order gets a customer of its own.
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = $"{orderReference}@buyer.example", FirstName = "Jeanne", LastName = "Martin", Active = true, CreatedOnUtc = DateTime.UtcNow };
        await Get<IRepository<Customer>>().InsertAsync(customer);
        var address = new Address { FirstName = "Jeanne", LastName = "Martin", Address1 = "1 rue de la Paix", City = "Paris", ZipPostalCode = "75002", CountryId = 1, PhoneNumber = "0600000000" };
        await Get<IRepository<Address>>().InsertAsync(address);
        // OrderTotal scales the two-unit total with quantity: 2 gives 39.80, 3 gives 59.70, which
        // matches 19.90 per unit. CountryId 1 in the address is France, the first country seeded.
        var order = new Order
        {
            StoreId = 1, OrderGuid = Guid.NewGuid(), CustomerId = customer.Id, OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid,
            ShippingStatus = ShippingStatus.NotYetShipped, BillingAddressId = address.Id, ShippingAddressId = address.Id, OrderTotal = 39.80M * quantity / 2,
            ShippingMethod = "ZENDATRA_ManoMano_ FR", ShippingRateComputationMethodSystemName = ManoManoDefaults.SystemName, CreatedOnUtc = DateTime.UtcNow
        };
        await Get<IRepository<Order>>().InsertAsync(order);
        // The custom order number can only be set once the insert has assigned order.Id.
        order.CustomOrderNumber = order.Id.ToString();
        var orderItem = new OrderItem { OrderId = order.Id, ProductId = 1, Quantity = quantity, UnitPriceInclTax = 19.90M, PriceInclTax = 19.90M * quantity };
        await Get<IRepository<OrderItem>>().InsertAsync(orderItem);

        var orderService = Get<ManoManoOrderService>();
        // A pending status leaves AcceptedOnUtc null; any other status marks the record as
        // accepted now. AccountId and StoreId point at the seeded account and store.
        var record = new ManoManoOrder
        {
            AccountId = 1, StoreId = 1, OrderReference = orderReference, OrderId = order.Id, Platform = "FR", ManoManoStatus = status,
            ImportStatus = ManoManoOrderImportStatus.Imported, ShipmentStatus = ManoManoShipmentStatus.WaitingForShipment,
            AcceptedOnUtc = status == ManoManoDefaults.OrderStatusPending ? null : DateTime.UtcNow, OrderPlacedUtc = DateTime.UtcNow,
            LastSeenOnUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow
        };
        await orderService.InsertAsync(record);
        // The ManoMano item is linked to the store order item by its Id, with the drill's SKU and
        // title, so the two sides describe the same line.
        await orderService.InsertItemAsync(new ManoManoOrderItem { ManoManoOrderId = record.Id, OrderItemId = orderItem.Id, SellerSku = "SKU-1", Title = "Cordless drill 18V", Quantity = quantity, UnitPriceInclTax = 19.90M, VatRate = 20M });

        return (order, record);
    }

    /// <summary>
    /// Renders a widget zone as the host's admin pages do: each widget plugin of the zone renders its view component
    /// </summary>
    public async Task<string> RenderWidgetZoneAsync(string widgetZone, object additionalData)
    {
        // A fresh scope and HTTP context stand in for a request. The accessor is set so services
        // reading IHttpContextAccessor during rendering see this context.
        using var scope = Services.CreateScope();
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = httpContext;
        try
        {
            var plugin = scope.ServiceProvider.GetRequiredService<ManoManoPlugin>();
            // A zone the plugin does not list renders as an empty string, without invoking any
            // view component.
            if (!(await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                return string.Empty;

            // The view component helper needs a view context even though no page is rendered
            // around it. NullView and TextWriter.Null fill the slots, since the output is captured
            // from the returned content instead.
            var viewContext = new ViewContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new NullView(),
                new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()),
                new TempDataDictionary(httpContext, scope.ServiceProvider.GetRequiredService<ITempDataProvider>()), TextWriter.Null, new HtmlHelperOptions());
            // The helper must be contextualized with the view context before InvokeAsync, or it
            // has no context to run the component in.
            var helper = scope.ServiceProvider.GetRequiredService<IViewComponentHelper>();
            ((IViewContextAware)helper).Contextualize(viewContext);

            // The anonymous object's widgetZone and additionalData are bound by name to the view
            // component's parameters.
            var content = await helper.InvokeAsync(((IWidgetPlugin)plugin).GetWidgetViewComponent(widgetZone), new { widgetZone, additionalData });
            await using var writer = new StringWriter();
            content.WriteTo(writer, HtmlEncoder.Default);
            return writer.ToString();
        }
        finally
        {
            // The accessor is cleared even when rendering throws, so later code outside this call
            // never sees a context whose scope has been disposed.
            accessor.HttpContext = null;
        }
    }

    /// <summary>
    /// Grants the current admin the plugin's permissions
    /// </summary>
    public void GrantPermissions(params string[] permissionNames) => Get<PermissionService>().Grant(permissionNames);

    /// <summary>
    /// The API server is disposed only when this host started it. The database connection is closed
    /// before the provider is disposed, which deletes the in-memory database.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Api is not null)
            await Api.DisposeAsync();

        if (_database is not null)
            await _database.DisposeAsync();

        if (Services is IAsyncDisposable disposable)
            await disposable.DisposeAsync();
    }

    /// <summary>
    /// The view a view component is invoked from when no page is rendered around it
    /// </summary>
    private sealed class NullView : Microsoft.AspNetCore.Mvc.ViewEngines.IView
    {
        /// <summary>
        /// An empty path and a rendering that does nothing; the view exists only to complete the
        /// ViewContext.
        /// </summary>
        public string Path => string.Empty;

        public Task RenderAsync(ViewContext context) => Task.CompletedTask;
    }
}
