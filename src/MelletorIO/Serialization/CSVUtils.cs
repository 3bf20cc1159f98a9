using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;

namespace Melletor.IO.Serialization
{
    public class CSVUtils
    {
        /// <summary>
        /// Reads provided absolutePath CSV file into a dynamic list
        /// </summary>
        /// <param name="absolutePath">Absolute path to a file we want to read</param>
        /// <returns>Dynamic list of elements in a csv file</returns>
        public static List<dynamic> ReadCSV(string absolutePath)
        {
            var records = new List<dynamic>();
            // A missing file gives an empty list instead of an error.
            if (File.Exists(absolutePath))
            {
                using (TextReader tr = File.OpenText(absolutePath))
                {
                    // Parsing uses invariant culture so that number and separator formats do not
                    // depend on the machine.
                    var csv = new CsvReader(tr, CultureInfo.InvariantCulture, false);
                    while (csv.Read())
                        records.Add(csv.GetRecord<dynamic>());
                }
            }

            return records;
        }

        /// <summary>
        /// Writes provided metadata into a provided absolute path
        /// </summary>
        /// <param name="metadata">Metadata that needs to be written, can be null</param>
        /// <param name="absolutePath">Absolute path where we want to write this data</param>
        public static void WriteCSV(List<dynamic> metadata, string absolutePath)
        {
            // A null or empty list writes nothing, so any existing file at the path is left
            // unchanged.
            if (metadata != null && metadata.Count > 0)
            {
                // An existing file is overwritten.
                using (TextWriter twrite = new StreamWriter(absolutePath))
                using (var writer = new CsvWriter(twrite, CultureInfo.InvariantCulture, false))
                {
                    writer.WriteRecords(metadata);
                }
            }
        }
    }
}
