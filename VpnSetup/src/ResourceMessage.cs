using System.Globalization;

namespace VpnSetup
{
    /// <summary>
    /// The culture that VpnMessages reads its strings in. A name that is no culture throws.
    /// </summary>
    internal static class ResourceMessage
    {
        public static string CurrentCulture
        {
            get { return VpnMessages.Culture == null ? string.Empty : VpnMessages.Culture.Name; }
            set { VpnMessages.Culture = new CultureInfo(value); }
        }
    }
}
