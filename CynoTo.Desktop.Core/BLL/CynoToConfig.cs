/*
 * Reads the appSettings entry named after the ConfigTitle member and returns an empty string,
 * never null, when that entry is missing, empty or whitespace-only.
 */
using System;
using System.Configuration;
using CynoTo.Desktop.DataAccess;

namespace CynoTo.Desktop.BLL
{
    public static class CynoToConfig
    {
        public static string GetConfig(ConfigTitle configKey)
        {
            var value = ConfigurationManager.AppSettings.Get(configKey.ToString());
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            return String.Empty;
        }
    }
}
