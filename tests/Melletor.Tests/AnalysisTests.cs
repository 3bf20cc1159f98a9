using System.Linq;
using Melletor.Analysis;
using Xunit;

namespace Melletor.Tests
{
    // Synthetic sweeps sampled every 0.5 ms, so sample i is at i / 2 ms.
    public class AnalysisTests
    {
        // Straight lines between (sample, value) knots; flat after the last one.
        private static double[] Wave(int length, params (int I, double V)[] knots)
        {
            var data = new double[length];
            for (int i = 0; i < length; i++)
            {
                int k = knots.Count(n => n.I <= i) - 1;
                data[i] = k == knots.Length - 1 ? knots[k].V
                    : knots[k].V + (knots[k + 1].V - knots[k].V) * (i - knots[k].I) / (knots[k + 1].I - knots[k].I);
            }
            return data;
        }

        // Before sample `baselineEnd`: 0.75, 1.25 alternating (mean 1, deviation 0.25, min-max 0.5); then
        // 1 rising to 11 over 10 samples and falling back to 1 over 20 (a 75 V·ms triangle).
        private static double[] Transient(int baselineEnd, int length)
        {
            var data = Wave(length, (0, 1), (baselineEnd, 1), (baselineEnd + 10, 11), (baselineEnd + 30, 1));
            for (int i = 0; i < baselineEnd; i++)
                data[i] = i % 2 == 0 ? 0.75 : 1.25;
            return data;
        }

        [Fact]
        public void DetectSignalCursors_FindsThreeEventsAfterTrimming_DropsTheUnfinishedOne()
        {
            // Levels from min -2 and max 10: start 4 (divider 2), end 1 (divider 4). A pulse before the
            // 3 ms trimming; pulses at samples 10, 30, 50 falling at 17, 37, 57 with a dip to -2 five
            // samples later; a pulse from sample 70 that never ends.
            var data = new double[80];
            for (int i = 2; i < 5; i++) data[i] = 10;
            foreach (int s in new[] { 10, 30, 50 })
            {
                for (int i = s; i < s + 7; i++) data[i] = 10;
                data[s + 12] = -2;
            }
            for (int i = 70; i < 80; i++) data[i] = 10;
            var analyzer = new SignalAnalyzer(0.5, 0, 0);

            Assert.Equal(new[] { 4, 8.5, 14, 18.5, 24, 28.5 }, analyzer.DetectSignalCursors(data, 3, 2, 1, 4, false));
            Assert.Equal(new[] { 4, 11, 14, 21, 24, 31.0 }, analyzer.DetectSignalCursors(data, 3, 2, 1, 4, true));
        }

        [Fact]
        public void CollectEventModeMeasurements_MeasuresTheEvent_OrNullWhenUnmeasurable()
        {
            // 2 falling to the minimum 1 at sample 10, up 1 per sample to the peak 11 at 20, down 0.5 per
            // sample to 1 at 40: upstroke 10/50/90 % at 5.5/7.5/9.5 ms.
            var data = Wave(50, (0, 2), (10, 1), (20, 11), (40, 1));
            var analyzer = new SignalAnalyzer(0.5, 0, 0);

            var m = analyzer.CollectEventModeMeasurements(data, 0, 24.5);
            Assert.Equal(new double[] { 10, 11, 5, 1, 4, 10 }, new[] { m.TP, m.VP, m.TM, m.VM, m.RiseTime, m.DF });
            // Falls to 9/8/6/3/2 at 12/13/15/18/19 ms.
            Assert.Equal(new[] { 4.5, 5.5, 7.5, 10.5, 11.5, 13.5 }, new[] { m.APD20, m.APD30, m.APD50, m.APD80, m.APD90, m.APD });

            // The window ends at 17 ms: the 80 % and 90 % falls are not reached.
            m = analyzer.CollectEventModeMeasurements(data, 0, 17);
            Assert.Equal(new[] { 7.5, 0, 0, 0 }, new[] { m.APD50, m.APD80, m.APD90, m.APD });

            Assert.Null(analyzer.CollectEventModeMeasurements(data, 22, 24.5)); // flat
            Assert.Null(analyzer.CollectEventModeMeasurements(data, 10, 5)); // reversed
            Assert.Null(analyzer.CollectEventModeMeasurements(data, 0, 30)); // past the data
        }

        [Fact]
        public void CollectSweepModeMeasurements_MeasuresBetweenTheCursors_PairTwoShifted()
        {
            // Input signal offset 2 ms, sweep offset 1 ms: pair 2 of sweep 3 is 4 ms (8 samples) later.
            var analyzer = new SignalAnalyzer(0.5, 2, 1);
            foreach (var (pair, shift) in new[] { (1, 0), (2, 4) })
            {
                var data = Transient(10 + 2 * shift, 60 + 2 * shift);
                var m = analyzer.CollectSweepModeMeasurements(data, pair, 3, 5, 25);
                // Peak 11 at 10 ms, 5 ms after the baseline cursor; back to 6 (50 %) at 15 ms and to 2
                // (90 %) at 19 ms; above 3 (the default 80 %) from 6 to 18 ms.
                var expected = new[] { 5 + shift, 1, 0.25, 0.5, 25 + shift, 1, 10 + shift, 11, 5, 5, 9, 12, 10, 75 };
                var actual = new[] { m.SweepBaselineTime, m.BaselineVoltage, m.RMS, m.PP, m.SweepROITime, m.ROIVoltage,
                    m.PeakTime, m.PeakVoltage, m.PeakRiseTime, m.PeakFallTime50, m.PeakFallTime90, m.PeakWidth, m.DF,
                    m.AreaUnderTheCurve };
                for (int i = 0; i < expected.Length; i++)
                    Assert.Equal(expected[i], actual[i], 9);
            }

            // At 50 % the width runs from 7.5 to 15 ms.
            analyzer.PWThreshold = 50;
            Assert.Equal(7.5, analyzer.CollectSweepModeMeasurements(Transient(10, 60), 1, 1, 5, 25).PeakWidth, 9);
        }

        [Fact]
        public void CollectSweepModeMeasurements_IsNullWithoutBaselineOrPastTheData()
        {
            var analyzer = new SignalAnalyzer(0.5, 2, 1);
            var data = Transient(10, 60);
            Assert.Null(analyzer.CollectSweepModeMeasurements(data, 1, 1, 0, 25));
            Assert.Null(analyzer.CollectSweepModeMeasurements(data, 1, 1, 25, 5));
            // Pair 2 of sweep 4 moves the ROI cursor to 30 ms, past the 60 samples.
            Assert.Null(analyzer.CollectSweepModeMeasurements(data, 2, 4, 5, 25));
        }
    }
}
