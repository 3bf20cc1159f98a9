/*
 * Stores the application settings, the well layout and the cursor tags under the current user's
 * registry key and reads them back. Readers open keys read-only and return an empty result or the
 * default tags when a key or value is absent, while savers create the key on demand. Application
 * settings live as one text value per property in a Settings subkey, the wells as one JSON string,
 * and the tags as one multi-string value. Inserting or removing a tag reads the current list,
 * changes it and writes the whole list back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Win32;
using Melletor.Common.Domain;
using Melletor.Properties;

namespace Melletor.Infrastructure
{
    /// <summary>
    /// Keeps the application settings, the well plate configuration and the cursor tags in the
    /// registry of the current user, under Software\Melletor, so they outlive the per-version
    /// settings files.
    /// </summary>
    public class RegistryPersister
    {
        private const string KeyPath = @"Software\Melletor";
        private const string SettingsKeyPath = KeyPath + @"\Settings";
        private const string WellPlateValueName = "WellPlateConfiguration";
        private const string CursorTagsValueName = "CursorTags";

        /// <summary>
        /// The stored settings by name, as text; none before the first save.
        /// </summary>
        public Dictionary<string, string> ApplicationSettings()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath))
            {
                if (key == null)
                    return new Dictionary<string, string>();
                // Every value is turned into text, so a bool setting reads back as "True" or
                // "False" and callers must parse it.
                return key.GetValueNames().ToDictionary(name => name, name => Convert.ToString(key.GetValue(name)));
            }
        }

        internal void SaveApplicationSettings(Settings settings)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath))
            {
                foreach (SettingsProperty property in settings.Properties)
                {
                    // SetValue does not accept null, so a null setting is written as an empty
                    // string.
                    key.SetValue(property.Name, Convert.ToString(settings[property.Name]) ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// The stored wells; none before the first save.
        /// </summary>
        public List<WellDefinition> WellPlateConfiguration()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // A missing key, a missing value or a value not stored as a string all give an
                // empty list.
                if (!(key?.GetValue(WellPlateValueName) is string json))
                    return new List<WellDefinition>();
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (List<WellDefinition>)new DataContractJsonSerializer(typeof(List<WellDefinition>)).ReadObject(stream);
                }
            }
        }

        public void SaveWellPlateConfiguration(List<WellDefinition> wells)
        {
            using (var stream = new MemoryStream())
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                new DataContractJsonSerializer(typeof(List<WellDefinition>)).WriteObject(stream, wells);
                // Stored as UTF-8 text, matching the decoding in WellPlateConfiguration.
                key.SetValue(WellPlateValueName, Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        /// <summary>
        /// The cursor tags; the sweep window pair until tags are first stored.
        /// </summary>
        public List<string> CursorTags()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // Only a multi-string value reads back as string[]; any other kind of value falls
                // back to the defaults.
                if (key?.GetValue(CursorTagsValueName) is string[] tags)
                    return tags.ToList();
                return new List<string> { StaticCursorTag.Baseline.ToString(), StaticCursorTag.ROI.ToString() };
            }
        }

        public void InsertCursorTag(string tag)
        {
            var tags = CursorTags();
            if (!tags.Contains(tag))
                tags.Add(tag);
            // Writes even when nothing changed, so on an empty registry InsertCursorTag("Peak")
            // stores Baseline, ROI and Peak.
            SaveCursorTags(tags);
        }

        public void RemoveCursorTag(string tag)
        {
            var tags = CursorTags();
            // Removes only the first match; removing Baseline from the defaults stores just ROI,
            // so the defaults don't come back.
            tags.Remove(tag);
            SaveCursorTags(tags);
        }

        private void SaveCursorTags(List<string> tags)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(CursorTagsValueName, tags.ToArray(), RegistryValueKind.MultiString);
            }
        }
    }
}
