/*
 * Holds the sweep-mode measurements of one signal as public fields and lets callers read one of
 * them by its display label.
 */
namespace Melletor.IO.Domain
{
	public class SignalSweepModeMeasurement
	{
		public string SignalName;

		public double BaselineTime;
		public double BaselineVoltage;
		public double ROITime;
		public double ROIVoltage;
		public double PeakTime;
		public double PeakVoltage;
		public double PeakRiseTime;
		public double PeakFallTime50;
		public double PeakFallTime90;
		public double PeakWidth;
		public double AreaUnderTheCurve;
		public double DF;
		public double RMS;
		public double PP;

		/// <summary>
		/// Matches the label exactly and case-sensitively. Some labels differ from field names:
		/// "Baseline Standard Deviation" returns RMS, "Baseline Min-Max" PP, "Normalized Value" DF.
		/// An unknown or null label returns 0, which cannot be told apart from a measured zero.
		/// </summary>
		public double GetMeasurementByName(string msName)
		{
			switch (msName)
			{
				case "Baseline Time":
					return BaselineTime;
				case "Baseline Voltage":
					return BaselineVoltage;
				case "Baseline Standard Deviation":
					return RMS;
				case "Baseline Min-Max":
					return PP;
				case "ROI Time":
					return ROITime;
				case "ROI Voltage":
					return ROIVoltage;
				case "Peak Voltage":
					return PeakVoltage;
				case "Peak Time":
					return PeakTime;
				case "Peak Rise Time":
					return PeakRiseTime;
				case "Peak Fall Time (50%)":
					return PeakFallTime50;
				case "Peak Fall Time (90%)":
					return PeakFallTime90;
				case "Peak Width":
					return PeakWidth;
				case "Normalized Value":
					return DF;
				case "Area Under The Curve":
					return AreaUnderTheCurve;
				default:
					return 0;
			}
        }
    }
}
