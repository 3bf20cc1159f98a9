/*
 * Holds the settings of one acquisition run (sweeps, sampling, channels, two pulses with their
 * stepping values, intensities) and derives per-sweep arrays and total sample counts from them.
 * Two constructors fill these settings, either from explicit arguments or by copying another
 * instance with a new channel list. The per-sweep arrays are built on first read from
 * NumberOfSweeps, SweepDurationMs and the pulse values and then cached, so those inputs must be
 * final before any array, NumberOfSamplesInAllSweeps or ExperimentDurationMs is read. Status and
 * StatusMessage raise PropertyChanged so bound views can follow the run.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melletor.Common.Domain
{
    /// <summary>
    /// Only members marked DataMember are written by a data contract serializer; Name, Status,
    /// StatusMessage, IsFirst, IsLast and the cached arrays are not, and the cached arrays are
    /// rebuilt lazily after deserialization.
    /// </summary>
    [DataContract]
    public class AcquisitionProtocol : INotifyPropertyChanged
    {
        // Fields
        private string _status;
        private string _statusMessage;
        /// <summary>
        /// Lazy caches behind the per-sweep array properties; null means not built yet, and nothing
        /// in this class resets them once built.
        /// </summary>
        private double[] _sweepDurationsMsExc1;
        private double[] _sweepDurationsMsExc2;
        private double[] _pulseDuration1;
        private double[] _pulseDuration2;
        private double[] _pulseAmplitude1;
        private double[] _pulseAmplitude2;

        public string Name { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the new string differs by value, so assigning the same
        /// text twice notifies once.
        /// </summary>
        public string Status
        {
            get => this._status;
            set
            {
                if (value != this._status)
                {
                    this._status = value;
                    this.NotifyPropertyChanged("Status");
                }
            }
        }

        public string StatusMessage
        {
            get => this._statusMessage;
            set
            {
                if (value != this._statusMessage)
                {
                    this._statusMessage = value;
                    this.NotifyPropertyChanged("StatusMessage");
                }
            }
        }

        #region MAIN PROTOCOL PARAMETERS

        //protocol parameters from experiment parameters
        [DataMember]
        public ApplicationMode CurrentApplicationMode { get; set; }
        [DataMember]
        public double InputRange { get; set; }
        [DataMember]
        public int DelayStart { get; set; }
        [DataMember]
        public bool DelayBetweenQuadrants { get; set; }
        [DataMember]
        public int SamplingRate { get; set; }
        [DataMember]
        public int[] Channels { get; set; }
        [DataMember]
        public bool IsDemo { get; set; }
        [DataMember]
        public int IntensityMod { get; set; }
        [DataMember]
        public int IntensityConstA { get; set; }
        [DataMember]
        public int IntensityConstB { get; set; }
        [DataMember]
        public int ModulatedChannelIndex { get; set; }
        [DataMember]
        public int ConstChannelAIndex { get; set; }
        [DataMember]
        public int ConstChannelBIndex { get; set; }

        /// <summary>
        /// Not serialized, so a deserialized copy has these flags false whatever the sending side
        /// held.
        /// </summary>
        public bool IsFirst { get; set; }
        public bool IsLast { get; set; }

        //protocol parameters setup in experiment
        [DataMember]
        public int NumberOfSweeps { get; set; }
        [DataMember]
        public double FirstPulseStart { get; set; }
        [DataMember]
        public double FirstPulseDuration { get; set; }
        [DataMember]
        public double FirstPulseAmplitude { get; set; }
        [DataMember]
        public bool ExtendFirstPulse { get; set; }
        [DataMember]
        public bool SecondPulseEnabled { get; set; }
        [DataMember]
        public double SecondPulseStart { get; set; }
        [DataMember]
        public double SecondPulseDuration { get; set; }
        [DataMember]
        public double SecondPulseAmplitude { get; set; }
        [DataMember]
        public double SecondPulseDOffset { get; set; }
        [DataMember]
        public double SweepDurationMs { get; set; }
        [DataMember]
        public int NumberOfWells { get; set; }
        [DataMember]
        public string ActiveQuadrant { get; set; }
        [DataMember]
        public string Comment { get; set; }
        [DataMember]
        public string MetadataFileName { get; set; }

        [DataMember]
        public int FirstPulseCount { get; set; }
        [DataMember]
        public double FirstPulseBaseAmplitude { get; set; }
        [DataMember]
        public int FirstPulseBaseDuration { get; set; }
        [DataMember]
        public int FirstPulseBaseInterval { get; set; }
        [DataMember]
        public double FirstPulseDeltaAmplitude { get; set; }
        [DataMember]
        public int FirstPulseDeltaDuration { get; set; }
        [DataMember]
        public int FirstPulseDeltaInterval { get; set; }
        [DataMember]
        public int SecondPulseCount { get; set; }
        [DataMember]
        public double SecondPulseBaseAmplitude { get; set; }
        [DataMember]
        public int SecondPulseBaseDuration { get; set; }
        [DataMember]
        public int SecondPulseBaseInterval { get; set; }
        [DataMember]
        public double SecondPulseDeltaAmplitude { get; set; }
        [DataMember]
        public int SecondPulseDeltaDuration { get; set; }
        [DataMember]
        public int SecondPulseDeltaInterval { get; set; }
        [DataMember]
        public bool EventMode { get; set; }
        [DataMember]
        public int Multiplex { get; set; }

        //daq and output pulse parameters
        [DataMember]
        public int DecimationFactor { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Milliseconds per sample, e.g. a rate of 1000 gives 1.0 ms and 20000 gives 0.05 ms; a
        /// rate of 0 gives positive infinity because the division is done in double.
        /// </summary>
        public double SamplingPeriodMs => 1000 / (double)this.SamplingRate;

        public double[] SweepDurationsMsExc1
        {
            get
            {
                // Kept at zero, so every entry repeats SweepDurationMs, e.g. 3 sweeps of 500 ms
                // give {500, 500, 500}.
                double delayBetweenQuadrants = 0.0;
                // Built once from NumberOfSweeps and SweepDurationMs at first read; later changes
                // to those properties do not alter the returned array, and callers receive the
                // cached array itself, so writes into it persist.
                if (this._sweepDurationsMsExc1 == null)
                {
                    this._sweepDurationsMsExc1 = new double[this.NumberOfSweeps];
                    // With NumberOfSweeps 0 the array is empty and this write throws
                    // IndexOutOfRangeException; a negative count throws when the array is created.
                    this._sweepDurationsMsExc1[0] = this.SweepDurationMs;
                    for (int index = 1; index < this._sweepDurationsMsExc1.Count(); ++index)
                        this._sweepDurationsMsExc1[index] = this._sweepDurationsMsExc1[index - 1] + delayBetweenQuadrants;
                }
                return this._sweepDurationsMsExc1;
            }
        }

        public double[] SweepDurationsMsExc2
        {
            get
            {
                double delayBetweenQuadrants = 0.0;
                if (this._sweepDurationsMsExc2 == null)
                {
                    this._sweepDurationsMsExc2 = new double[this.NumberOfSweeps];
                    this._sweepDurationsMsExc2[0] = this.SweepDurationMs;
                    for (int index = 1; index < this._sweepDurationsMsExc2.Count(); ++index)
                        this._sweepDurationsMsExc2[index] = this._sweepDurationsMsExc2[index - 1] + delayBetweenQuadrants;
                }
                return this._sweepDurationsMsExc2;
            }
        }

        /// <summary>
        /// Filled with FirstPulseDuration for each sweep and cached on first read; the three other
        /// pulse arrays below follow the same pattern with their own source value.
        /// </summary>
        public double[] PulseDuration1
        {
            get
            {
                if (this._pulseDuration1 == null)
                {
                    this._pulseDuration1 = new double[this.NumberOfSweeps];
                    for (int index = 0; index < this._pulseDuration1.Count(); ++index)
                        this._pulseDuration1[index] = this.FirstPulseDuration;
                }
                return this._pulseDuration1;
            }
        }

        public double[] PulseDuration2
        {
            get
            {
                if (this._pulseDuration2 == null)
                {
                    this._pulseDuration2 = new double[this.NumberOfSweeps];
                    for (int index = 0; index < this._pulseDuration2.Count(); ++index)
                        this._pulseDuration2[index] = this.SecondPulseDuration;
                }
                return this._pulseDuration2;
            }
        }

        public double[] PulseAmplitude1
        {
            get
            {
                if (this._pulseAmplitude1 == null)
                {
                    this._pulseAmplitude1 = new double[this.NumberOfSweeps];
                    for (int index = 0; index < this._pulseAmplitude1.Count(); ++index)
                        this._pulseAmplitude1[index] = this.FirstPulseAmplitude;
                }
                return this._pulseAmplitude1;
            }
        }

        public double[] PulseAmplitude2
        {
            get
            {
                if (this._pulseAmplitude2 == null)
                {
                    this._pulseAmplitude2 = new double[this.NumberOfSweeps];
                    for (int index = 0; index < this._pulseAmplitude2.Count(); ++index)
                        this._pulseAmplitude2[index] = this.SecondPulseAmplitude;
                }
                return this._pulseAmplitude2;
            }
        }

        /// <summary>
        /// Total run time in ms, taken from the whole-sample count rather than summing durations,
        /// so fractions of a sample dropped per sweep are lost here too.
        /// </summary>
        public double ExperimentDurationMs => this.NumberOfSamplesInAllSweeps * this.SamplingPeriodMs;

        public int NumberOfSamplesInAllSweeps
        {
            get
            {
                // Each sweep's sample count is truncated toward zero separately, e.g. 3 sweeps of
                // 500 ms at a 1 ms period give 500 each, 1500 in total, and ExperimentDurationMs
                // then reports 1500 ms.
                int durationsSamplesExc1 = 0;
                for (int index = 0; index < this.SweepDurationsMsExc1.Count(); ++index)
                    durationsSamplesExc1 += (int)(this.SweepDurationsMsExc1[index] / this.SamplingPeriodMs);
                int durationsSamplesExc2 = 0;
                for (int index = 0; index < this.SweepDurationsMsExc2.Count(); ++index)
                    durationsSamplesExc2 += (int)(this.SweepDurationsMsExc2[index] / this.SamplingPeriodMs);
                
                // The larger of the two excitation totals, so the count covers whichever sequence
                // runs longer; with the arrays as built here both totals are equal.
                return Math.Max(durationsSamplesExc1, durationsSamplesExc2);
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Copies each argument into its property; Name, Status and StatusMessage are left unset,
        /// and the per-sweep arrays are not built until first read.
        /// </summary>
        public AcquisitionProtocol(int numSweeps, int sweepDurationMs, int samplingRate, double inputRange, int delayStart, bool delayBetweenQuadrants, int[] selectedChannels, bool isDemoMode, bool extendFirstPulse, double firstStart, double firstDuration, double firstAmplitude, bool secondEnabled, double secondStart, double secondDuration, double secondAmplitude, double secondOffset, int intensityMod, int intensityConstA, int intensityConstB, int indexMod, int indexConstA, int indexConstB, int decimationFactor, bool eventMode, bool isFirst, bool isLast, int numOfWells, string activeQuadrant, string comment, string metadataFileName, int multiplex)
        {
            // Taken from the process-wide Constants value rather than from an argument, so the
            // protocol records the mode active when it was created.
            this.CurrentApplicationMode = Constants.CurrentApplicationMode;
            this.NumberOfSweeps = numSweeps;
            this.InputRange = inputRange;
            this.DelayStart = delayStart;
            this.DelayBetweenQuadrants = delayBetweenQuadrants;

            this.ExtendFirstPulse = extendFirstPulse;
            this.FirstPulseAmplitude = firstAmplitude;
            this.FirstPulseDuration = firstDuration;
            this.FirstPulseStart = firstStart;

            this.SecondPulseEnabled = secondEnabled;
            this.SecondPulseAmplitude = secondAmplitude;
            this.SecondPulseDOffset = secondOffset;
            this.SecondPulseDuration = secondDuration;
            this.SecondPulseStart = secondStart;

            this.Channels = selectedChannels;
            this.SamplingRate = samplingRate;
            this.SweepDurationMs = sweepDurationMs;
            this.IsDemo = isDemoMode;

            this.IntensityMod = intensityMod;
            this.IntensityConstA = intensityConstA;
            this.IntensityConstB = intensityConstB;
            this.ModulatedChannelIndex = indexMod;
            this.ConstChannelAIndex = indexConstA;
            this.ConstChannelBIndex = indexConstB;

            this.DecimationFactor = decimationFactor;
            this.EventMode = eventMode;
            this.IsFirst = isFirst;
            this.IsLast = isLast;
            this.NumberOfWells = numOfWells;
            this.ActiveQuadrant = activeQuadrant;
            this.Comment = comment;
            this.MetadataFileName = metadataFileName;
            this.Multiplex = multiplex;
        }

        /// <summary>
        /// Copies every setting from the given protocol except the channel list; caches are not
        /// copied and are rebuilt from the copied values, and Name, Status and StatusMessage are
        /// not carried over.
        /// </summary>
        public AcquisitionProtocol(AcquisitionProtocol protocol, int[] channels)
        {
            this.CurrentApplicationMode = Constants.CurrentApplicationMode;
            this.NumberOfSweeps = protocol.NumberOfSweeps;
            this.InputRange = protocol.InputRange;
            this.DelayStart = protocol.DelayStart;
            this.DelayBetweenQuadrants = protocol.DelayBetweenQuadrants;

            this.ExtendFirstPulse = protocol.ExtendFirstPulse;
            this.FirstPulseAmplitude = protocol.FirstPulseAmplitude;
            this.FirstPulseDuration = protocol.FirstPulseDuration;
            this.FirstPulseStart = protocol.FirstPulseStart;

            this.SecondPulseEnabled = protocol.SecondPulseEnabled;
            this.SecondPulseAmplitude = protocol.SecondPulseAmplitude;
            this.SecondPulseDOffset = protocol.SecondPulseDOffset;
            this.SecondPulseDuration = protocol.SecondPulseDuration;
            this.SecondPulseStart = protocol.SecondPulseStart;

            this.Channels = channels;
            this.SamplingRate = protocol.SamplingRate;
            this.SweepDurationMs = protocol.SweepDurationMs;
            this.IsDemo = protocol.IsDemo;

            this.IntensityMod = protocol.IntensityMod;
            this.IntensityConstA = protocol.IntensityConstA;
            this.IntensityConstB = protocol.IntensityConstB;
            this.ModulatedChannelIndex = protocol.ModulatedChannelIndex;
            this.ConstChannelAIndex = protocol.ConstChannelAIndex;
            this.ConstChannelBIndex = protocol.ConstChannelBIndex;

            this.DecimationFactor = protocol.DecimationFactor;
            this.EventMode = protocol.EventMode;
            this.IsFirst = protocol.IsFirst;
            this.IsLast = protocol.IsLast;
            // The well count follows the new channel list, e.g. 4 channels give 4 wells; a null
            // list makes Count throw ArgumentNullException.
            this.NumberOfWells = channels.Count();
            this.ActiveQuadrant = protocol.ActiveQuadrant;
            this.Comment = protocol.Comment;
            this.MetadataFileName = protocol.MetadataFileName;
            this.Multiplex = protocol.Multiplex;
        }

        #endregion
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // The null-conditional call makes this a no-op when nothing is subscribed; callers
            // pass the property name as a literal, so renaming a property requires updating that
            // string.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        #endregion
    }
}
