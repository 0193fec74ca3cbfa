// Stand-in for nopCommerce (the host): the one registration entry point of every stand-in service.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in host: in-memory repositories (singletons, the system customer roles seeded), the services,
        /// the settings classes (loaded from ISettingService per scope), the event publisher, the permission service
        /// (grant with PermissionService.Grant), the work context, the schedule task service and runner, HttpContextAccessor
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();

            // nopCommerce registers its database-backed repository per scope. Here each entity
            // type gets one in-memory repository for the container's lifetime, so data outlives
            // scopes.
            services.AddSingleton(typeof(IRepository<>), typeof(Repository<>));
            services.AddSingleton<IRepository<CustomerRole>>(_ =>
            {
                var roles = new Repository<CustomerRole>();
                // Only the Registered and Guests system roles are seeded, whereas a nopCommerce
                // installation also creates others such as Administrators and Vendors.
                var names = new[] { NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName };
                roles.InsertAsync(names.Select(name => new CustomerRole { Name = name, SystemName = name, Active = true, IsSystemRole = true }).ToList()).GetAwaiter().GetResult();
                return roles;
            });

            services.AddSingleton<PermissionService>();
            services.AddSingleton<IPermissionService>(provider => provider.GetRequiredService<PermissionService>());
            // A singleton, unlike the scoped work context of nopCommerce, so every scope sees the
            // one customer this stub creates.
            services.AddSingleton<IWorkContext, WebWorkContext>();
            services.AddSingleton<IScheduleTaskRunner, ScheduleTaskRunner>();

            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IMeasureService, MeasureService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IEncryptionService, EncryptionService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
            services.AddScoped<IShipmentService, ShipmentService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();

            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Append(typeof(ISettings).Assembly).ToList();
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
            {
                foreach (var name in entry.GetReferencedAssemblies())
                {
                    try
                    {
                        assemblies.Add(Assembly.Load(name));
                    }
                    catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
                    {
                        //not loadable: no settings classes from it
                    }
                }
            }

            //only the assemblies built against the stand-in can hold settings classes
            var standIn = typeof(ISettings).Assembly;
            return services.AddNopSettings(assemblies.Distinct()
                .Where(a => a == standIn || a.GetReferencedAssemblies().Any(n => n.Name == standIn.GetName().Name)).ToArray());
        }

        /// <summary>Registers every settings class (ISettings) of the assemblies, resolved from ISettingService per scope</summary>
        public static IServiceCollection AddNopSettings(this IServiceCollection services, params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(t => t != null).ToArray();
                }

                // nopCommerce loads each settings class for the current store, but this
                // registration passes no store.
                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(ISettings).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                    services.TryAddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());
            }

            return services;
        }
    }
}
