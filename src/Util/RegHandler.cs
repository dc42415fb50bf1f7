using Microsoft.Win32;

namespace MXFederal.util {
    public class RegHandler {
        // The string value under HKEY_LOCAL_MACHINE, null when absent.
        public static string ReadRegistryKey(string subKey, string valueName) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey)) {
                // A value of another type, such as a DWORD, also gives null.
                return key?.GetValue(valueName) as string;
            }
        }
    }
}
