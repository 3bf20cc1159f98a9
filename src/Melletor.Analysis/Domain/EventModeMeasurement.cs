namespace Melletor.Analysis.Domain
{
    /// <summary>
    /// What SignalAnalyzer measures on one event (times in ms, voltages as the data).
    /// </summary>
    public class EventModeMeasurement
    {
        public double TP { get; set; }
        public double VP { get; set; }
        public double TM { get; set; }
        public double VM { get; set; }
        public double RiseTime { get; set; }
        public double APD { get; set; }
        public double APD90 { get; set; }
        public double APD80 { get; set; }
        public double APD50 { get; set; }
        public double APD30 { get; set; }
        public double APD20 { get; set; }
        public double DF { get; set; }
    }
}
