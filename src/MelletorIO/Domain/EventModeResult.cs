/*
 * Holds the measurements of one detected event, one value per metric, together with a flag that
 * decides whether the event counts toward aggregate results. Only that flag raises
 * PropertyChanged; every other property changes silently, so a bound view is refreshed only for
 * the inclusion flag.
 */
using System.ComponentModel;

namespace Melletor.IO.Domain
{
	public class EventModeResult : INotifyPropertyChanged
	{
		// Name
		public string Name { get; set; }

		// Event Start Time
		public double StartTime { get; set; }

		// Event End Time
		public double EndTime { get; set; }

		// Event Pulse
		public int Pulse { get; set; }

		// Rise time
		public double RiseTime { get; set; }

		// APD
		public double APD { get; set; }

		// DI
		public double DI { get; set; }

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

		public double Tp { get; set; }

		public double Vp { get; set; }

		public double Tmin { get; set; }

		public double Vmin { get; set; }

		public double DF { get; set; }

		// Included in aggregate results; the change is announced so the results grid's row
		// checkboxes follow a per-well "include all".
		private bool? _isIncludedInAggregateResults;
		public bool? IsIncludedInAggregateResults
		{
			get { return _isIncludedInAggregateResults; }
			set
			{
				_isIncludedInAggregateResults = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIncludedInAggregateResults)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public double CycleLength { get; set; }

		/// <summary>
		/// Leaves IsIncludedInAggregateResults null, whereas the other constructor sets it to true.
		/// </summary>
		public EventModeResult() { }

		/// <summary>
		/// The parameter order differs from the property order (tmin and vmin come last, df and
		/// riseTime near the end), so callers must match arguments by position carefully.
		/// </summary>
		public EventModeResult(string name, double start, double end, int pulse, double apd, double di, double apd90, double apd80,
		double apd50, double apd30, double apd20, int sweep, double tp, double vp,
		double df, double riseTime, double cycleLength, double tmin, double vmin)
		{
			this.Name = name;
			this.StartTime = start;
			this.EndTime = end;
			this.Pulse = pulse;
			this.APD = apd;
			this.DI = di;
			this.APD90 = apd90;
			this.APD80 = apd80;
			this.APD50 = apd50;
			this.APD30 = apd30;
			this.APD20 = apd20;
			this.Tp = tp;
			this.Vp = vp;
			this.Tmin = tmin;
			this.Vmin = vmin;
			this.DF = df;
			this.RiseTime = riseTime;
			// Assigning through the property also raises PropertyChanged, which normally has no
			// subscribers yet during construction.
			this.IsIncludedInAggregateResults = true;
			this.CycleLength = cycleLength;
        }
    }
}
