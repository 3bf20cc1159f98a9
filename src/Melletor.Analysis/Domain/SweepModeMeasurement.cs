namespace Melletor.Analysis.Domain
{
    /// <summary>
    /// What SignalAnalyzer measures on one sweep between the Baseline and ROI cursors (times in
    /// ms, voltages as the data).
    /// </summary>
    public class SweepModeMeasurement
    {
        public double SweepBaselineTime;
        public double BaselineVoltage;
        public double RMS;
        public double PP;
        public double SweepROITime;
        public double ROIVoltage;
        public double PeakTime;
        public double PeakVoltage;
        public double PeakRiseTime;
        public double PeakFallTime50;
        public double PeakFallTime90;
        public double PeakWidth;
        public double DF;
        public double AreaUnderTheCurve;
    }
}
