using Microsoft.Win32;

namespace Monitoring
{
    /// <summary>
    /// The licence key stored in the current user's registry under the program's key.
    /// </summary>
    internal static class LicenseKeyStore
    {
        private const string ValueName = "LicenseKey";

        public static string Read(string keyPath)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath);
            return key?.GetValue(ValueName)?.ToString() ?? string.Empty;
        }

        public static void Write(string keyPath, string licenseKey)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath);
            key.SetValue(ValueName, licenseKey);
        }
    }
}
