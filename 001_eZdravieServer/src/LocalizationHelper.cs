using System;
using System.Globalization;
using System.Linq;

namespace eZdravieServer
{
    /// <summary>
    /// Resolves the effective UI culture from config override + system culture.
    /// Pure function no I/O, no .resx lookups. Tests can run entirely headlessly.
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// Cultures the app ships .resx for so Resolve can fall back to the system
        /// language when the setting is "" (or garbage) but the user's Windows UI
        /// language is one of these.
        /// </summary>
        public static readonly string[] SupportedCultureCodes = new[] { "sk", "en", "hu", "uk" };
        public const string DefaultCultureCode = "sk";

        /// <summary>
        /// Resolve the effective culture for the app UI.
        /// </summary>
        /// <param name="overrideCode">
        /// User's override from ApplicationConfig.AppLanguage. Empty/null means "no
        /// override explicitly chosen"; in that case we fall back to <paramref name="systemCulture"/>
        /// when it matches a supported culture, otherwise to the default.
        /// </param>
        /// <param name="systemCulture">Current Windows UI culture (pass CurrentUICulture).</param>
        public static CultureInfo Resolve(string overrideCode, CultureInfo systemCulture = null)
        {
            // A null culture means the current Windows UI culture, so callers can omit it.
            systemCulture = systemCulture ?? CultureInfo.CurrentUICulture;

            // The whole trimmed, lowercased string must match a listed code. " EN " becomes "en"
            // and wins, but "en-US" or "de" falls through to the system check.
            string trimmed = (overrideCode ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(trimmed) && SupportedCultureCodes.Contains(trimmed))
            {
                return new CultureInfo(trimmed);
            }

            // No explicit override. If the OS language is one we ship, honour it; that
            // makes a fresh install on a Hungarian/Ukrainian/English OS Just Work
            // without the operator having to pick.
            string sysCode = (systemCulture?.TwoLetterISOLanguageName ?? string.Empty).ToLowerInvariant();
            // Only the two-letter language is compared, so a "hu-HU" system gives "hu". Any
            // language outside the list falls to "sk".
            if (SupportedCultureCodes.Contains(sysCode))
            {
                return new CultureInfo(sysCode);
            }

            return new CultureInfo(DefaultCultureCode);
        }
    }
}
