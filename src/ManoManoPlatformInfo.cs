namespace MelveVo.Plugin.Marketplace.ManoMano
{
    /// <summary>
    /// Контейнерный запис с інформацією про платформу
    /// </summary>
    public record ManoManoPlatformInfo(string Code, string CountryCode, string CountryName, string CurrencyCode, string Locale, string Culture, string Domain)
    {
        /// <summary>
        /// Name of platform
        /// </summary>
        public string DisplayName => CountryName + " (" + (Domain.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase) ? Domain[4..] : Domain) + ")";
    }
}
