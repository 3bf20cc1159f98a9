/*
 * Exercises the shared project model and the static ProjectHelper on a small two-sweep project
 * built by Make: low-pass filtering, artifact removal, baseline alignment, well-plate gain and
 * offset, overlapping projects, merging sweeps, continuous-time lookup and change tracking. Most
 * tests run Make.Filter first, which initializes ProjectHelper with the project and fills every
 * signal's filtered data that the helper's point lookups then read. Because ProjectHelper keeps
 * static state, the test class resets it after each test and shares one collection with the I/O
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Common.Tools;
using Xunit;

namespace Melletor.Tests
{
	/// <summary>Builds projects the way real-time acquisition does (MainViewModel.RealTimeAcquisition and .AcquiredDataAndResults).</summary>
	internal static class Make
	{
		public const int N = 40;

		// Exc pulses over samples 10..24; the wells sit at 1.0 (A01) and 2.0 (A02) plus a ramp,
		// with a +0.5 stimulus artifact over 11..25 on A01.
		public static double Value(string name, int sweep, int k) =>
			name == Constants.ExcSignalName ? (k >= 10 && k < 25 ? 5 : 0)
			: name == "A01" ? 1.0 + (k > 10 && k <= 25 ? 0.5 : 0) + sweep
			: 2.0 + 0.01 * k + sweep;

		/// <summary>
		/// Sweeps start at 0 and 100 ms and each holds Exc, A01 and A02 filled from Value, so A02
		/// in sweep 2 is 3.0 + 0.01·k. The last cursor argument is the sweep number: Baseline and
		/// ROI sit on sweep 1, Baseline and SignalStart on sweep 2.
		/// </summary>
		public static Project Project(string name = "p1")
		{
			var p = new Project { Name = name, SamplingPeriod = 0.5, NumberOfSamplesInSweep = N, NumberOfWells = 96, Metadata = Meta() };
			foreach (var (n, ch) in new[] { (Constants.ExcSignalName, 1000), ("A01", 23), ("A02", 66) })
			{
				p.AddOrUpdateSignalChannelNumber(n, ch);
				p.AddOrUpdateSignalVisibility(n, true);
			}
			for (var s = 0; s < 2; s++)
			{
				var sweep = new Sweep { Name = "Sweep #" + (s + 1), StartTime = 100 * s };
				p.AddSweepStartTime(sweep.StartTime);
				foreach (var n in p.GetAllSignalNames())
				{
					var sig = new Signal { Name = n };
					for (var k = 0; k < N; k++) sig.AddSignalPoint(Value(n, s, k));
					sweep.AddSignal(sig);
				}
				p.AddSweep(sweep);
			}
			p.AddCursor(new Cursor(StaticCursorTag.Baseline.ToString(), 2, 1));
			p.AddCursor(new Cursor(StaticCursorTag.ROI.ToString(), 10, 1));
			p.AddCursor(new Cursor(StaticCursorTag.Baseline.ToString(), 3, 2));
			p.AddCursor(new Cursor("SignalStart", 5, 2));
			return p;
		}

		public static List<dynamic> Meta()
		{
			IDictionary<string, object> row = new ExpandoObject();
			row["Well"] = "A01";
			row["Compound"] = "X";
			return new List<dynamic> { row };
		}

		/// <summary>What the app does before drawing: helper set up, every signal filtered.</summary>
		public static void Filter(Project p, int window, bool removeArtifacts = false)
		{
			ProjectHelper.Initialize(p);
			foreach (var sweep in p.GetAllSweeps())
				foreach (var sig in sweep.GetAllSignals())
				{
					// Exc is left unfiltered: InitFilteredData(false) makes its filtered data the
					// very list of raw points, as the first test checks with Assert.Same.
					if (sig.Name == Constants.ExcSignalName) { sig.InitFilteredData(false); continue; }
					sig.InitFilteredData();
					Filters.ApplyLowPassFilter(sig, window, removeArtifacts, Filters.GetExcitationSignalMinMax(sweep), p.SamplingPeriod);
				}
		}
	}

	/// <summary>
	/// Test classes in the same xUnit collection never run in parallel, so the static ProjectHelper
	/// is not touched by two classes at once.
	/// </summary>
	[Collection("ProjectHelper")]
	public class CommonTests : IDisposable
	{
		/// <summary>
		/// xUnit disposes the class after every test; clearing the plate, the alignment flag and
		/// the offsets keeps one test's setup out of the next.
		/// </summary>
		public void Dispose()
		{
			ProjectHelper.PlateCurrentlyInUse = null;
			ProjectHelper.IsAlignedToBaseline = false;
			ProjectHelper.BaselineOffset = new Dictionary<int, Dictionary<string, double>>();
		}

		[Fact]
		public void LowPassFilter_AveragesWindowAndCarriesPreviousSweepTail()
		{
			var p = Make.Project();
			Make.Filter(p, 3);
			var a02 = p.GetSweepByNumber(0).GetSignalByName("A02").GetFilteredData().Voltage;
			// The window of 3 trails the current sample and shrinks at the start: 2.0, then (2.0 +
			// 2.01) / 2 = 2.005, then (2.0 + 2.01 + 2.02) / 3 = 2.01.
			Assert.Equal(2.0, a02[0], 9);
			Assert.Equal(2.005, a02[1], 9);
			Assert.Equal(2.01, a02[2], 9);
			Assert.Same(p.GetSweepByNumber(0).GetSignalByName("Exc").GetVoltagePoints(), p.GetSweepByNumber(0).GetSignalByName("Exc").GetFilteredData().Voltage);
			// The chart's extent points; with no plate in use the raw values are taken.
			var raw = p.GetSweepByNumber(0).GetSignalByName("A02");
			Assert.Equal((2.0, 2.39), (raw.GetMinTimePoint().Voltage, Math.Round(raw.GetMaxVoltagePoint().Voltage, 9)));

			// Continuous view: sweep 2 is warmed up with the last samples of sweep 1.
			var sig = p.GetSweepByNumber(1).GetSignalByName("A02");
			sig.InitFilteredData();
			var tail = p.GetSweepByNumber(0).GetSignalByName("A02").GetVoltagePoints().Skip(Make.N - 3).ToList();
			// The tail is sweep 1's last three raw A02 points (2.37, 2.38, 2.39); the first output
			// averages the newest two with sweep 2's first sample, 3.0, and the output stays N
			// long, so the tail is not emitted.
			Filters.ApplyLowPassFilter(sig, 3, false, Filters.GetExcitationSignalMinMax(p.GetSweepByNumber(1)), p.SamplingPeriod, tail);
			Assert.Equal((2.38 + 2.39 + 3.0) / 3, sig.GetFilteredData().Voltage[0], 9);
			Assert.Equal(Make.N, sig.GetFilteredData().Voltage.Count);
		}

		[Fact]
		public void ArtifactRemoval_TakesOutStimulusStepAndEdgeSpike()
		{
			var p = Make.Project();
			var sweep = p.GetSweepByNumber(0);
			// Exc is high over samples 10..24 and A01's step covers 11..25; the reported range
			// (11, 26) starts with the step and ends one sample after it.
			Assert.Equal(new[] { Tuple.Create(11, 26) }, Filters.GetExcitationSignalMinMax(sweep));
			// A spike on the step's first sample has to go as well: after removal every filtered
			// A01 point is the flat 1.0.
			sweep.GetSignalByName("A01").SetSignalPointVoltage(11, 3.0);
			Make.Filter(p, 3, removeArtifacts: true);
			Assert.All(sweep.GetSignalByName("A01").GetFilteredData().Voltage, v => Assert.Equal(1.0, v, 9));
		}

		[Fact]
		public void ArtifactRemoval_WorksAtTenKilohertz()
		{
			// 0.1 ms sampling: the subtraction signal is built by stepping a floating-point time.
			// At 655 samples the last stimulus ends 4 samples before the end. A02 has no artifact
			// to take out.
			foreach (var n in new[] { 1000, 3000, 5000, 10000, 655 })
			{
				var p = new Project { SamplingPeriod = 0.1, NumberOfSamplesInSweep = n };
				var sweep = new Sweep();
				var exc = new Signal { Name = Constants.ExcSignalName };
				var sig = new Signal { Name = "A01" };
				var flat = new Signal { Name = "A02" };
				for (var k = 0; k < n; k++)
				{
					exc.AddSignalPoint(k % 500 >= 100 && k % 500 < 150 ? 5 : 0);
					sig.AddSignalPoint(1.0 + (k % 500 > 100 && k % 500 <= 150 ? 0.5 : 0));
					flat.AddSignalPoint(2.0);
				}
				sweep.AddSignal(exc);
				sweep.AddSignal(sig);
				sweep.AddSignal(flat);
				p.AddSweep(sweep);
				p.AddSweepStartTime(0);
				Make.Filter(p, 1, removeArtifacts: true);
				Assert.All(sig.GetFilteredData().Voltage, v => Assert.Equal(1.0, v, 6));
				Assert.All(flat.GetFilteredData().Voltage, v => Assert.Equal(2.0, v, 6));
			}
		}

		[Fact]
		public void BaselineAlignment_PutsEachSignalMinimumAtDcOffset()
		{
			var p = Make.Project();
			Make.Filter(p, 1);
			ProjectHelper.IsAlignedToBaseline = true;
			// Each signal's minimum over both sweeps minus the DC offset is stored under key -1:
			// 2.04 - 0.25 = 1.79.
			ProjectHelper.AlignToBaseline(0.25, 2);
			// A02 rises from 2.0; its minimum over both sweeps (outside 2 ms = 4 samples) is 2.04.
			Assert.Equal(2.04 - 0.25, ProjectHelper.BaselineOffset[-1]["A02"], 9);
			// Aligned points are raw minus that offset: sweep 1 sample 4 gives 2.04 - 1.79 = 0.25,
			// sweep 2 sample 9 gives 3.09 - 1.79 = 1.30.
			Assert.Equal(0.25, ProjectHelper.GetSignalPoint("A02", 0, 4, null).Voltage, 9);
			Assert.Equal(1.25 + 0.05, ProjectHelper.GetSignalPoint("A02", 1, 9, null).Voltage, 9);

			ProjectHelper.IsAlignedToBaseline = false;
			ProjectHelper.AlignToBaseline(0.25, 2);
			Assert.Equal(2.04, ProjectHelper.GetSignalPoint("A02", 0, 4, null).Voltage, 9);
		}

		[Fact]
		public void WellPlate_DefaultPinoutAnd384ExpansionApplyGainAndOffsetToPoints()
		{
			var wells = Enumerable.Range(0, 96).Select(i => new WellDefinition(0, i / 12, i % 12)).ToList();
			ProjectHelper.WellPlateConfig = new WellPlateDefinition(12, 8, wells, true);
			var b01 = ProjectHelper.WellPlateConfig.Wells[12];
			Assert.Equal(("B01", 22), (b01.Name, b01.Channel));
			var a02 = ProjectHelper.WellPlateConfig.Wells[1];
			a02.Gain = 2;
			a02.Offset = 0.5;

			var plate96 = ProjectHelper.CreateWellPlateFromConfig(96);
			Assert.Equal((12, 8, 96), (plate96.NumberOfColumns, plate96.NumberOfRows, plate96.Wells.Count));
			// In the 384 layout each 96-well position becomes a 2×2 block, so A02's channel 66
			// feeds A03, A04, B03 and B04, each carrying gain 2 and offset 0.5; the joined string
			// is name, gain and offset.
			var plate = ProjectHelper.CreateWellPlateFromConfig(384);
			Assert.Equal((24, 16, 384), (plate.NumberOfColumns, plate.NumberOfRows, plate.Wells.Count));
			var block = plate.Wells.Where(w => w.Channel == 66).Select(w => w.Name + w.Gain + w.Offset);
			Assert.Equal(new[] { "A0320.5", "A0420.5", "B0320.5", "B0420.5" }, block);
			Assert.Equal("A01", plate.Wells[0].Name);

			var p = Make.Project();
			ProjectHelper.PlateCurrentlyInUse = plate;
			ProjectHelper.Initialize(p);
			// With this plate in use a point reads (raw - offset) × gain: A02 sample 3 gives (2.03
			// - 0.5) × 2 = 3.06, while Exc keeps its raw 5.
			Assert.Equal((2.0 + 0.01 * 3 - 0.5) * 2, p.GetSweepByNumber(0).GetSignalByName("A02").GetSignalPoint(3).Voltage, 9);
			Assert.Equal(5, p.GetSweepByNumber(0).GetSignalByName("Exc").GetSignalPoint(12).Voltage);

			p.AddOrUpdateSignalChannelNumber("A01", 500);
			var ex = Assert.Throws<Exception>(() => p.GetSweepByNumber(0).GetSignalByName("A01").GetSignalPoint(0));
			Assert.Contains("channel 500 is missing", ex.Message);
		}

		[Fact]
		public void Overlap_ShiftsAndScalesMembersAndHidesHiddenOnes()
		{
			var overlay = new Project(new List<Project> { Make.Project("a"), Make.Project("b") });
			Assert.Equal(new[] { "a", "b" }, overlay.GetOverlappedProjects().Select(o => o.Name));
			Assert.Equal(Make.N, overlay.GetOverlappedProject(1).GetSweepByNumber(1).GetSignalByName("A02").NumOfSignalPoints);
			Assert.Equal(0, overlay.GetSweepByNumber(0).GetSignalByName("A02").NumOfSignalPoints);

			var b = overlay.GetOverlappedProject(1);
			b.OverlapOffset = 1;       // 2 samples at 0.5 ms
			b.ScalingFactor = 2;
			ProjectHelper.Initialize(overlay);
			// Make.Filter initializes the helper with each member in turn, so the overlay is
			// initialized again before points are read through it.
			foreach (var o in overlay.GetOverlappedProjects()) Make.Filter(o, 1);
			ProjectHelper.Initialize(overlay);
			// The last argument picks the member: member 0 reads sample 5 as 2.05, while member 1,
			// shifted 2 samples, reads sample 7 and doubles it, (2.0 + 0.07) × 2 = 4.14.
			Assert.Equal(2.05, ProjectHelper.GetSignalPoint("A02", 0, 5, 0).Voltage, 9);
			Assert.Equal((2.0 + 0.07) * 2, ProjectHelper.GetSignalPoint("A02", 0, 5, 1).Voltage, 9);
			// Shifted past the end of sweep 1 it reads sweep 2; past the last sweep there is nothing.
			Assert.Equal((3.0 + 0.01) * 2, ProjectHelper.GetSignalPoint("A02", 0, Make.N - 1, 1).Voltage, 9);
			Assert.Null(ProjectHelper.GetSignalPoint("A02", 1, Make.N - 1, 1));
			b.IsHidden = true;
			Assert.Null(ProjectHelper.GetSignalPoint("A02", 0, 5, 1));
		}

		[Fact]
		public void Overlap_MergingAnOverlayFlattensItsMembersOnce()
		{
			var ab = new Project(new List<Project> { Make.Project("a"), Make.Project("b") });
			var merged = new Project(new List<Project> { ab, Make.Project("c") });
			Assert.Equal(new[] { "a", "b", "c" }, merged.GetOverlappedProjects().Select(o => o.Name));
		}

		[Fact]
		public void MergeSweeps_LeavesOneSweepStartingAtZero()
		{
			// The library side of ExecuteMergeSweepsCommand.
			var p = Make.Project();
			// The merged sweep appends each signal's points sweep after sweep, so A02 at index N
			// is sweep 2's first sample, 3.0.
			var merged = new Sweep { Name = "Sweep #1", StartTime = 0 };
			foreach (var name in p.GetAllSignalNames())
			{
				var sig = new Signal { Name = name };
				foreach (var s in p.GetAllSweeps())
					foreach (var v in s.GetSignalByName(name).GetVoltagePoints()) sig.AddSignalPoint(v);
				merged.AddSignal(sig);
			}
			// Removing from the last index down keeps every GetSweepByNumber(i) pointing at an
			// existing sweep while the list shrinks.
			for (var i = p.GetSweepCount() - 1; i >= 0; i--) p.RemoveSweep(p.GetSweepByNumber(i));
			p.AddSweep(merged);
			p.AddSweepStartTime(0);
			p.NumberOfSamplesInSweep *= 2;

			var back = new Project(p.CreateDto());
			Assert.Equal(new[] { 0.0 }, back.GetSweepStartTimes());
			Assert.Equal(3.0, back.GetSweepByNumber(0).GetSignalByName("A02").GetVoltagePoints()[Make.N]);
		}

		[Fact]
		public void ContinuousTime_MapsToSweepAndSample()
		{
			var p = Make.Project();
			Make.Filter(p, 1);
			Assert.Equal(new[] { 0, 40 }, ProjectHelper.SweepStartTimesIndex);
			Assert.Equal(new[] { 39, 79 }, ProjectHelper.SweepEndTimesIndex);
			// 101 ms lies 1 ms, 2 samples, into sweep 2, which starts at 100 ms and index 40,
			// giving 42.
			Assert.Equal(42, ProjectHelper.GetAbsoluteTimeIndex(101.0, 79));
			Assert.Equal(39, ProjectHelper.GetAbsoluteTimeIndex(50.0, 79));   // past the sweep end
			// Sweep -1 reads in continuous indices: index 42 is sweep 2 sample 2, 2.0 + 0.02 + 1 =
			// 3.02.
			Assert.Equal(3.02, ProjectHelper.GetSignalPoint("A02", -1, 42, null).Voltage, 9);
			var byTime = ProjectHelper.GetSignalPoint("A02", -1, 101.0, null);
			Assert.Equal((101.0, 3.02), (byTime.Time, Math.Round(byTime.Voltage, 9)));
			// By time, 50 ms falls between sweep 1's end at 19.5 ms and sweep 2's start, and gives
			// null rather than the clamped index 39.
			Assert.Null(ProjectHelper.GetSignalPoint("A02", -1, 50.0, null));
		}

		[Fact]
		public void Cursors_HasChangesUntilSnapshotIsTaken()
		{
			var p = Make.Project();
			p.SetSnapshotCode();
			// HasChanges compares against the last snapshot; asking twice gives the same answer,
			// so checking does not itself take a snapshot.
			Assert.False(p.HasChanges());
			var c = new Cursor("SignalEnd", 20, 1);
			p.AddCursor(c);
			Assert.True(p.HasChanges());
			Assert.True(p.HasChanges());
			p.SetSnapshotCode();
			Assert.False(p.HasChanges());
			p.GetCursorByID(c.CursorID).Time = 21;
			Assert.True(p.HasChanges());
			p.RemoveCursor(c);
			p.SetSnapshotCode();
			p.AddOrUpdateSignalVisibility("A01", false);
			Assert.True(p.HasChanges());
		}
	}
}
