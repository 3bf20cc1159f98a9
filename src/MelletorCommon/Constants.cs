/*
 * Holds application-wide settings: fixed numeric and string constants, static values that any
 * caller can set (such as serial port names and the current application mode), a lookup from short
 * measurement keys to readable labels, and a default list of plot color strings.
 */
using System.Collections.Generic;

namespace Melletor.Common
{
	public class Constants
	{
		public static readonly double PulseAmplitudeV = 5;

		public const int MaxNumberOfStartCursors = 200;
		public const int DataAcqReadTimeFactor   = 25;
		public const double AcqTimeoutFactor     = 3.0;
		public const double OutRangeV = 5.0;
		/// <summary>
		/// ProjectHelper uses this number as the channel of its excitation well definition.
		/// </summary>
		public const int ExcChannelNumber = 1000;
		public const int ACQ_OK = 0;

		/// <summary>
		/// Filters and ProjectHelper compare signal names against this value to find the excitation
		/// signal.
		/// </summary>
		public static readonly string ExcSignalName = "Exc"; // must be identical to the protocol parameter value
		
		public static readonly int AataAcqReadTimeMs = 1000; //AATA polls for incoming data every second.

		public static ApplicationMode CurrentApplicationMode { get; set; }

		public static string LightSourceCOMPort { get; set; }
		public static string PlateStageCOMPort { get; set; }
		public static string ControlBoardCOMPort { get; set; }
		public static string TemperatureControlCOMPort { get; set; }
		public static string TemperatureControlAuxCOMPort { get; set; }
		public static string MultiplexCOMPort { get; set; }

		public static float WakeUpDelay { get; set; }

		public static readonly Dictionary<string, string> ToolTipBindings = new Dictionary<string, string>
		{
			{"TB", "Baseline Time"},
			{"VB", "Baseline Voltage"},
			{"TRoi", "ROI Time"},
			{"VRoi", "ROI Voltage"},
			{"Vp", "Peak Voltage"},
			{"Tp", "Peak Time"},
			{"Tpr", "Peak Rise Time"},
			{"Tpf50", "Peak Fall Time (50%)"},
			{"Tpf90", "Peak Fall Time (90%)"},
			{"PW", "Peak Width"},
			{"dF", "Normalized Value"},
			{"AUC", "Area Under The Curve"},
			{"RMS", "Baseline Standard Deviation"},
			{"PP", "Baseline Min-Max"},
		};

		public static List<string> DefaultPlotColors = new List<string>()
		{
			"#ff4e9a06",
			"#ffc88d00",
			"#ffcc0000",
			"#ff204a87",
			"#ffff0000",
			"#ffffa500",
			"#ffffff00",
			"#ff008000",
			"#ff0000ff",
			"#ff4b0082",
			"#ffee82ee"
		};
	}
}
