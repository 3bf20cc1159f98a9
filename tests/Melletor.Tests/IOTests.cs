/*
 * Round-trips projects through the protobuf (.phsw) and JSON serializers and checks the other
 * import and export paths: CSV waveforms, event-mode aggregation and Excel reports, sweep-mode
 * Excel reports, metadata CSV, the program-data settings file and ATF import. Each test instance
 * creates its own temporary directory in a field initializer and deletes it with its contents in
 * Dispose. Projects come from Make in CommonTests; the class shares the ProjectHelper collection
 * because several tests initialize that static helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.IO.Domain;
using Melletor.IO.Interfaces;
using Melletor.IO.Serialization;
using Melletor.IO.Tools;
using OfficeOpenXml;
using Xunit;

namespace Melletor.Tests
{
	[Collection("ProjectHelper")]
	public class IOTests : IDisposable
	{
		private readonly string _dir = Directory.CreateTempSubdirectory("iotests").FullName;

		public void Dispose() => Directory.Delete(_dir, true);

		private string F(string name) => Path.Combine(_dir, name);

		/// <summary>
		/// Flattens everything a round trip must keep into one string, recursing into overlapped
		/// members, so one equality covers every setting, cursor and sample.
		/// </summary>
		private static string Describe(Project p) => string.Join("|",
			p.Name, p.ProjectColor, p.OverlapOffset, p.ScalingFactor, p.IsHidden, p.SamplingPeriod, p.NumberOfSamplesInSweep,
			p.NumberOfWells, p.GetPWThreshold(), p.GetFilterWindowLength(), p.AreArtifactsRemoved, p.InputSignalOffset, p.SweepOffset,
			ExpandoSerializerJSON.Serialize(p.Metadata), string.Join(",", p.GetSweepStartTimes()),
			string.Join(",", p.GetAllSignalNames().Select(n => n + ":" + p.GetSignalChannelNumber(n) + ":" + p.GetSignalVisibility(n))),
			string.Join(",", p.GetAllCursors().Select(c => c.Tag + c.Time + "@" + c.SweepNumber)),
			string.Join(",", p.GetAllSweeps().SelectMany(s => s.GetAllSignals().SelectMany(g => g.GetVoltagePoints()))),
			"[" + string.Join(";", p.GetOverlappedProjects().Select(Describe)) + "]");

		[Fact]
		public void MergedProjectsWithoutCursors_SavedAsPhsw_Reopen()
		{
			// protobuf leaves the overlapped members' empty cursor lists null.
			Project Bare(string name) { var p = Make.Project(name); foreach (var c in p.GetAllCursors().ToList()) p.RemoveCursor(c); return p; }
			// Bare strips every cursor through a copied list, so the project's own collection is
			// not changed while it is enumerated.
			var merged = new Project(new List<Project> { Bare("a"), Bare("b") }) { Name = "Merged project" };
			ProjectHelper.Initialize(merged);
			new ProjectSerializerProtoBuf().WriteProject(merged.CreateDto(), F("m.phsw"));

			var back = new Project(new ProjectSerializerProtoBuf().ReadProject(F("m.phsw")));
			Assert.Equal(new[] { "a", "b" }, back.GetOverlappedProjects().Select(o => o.Name));
		}

		[Theory]
		[InlineData("phsw", "phsw")]
		[InlineData("json", "json")]
		[InlineData("json", "phsw")]   // an older text project opened through the .phsw reader
		[InlineData("json\n", "phsw")] // the same, beginning with a line break
		public void SaveAndReopen_KeepsSweepsSignalsCursorsAndOverlapMembers(string writeAs, string readAs)
		{
			// Only "phsw" selects protobuf, so "json\n" writes JSON.
			ISerializer Ser(string kind) => kind == "phsw" ? new ProjectSerializerProtoBuf() : new ProjectSerializerJSON();
			var p = Make.Project();
			p.SetPWThreshold(60);
			p.SetFilterWindowLength(5);
			p.AreArtifactsRemoved = true;
			p.InputSignalOffset = 12.5;
			p.AddOrUpdateSignalVisibility("A01", false);
			p.AddOverlappedProject(new Project(p.CreateDto(false)) { Name = "B", ProjectColor = "#ff0000ff", OverlapOffset = 3, ScalingFactor = 1.5, IsHidden = true });
			ProjectHelper.Initialize(p);

			// Trim drops the line break so the "json\n" case still writes p.json.
			var file = F("p." + writeAs.Trim());
			Ser(writeAs).WriteProject(p.CreateDto(), file);
			Ser(writeAs).WriteProject(p.CreateDto(), file);   // saving again over the file
			if (writeAs.EndsWith("\n")) File.WriteAllText(file, "\n" + File.ReadAllText(file));
			var back = new Project(Ser(readAs).ReadProject(file));

			// Baseline/ROI cursors are kept for sweep 1 only.
			p.RemoveCursor(p.GetCursorBySweepNumberAndTag(2, StaticCursorTag.Baseline.ToString()).Single());
			// The sweep-2 Baseline cursor is dropped from the original before comparing, while the
			// sweep-2 SignalStart cursor is expected to survive the round trip.
			Assert.Equal(Describe(p), Describe(back));
		}

		[Fact]
		public void CsvWaveformExport_WritesOneRowPerSampleWithAbsoluteTime()
		{
			var p = Make.Project();
			ProjectHelper.Initialize(p);
			var file = F("w.csv");
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // a comma as decimal separator
			// The culture is restored in finally even if the write throws; the expected lines
			// still use '.' decimals and ',' separators.
			try { new ProjectSerializerCSV().WriteProject(p.CreateDto(false), file); }
			finally { CultureInfo.CurrentCulture = culture; }
			var lines = File.ReadAllLines(file);
			// A header plus one row per sample of both sweeps: 1 + 2 × 40 = 81.
			Assert.Equal(1 + 2 * Make.N, lines.Length);
			Assert.Equal("Time [ms],Exc,A01,A02", lines[0]);
			// lines[N + 2] is sweep 2 sample 1: time 100 + 0.5 ms, Exc 0, A01 1 + 1 = 2, A02 2 +
			// 0.01 + 1 = 3.01.
			Assert.Equal("100.5,0,2,3.01", lines[Make.N + 2]);
		}

		/// <summary>
		/// Five positional fields repeat apd and others are fixed or offset from start, which keeps
		/// aggregates easy to trace; included sets whether the event counts.
		/// </summary>
		private static EventModeResult Ev(string well, double start, double apd, double cycle, bool included = true) =>
			new EventModeResult(well, start, start + 100, 1, apd, cycle - apd, apd, apd, apd, apd, apd, 1, start + 10, 1.5,
				0.2, 3, cycle, start + 50, -0.5) { IsIncludedInAggregateResults = included };

		[Fact]
		public void GroupsToAverage_GivesMeanSdAndBeatRateOfIncludedEvents()
		{
			var events = new List<EventModeResult> { Ev("A01", 0, 40, 0), Ev("A01", 500, 60, 500), Ev("A01", 1000, 99, 500, false) };
			// Only the two included A01 events are aggregated, with the population SD: APD 40 and
			// 60 give mean 50, SD 10, and Tp 10 and 510 give mean 260, SD 250.
			var agg = ((IList<EventModeResultAggregate>)Converters.GroupsToAverageConverter(events)).Single();
			Assert.Equal(new[] { "A01 mean", "A01 SD" }, agg.Name);
			Assert.Equal(new[] { 50.0, 10.0 }, agg.APD);
			Assert.Equal(new[] { 260.0, 250.0 }, agg.Tp);
			Assert.Equal(new[] { 500.0, 0.0 }, agg.CycleLength);    // the 0 of a signal's last beat is left out
			var gaps = new List<EventModeResult> { Ev("B01", 0, 40, 400), Ev("B01", 400, 40, 400), Ev("B01", 800, 40, 400) };
			Assert.Equal(new[] { 400.0, 0.0 }, ((IList<EventModeResultAggregate>)Converters.GroupsToAverageConverter(gaps)).Single().CycleLength);
			// Beat rate is per minute: 2 beats × 60000 / 600 ms = 200.
			Assert.Equal(200.0, agg.BeatRate, 9);         // 2 beats in 600 ms
			// Mixing included and excluded events leaves the aggregate's flag null; with only
			// included events it is true.
			Assert.Null(agg.IsIncludedInAggregateResults);
			Assert.True(((List<EventModeResultAggregate>)Converters.GroupsToAverageConverter(events.Take(2).ToList()))[0].IsIncludedInAggregateResults);
		}

		[Fact]
		public void EventModeExcelReport_HasWellStdevEventAndMetaSheets()
		{
			var results = new EventModeResultCollection { Ev("A01", 0, 40, 0), Ev("A02", 0, 30, 0, false), Ev("A01", 500, 60, 500) };
			var file = new FileInfo(F("event.xlsx"));
			new ExcelOpenWriter(results, Make.Meta(), file);

			using var pkg = new ExcelPackage(file);
			var sheets = pkg.Workbook.Worksheets;
			Assert.Equal(new[] { "well_level", "well_level_stdev", "event_level", "meta" }, sheets.Select(s => s.Name));
			var well = sheets["well_level"].Cells;
			Assert.Equal(new object[] { "well", "#events", "APD", "beat_rate" }, new[] { well[1, 1].Value, well[1, 2].Value, well[1, 7].Value, well[1, 16].Value });
			// Row 2 is A01 with 2 events and mean APD 50; row 3 is empty, so the excluded A02 gets
			// no well row.
			Assert.Equal(new object[] { "A01", 2.0, 50.0 }, new[] { well[2, 1].Value, well[2, 2].GetValue<double>(), well[2, 7].Value });
			Assert.Equal(200.0, well[2, 16].GetValue<double>(), 9);
			Assert.Null(well[3, 1].Value);
			Assert.Equal(10.0, sheets["well_level_stdev"].Cells[2, 5].Value);
			var ev = sheets["event_level"].Cells;
			// Row 3 holds the second A01 event and row 4 is empty, so the excluded event has no
			// row here either.
			Assert.Equal(new object[] { "A01", 500.0, 60.0 }, new[] { ev[3, 1].Value, ev[3, 3].Value, ev[3, 9].Value });
			Assert.Null(ev[4, 1].Value);
			Assert.Equal(new object[] { "Well", "Compound", "A01", "X" }, new[] { sheets["meta"].Cells[1, 1].Value, sheets["meta"].Cells[1, 2].Value, sheets["meta"].Cells[2, 1].Value, sheets["meta"].Cells[2, 2].Value });
		}

		[Fact]
		public void SweepModeExcelReport_HasOneSheetPerMeasurementWithSweepRows()
		{
			SignalSweepModeMeasurement M(string name, double v) => new SignalSweepModeMeasurement { SignalName = name, PeakVoltage = v, BaselineTime = 10 * v };
			// Outer key 1, then sweep number, then one measurement per signal; sweep 2 lists A02
			// before A01.
			var table = new Dictionary<int, Dictionary<int, List<SignalSweepModeMeasurement>>>
			{
				[1] = new() { [1] = new() { M("A01", 1), M("A02", 2) }, [2] = new() { M("A02", 4), M("A01", 3) } }
			};
			var file = new FileInfo(F("sweep.xlsx"));
			new ExcelOpenWriter(table, null, file);

			using var pkg = new ExcelPackage(file);
			var names = pkg.Workbook.Worksheets.Select(s => s.Name).ToList();
			Assert.Equal(12, names.Count);
			Assert.Equal(new[] { "Baseline_1", "Baseline_voltage_1", "Peak_voltage_1" }, names.Take(3));
			Assert.Equal("pp_1", names[11]);
			var c = pkg.Workbook.Worksheets["Peak_voltage_1"].Cells;
			Assert.Equal(new object[] { "Sweep", "A01", "A02" }, new[] { c[1, 1].Value, c[1, 2].Value, c[1, 3].Value });
			// Row 3 is sweep 2: values follow the header's A01, A02 order, not the list's A02,
			// A01.
			Assert.Equal(new[] { 2.0, 3.0, 4.0 }, new[] { c[3, 1].GetValue<double>(), c[3, 2].GetValue<double>(), c[3, 3].GetValue<double>() });
			// Baseline_1 row 3 column 2 is A01 in sweep 2, whose BaselineTime is 10 × 3 = 30.
			Assert.Equal(30.0, pkg.Workbook.Worksheets["Baseline_1"].Cells[3, 2].Value);

			// A second well listing the signals in the other order is placed under well 1's header.
			table[2] = new() { [1] = new() { M("A02", 6), M("A01", 5) }, [2] = new() { M("A01", 7), M("A02", 8) } };
			var file2 = new FileInfo(F("sweep2.xlsx"));
			new ExcelOpenWriter(table, null, file2);
			using var pkg2 = new ExcelPackage(file2);
			var c1 = pkg2.Workbook.Worksheets["Peak_voltage_1"].Cells;
			var c2 = pkg2.Workbook.Worksheets["Peak_voltage_2"].Cells;
			Assert.Equal(new object[] { "A01", "A02", "A01", "A02" }, new[] { c1[1, 2].Value, c1[1, 3].Value, c2[1, 2].Value, c2[1, 3].Value });
			Assert.Equal(new[] { 1.0, 2.0, 5.0, 6.0 }, new[] { c1[2, 2].GetValue<double>(), c1[2, 3].GetValue<double>(), c2[2, 2].GetValue<double>(), c2[2, 3].GetValue<double>() });
		}

		[Fact]
		public void MetadataCsv_WritesAndReadsRecordsAndMissingFileGivesNone()
		{
			var meta = Make.Meta();
			var second = new System.Dynamic.ExpandoObject() as IDictionary<string, object>;
			second["Well"] = "B02";
			// The comma in this value has to survive writing and reading as part of one field.
			second["Compound"] = "Y, 1 µM";
			meta.Add(second);
			var file = F("meta.csv");
			CSVUtils.WriteCSV(meta, file);
			var back = CSVUtils.ReadCSV(file);
			Assert.Equal(2, back.Count);
			Assert.Equal("A01", back[0].Well);
			Assert.Equal("Y, 1 µM", back[1].Compound);

			// Writing an empty list leaves the earlier file and its two records in place.
			CSVUtils.WriteCSV(new List<dynamic>(), file);
			Assert.Equal(2, CSVUtils.ReadCSV(file).Count);
			Assert.Empty(CSVUtils.ReadCSV(F("none.csv")));
		}

		[Fact]
		public void ProgramDataSettings_SaveKeepsOtherKeys()
		{
			// The real settings file under the common application-data folder is used, so its
			// content and whether the folder existed are saved first.
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melletor");
			var file = Path.Combine(dir, "Melletor.Settings");
			var before = File.Exists(file) ? File.ReadAllText(file) : null;
			var hadDir = Directory.Exists(dir);
			try
			{
				Directory.CreateDirectory(dir);
				// Only Windows can tell an administrator (who gets the defaults written); here the
				// file is seeded.
				File.WriteAllText(file, "{\"ControlBoardCOM\":\"COM1\",\"LightSourceCOM\":\"\"}");
				AppSettingsManager.SaveToProgramData("LightSourceCOM", "COM3");
				AppSettingsManager.SaveToProgramData("MultiplexCOM", "COM4");
				var s = AppSettingsManager.ReadFromProgramData();
				// The seeded ControlBoardCOM survives both saves, LightSourceCOM is replaced and
				// MultiplexCOM is added.
				Assert.Equal(("COM1", "COM3", "COM4"), (s["ControlBoardCOM"], s["LightSourceCOM"], s["MultiplexCOM"]));
			}
			finally
			{
				// Puts back the earlier file, or deletes just the file when the folder already
				// existed, or removes the folder this test created.
				if (before != null) File.WriteAllText(file, before);
				else if (hadDir) File.Delete(file);
				else Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// Writes an ATF text file with a fixed header and the given tab-separated rows: time in
		/// seconds, then an mV and a pA column for each of two traces.
		/// </summary>
		private string Atf(string name, params string[] data)
		{
			var file = F(name);
			File.WriteAllLines(file, new[]
			{
				"ATF\t1.0", "7\t5", "\"AcquisitionMode=Episodic Stimulation\"",
				"\"SweepStartTimesMS=0.000,100.000\"", "\"SignalsExported=IN 0,IN 1\"",
				"\"Time (s)\"\t\"Trace #1 (mV)\"\t\"Trace #1 (pA)\"\t\"Trace #2 (mV)\"\t\"Trace #2 (pA)\""
			}.Concat(data));
			return file;
		}

		[Fact]
		public void AtfImport_LaysSweepsAndSignalsOutAsTheProjectDto()
		{
			var file = Atf("rec.atf", "0\t1\t10\t2\t20", "0.0005\t1.5\t10.5\t2.5\t20.5", "0.001\t1.25\t10.25\t2.25\t20.25");
			var dto = new AtfFileReader().ReadProject(new[] { file });
			// Each trace becomes a sweep and each exported signal a signal; 0.0005 s steps give a
			// 0.5 ms sampling period.
			Assert.Equal((2, 2, 3, 0.5), (dto.NumberOfSweeps, dto.NumberOfSignalsInSweep, dto.NumberOfSamplesInSweep, dto.SamplingPeriod));
			Assert.Equal(new[] { 0.0, 100.0 }, dto.SweepStartTimes);
			Assert.Equal(new[] { 0.0, 0.5, 1.0 }, dto.Time);
			Assert.Equal(new[] { "mV", "pA" }, dto.SignalMeasureUnits);
			Assert.Equal(new[] { 0, 1 }, dto.SignalChannelInfo);
			Assert.Equal(new[] { "rec_IN 0", "rec_IN 1" }, dto.SignalNames.Select(n => n.Substring(n.LastIndexOf("rec"))));
			// Values run sweep by sweep, then signal by signal, then sample: trace 1 mV, trace 1
			// pA, trace 2 mV, trace 2 pA.
			Assert.Equal(new[] { 1, 1.5, 1.25, 10, 10.5, 10.25, 2, 2.5, 2.25, 20, 20.5, 20.25 }, dto.SignalValues);
			// 16 kHz: the 62.5 us steps come out as 0.062 or 0.063 ms by their last bits.
			var k16 = Atf("16k.atf", Enumerable.Range(0, 12).Select(k => (k * 0.0000625m).ToString(CultureInfo.InvariantCulture) + "\t1\t10\t2\t20").ToArray());
			Assert.Equal(12, new AtfFileReader().ReadProject(new[] { k16 }).NumberOfSamplesInSweep);
		}

		[Fact]
		public void AtfImport_RefusesOtherFilesAndUnevenSampling()
		{
			var good = Atf("rec.atf", "0\t1\t10\t2\t20", "0.0005\t1.5\t10.5\t2.5\t20.5");
			var ex = Assert.Throws<Exception>(() => new AtfFileReader().ReadProject(new[] { good, F("rec.abf") }));
			Assert.Equal("Multiple selection is not allowed for the selected files!", ex.Message);
			// Time steps of 0.5 then 1.0 ms are uneven, so the reader throws.
			var uneven = Atf("uneven.atf", "0\t1\t10\t2\t20", "0.0005\t1\t10\t2\t20", "0.0015\t1\t10\t2\t20");
			Assert.Equal("Sample rate differs!", Assert.Throws<Exception>(() => new AtfFileReader().ReadProject(new[] { uneven })).Message);
		}
	}
}
