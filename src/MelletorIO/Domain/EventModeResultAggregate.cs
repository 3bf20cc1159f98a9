/*
 * Gathers event metrics across many events, one list per metric, where EventModeResult holds
 * single values. BeatRate and the inclusion flag stay single values for the whole group.
 */
using System.Collections.Generic;

namespace Melletor.IO.Domain
{
	public class EventModeResultAggregate
	{
		// Name
		public List<string> Name { get; set; }

		// Rise time
		public List<double> RiseTime { get; set; }

		// APD
		public List<double> APD { get; set; }

		// DI
		public List<double> DI { get; set; }

		// APD 90
		public List<double> APD90 { get; set; }

		// APD 80
		public List<double> APD80 { get; set; }

		// APD 50
		public List<double> APD50 { get; set; }

		// APD 30
		public List<double> APD30 { get; set; }

		// APD 20
		public List<double> APD20 { get; set; }

		public List<double> Tp { get; set; }

		public List<double> Vp { get; set; }

		public List<double> Tmin { get; set; }

		public List<double> Vmin { get; set; }

		public List<double> DF { get; set; }

		// Included in aggregate results
		public bool? IsIncludedInAggregateResults { get; set; }

		// Beat Rate
		public double BeatRate { get; set; }

		/// <summary>
		/// Starts null like every list here; nothing in this class creates the lists.
		/// </summary>
		public List<double> CycleLength { get; set; }

		public EventModeResultAggregate() {}
	}
}
