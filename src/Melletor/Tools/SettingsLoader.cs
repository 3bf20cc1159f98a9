using System;
using System.Configuration;
using System.Linq;
using Melletor.Properties;

namespace Melletor.Tools
{
    public static class SettingsLoader
    {
        /// <summary>
        /// Takes over the settings an earlier version of the application saved, and throws when
        /// there are none.
        /// </summary>
        public static void Init()
        {
            var settings = Settings.Default;
            if (!settings.Properties.Cast<SettingsProperty>().Any(property => settings.GetPreviousVersion(property.Name) != null))
                throw new InvalidOperationException("No settings of an earlier version were found.");
            settings.Upgrade();
            settings.Save();
        }
    }
}
