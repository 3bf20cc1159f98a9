/*
 * Holds one signal's voltage samples against a shared time axis and picks out its first, last,
 * lowest and highest points as time-voltage pairs.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using log4net;
using Melletor.Common.Infrastructure;
using ProtoBuf;

namespace Melletor.Common.Domain
{
    [DataContract]
    public class SignalPointStore
    {
        [DataMember]
        public IList<double> Time
        {
            // All stores share ProjectHelper.TimePoints; the empty setter drops any Time read
            // during deserialization.
            get 
            {
                return ProjectHelper.TimePoints;
            }
            private set
            {
            }
        }

        [DataMember]
        public IList<double> Voltage { get; set; }

        public SignalPointStore()
        {
            Voltage = new List<double>();
        }

        public SignalPoint GetMinTimePoint()
        {
            return new SignalPoint(Time[0], Voltage[0]);
        }

        public SignalPoint GetMaxTimePoint()
        {
            // Time must hold at least Voltage.Count entries; an empty Voltage throws.
            return new SignalPoint(Time[Voltage.Count - 1], Voltage[Voltage.Count - 1]);
        }

        public SignalPoint GetMinVoltagePoint()
        {
            // On ties IndexOf gives the first matching sample; Min throws
            // InvalidOperationException when Voltage is empty.
            var index = Voltage.IndexOf(Voltage.Min());
            return new SignalPoint(Time[index], Voltage[index]);
        }

        public SignalPoint GetMaxVoltagePoint()
        {
            var index = Voltage.IndexOf(Voltage.Max());
            return new SignalPoint(Time[index], Voltage[index]);
        }
    }
}
