/*
 * Keeps the loaded project's timing and sample-index data in static state so that signal points
 * can be looked up by sweep, by absolute index or by time. Initialize must run first.
 * AlignToBaseline then fills the per-signal offsets that GetSignalPoint subtracts after scaling.
 * The well-plate helpers copy or expand the configured layout and map signal channels to wells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melletor.Common.Domain;

namespace Melletor.Common.Infrastructure
{
	public static class ProjectHelper
	{
		public static double SamplingPeriod;
		public static int NumberOfSamplesInSweep;
		public static int NumberOfSamplesInAllSweeps;
		public static int CountOfSweeps;
		public static IList<double> SweepStartTimes;
		public static IList<double> SweepEndTimes;
		public static List<int> SweepStartTimesIndex;
		public static List<int> SweepEndTimesIndex;
		public static double AOffset, DtOffset;

		public static List<double> TimePoints;
		private static Project _project;

		/// <summary>
		/// This is the time from the first to the last sample: a period of 0.001 with 1000 samples
		/// gives 0.999.
		/// </summary>
		public static double SweepDuration => SamplingPeriod * (NumberOfSamplesInSweep - 1);

		public static WellPlateDefinition WellPlateConfig { get; set; }
		public static WellPlateDefinition AcqWellPlate { get; set; }

		public static WellPlateDefinition PlateCurrentlyInUse { get; set; }

		public static bool IsAlignedToBaseline { get; set; }

		public static readonly int NumberOfRowsOnPlate = 8;
		public static readonly int NumberOfColumnsOnPlate = 12;

		public static WellDefinition ExcWellDefinition = new WellDefinition(Constants.ExcChannelNumber, -1, -1);


		/// <summary>
		/// Keyed first by the overlapped project index, or -1 for a single project, then by signal
		/// name.
		/// </summary>
		public static Dictionary<int, Dictionary<string, double>> BaselineOffset =
			new Dictionary<int, Dictionary<string, double>>();

		/// <summary>
		/// The order matters: SweepDuration needs SamplingPeriod and NumberOfSamplesInSweep, and
		/// SetSweepEndTimes and GetAbsoluteTimeIndex need SweepStartTimes, so these are all set
		/// before the index loop.
		/// </summary>
		public static void Initialize(Project project)
		{
			_project = project;
			SamplingPeriod = project.SamplingPeriod;
			NumberOfSamplesInSweep = project.NumberOfSamplesInSweep;
			CountOfSweeps = project.GetSweepCount();
			SweepStartTimes = project.GetSweepStartTimes();
			SetSweepEndTimes();

			SweepStartTimesIndex = new List<int>();
			SweepEndTimesIndex = new List<int>();
			// With 3 sweeps of 1000 samples this is 2999, and NumberOfSamplesInAllSweeps becomes
			// 3000.
			int maxIndex = project.GetSweepCount() * NumberOfSamplesInSweep - 1;
			NumberOfSamplesInAllSweeps = maxIndex + 1;

			double duration = SweepDuration;
			foreach (var sweep in project.GetAllSweeps())
			{
				var index = GetAbsoluteTimeIndex(sweep.StartTime, maxIndex);
				SweepStartTimesIndex.Add(index);

				index = GetAbsoluteTimeIndex(sweep.StartTime + duration, maxIndex);
				SweepEndTimesIndex.Add(index);
			}

			CreateTimePoints();
		}

		/// <summary>
		/// Builds one sweep's time axis. A non-zero factor shifts every point by 2 * period /
		/// factor * (factor / 2 - 1), where the halving is integer division, so a factor of 4
		/// shifts by half a period and a factor of 2 not at all.
		/// </summary>
		public static void CreateTimePoints(int decimationFactor = 0)
		{
			var offset = decimationFactor != 0
				? 2 * SamplingPeriod / decimationFactor * ((decimationFactor / 2) - 1)
				: 0;
			TimePoints = Enumerable.Range(0, NumberOfSamplesInSweep)
				.Select(sampleInd => sampleInd * SamplingPeriod + offset).ToList();
		}

		/// <summary>
		/// Does nothing until Initialize has set a project. Each call starts a new BaselineOffset,
		/// so an index is added only once per call.
		/// </summary>
		public static void AlignToBaseline(double dcOffset, double exclusionInterval)
		{
			if (_project != null)
			{
				BaselineOffset = new Dictionary<int, Dictionary<string, double>>();

				if (_project.IsOverlappedProject)
				{
					var overlappedProjects = _project.GetOverlappedProjects();
					for (int i = 0; i < overlappedProjects.Count; ++i)
					{
						AlignProjectToBaseline(overlappedProjects[i], i, dcOffset, exclusionInterval);
					}
				}
				else
				{
					AlignProjectToBaseline(_project, -1, dcOffset, exclusionInterval);
				}
			}
		}

		private static void AlignProjectToBaseline(Project proj, int overlappedIndex, double dcOffset, double exclusionIntervalMs)
		{
			// When alignment is off, every signal gets an offset of 0, so GetSignalPoint still
			// finds a key and subtracts nothing.
			if (IsAlignedToBaseline)
			{
				BaselineOffset.Add(overlappedIndex, new Dictionary<string, double>());

				foreach (var sweep in proj.GetAllSweeps())
				{
					foreach (var sig in sweep.GetAllSignals())
					{
						var data = sig.GetFilteredData().Voltage;

						if (exclusionIntervalMs != 0)
						{
							// This is the number of samples dropped from each end: an interval of
							// 10 with a period of 0.5 gives 20, so 100 samples shrink to the
							// middle 60. Data no longer than twice that count is kept whole.
							int exInd = (int)(exclusionIntervalMs / proj.SamplingPeriod);
							if (data.Count > exInd * 2)
								data = data.Skip(exInd).Take(data.Count - 2 * exInd).ToList();
						}

						if (!BaselineOffset[overlappedIndex].ContainsKey(sig.Name))
							BaselineOffset[overlappedIndex].Add(sig.Name, Double.MaxValue);

						// Starting from Double.MaxValue, the offset becomes the lowest scaled
						// minimum minus dcOffset over all sweeps.
						BaselineOffset[overlappedIndex][sig.Name] = Math.Min(BaselineOffset[overlappedIndex][sig.Name],
							(data.Min() * proj.ScalingFactor) - dcOffset);
					}
				}
			}
			else
			{
				BaselineOffset.Add(overlappedIndex, proj.GetAllSignalNames().ToDictionary(sn => sn, sn => 0.0));
			}
		}

		public static void Destroy()
		{
			_project = null;
		}

		public static WellPlateDefinition CreateWellPlateFromConfig(int numberOfWells)
		{
			var wellList = new List<WellDefinition>();
			
			// For 384 wells, each configured well becomes a 2x2 block that shares its channel,
			// gain and offset: row 1, column 3 yields rows 2 and 3 by columns 6 and 7.
			if (numberOfWells == 384)
			{
				foreach (var wellDef in WellPlateConfig.Wells)
				{
					
					var newWellDef = new WellDefinition(wellDef.Channel, wellDef.RowNumber * 2, wellDef.ColumnNumber * 2)
					{
						Gain = wellDef.Gain,
						Offset = wellDef.Offset,
					};
					wellList.Add(newWellDef);

					newWellDef = new WellDefinition(wellDef.Channel, wellDef.RowNumber * 2, wellDef.ColumnNumber * 2 + 1)
					{
						Gain = wellDef.Gain,
						Offset = wellDef.Offset,
					};
					wellList.Add(newWellDef);

					newWellDef = new WellDefinition(wellDef.Channel, wellDef.RowNumber * 2 + 1, wellDef.ColumnNumber * 2)
					{
						Gain = wellDef.Gain,
						Offset = wellDef.Offset,
					};
					wellList.Add(newWellDef);

					newWellDef = new WellDefinition(wellDef.Channel, wellDef.RowNumber * 2 + 1, wellDef.ColumnNumber * 2 + 1)
					{
						Gain = wellDef.Gain,
						Offset = wellDef.Offset,
					};
					wellList.Add(newWellDef);
				}
				
				wellList = wellList.OrderBy(w => w.ToString()).ToList();
			}
			else
			{
				foreach (var wellDef in WellPlateConfig.Wells)
				{
					var newWellDef = new WellDefinition(wellDef.Channel, wellDef.RowNumber , wellDef.ColumnNumber)
					{
						Gain = wellDef.Gain,
						Offset = wellDef.Offset,
					};
					wellList.Add(newWellDef);
				}
			}

			// Only a count equal to the configured well count gets the 12 and 8 plate constants.
			// Every other count, 384 included, gets 24 and 16.
			if (numberOfWells == WellPlateConfig.Wells.Count)
			{
				return new WellPlateDefinition(NumberOfColumnsOnPlate, NumberOfRowsOnPlate, wellList, false);
			}

			return new WellPlateDefinition(24, 16, wellList, false);
		}

		/// <summary>
		/// Returns null when no plate is in use. The excitation signal maps to ExcWellDefinition,
		/// and a signal whose channel has no well is logged and then thrown.
		/// </summary>
		public static WellDefinition GetSignalWellInfo(string signalName)
		{
			WellDefinition w = null;
			if (PlateCurrentlyInUse != null)
			{
				if (signalName != Constants.ExcSignalName)
				{
					var channelNum = _project.GetSignalChannelNumber(signalName);
					w = PlateCurrentlyInUse.Wells.Where(well => well.Channel == channelNum).FirstOrDefault();
					if (w == null)
					{
						var ex = new Exception("Well plate configuration is invalid. Well channel " + channelNum + " is missing.");
						SignalLogger.WriteLog(ex, LogLevel.Error);
						throw ex;
					}
				}
				else
				{
					w = ExcWellDefinition;
				}
			}

			return w;
		}

		/// <summary>
		/// With sweep starts 0 and 5, a period of 0.001 and 1000 samples, time 5.0104 gives sweep 2
		/// and in-sweep index 10, so the result is 1010. The in-sweep time is capped at
		/// SweepDuration, and the result is clamped to 0..maxIndex.
		/// </summary>
		public static int GetAbsoluteTimeIndex(double time, int maxIndex)
		{
			int sweepNum = GetSweepNumber(time);
			var relativeTime = time - SweepStartTimes[sweepNum - 1];
			if (relativeTime > SweepDuration)
				relativeTime = SweepDuration;

			int sweepInd = (int)Math.Round(relativeTime / SamplingPeriod);
			int absoluteInd = NumberOfSamplesInSweep * (sweepNum - 1) + sweepInd;

			if (absoluteInd < 0)
				absoluteInd = 0;

			if (absoluteInd > maxIndex)
				absoluteInd = maxIndex;

			return absoluteInd;
		}

		/// <summary>
		/// Counts the start times at or below the given time and stops at the first larger one, so
		/// the starts must be ascending. Starts 0, 5 and 10 with time 7 give 2, and any time before
		/// the first start gives 1.
		/// </summary>
		public static int GetSweepNumber(double time)
		{
			int ind = 0;
			foreach (var t in SweepStartTimes)
			{
				if (time >= t)
				{
					++ind;
					continue;
				}

				break;
			}

			if (ind == 0)
				ind = 1;

			return ind;
		}

		public static int GetSweepNumber(int timeIndex)
		{
			int ind = 0;
			foreach (var t in SweepStartTimesIndex)
			{
				if (timeIndex >= t)
				{
					++ind;
					continue;
				}

				break;
			}

			if (ind == 0)
				ind = 1;

			return ind;
		}

		public static void SetSweepEndTimes()
		{
			SweepEndTimes = new List<double>();
			double sweepDuration = SweepDuration;
			foreach (var t in SweepStartTimes)
			{
				SweepEndTimes.Add(t + sweepDuration);
			}
		}

		public static int GetSignalPointsCount(int sweepNum)
		{
			if (sweepNum != -1)
				return NumberOfSamplesInSweep;

			return NumberOfSamplesInAllSweeps;
		}

		/// <summary>
		/// Here sweepNum is 0-based, and -1 means pointNum is an absolute index across all sweeps.
		/// The voltage is scaled by ScalingFactor and then reduced by the stored baseline offset,
		/// if one exists.
		/// </summary>
		public static SignalPoint GetSignalPoint(string signalName, int sweepNum, int pointNum, int? overlappedIndex = null)
		{
			var project = overlappedIndex.HasValue ? _project.GetOverlappedProject(overlappedIndex.Value) : _project;
			if (project.IsHidden)
				return null;

			if (sweepNum == -1)
			{
				// With 1000 samples per sweep and start indices 0 and 1000, absolute point 1500
				// becomes sweep 1, point 500.
				sweepNum = GetSweepNumber(pointNum) - 1;
				pointNum -= SweepStartTimesIndex[sweepNum];
			}

			var sig = project.GetSweepByNumber(sweepNum).GetSignalByName(signalName);
			var point = sig.GetFilteredSignalPoint(pointNum);
			if (point != null)
			{
				if (_project.IsOverlappedProject)
				{
					if (project.OverlapOffset != 0)
					{
						SignalPoint p;
						// The overlap offset moves the read by whole samples and borrows from a
						// neighboring sweep when the shifted index falls outside this one. An
						// offset of -0.003 with a period of 0.001 turns point 1 into point N-2 of
						// the previous sweep. Stepping past the first or last sweep returns null.
						var newPointNum = pointNum + (int)Math.Round(project.OverlapOffset / SamplingPeriod);
						if (newPointNum < 0)
						{
							if (sweepNum != 0)
							{
								p = project.GetSweepByNumber(sweepNum - 1).GetSignalByName(signalName)
									.GetFilteredSignalPoint(NumberOfSamplesInSweep + newPointNum);
							}
							else
							{
								return null;
							}
						}
						else if (newPointNum > NumberOfSamplesInSweep - 1)
						{
							if (sweepNum != project.GetSweepCount() - 1)
							{
								p = project.GetSweepByNumber(sweepNum + 1).GetSignalByName(signalName)
									.GetFilteredSignalPoint(newPointNum - NumberOfSamplesInSweep);
							}
							else
							{
								return null;
							}
						}
						else
						{
							p = sig.GetFilteredSignalPoint(newPointNum);
						}

						// Only the voltage comes from the shifted sample; the point keeps its
						// unshifted time.
						point.Voltage = p.Voltage;
					}
				}

				point.Voltage *= project.ScalingFactor;
				if ((BaselineOffset.ContainsKey(overlappedIndex ?? -1) && BaselineOffset[overlappedIndex ?? -1].ContainsKey(signalName)))
					point.Voltage -= BaselineOffset[overlappedIndex ?? -1][signalName];

				return point;
			}

			return null;
		}

		/// <summary>
		/// The last point of a sweep (sweepNum 0-based), as GetSignalPoint gives it.
		/// </summary>
		public static SignalPoint GetLastSignalPoint(string signalName, int sweepNum, int? overlappedIndex)
		{
			return GetSignalPoint(signalName, sweepNum, NumberOfSamplesInSweep - 1, overlappedIndex);
		}

		/// <summary>
		/// Unlike the index overload, sweepNum is 1-based here, and -1 means the time is absolute.
		/// The overlap offset is added first, points outside the sweep return null, and only
		/// ScalingFactor is applied. Starts 0 and 5, a period of 0.001 and time 5.2 give sweep
		/// index 1 and point 200, and the result time is that point's time plus 5.
		/// </summary>
		public static SignalPoint GetSignalPoint(string signalName, int sweepNum, double time, int? overlappedIndex)
		{
			var project = overlappedIndex.HasValue ? _project.GetOverlappedProject(overlappedIndex.Value) : _project;
			if (project.IsHidden)
				return null;

			time += project.OverlapOffset;
			bool timeIsAbs = false;
			if (sweepNum == -1)
			{
				sweepNum = GetSweepNumber(time) - 1;
				timeIsAbs = true;
			}
			else
			{
				--sweepNum;
			}

			int pointNum;
			if (timeIsAbs)
				pointNum = (int)Math.Round((time - SweepStartTimes[sweepNum]) / SamplingPeriod);
			else
				pointNum = (int)Math.Round(time / SamplingPeriod);

			if (pointNum < 0)
				return null;

			if (pointNum > (NumberOfSamplesInSweep - 1))
				return null;

			var sig = project.GetSweepByNumber(sweepNum).GetSignalByName(signalName);
			var p = sig.GetFilteredSignalPoint(pointNum);

			var resTime = p.Time;
			if (timeIsAbs)
				resTime += SweepStartTimes[sweepNum];

			return new SignalPoint(resTime, p.Voltage * project.ScalingFactor);
		}
	}
}
