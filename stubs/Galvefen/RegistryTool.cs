// Stand-in for the maker's Galvefen library: settings kept in the registry as root\key\subKey\name.
using Microsoft.Win32;

namespace Galvefen {
    public static class RegistryTool {
        public static string LoadConfig(RegistryKey root, string key, string subKey, string name, string defaultValue) {
            using (RegistryKey regKey = root.OpenSubKey(key + "\\" + subKey)) {
                if (regKey == null)
                    return defaultValue;
                object value = regKey.GetValue(name);
                return (value == null ? defaultValue : value.ToString());
            }
        }

        public static void SaveConfig(RegistryKey root, string key, string subKey, string name, object value) {
            using (RegistryKey regKey = root.CreateSubKey(key + "\\" + subKey)) {
                regKey.SetValue(name, value);
            }
        }

        public static void DeleteSubKeyValue(RegistryKey root, string key, string subKey, string name) {
            using (RegistryKey regKey = root.OpenSubKey(key + "\\" + subKey, true)) {
                if (regKey != null)
                    regKey.DeleteValue(name, false);
            }
        }
    }
}
