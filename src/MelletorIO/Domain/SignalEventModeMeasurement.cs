namespace Melletor.IO.Domain
{
	/// <summary>
	/// Per-signal measurement for one event. Unlike EventModeResult, it records the sweep it came
	/// from. SignalName is a field, not a property.
	/// </summary>
	public class SignalEventModeMeasurement
	{
		public string SignalName;

		// Event Start Time
		public double StartTime { get; set; }

		// Event End Time
		public double EndTime { get; set; }

		// Event Pulse
		public int Pulse { get; set; }

		// Sweep
		public int Sweep { get; set; }

		public double DF { get; set; }

		// APD
		public double APD { get; set; }

		// DI
		public double DI { get; set; }

		// TP
		public double TP { get; set; }

        // VP
        public double VP { get; set; }

		// TM
		public double TM { get; set; }

		// VM
		public double VM { get; set; }

		// APD 90
		public double APD90 { get; set; }

		// APD 80
		public double APD80 { get; set; }

		// APD 50
		public double APD50 { get; set; }

		// APD 30
		public double APD30 { get; set; }

		// APD 20
		public double APD20 { get; set; }

		// Rise time
		public double RiseTime { get; set; }

		public double CycleLength { get; set; }
	}
}
