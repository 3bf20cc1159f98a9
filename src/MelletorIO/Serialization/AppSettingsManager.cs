/*
 * Keeps string settings as one JSON object in the file Melletor.Settings, inside a Melletor folder
 * under the machine-wide common application data folder. Saving reads the whole dictionary, sets
 * one key and rewrites the file, so other keys survive. Reading creates the folder when it is
 * missing. When there is no file, reading writes five empty COM port entries and reads them back
 * if the user is an administrator; otherwise it returns them without writing.
 */
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melletor.IO.Serialization
{
    public class AppSettingsManager
    {
        /// <summary>
        /// Saves a global setting to the common application data folder
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <param name="value">Setting value</param>
        public static void SaveToProgramData(string key, string value)
        {
            // Reading first also creates the Melletor folder, so the write below has a directory
            // to go into.
            var configDictionary = ReadFromProgramData();

            if (configDictionary.ContainsKey(key) == false)
                configDictionary.Add(key, value);
            else
                configDictionary[key] = value;

            string filePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melletor"), "Melletor.Settings");
            var jsonWriter = new JsonWriter();
            File.WriteAllText(filePath, jsonWriter.Write(configDictionary));
        }

        public static Dictionary<string, string> ReadFromProgramData()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melletor");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            string filePath = Path.Combine(dir, "Melletor.Settings");
            if (File.Exists(filePath) == false)
            {
                Dictionary<string, string> defData = new Dictionary<string, string>()
                {
                    {"TemperatureControlCOM", String.Empty},
                    {"ControlBoardCOM", String.Empty },
                    {"TemperatureControlAuxCOM", String.Empty },
                    {"LightSourceCOM", String.Empty},
                    {"PlateStageCOM", String.Empty}
                };
                // Non-administrators get the defaults in memory only, so each of their reads
                // repeats this until an administrator creates the file.
                if (Constants.IsAdministrator())
                {
                    var jsonWriter = new JsonWriter();
                    File.WriteAllText(filePath, jsonWriter.Write(defData));
                }
                else
                {
                    return defData;
                }
            }
            var text = File.ReadAllText(filePath);
            var jsonReader = new JsonReader();
            // The root must be a JSON object and every value a JSON string, or the casts fail.
            return ((IDictionary<string, object>)jsonReader.Read(text)).ToDictionary(s => s.Key, s => (string)s.Value);
        }
    }
}
