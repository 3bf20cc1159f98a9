/*
 * Smooths signal voltages into each signal's filtered data, optionally after removing stimulus
 * artifacts. GetExcitationSignalMinMax finds the pulse edges in a sweep's excitation signal.
 * RemoveArtifacts uses those edges to subtract a step sized from the data around each pulse and
 * then flattens the samples near each edge. ApplyLowPassFilter runs a moving average over the
 * result.
 */
using Melletor.Common.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melletor.Common.Tools
{
	public static class Filters
	{
		/// <summary>
		/// With a window of 1 or less there is no averaging: cleaned voltages are stored directly,
		/// or the signal sets up its own filtered data. Leading points warm up the average and are
		/// skipped afterwards: with a window of 3 and leading values a and b, the first output is
		/// (a + b + x) / 3 instead of x.
		/// </summary>
		public static void ApplyLowPassFilter(Signal signal, int windowSize, bool removeArtifacts, IList<Tuple<int, int>> excMinMax, double samplingPeriod, IList<double> leadingVoltagePoints = null)
		{
			var timePoints = signal.GetTimePoints();
			var filteredSignalPoints = removeArtifacts
				? RemoveArtifacts(signal, excMinMax, samplingPeriod)
				: signal.GetVoltagePoints();
			if (windowSize <= 1)
			{
				if (removeArtifacts)
				{

					for (var timePointId = 0; timePointId < timePoints.Count; ++timePointId)
					{
						signal.AddFilteredSignalPoint(filteredSignalPoints[timePointId]);
					}
				}
				else
				{
					signal.InitFilteredData(false);
				}
				return;
			}

			if (leadingVoltagePoints != null)
			{
				var concatenatedVoltagePoints = filteredSignalPoints.AsEnumerable();
				if (leadingVoltagePoints != null)
				{
					concatenatedVoltagePoints = leadingVoltagePoints.Concat(concatenatedVoltagePoints).ToList();
				}

				filteredSignalPoints = concatenatedVoltagePoints.ToList();
			}

			var sma = new SimpleMovingAverage(windowSize);
			var windowedAverage = filteredSignalPoints.Select(p => sma.AddValue(p)).ToList();
			if (leadingVoltagePoints != null)
			{
				windowedAverage = windowedAverage.Skip(leadingVoltagePoints.Count).ToList();
			}

			for (var timePointId = 0; timePointId < timePoints.Count; ++timePointId)
			{
				signal.AddFilteredSignalPoint(windowedAverage[timePointId]);
			}
		}

		/// <summary>
		/// Returns an empty list when the sweep has no excitation signal. Because the index
		/// increments inside each test, each pair holds one past the first sample at or above 0.05
		/// and one past the next sample at or below it: voltages 0, 0, 1, 1, 1, 0, 0 give (3, 6). A
		/// pulse still high at the end is not recorded.
		/// </summary>
		public static List<Tuple<int, int>> GetExcitationSignalMinMax(Sweep sweep)
		{
			var excMinMax = new List<Tuple<int, int>>();
			var excSignal = sweep.GetAllSignals().Where(s => s.Name == Constants.ExcSignalName).FirstOrDefault();
			if (excSignal != null)
			{
				var excVoltagePoints = excSignal.GetVoltagePoints();
				int min = int.MaxValue, max = int.MinValue;
				var i = 0;
				while (i < excSignal.NumOfSignalPoints)
				{
					while (i < excVoltagePoints.Count && excVoltagePoints[i++] < 0.05)
					{
						/* move i*/
					}

					min = i;
					while (i < excVoltagePoints.Count && excVoltagePoints[i++] > 0.05)
					{
						/* move i*/
					}

					max = i;

					if (i != excVoltagePoints.Count)
					{
						excMinMax.Add(new Tuple<int, int>(min, max));
					}
				}
			}
			return excMinMax;
		}

		private static IList<double> RemoveArtifacts(Signal signal, IList<Tuple<int, int>> minMax, double samplingPeriod)
		{
			var inputData = signal.GetVoltagePoints();
			List<double> result = new List<double>();
			var subtractionSignal = GenerateArtifactSubtractionSignal(inputData, samplingPeriod, minMax);
			var newSignal = new List<double>();
			for (var i = 0; i < inputData.Count; i++)
			{
				newSignal.Add(inputData[i] - subtractionSignal[i]);
			}

			RemovePeaks(newSignal, minMax);

			if (subtractionSignal.Count > 0)
			{
				for (var i = 0; i < inputData.Count; i++)
				{
					result.Add(newSignal[i]);
				}
			}

			return result;
		}

		/// <summary>
		/// Steps through time by samplingPeriod, carrying on from where the previous pulse stopped.
		/// Each pulse adds zeros up to its start plus the stabilization offset, then its amplitude
		/// up to its end; zeros then fill the rest of the signal. With a period of 1, pulse (3, 6)
		/// and offset 2, samples 0 to 4 are 0 and sample 5 holds the amplitude.
		/// </summary>
		private static IList<double> GenerateArtifactSubtractionSignal(
			IList<double> inputVoltage, double samplingPeriod, IList<Tuple<int, int>> minMax)
		{
			var outputSignal = new List<double>();
			double signalDuration = inputVoltage.Count * samplingPeriod;
			double currentTime = 0;
			foreach (var item in minMax)
			{
				double start = Math.Round(item.Item1 * samplingPeriod, 5);
				double end = Math.Round(item.Item2 * samplingPeriod, 5);

				var info = GetSubtractionAmplitude(inputVoltage, (int)(start / samplingPeriod), (int)(end / samplingPeriod));
				double stimOffset = info.Item2 * samplingPeriod;

				while (currentTime < end)
				{
					if (currentTime < start + stimOffset)
					{
						outputSignal.Add(0);
					}
					else
					{
						outputSignal.Add(info.Item1);
					}

					currentTime += samplingPeriod;
				}
			}

			for (; currentTime < signalDuration; currentTime += samplingPeriod)
			{
				outputSignal.Add(0);
			}

			return outputSignal;
		}

		private static void RemovePeaks(IList<double> newSignal, IList<Tuple<int, int>> minMax)
		{
			foreach (var item in minMax)
			{
				RemovePeakAroundPosition(newSignal, item.Item1);
				RemovePeakAroundPosition(newSignal, item.Item2);
			}
		}

		/// <summary>
		/// Takes the mean of the five preceding samples as a reference, then walks up to ten
		/// samples from the position. A sample within 3% of the reference is folded into it, and
		/// any other sample is replaced by it.
		/// </summary>
		private static void RemovePeakAroundPosition(IList<double> newSignal, int position)
		{
			var average = 0.0;
			var medianLength = 5;
			var startPeakLength = 10;
			// Positions below 5 are moved to 5 so the five preceding samples exist; near the end
			// of the signal only the samples that exist are looked at.
			if (position < medianLength)
			{
				position = medianLength;
			}

			for (var i = medianLength; i > 0; --i)
			{
				average = average + newSignal[position - i];
			}

			average /= medianLength;
			for (var i = 0; i < startPeakLength && position + i < newSignal.Count; ++i)
			{
				if (Math.Abs(newSignal[position + i] - average) < average * 0.03)
				{
					average = (average * (medianLength + i) + newSignal[position + i]) / (medianLength + i + 1);
				}
				else
				{
					newSignal[position + i] = average;
				}
			}
		}

		/// <summary>
		/// Returns the step amplitude, the offset to the step and a count taken after the end
		/// position. From the start, samples within 3% of the mean of the five earlier samples join
		/// the baseline. The first sample outside that band sets the offset, and because the loop
		/// bound follows it, the next five samples form the step level. A mean of 1.0 followed by
		/// 1.01, 1.0, then six samples of 1.5 gives offset 2 and an amplitude of about 0.499.
		/// </summary>
		private static Tuple<double, int, int> GetSubtractionAmplitude(IList<double> inputVoltage, int startPosition, int endPosition)
		{
			var startAverage = 0.0;
			var endAverage = 0.0;
			var numOfMedianValues = 5;
			if (startPosition < numOfMedianValues)
			{
				startPosition = numOfMedianValues;
			}

			if (endPosition < numOfMedianValues)
			{
				endPosition = numOfMedianValues;
			}

			for (var i = numOfMedianValues; i > 0; --i)
			{
				startAverage = startAverage + inputVoltage[startPosition - i];
				endAverage = endAverage + inputVoltage[endPosition - i];
			}

			startAverage /= numOfMedianValues;
			endAverage /= numOfMedianValues;

			var startPeakAverage = 0.0;
			var amplitudeTotalPosOrig = 0.0;
			var startPeakLength = 0;
			var amplitudeLength = 0;
			var stabilizationLength = 100;
			for (var i = 0; i <= stabilizationLength + 5; ++i)
			{
				if (startPosition + i >= inputVoltage.Count)
				{
					break;
				}

				if (stabilizationLength == 100)
				{
					if (Math.Abs(inputVoltage[startPosition + i] - startAverage) < startAverage * 0.03)
					{
						startPeakAverage = startPeakAverage + inputVoltage[startPosition + i];
						++startPeakLength;
					}
					else
					{
						stabilizationLength = i;
					}
				}
				else
				{
					amplitudeTotalPosOrig = amplitudeTotalPosOrig + inputVoltage[startPosition + i];
					++amplitudeLength;
				}
			}

			startPeakAverage = (startAverage * numOfMedianValues + startPeakAverage) / (numOfMedianValues + startPeakLength);
			// If the band is never left, amplitudeLength stays 0: there is no step, and the
			// amplitude is 0.
			amplitudeTotalPosOrig = amplitudeLength > 0 ? amplitudeTotalPosOrig / amplitudeLength : startPeakAverage;

			var valuesUntilStabilization = 0;
			// The third value is the index of the first of up to 21 samples from the end position
			// that leaves 3% of the end reference, or 0 if none does.
			for (var i = 0; i <= 20; ++i)
			{
				if (endPosition + i >= inputVoltage.Count)
				{
					break;
				}

				if (Math.Abs(inputVoltage[endPosition + i] - endAverage) > endAverage * 0.03)
				{
					valuesUntilStabilization = i;
					break;
				}
			}

			return new Tuple<double, int, int>(amplitudeTotalPosOrig - startPeakAverage, stabilizationLength, valuesUntilStabilization);
		}
	}
}
