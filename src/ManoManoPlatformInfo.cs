namespace MelveVo.Plugin.Marketplace.ManoMano
{
    /// <summary>
    /// Represents the information of a ManoMano platform (country site)
    /// </summary>
    public record ManoManoPlatformInfo(string Code, string CountryCode, string CountryName, string CurrencyCode, string Locale, string Culture, string Domain)
    {
        /// <summary>
        /// Name of platform
        /// </summary>
        public string DisplayName => CountryName + " (" + (Domain.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase) ? Domain[4..] : Domain) + ")";
    }
}
