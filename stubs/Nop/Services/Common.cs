// Stand-in for nopCommerce (the host): address, generic attribute, setting, event, store, store mapping,
// date/time and logging services, over the in-memory repositories.
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
        /// <summary>
        /// The address is stored as given; nopCommerce sets CreatedOnUtc to the current time and
        /// turns a zero country or state id into null before inserting.
        /// </summary>
        public Task InsertAddressAsync(Address address) => _addressRepository.InsertAsync(address);
        public Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values stored per entity type name, entity id, key and store, as invariant strings</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _repository;

        public GenericAttributeService(IRepository<GenericAttribute> repository) => _repository = repository;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _repository.Table.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.StoreId == storeId
                && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = Find(entity, key, storeId);
            // Only a missing row or a null value gives defaultValue here; nopCommerce also returns
            // it for an empty value, which this stub hands to the converter.
            if (attribute == null || attribute.Value == null)
                return Task.FromResult(defaultValue);

            var type = Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType);
            return Task.FromResult((TPropType)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(attribute.Value));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentException.ThrowIfNullOrEmpty(key);
            var text = value == null ? null : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
            var attribute = Find(entity, key, storeId);
            // A null or blank value is stored like any other here; nopCommerce deletes an existing
            // row for it and inserts nothing when there is none.
            if (attribute != null)
            {
                attribute.Value = text;
                attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                await _repository.UpdateAsync(attribute);
                return;
            }

            await _repository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = text,
                StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
    }

    /// <summary>Each property is a Setting row "{type}.{property}" (lower case) holding the invariant string of its value</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string GetKey(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static IEnumerable<(System.Reflection.PropertyInfo Property, TypeConverter Converter)> GetProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Select(p => (Property: p, Converter: TypeDescriptor.GetConverter(p.PropertyType)))
                .Where(p => p.Converter.CanConvertFrom(typeof(string)) && p.Converter.CanConvertTo(typeof(string)));
        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);
        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var rows = _settingRepository.Table.ToList();
            foreach (var (property, converter) in GetProperties(type))
            {
                var key = GetKey(type, property.Name);
                var row = rows.FirstOrDefault(s => s.Name == key && s.StoreId == storeId)
                    ?? (storeId > 0 ? rows.FirstOrDefault(s => s.Name == key && s.StoreId == 0) : null);
                // The text is converted without a validity check, so text the converter rejects
                // throws here; nopCommerce skips a property whose stored text its converter
                // reports as invalid.
                if (row != null)
                    property.SetValue(settings, row.Value == null ? null : converter.ConvertFromInvariantString(row.Value));
            }

            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            ArgumentNullException.ThrowIfNull(settings);
            var rows = _settingRepository.Table.ToList();
            foreach (var (property, converter) in GetProperties(typeof(T)))
            {
                var key = GetKey(typeof(T), property.Name);
                var value = property.GetValue(settings);
                var text = value == null ? null : converter.ConvertToInvariantString(value);
                var row = rows.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);
                if (row == null)
                    await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
                else
                {
                    row.Value = text;
                    await _settingRepository.UpdateAsync(row);
                }
            }
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            // Every row whose name starts with the type prefix is deleted; nopCommerce deletes
            // only the rows whose names match a property of T.
            var prefix = $"{typeof(T).Name}.".ToLowerInvariant();
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        }
    }
}

namespace Nop.Services.Events
{
    /// <summary>Handles the events of one type</summary>
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Hands an event to every registered consumer; a failing consumer is logged and the others still run</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    try
                    {
                        var logger = _serviceProvider.GetService<ILogger>();
                        if (logger != null)
                            await logger.ErrorAsync(exception.Message, exception);
                    }
                    catch
                    {
                        //the logging must not break the publishing
                    }
                }
            }
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    public interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    public class StoreMappingService : IStoreMappingService
    {
        private readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository) => _storeMappingRepository = storeMappingRepository;

        public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (entity == null)
                return false;

            // A storeId of 0 gets no special case here, so a store-limited entity passes only with
            // a mapping for store 0; nopCommerce authorizes any entity when storeId is 0.
            if (!entity.LimitedToStores)
                return true;

            var entityName = entity.GetType().Name;
            return await _storeMappingRepository.Table.AnyAsync(m => m.EntityName == entityName && m.EntityId == entity.Id && m.StoreId == storeId);
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>The stand-in has no user time zone: times are returned as they are</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) => Task.FromResult(dt);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Stores the log rows in the Log repository</summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        public async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            // Every message is stored and the IP address, page and referrer URL stay unset;
            // nopCommerce returns null without storing when a message contains a word of its
            // ignore list, and fills those fields from the current request.
            var log = new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _logRepository.InsertAsync(log);
            return log;
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}
