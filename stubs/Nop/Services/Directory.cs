// Stand-in for nopCommerce (the host): country, currency, measure, language and localization services.
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
                return null;

            var code = twoLetterIsoCode.Trim();
            return await _countryRepository.Table.FirstOrDefaultAsync(c => string.Equals(c.TwoLetterIsoCode, code, StringComparison.OrdinalIgnoreCase));
        }

        public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
            _countryRepository.GetAllAsync(q => q.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name));
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
        Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
    }

    /// <summary>Rates are relative to one base: an amount in the primary currency is amount * target.Rate / primary.Rate</summary>
    public class CurrencyService : ICurrencyService
    {
        private readonly CurrencySettings _currencySettings;
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(CurrencySettings currencySettings, IRepository<Currency> currencyRepository)
        {
            _currencySettings = currencySettings;
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);
        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;

            var code = currencyCode.Trim();
            return await _currencyRepository.Table.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id)
                .FirstOrDefaultAsync(c => string.Equals(c.CurrencyCode, code, StringComparison.OrdinalIgnoreCase));
        }

        private async Task<Currency> GetPrimaryCurrencyAsync()
        {
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
                ?? throw new NopException("Primary store currency cannot be loaded");
            return primary.Rate == decimal.Zero ? throw new NopException("Primary store currency has a zero rate") : primary;
        }

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);
            var primary = await GetPrimaryCurrencyAsync();
            return primary.Id == targetCurrency.Id ? amount : amount * targetCurrency.Rate / primary.Rate;
        }

        public async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency)
        {
            ArgumentNullException.ThrowIfNull(sourceCurrency);
            var primary = await GetPrimaryCurrencyAsync();
            if (primary.Id == sourceCurrency.Id)
                return amount;

            return sourceCurrency.Rate == decimal.Zero
                ? throw new NopException($"Exchange rate not found for currency [{sourceCurrency.Name}]")
                : amount * primary.Rate / sourceCurrency.Rate;
        }
    }

    public interface IMeasureService
    {
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
        Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal quantity, MeasureWeight targetMeasureWeight);
    }

    public class MeasureService : IMeasureService
    {
        private readonly MeasureSettings _measureSettings;
        private readonly IRepository<MeasureWeight> _measureWeightRepository;

        public MeasureService(MeasureSettings measureSettings, IRepository<MeasureWeight> measureWeightRepository)
        {
            _measureSettings = measureSettings;
            _measureWeightRepository = measureWeightRepository;
        }

        public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
        {
            if (string.IsNullOrWhiteSpace(systemKeyword))
                return null;

            return await _measureWeightRepository.Table.FirstOrDefaultAsync(m => string.Equals(m.SystemKeyword, systemKeyword.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public async Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal quantity, MeasureWeight targetMeasureWeight)
        {
            ArgumentNullException.ThrowIfNull(targetMeasureWeight);
            // A base weight that cannot be loaded counts as ratio 1 here, and a zero base ratio
            // returns the quantity unchanged. nopCommerce throws when the base weight cannot be
            // loaded.
            var primaryRatio = (await _measureWeightRepository.GetByIdAsync(_measureSettings.BaseWeightId))?.Ratio ?? decimal.One;
            return primaryRatio == decimal.Zero ? quantity : quantity * targetMeasureWeight.Ratio / primaryRatio;
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;
        private readonly IStoreMappingService _storeMappingService;

        public LanguageService(IRepository<Language> languageRepository, IStoreMappingService storeMappingService)
        {
            _languageRepository = languageRepository;
            _storeMappingService = storeMappingService;
        }

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            var result = new List<Language>();
            foreach (var language in await _languageRepository.GetAllAsync(q => q.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id)))
            {
                if (storeId <= 0 || await _storeMappingService.AuthorizeAsync(language, storeId))
                    result.Add(language);
            }

            return result;
        }
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>Resources of the first published language (or of language 0 while there is none)</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> resourceRepository)
        {
            _languageService = languageService;
            _resourceRepository = resourceRepository;
        }

        private async Task<string> FindAsync(string resourceKey)
        {
            // The language is the first published one by display order, or id 0 when none is
            // published. nopCommerce uses the customer's working language instead.
            var languageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
            var key = resourceKey.Trim();
            var matches = _resourceRepository.Table.Where(r => string.Equals(r.ResourceName, key, StringComparison.OrdinalIgnoreCase)).ToList();
            // When the chosen language has no row for the key, a row of any other language is
            // returned. nopCommerce returns the key itself when the resource is missing in the
            // language it asked for.
            return (matches.FirstOrDefault(r => r.LanguageId == languageId) ?? matches.FirstOrDefault())?.ResourceValue;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            if (string.IsNullOrWhiteSpace(resourceKey))
                return string.Empty;

            return await FindAsync(resourceKey) ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("T must be an enumerated type");

            // A missing resource gives the bare enum name here, such as "PartiallyShipped".
            // nopCommerce splits that name into separate words.
            return await FindAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}") ?? enumValue.ToString();
        }

        private async Task SaveAsync(IDictionary<string, string> resources, IList<int> languageIds)
        {
            var existing = _resourceRepository.Table.ToList();
            foreach (var languageId in languageIds)
            foreach (var (name, value) in resources)
            {
                var row = existing.FirstOrDefault(r => r.LanguageId == languageId && string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = name, ResourceValue = value });
                else
                {
                    row.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(row);
                }
            }
        }

        private async Task<IList<int>> GetLanguageIdsAsync()
        {
            var ids = (await _languageService.GetAllLanguagesAsync(showHidden: true)).Select(l => l.Id).ToList();
            return ids.Any() ? ids : [0];
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            ArgumentNullException.ThrowIfNull(resources);
            await SaveAsync(resources, languageId.HasValue ? [languageId.Value] : await GetLanguageIdsAsync());
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            if (string.IsNullOrEmpty(resourceNamePrefix))
                return;

            await _resourceRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId)
                && r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
