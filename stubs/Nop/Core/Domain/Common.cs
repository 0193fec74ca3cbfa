// Stand-in for nopCommerce (the host): common, directory, localization, store, logging, schedule task
// and setting entities with their settings classes.
using Nop.Core.Configuration;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class AddressSettings : ISettings
    {
        /// <summary>
        /// Preset to true here; nopCommerce's AddressSettings has no initializer, so it is false
        /// unless a stored setting changes it.
        /// </summary>
        public bool StreetAddress2Enabled { get; set; } = true;
    }

    /// <summary>A value attached to any entity (by entity type name, id and key)</summary>
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        /// <summary>
        /// Starts true here; nopCommerce's Country entity starts it false.
        /// </summary>
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Rate starts at 1 and Published at true in this stub; nopCommerce's Currency entity
        /// starts them at 0 and false.
        /// </summary>
        public decimal Rate { get; set; } = 1;
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class MeasureWeight : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        /// <summary>
        /// Starts at 1 here; nopCommerce's MeasureWeight starts it at 0.
        /// </summary>
        public decimal Ratio { get; set; } = 1;
        public int DisplayOrder { get; set; }
    }

    public class MeasureSettings : ISettings
    {
        public int BaseWeightId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity, IStoreMappingSupported
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        /// <summary>
        /// Starts true here; nopCommerce's Language entity starts it false.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool LimitedToStores { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>An entity that can be limited to some stores</summary>
    public interface IStoreMappingSupported
    {
        bool LimitedToStores { get; set; }
    }

    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    /// <summary>A stored settings object (a copy of the saved values) per settings type and store</summary>
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}
