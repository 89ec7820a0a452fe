using System;

namespace ValdaTro
{
    /// <summary>
    /// Utility class for service name formatting
    /// </summary>
    internal static class ServiceNameUtils
    {
        /// <summary>
        /// Skráti názov služby odstránením prefixov
        /// </summary>
        public static string GetShortServiceName(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName)) return "?";

            var shortName = serviceName;

            // Remove version suffix
            var vIndex = shortName.IndexOf("_v");
            // A match at index 0 is not stripped, so the result is never empty. The first "_v"
            // cuts off everything after it, so "UPVSZzapis_v3.2" becomes "UPVSZzapis".
            if (vIndex > 0) shortName = shortName.Substring(0, vIndex);

            // Remove GW suffix
            var gwIndex = shortName.IndexOf("_GW");
            if (gwIndex > 0) shortName = shortName.Substring(0, gwIndex);

            return shortName;
        }
    }
}
