/*
 * Builds an .xlsx workbook with EPPlus from analysis results and saves it to the given file, all
 * inside a constructor. One constructor takes per-event results, averages those flagged for
 * inclusion per well, and writes three sheets: per-well values, the second value of each per-well
 * metric, and one row per included event. The other takes per-well, per-sweep signal measurements
 * and writes one sheet per measure and well, with a sweep column and one column per signal. Both
 * build object[,] tables under numbered keys, sort the keys to fix sheet order, drop the
 * two-character number when naming each sheet, and add an optional meta sheet before saving.
 */
using OfficeOpenXml.Style;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melletor.IO.Domain;
using Melletor.IO.Tools;

namespace Melletor.IO.Serialization
{
    public class ExcelOpenWriter
    {
        /// <summary>
        /// Header of the well_level sheet; its 17 entries line up with columns 0 to 16 that the
        /// event-result constructor fills in aggData1.
        /// </summary>
        private readonly string[] _well_level_header = {
            "well",
            "#events",
            "Tp",
            "Vp",
            "Tmin",
            "Vmin",
            "APD",
            "DI",
            "APD20",
            "APD30",
            "APD50",
            "APD80",
            "APD90",
            "dF",
            "rise_time (msec)",
            "beat_rate",
            "cycle_length"
        };

        /// <summary>
        /// Header of the well_level_stdev sheet; its 15 entries match indices 0 to 14 filled in
        /// aggData2.
        /// </summary>
        private readonly string[] _well_level_stdev_header = {
            "well",
            "#events",
            "Vp_SD",
            "Vmin_SD",
            "APD_SD",
            "DI_SD",
            "APD20_SD",
            "APD30_SD",
            "APD50_SD",
            "APD80_SD",
            "APD90_SD",
            "dF_SD",
            "rise_time_SD",
            "beat_rate",
            "cycle_length"
        };

        /// <summary>
        /// Header of the event_level sheet, 18 entries matching bData columns 0 to 17; with the 5
        /// passed to FillExcelSheet, start_time and end_time get one decimal and columns 5 onward
        /// get three.
        /// </summary>
        private readonly string[] _event_level_header = {
            "well",
            "events",
            "start_time",
            "end_time",
            "Tp",
            "Vp",
            "Tmin",
            "Vmin",
            "APD",
            "DI",
            "APD20",
            "APD30",
            "APD50",
            "APD80",
            "APD90",
            "dF",
            "rise_time (msec)",
            "cycle_length"
        };

        /// <summary>
        /// Sheet-name stems for the sweep constructor; the two-digit prefix makes sorted key order
        /// follow measure order, and Substring(2) strips it before the name reaches the workbook.
        /// </summary>
        private const string _baseline = "01Baseline";
        private const string _baselineVoltage = "02Baseline_voltage";
        private const string _peakVoltage = "03Peak_voltage";
        private const string _peakTime = "04Peak_time";
        private const string _peakRiseTime = "05Peak_rise_time";
        private const string _peakFallTime50 = "06Peak_fall_time50";
        private const string _peakFallTime90 = "07Peak_fall_time90";
        private const string _peakWidth = "08Peak_width";
        private const string _dF = "09dF";
        private const string _auc = "10auc";
        private const string _rms = "11rms";
        private const string _pp = "12pp";
        /// <summary>
        /// Header of the first column in every sweep sheet, which holds the sweep number.
        /// </summary>
        private const string _sweep = "Sweep";
        /// <summary>
        /// Keys of the three event-mode sheets; sorted, they come out in prefix order, and the
        /// constructor pairs each key with its header by position 0, 1 and 2.
        /// </summary>
        private const string _well_level = "01well_level";
        private const string _well_level_stdev = "02well_level_stdev";
        private const string _event_level = "03event_level";

        /// <summary>
        /// Writes the event-mode workbook from results whose IsIncludedInAggregateResults is true.
        /// The flag is read with .Value, so a result whose flag has no value throws
        /// InvalidOperationException. The using block disposes the package after Save.
        /// </summary>
        public ExcelOpenWriter(EventModeResultCollection eventModeResultCollection,
                               IList<object> metadata, FileInfo fileInfo)
        {
            using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
            {
                ExcelWorkbook wb = excelPackage.Workbook;
                wb.Properties.Title = "Signal_Event";

                Dictionary<string, object[,]> sheets = new Dictionary<string, object[,]>();

                int i = 0;
                // One entry per distinct well name among included results, giving one row per well
                // in both well sheets.
                List<string> wells = (
                    from o in eventModeResultCollection
                    where o.IsIncludedInAggregateResults.Value
                    select o.Name).Distinct().ToList();

                // Both per-well tables are 17 columns wide, the width of the well_level header.
                object[,] aggData1 = new object[wells.Count, _well_level_header.Count()];
                object[,] aggData2 = new object[wells.Count, _well_level_header.Count()];

                foreach (string well in wells)
                {
                    List<EventModeResult> results =
                        eventModeResultCollection.Where(
                             o => o.Name == well && o.IsIncludedInAggregateResults.Value).ToList();

                    // Only the first aggregate of the returned list is read; the explicit cast
                    // throws InvalidCastException if the converter returns another type.
                    var aggResults = (List<EventModeResultAggregate>)Converters.GroupsToAverageConverter(results);

                    // Index 0 of each aggregate metric fills the well_level row; BeatRate is a
                    // single value and is copied as is.
                    aggData1[i, 0] = well;
                    aggData1[i, 1] = results.Count;
                    aggData1[i, 2] = aggResults[0].Tp[0];
                    aggData1[i, 3] = aggResults[0].Vp[0];
                    aggData1[i, 4] = aggResults[0].Tmin[0];
                    aggData1[i, 5] = aggResults[0].Vmin[0];
                    aggData1[i, 6] = aggResults[0].APD[0];
                    aggData1[i, 7] = aggResults[0].DI[0];
                    aggData1[i, 8] = aggResults[0].APD20[0];
                    aggData1[i, 9] = aggResults[0].APD30[0];
                    aggData1[i, 10] = aggResults[0].APD50[0];
                    aggData1[i, 11] = aggResults[0].APD80[0];
                    aggData1[i, 12] = aggResults[0].APD90[0];
                    aggData1[i, 13] = aggResults[0].DF[0];
                    aggData1[i, 14] = aggResults[0].RiseTime[0];
                    aggData1[i, 15] = aggResults[0].BeatRate;
                    aggData1[i, 16] = aggResults[0].CycleLength[0];

                    // Index 1 of the same metrics fills the well_level_stdev row; Tp and Tmin have
                    // no column here, so from Vmin on each field sits two columns left of its
                    // well_level place.
                    aggData2[i, 0] = well;
                    aggData2[i, 1] = results.Count;
                    aggData2[i, 2] = aggResults[0].Vp[1];
                    aggData2[i, 3] = aggResults[0].Vmin[1];
                    aggData2[i, 4] = aggResults[0].APD[1];
                    aggData2[i, 5] = aggResults[0].DI[1];
                    aggData2[i, 6] = aggResults[0].APD20[1];
                    aggData2[i, 7] = aggResults[0].APD30[1];
                    aggData2[i, 8] = aggResults[0].APD50[1];
                    aggData2[i, 9] = aggResults[0].APD80[1];
                    aggData2[i, 10] = aggResults[0].APD90[1];
                    aggData2[i, 11] = aggResults[0].DF[1];
                    aggData2[i, 12] = aggResults[0].RiseTime[1];
                    aggData2[i, 13] = aggResults[0].BeatRate;
                    aggData2[i, 14] = aggResults[0].CycleLength[1];

                    // Shared row counter, advanced once per well so the two well sheets stay
                    // row-aligned.
                    ++i;
                }

                sheets.Add(_well_level, aggData1);
                sheets.Add(_well_level_stdev, aggData2);

                // Sized to every event, included or not, so rows after the last included event
                // stay null.
                object[,] bData = new object[eventModeResultCollection.Count(), _event_level_header.Count()];

                // i now counts filled rows and advances only for included events, packing them at
                // the top.
                i = 0;
                foreach (EventModeResult eventModeResult in eventModeResultCollection)
                {
                    if (eventModeResult.IsIncludedInAggregateResults.Value)
                    {
                        bData[i, 0] = eventModeResult.Name;
                        bData[i, 1] = eventModeResult.Pulse;
                        bData[i, 2] = eventModeResult.StartTime;
                        bData[i, 3] = eventModeResult.EndTime;
                        bData[i, 4] = eventModeResult.Tp;
                        bData[i, 5] = eventModeResult.Vp;
                        bData[i, 6] = eventModeResult.Tmin;
                        bData[i, 7] = eventModeResult.Vmin;
                        bData[i, 8] = eventModeResult.APD;
                        bData[i, 9] = eventModeResult.DI;
                        bData[i, 10] = eventModeResult.APD20;
                        bData[i, 11] = eventModeResult.APD30;
                        bData[i, 12] = eventModeResult.APD50;
                        bData[i, 13] = eventModeResult.APD80;
                        bData[i, 14] = eventModeResult.APD90;
                        bData[i, 15] = eventModeResult.DF;
                        bData[i, 16] = eventModeResult.RiseTime;
                        bData[i, 17] = eventModeResult.CycleLength;

                        ++i;
                    }
                }

                sheets.Add(_event_level, bData);

                // Keys sort to 01well_level, 02well_level_stdev, 03event_level; the three calls
                // below take them by position, so another key would change which header each sheet
                // gets.
                List<string> sheetKeys = sheets.Keys.ToList();
                sheetKeys.Sort();
                ExcelWorksheet ws;

                // Substring(2) drops the numeric prefix, giving the sheet name well_level.
                ws = wb.Worksheets.Add(TruncateSheetName(sheetKeys[0].Substring(2), wb));
                FillExcelSheet(ws, sheets[sheetKeys[0]], _well_level_header, 3);

                ws = wb.Worksheets.Add(TruncateSheetName(sheetKeys[1].Substring(2), wb));
                FillExcelSheet(ws, sheets[sheetKeys[1]], _well_level_stdev_header, 3);

                ws = wb.Worksheets.Add(TruncateSheetName(sheetKeys[2].Substring(2), wb));
                // The well sheets pass 3, so every column from the third gets three decimals; here
                // 5 gives columns 3 and 4 one decimal instead.
                FillExcelSheet(ws, sheets[sheetKeys[2]], _event_level_header, 5);

                // The meta sheet comes after the result sheets, and only when metadata has
                // entries.
                WriteMetadata(metadata, wb);

                excelPackage.Save();
            }
        }

        /// <summary>
        /// Writes the sweep-mode workbook; measurementsTable maps a well number to a map from sweep
        /// number to that sweep's measurements, one per signal. Wells are looked up as keys 1 to
        /// Count, so a missing number throws KeyNotFoundException; each sweep lands in row
        /// sweepIndex - 1 of tables sized from well 1, so a sweep number above well 1's sweep count
        /// throws IndexOutOfRangeException.
        /// </summary>
        public ExcelOpenWriter(
               Dictionary<int, Dictionary<int, List<SignalSweepModeMeasurement>>> measurementsTable,
               IList<object> metadata, FileInfo fileInfo)
        {
            using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
            {
                ExcelWorkbook wb = excelPackage.Workbook;
                wb.Properties.Title = "Signal_Sweep";

                int wellsCount = measurementsTable.Count;
                Dictionary<string, object[,]> sheets = new Dictionary<string, object[,]>();

                // Table height and width come from well 1 and its sweep 1: one row per sweep, and
                // one column per signal plus the leading sweep column, so 3 signals give colCount
                // 4.
                int sweepCount = measurementsTable[1].Keys.Count;
                int colCount = measurementsTable[1][1].Count + 1;
                // Shared by all wells and filled from well 1 for each one, so every well's columns
                // are placed in the order of the header written later.
                object[] signalNames = new object[colCount];
                for (int i = 1; i <= wellsCount; i++)
                {
                    int j = 0;
                    signalNames[j] = _sweep;
                    foreach (SignalSweepModeMeasurement signalSweepModeMeasurement in measurementsTable[1][1])
                    {
                        signalNames[++j] = signalSweepModeMeasurement.SignalName;
                    }

                    // One table per measure, twelve in all, each with the same sweep rows and
                    // signal columns.
                    object[,] data01 = new object[sweepCount, colCount];
                    object[,] data02 = new object[sweepCount, colCount];
                    object[,] data03 = new object[sweepCount, colCount];
                    object[,] data04 = new object[sweepCount, colCount];
                    object[,] data05 = new object[sweepCount, colCount];
                    object[,] data06 = new object[sweepCount, colCount];
                    object[,] data07 = new object[sweepCount, colCount];
                    object[,] data08 = new object[sweepCount, colCount];
                    object[,] data09 = new object[sweepCount, colCount];
                    object[,] data10 = new object[sweepCount, colCount];
                    object[,] data11 = new object[sweepCount, colCount];
                    object[,] data12 = new object[sweepCount, colCount];

                    foreach (int sweepIndex in measurementsTable[i].Keys)
                    {
                        // Column 0 of every table holds the sweep number, under the Sweep header.
                        data01[sweepIndex - 1, 0] = sweepIndex;
                        data02[sweepIndex - 1, 0] = sweepIndex;
                        data03[sweepIndex - 1, 0] = sweepIndex;
                        data04[sweepIndex - 1, 0] = sweepIndex;
                        data05[sweepIndex - 1, 0] = sweepIndex;
                        data06[sweepIndex - 1, 0] = sweepIndex;
                        data07[sweepIndex - 1, 0] = sweepIndex;
                        data08[sweepIndex - 1, 0] = sweepIndex;
                        data09[sweepIndex - 1, 0] = sweepIndex;
                        data10[sweepIndex - 1, 0] = sweepIndex;
                        data11[sweepIndex - 1, 0] = sweepIndex;
                        data12[sweepIndex - 1, 0] = sweepIndex;

                        foreach (SignalSweepModeMeasurement measurement in measurementsTable[i][sweepIndex])
                        {
                            // Gives -1 for a signal missing from sweep 1 of well 1, and writing
                            // at -1 throws.
                            int columnIndex = Array.IndexOf(signalNames, measurement.SignalName);

                            data01[sweepIndex - 1, columnIndex] = measurement.BaselineTime;
                            data02[sweepIndex - 1, columnIndex] = measurement.BaselineVoltage;
                            data03[sweepIndex - 1, columnIndex] = measurement.PeakVoltage;
                            data04[sweepIndex - 1, columnIndex] = measurement.PeakTime;
                            data05[sweepIndex - 1, columnIndex] = measurement.PeakRiseTime;
                            data06[sweepIndex - 1, columnIndex] = measurement.PeakFallTime50;
                            data07[sweepIndex - 1, columnIndex] = measurement.PeakFallTime90;
                            data08[sweepIndex - 1, columnIndex] = measurement.PeakWidth;
                            data09[sweepIndex - 1, columnIndex] = measurement.DF;
                            data10[sweepIndex - 1, columnIndex] = measurement.AreaUnderTheCurve;
                            data11[sweepIndex - 1, columnIndex] = measurement.RMS;
                            data12[sweepIndex - 1, columnIndex] = measurement.PP;
                        }
                    }

                    // Keys join the numbered stem and the well number, e.g. 03Peak_voltage_2 for
                    // well 2; each well adds twelve keys, so 4 wells give 48 sheets.
                    sheets.Add(_baseline + "_" + i, data01);
                    sheets.Add(_baselineVoltage + "_" + i, data02);
                    sheets.Add(_peakVoltage + "_" + i, data03);
                    sheets.Add(_peakTime + "_" + i, data04);
                    sheets.Add(_peakRiseTime + "_" + i, data05);
                    sheets.Add(_peakFallTime50 + "_" + i, data06);
                    sheets.Add(_peakFallTime90 + "_" + i, data07);
                    sheets.Add(_peakWidth + "_" + i, data08);
                    sheets.Add(_dF + "_" + i, data09);
                    sheets.Add(_auc + "_" + i, data10);
                    sheets.Add(_rms + "_" + i, data11);
                    sheets.Add(_pp + "_" + i, data12);
                }

                // Sorting groups the sheets by measure, since the numeric prefix comes first;
                // within a measure the well suffixes sort as text, so _10 comes before _2.
                List<string> lstKey = sheets.Keys.ToList();
                lstKey.Sort();

                foreach (string key in lstKey)
                {
                    // The sheet is named without its two-digit prefix, e.g. Peak_voltage_2.
                    ExcelWorksheet ws = wb.Worksheets.Add(TruncateSheetName(key.Substring(2), wb));

                    int headerRowIndex = 1;
                    ExcelRange rng = ws.Cells[headerRowIndex, 1, headerRowIndex, colCount];
                    rng.Style.Font.Bold = true;
                    rng.Style.Font.Name = "Aptos Narrow";
                    rng.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                    for (int i = 0; i < colCount; i++)
                    {
                        // rng[1, 1 + i] addresses row 1, column i + 1, so signalNames[0] (Sweep)
                        // lands in column A.
                        rng[headerRowIndex, headerRowIndex + i].Value = signalNames[i];
                    }

                    ws.DefaultColWidth = 16;
                    ws.Column(1).Width = 8;
                    // The table fills rows 2 to sweepCount + 1 below the header; no number format
                    // is set on these sheets.
                    ws.Cells[headerRowIndex + 1, 1, sweepCount + headerRowIndex, colCount].Value = sheets[key];
                }

                WriteMetadata(metadata, wb);

                excelPackage.Save();
            }
        }

        /// <summary>
        /// Writes a bold, centred header in row 1 and the data table from row 2, with the range
        /// width taken from columnHeader rather than from data. Columns from leftNumberFormatColumn
        /// to the last use "#,##0.000", so 1234.5 shows as 1,234.500; when that column is above 3,
        /// columns 3 up to it use one decimal.
        /// </summary>
        private void FillExcelSheet(ExcelWorksheet ws, object[,] data, string[] columnHeader, int leftNumberFormatColumn)
        {
            int headerRowIndex = 1;
            int numCols = columnHeader.Count();

            ExcelRange rng = ws.Cells[headerRowIndex, 1, headerRowIndex, numCols];
            rng.Style.Font.Bold = true;
            rng.Style.Font.Name = "Aptos Narrow";
            rng.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            for (int i = 0; i < numCols; i++)
            {
                rng[headerRowIndex, headerRowIndex + i].Value = columnHeader[i];
            }

            rng.Style.Font.Bold = true;

            ws.DefaultColWidth = 16;
            // Columns 1 and 2 are narrowed to 8; all other columns take the default width of 16.
            ws.Column(1).Width = 8;
            ws.Column(2).Width = 8;
            rng.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // assign a rectangular array of values to a range of cells.
            ws.Cells[headerRowIndex + 1, 1, data.GetLength(0) + 1, numCols].Value = data;

            // Formatting the numbers; a sheet narrower than leftNumberFormatColumn (a metadata
            // sheet of one or two columns) has none to format.
            if (leftNumberFormatColumn <= numCols)
                ws.Cells[headerRowIndex + 1, leftNumberFormatColumn,
                         data.GetLength(0) + 1, numCols].Style.Numberformat.Format = "#,##0.000";

            // With 3 there are no columns between 3 and leftNumberFormatColumn - 1, so the
            // one-decimal block is skipped.
            if (leftNumberFormatColumn > 3)
            {
                ws.Cells[headerRowIndex + 1, 3,
                         data.GetLength(0) + 1, leftNumberFormatColumn - 1].Style.Numberformat.Format = "#,##0.0";
            }
        }

        /// <summary>
        /// Each metadata element must be an IDictionary&lt;string, object&gt;, such as an
        /// ExpandoObject, or the as cast gives null and the call throws NullReferenceException. The
        /// header comes from the first element's keys and each row from an element's values, so
        /// every element needs the same keys in the same order for values to line up under the
        /// header.
        /// </summary>
        private void WriteMetadata(IList<object> metadata, ExcelWorkbook wb)
        {
            if ((metadata != null) && (metadata.Count > 0))
            {
                ExcelWorksheet ws = wb.Worksheets.Add("meta");
                string[] columnHeader = (metadata[0] as IDictionary<string, object>).Keys.ToArray<string>();

                // Rows of differing lengths make CreateRectangularArray throw ArgumentException.
                object[,] data = CreateRectangularArray<object>((from object m in metadata
                                                                 select (m as IDictionary<string, object>).Values.ToArray<object>()).ToArray());
                FillExcelSheet(ws, data, columnHeader, 3);
            }
        }

        /// <summary>
        /// Copies a jagged list into a rectangular array, row i from arrays[i], using the first
        /// row's length as width; an empty list throws on arrays[0].
        /// </summary>
        private static T[,] CreateRectangularArray<T>(IList<T[]> arrays)
        {
            int minorLength = arrays[0].Length;
            T[,] ret = new T[arrays.Count, minorLength];
            for (int i = 0; i < arrays.Count; i++)
            {
                var array = arrays[i];
                if (array.Length != minorLength)
                {
                    throw new ArgumentException("All arrays must be the same length");
                }
                for (int j = 0; j < minorLength; j++)
                {
                    ret[i, j] = array[j];
                }
            }
            return ret;
        }

        /// <summary>
        /// Names of at most 31 characters, Excel's sheet-name limit, are returned unchanged and
        /// unchecked. A longer name becomes its first 28 characters plus _ and a two-digit counter,
        /// 31 in all, and the counter rises until no worksheet has that name: a 40-character name
        /// tries _01, then _02 if _01 exists.
        /// </summary>
        private string TruncateSheetName(string sheet, ExcelWorkbook wb)
        {
            string val = sheet;

            if ((sheet.Length > 31))
            {
                int version = 1;
                val = sheet.Substring(0, 28) + "_" + version.ToString("00");

                while (SheetNameExists(val, wb))
                {
                    ++version;
                    val = sheet.Substring(0, 28) + "_" + version.ToString("00");

                    // The search ends once version reaches 100 and returns that name whether or
                    // not it is taken.
                    if (version >= 100)
                    {
                        break;
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Linear, case-sensitive scan of the workbook's sheet names with string ==.
        /// </summary>
        private bool SheetNameExists(string sheetName, ExcelWorkbook wb)
        {
            bool retVal = false;

            foreach (ExcelWorksheet ws in wb.Worksheets)
            {
                if (ws.Name == sheetName)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }
    }
}
