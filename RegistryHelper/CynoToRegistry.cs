/*
 * Reads string values named after enum members from one fixed machine-wide registry key, returning
 * an empty string whenever a value is missing, blank, non-string or unreadable.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace RegistryHelper
{
    public class CynoToRegistry
    {
        public string GetValue(CynoToRegistryKey key)
        {
            string keyString = @"HKEY_LOCAL_MACHINE\SOFTWARE\CynoTo";
            string result = null;

            // Read from the Registry
            try
            {
                // The value name is the enum member's name, such as InstallPath; a non-string
                // value becomes null through the cast.
                result = Registry.GetValue(keyString, key.ToString(), "") as string;
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }
            else
            {
                return "";
            }
        }
    }

    public enum CynoToRegistryKey
    {
        Path,
        LocalAppData,
        InstallPath,
        InstallFolder
    }

}
