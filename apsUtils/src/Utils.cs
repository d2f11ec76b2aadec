using System.Globalization;
using System.Resources;

namespace apsUtils
{
    public static class Utils
    {
        private static readonly ResourceManager resources = new ResourceManager(typeof(Utils));

        /// <summary>
        /// The string resource (Utils.resx) named by key; empty when there is none.
        /// </summary>
        public static string GetResourceString(string key)
        {
            return resources.GetString(key, CultureInfo.CurrentUICulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// Error IDs; each name is also the key of its message in Utils.resx.
    /// </summary>
    public enum HRESULT
    {
        UNKNOWN
    }
}
