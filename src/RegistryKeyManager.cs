/*
 * Writes a DNC connection entry under the current user's registry, holding control type, host and
 * port, and replaces any entry of the same name.
 */
using Microsoft.Win32;

namespace RegistryKeyManager
{
    public class RegistryKeyManager
    {
        public static void createOrReplaceRegistryKey(string connectionName, string machineType, string machineIP, int machinePort)
        {
            string keyPath = "Software\\HEIDENHAIN\\DNC\\Connections\\" + connectionName;
            // Passing false means a missing key raises no exception; deleting first drops any
            // values an earlier entry had beyond these three.
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("CncType", machineType, RegistryValueKind.String);
                key.SetValue("Host", machineIP, RegistryValueKind.String);
                key.SetValue("Port", machinePort, RegistryValueKind.DWord);
            }
        }
    }
}
