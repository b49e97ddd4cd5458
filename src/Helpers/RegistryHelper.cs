using Microsoft.Win32;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Reads values of registry keys under HKEY_CURRENT_USER (Hkcu) and HKEY_LOCAL_MACHINE (Hklm).
    /// Keys are paths below the root, e.g. @"SOFTWARE\Company\Product\3.1".
    /// </summary>
    public class RegistryHelper
    {
        public bool HkcuDoesKeyExist(string key)
        {
            return DoesKeyExist(Registry.CurrentUser, key);
        }

        /// <summary>
        /// The value named <paramref name="name"/> of the key as text; empty when the key or the value is missing.
        /// </summary>
        public string HkcuQueryAKey(string key, string name)
        {
            return QueryAKey(Registry.CurrentUser, key, name);
        }

        public bool HklmDoesKeyExist(string key)
        {
            return DoesKeyExist(Registry.LocalMachine, key);
        }

        public string HklmQueryAKey(string key, string name)
        {
            return QueryAKey(Registry.LocalMachine, key, name);
        }

        private static bool DoesKeyExist(RegistryKey root, string key)
        {
            using (RegistryKey subKey = root.OpenSubKey(key))
            {
                return subKey != null;
            }
        }

        private static string QueryAKey(RegistryKey root, string key, string name)
        {
            using (RegistryKey subKey = root.OpenSubKey(key))
            {
                object value = subKey?.GetValue(name);
                return value == null ? string.Empty : value.ToString();
            }
        }
    }
}
