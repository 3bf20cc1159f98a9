/*
 * Holds the settings recorded for one measurement acquisition and turns them into a JSON string
 * with DataContractJsonSerializer. Every property carries DataMember, so each one appears in the
 * JSON under its property name. A new instance starts with an empty Comment, the local creation
 * time in AcqTime and the entry assembly's version. The remaining values stay at their defaults
 * until a caller sets them before serializing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Melletor.Common.Domain
{
    /// <summary>
    /// Stores measurement acquisition settings
    /// </summary>
    [DataContract]
    public class AcquisitionSettings
    {
        /// <summary>
        /// Most numeric-looking settings are kept as strings and written to JSON as strings, so
        /// nothing here parses or range-checks them.
        /// </summary>
        [DataMember] public string AcqDefaultSweepLength { get; set; }
        [DataMember] public string AcqDefaultSweepNum { get; set; }
        [DataMember] public string AcqSamplingRate { get; set; }

        [DataMember] public double AcqInputRange { get; set; }

        [DataMember] public string AcqFirstPulseAmplitude { get; set; }

        [DataMember] public string AcqDelayStart { get; set; }
        [DataMember] public bool AcqDelayBetweenQuadrants { get; set; }
        [DataMember] public string AcqFirstPulseDuration { get; set; }
        [DataMember] public string AcqFirstPulseStart { get; set; }
        [DataMember] public string AcqSecondPulseAmplitude { get; set; }
        [DataMember] public string AcqSecondPulseStart { get; set; }
        [DataMember] public string AcqSecondPulseDuration { get; set; }
        [DataMember] public string AcqSecondPulseDOffset { get; set; }
        
        [DataMember] public bool AcqIsDemoModeEnabled { get; set; }
        [DataMember] public string AcqModulatedChannelIntensity { get; set; } 
        [DataMember] public string AcqConstAChannelIntensity { get; set; }
        [DataMember] public string AcqConstBChannelIntesity { get; set; }

        [DataMember] public string AcqSelectedWells { get; set; }

        /// <summary>
        /// Holds the local time taken from DateTime.Now at construction; the serializer writes it
        /// in its own Date format, not ISO 8601.
        /// </summary>
        [DataMember] public DateTime AcqTime { get; set; }

        [DataMember] public string Comment { get; set; }

        [DataMember] public bool AcqExtendFirstPulse { get; set; }

        [DataMember] public int AcqSelectedPlateQuadrant { get; set; }

        [DataMember] public int AcqPlateSize { get; set; }

        [DataMember] public string AcqApplicationVersion { get; set; }

        [DataMember] public string MetadataFileName { get; set; }

        [DataMember] public string AcqTemperatureMode { get; set; }

        [DataMember] public double AcqMaxTemperature { get; set; }

        [DataMember] public double AcqMinTemperature { get; set; }

        [DataMember] public int AcqMultiplexMode { get; set; }

        [DataMember] public string AcqMultiplexDecimationFactor { get; set; }
        [DataMember] public bool AcqDemultiplexResponse { get; set; }

        [DataMember] public string AcqModulatedChannel { get; set; }

        [DataMember] public string AcqConstAChannel { get; set; }

        [DataMember] public string AcqConstBChannel { get; set; }

        /// <summary>
        /// Nullable, so an unset mode serializes as JSON null rather than 0.
        /// </summary>
        [DataMember] public int? ApplicationMode { get; set; }

        public AcquisitionSettings()
        {
            Comment = string.Empty;
            AcqTime = DateTime.Now;
            AcqApplicationVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Writes this object into a memory stream, then reads the bytes back as text and returns
        /// the whole JSON document.
        /// </summary>
        public string SerializeToJSON()
        {
            var js = new DataContractJsonSerializer(typeof(AcquisitionSettings));
            var msObj = new MemoryStream();
            js.WriteObject(msObj, this);
            // WriteObject leaves the position at the end of the stream; without this rewind
            // ReadToEnd would return an empty string.
            msObj.Position = 0;
            var sr = new StreamReader(msObj);

            string json = sr.ReadToEnd();
            sr.Close();
            msObj.Close();
            return json;
        }
    }
}
