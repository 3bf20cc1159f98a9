namespace Melletor.Analysis.Domain
{
    /// <summary>
    /// What SignalAnalyzer measures on one sweep between the Baseline and ROI cursors (times in
    /// ms, voltages as the data).
    /// </summary>
    public class SweepModeMeasurement
    {
        public double sweepBaselineTime;
        public double baselineVoltage;
        public double rMS;
        public double pP;
        public double sweepROITime;
        public double rOIVoltage;
        public double peakTime;
        public double peakVoltage;
        public double peakRiseTime;
        public double peakFallTime50;
        public double peakFallTime90;
        public double peakWidth;
        public double dF;
        public double areaUnderTheCurve;
    }
}
