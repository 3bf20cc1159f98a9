using System;
using System.Collections.Generic;
using Melletor.Analysis.Domain;

namespace Melletor.Analysis
{
    /// <summary>
    /// Finds events in one signal's filtered sweep and measures them. Times are in ms from the
    /// sweep's first sample; a time t is sample round(t / SamplingPeriod).
    /// </summary>
    public class SignalAnalyzer
    {
        private readonly double _samplingPeriod;
        private readonly double _inputSignalOffset;
        private readonly double _sweepOffset;

        public SignalAnalyzer(double samplingPeriodMs, double inputSignalOffsetMs, double sweepOffsetMs)
        {
            _samplingPeriod = samplingPeriodMs;
            _inputSignalOffset = inputSignalOffsetMs;
            _sweepOffset = sweepOffsetMs;
        }

        /// <summary>
        /// The project's PW threshold in percent (Project.GetPWThreshold()); null, as for a project
        /// that never set one, gives 80, the value a new project gets.
        /// </summary>
        public double? PWThreshold { get; set; }

        /// <summary>
        /// Event start and end times in ms, alternating (start, end, start, end, ...).
        /// </summary>
        public IList<double> DetectSignalCursors(IList<double> data, int initialTrimming, double startThresholdDivider,
            double startCursorOffsetInMs, double endThresholdDivider, bool useMinimumMethod)
        {
            var cursors = new List<double>();
            // The first initialTrimming ms are left out of the search and of the levels.
            int first = Math.Min(Index(initialTrimming), data.Count);
            if (data.Count - first < 2)
                return cursors;
            double min = data[ArgMin(data, first, data.Count - 1)], max = data[ArgMax(data, first, data.Count - 1)];
            // An event starts where the signal rises through min + (max - min) / startThresholdDivider,
            // and ends where it falls back through min + (max - min) / endThresholdDivider.
            double startLevel = min + (max - min) / startThresholdDivider;
            double endLevel = min + (max - min) / endThresholdDivider;
            double start = double.NaN;
            int fall = -1;
            for (int i = first + 1; i <= data.Count; i++)
            {
                bool rises = i < data.Count && data[i - 1] < startLevel && data[i] >= startLevel;
                // Minimum method: the event ends at the lowest point between its fall and the next
                // event's rise (or the data end).
                if (fall >= 0 && (rises || i == data.Count))
                {
                    cursors.Add(start);
                    cursors.Add(Time(ArgMin(data, fall, i - 1)));
                    start = double.NaN;
                    fall = -1;
                }
                if (i == data.Count)
                    break;
                // The start cursor is moved startCursorOffsetInMs earlier, but not before the trimming.
                if (double.IsNaN(start) && rises)
                    start = Math.Max(Time(first), Time(i) - startCursorOffsetInMs);
                else if (!double.IsNaN(start) && fall < 0 && data[i - 1] > endLevel && data[i] <= endLevel)
                {
                    if (useMinimumMethod)
                        fall = i;
                    else
                    {
                        cursors.Add(start);
                        cursors.Add(Time(i));
                        start = double.NaN;
                    }
                }
            }
            // An event still open at the data end has no end and is dropped.
            return cursors;
        }

        /// <summary>
        /// Measures the event between startMs and endMs; null when the window is not inside the data
        /// or has no upstroke.
        /// </summary>
        public EventModeMeasurement CollectEventModeMeasurements(IList<double> data, double startMs, double endMs)
        {
            int s = Index(startMs), e = Index(endMs);
            if (s < 0 || e >= data.Count || e <= s)
                return null;
            // TP/VP: the highest sample of the window; TM/VM: the lowest sample before it.
            int p = ArgMax(data, s, e), m = ArgMin(data, s, p);
            // A = VP - VM, the amplitude.
            double a = data[p] - data[m];
            if (a <= 0)
                return null;
            // Upstroke crossings: the first sample from the minimum on that reaches VM + x % A.
            double t10 = Time(FirstAtOrAbove(data, m, p, data[m] + 0.1 * a));
            double t50 = Time(FirstAtOrAbove(data, m, p, data[m] + 0.5 * a));
            double t90 = Time(FirstAtOrAbove(data, m, p, data[m] + 0.9 * a));
            return new EventModeMeasurement
            {
                TP = Time(p), VP = data[p], TM = Time(m), VM = data[m],
                // RiseTime: from the 10 % to the 90 % crossing of A on the upstroke.
                RiseTime = t90 - t10,
                // APDx: from the 50 % upstroke crossing to the first sample after the peak at or
                // below VP - x % A; 0 when it never falls that far within the window.
                APD20 = FallTime(data, p, e, data[p] - 0.2 * a, t50),
                APD30 = FallTime(data, p, e, data[p] - 0.3 * a, t50),
                APD50 = FallTime(data, p, e, data[p] - 0.5 * a, t50),
                APD80 = FallTime(data, p, e, data[p] - 0.8 * a, t50),
                APD90 = FallTime(data, p, e, data[p] - 0.9 * a, t50),
                // APD: from the 10 % upstroke crossing to the fall to VM + 10 % A (0 likewise).
                APD = FallTime(data, p, e, data[m] + 0.1 * a, t10),
                // DF: the amplitude normalized to the minimum, A / VM.
                DF = a / data[m]
            };
        }

        /// <summary>
        /// Measures the sweep between the Baseline (startMs) and ROI (endMs) cursors; null when there
        /// is no sample before the Baseline cursor or the ROI cursor is not after it inside the data.
        /// </summary>
        public SweepModeMeasurement CollectSweepModeMeasurements(IList<double> data, int sweepPairIndex, int sweepIndex, double startMs, double endMs)
        {
            // Pair 2 reads the cursors shifted by InputSignalOffset + (sweepIndex - 1) * SweepOffset.
            double shift = sweepPairIndex == 2 ? _inputSignalOffset + (sweepIndex - 1) * _sweepOffset : 0;
            int b = Index(startMs + shift), r = Index(endMs + shift);
            if (b < 1 || r >= data.Count || r <= b)
                return null;
            // Baseline: the samples before the Baseline cursor; BaselineVoltage is their mean, RMS
            // their standard deviation, PP their max - min.
            double baseline = 0, variance = 0;
            for (int i = 0; i < b; i++)
                baseline += data[i];
            baseline /= b;
            for (int i = 0; i < b; i++)
                variance += (data[i] - baseline) * (data[i] - baseline) / b;
            // The peak: the highest sample from the Baseline to the ROI cursor.
            int p = ArgMax(data, b, r);
            double rise = data[p] - baseline;
            // Peak width: from the upstroke's crossing of peak - PWThreshold % (peak - baseline) to
            // the first sample after the peak at or below it; 0 when it never falls back that far.
            double level = data[p] - (PWThreshold ?? 80) / 100 * rise;
            double up = Time(FirstAtOrAbove(data, b, p, level));
            // Area: the trapezoidal integral of (voltage - baseline) between the cursors, in V·ms.
            double area = 0;
            for (int i = b; i < r; i++)
                area += ((data[i] + data[i + 1]) / 2 - baseline) * _samplingPeriod;
            return new SweepModeMeasurement
            {
                SweepBaselineTime = Time(b), BaselineVoltage = baseline,
                RMS = Math.Sqrt(variance), PP = data[ArgMax(data, 0, b - 1)] - data[ArgMin(data, 0, b - 1)],
                SweepROITime = Time(r), ROIVoltage = data[r],
                PeakTime = Time(p), PeakVoltage = data[p],
                // Rise time: from the Baseline cursor to the peak.
                PeakRiseTime = Time(p) - Time(b),
                // Fall times: from the peak to the first sample that has come back 50 % / 90 % of the
                // way to the baseline; 0 when it does not within the window.
                PeakFallTime50 = FallTime(data, p, r, data[p] - 0.5 * rise, Time(p)),
                PeakFallTime90 = FallTime(data, p, r, data[p] - 0.9 * rise, Time(p)),
                PeakWidth = FallTime(data, p, r, level, up),
                // DF: the peak's rise normalized to the baseline, (peak - baseline) / baseline.
                DF = rise / baseline,
                AreaUnderTheCurve = area
            };
        }

        private int Index(double ms) => (int)Math.Round(ms / _samplingPeriod);

        private double Time(int index) => index * _samplingPeriod;

        // Time from since to the first sample in [from, to] at or below level; 0 when there is none.
        private double FallTime(IList<double> data, int from, int to, double level, double since)
        {
            for (int i = from; i <= to; i++)
                if (data[i] <= level)
                    return Time(i) - since;
            return 0;
        }

        private static int FirstAtOrAbove(IList<double> data, int from, int to, double level)
        {
            while (data[from] < level && from < to)
                from++;
            return from;
        }

        private static int ArgMax(IList<double> data, int from, int to)
        {
            int best = from;
            for (int i = from + 1; i <= to; i++)
                if (data[i] > data[best])
                    best = i;
            return best;
        }

        private static int ArgMin(IList<double> data, int from, int to)
        {
            int best = from;
            for (int i = from + 1; i <= to; i++)
                if (data[i] < data[best])
                    best = i;
            return best;
        }
    }
}
