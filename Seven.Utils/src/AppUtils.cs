/*
 * Adds or removes the current user's Run registry entry that starts this executable at Windows
 * logon.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace Seven.Utils
{
    public class AppUtils
    {
        public static void RegisterInStartup(bool isChecked) {
            using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (isChecked)
            {
                // Quoting keeps a path containing spaces from being split at logon.
                registryKey.SetValue("Seven Console", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
            }
            else
            {
                registryKey.DeleteValue("Seven Console", false);
            }
        }

    }
}
