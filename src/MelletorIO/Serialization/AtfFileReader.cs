/*
 * Reads one or more ATF text exports into one table of time, signals, sweep start times and units
 * for the FileReader base. Each file's header gives sweep start times, which must agree across
 * files, signal names, and the unit line that ends the header. The data lines of all files are
 * then collected in one list. The table has one time column, and each sweep has a block holding
 * every file's signals side by side. Mismatched sweep counts, start times or sample steps raise
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melletor.IO.Serialization
{
    public class AtfFileReader : FileReader
    {
        protected override void ParseFile(string[] fileNames,
            out double[] sweepStartTimesMS, out string[] signalsExported, out string[] signalMeasureUnits,
            out double[] time, out double[,] signals,
            out string[] cursorTags, out double[] cursorTimes, out int[] cursorSweeps)
        {
            // Cursor outputs are always empty for ATF input.
            CultureInfo customCulture = CultureInfo.CreateSpecificCulture("en-US");
            cursorTags = new string[0];
            cursorSweeps = new int[0];
            cursorTimes = new double[0];

            foreach (string file in fileNames)
            {
                // Any name not ending in lowercase "atf" aborts the read before any file is
                // opened.
                if (!file.EndsWith("atf")) throw new Exception("Multiple selection is not allowed for the selected files!");
            }

            string sweepStartTimes = "";
            string signalNames = "";
            List<string> lines = new List<string>();
            List<string> signalScale = new List<string>();

            int numOfSweeps = 0;
            // For each file, column 0 counts its signals and column 1 its data lines.
            int[,] numOfSignals = new int[fileNames.Length, 2];
            int cntr = -1;
            foreach (string file in fileNames)
            {
                bool headerReadMode = true;
                cntr += 1;

                using (var reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (headerReadMode)
                        {
                            if (line.Contains("SweepStartTimesMS"))
                            {
                                // Kept so the start times from the earlier file can be compared
                                // with those of this one.
                                string previousSweepStartTimes = sweepStartTimes;
                                int ns = FilterLine(line, ref sweepStartTimes);

                                if ((numOfSweeps != ns) && numOfSweeps != 0)
                                    throw new Exception("Selected files have different number of sweeps!");

                                if (!AreSweepStartTimesEqual(sweepStartTimes, previousSweepStartTimes))
                                    throw new Exception("Sweep start times are not the same for the selected files!");

                                numOfSweeps = ns;
                            }
                            else if (line.Contains("SignalsExported"))
                            {
                                string s = "";
                                string name = file.Substring(file.LastIndexOf("\\") + 1);
                                numOfSignals[cntr, 0] = FilterLine(line, name.Substring(0, name.LastIndexOf(".")), ref s);
                                if (signalNames != "") signalNames = signalNames + ",";
                                signalNames += s;
                            }
                            else if (line.Contains("Time (s)"))
                            {
                                // The "Time (s)" column heading line ends the header; every line
                                // after it is data.
                                GetSignalScale(line, signalScale, numOfSignals[cntr, 0]);
                                headerReadMode = false;
                            }
                        }
                        else
                        {
                            numOfSignals[cntr, 1] += 1;
                            lines.Add(line);
                        }
                    }
                }
            }

            // Cast flattens the two-dimensional array row by row, so even positions are signal
            // counts and odd positions are row counts.
            int totalNumOfSignals = numOfSignals.Cast<int>().Where((x, j) => j % 2 == 0).Sum();
            int numOfSignalColumns = totalNumOfSignals * numOfSweeps;
            sweepStartTimesMS = new double[numOfSweeps];
            signalsExported = new string[totalNumOfSignals];
            signalMeasureUnits = signalScale.ToArray();

            // Rows are sized to the longest file; a shorter file leaves its later rows at 0.
            int numOfRows = numOfSignals.Cast<int>().Where((x, j) => j % 2 != 0).Max();
            int numOfRowsTotal = numOfSignals.Cast<int>().Where((x, j) => j % 2 != 0).Sum();

            time = new double[numOfRows];
            signals = new double[numOfRows, numOfSignalColumns];

            int i = 0;
            foreach (string t in sweepStartTimes.Split(new char[] { ',' }))
            {
                sweepStartTimesMS[i++] = double.Parse(t, customCulture);
            }

            // idx is the column offset of the current file's signals inside each sweep block.
            i = 0; int idx = 0;
            foreach (string t in signalNames.Split(new char[] { ',' }))
            {
                signalsExported[i++] = t;
            }

            var separators = "\t";
            // sw is the next file's index, n the current file's signal count, and ts the last
            // sample step in ms, which is 0 before the first step.
            int row = 0; int sw = 0; int n = 0; double ts = 0;

            for (int cntrLine = 0; cntrLine < numOfRowsTotal; cntrLine++)
            {
                bool isTime = true;
                i = 0;
                foreach (string s in lines[cntrLine].Split(separators.ToCharArray()))
                {
                    var val = double.Parse(s, customCulture);
                    if (isTime)
                    {
                        // A time of 0 marks the first line of the next file, because all files'
                        // lines sit in one list. The offset then moves past the previous file's
                        // signals. This needs each file to start at 0 s, with no later line at 0.
                        if (val == 0)
                        {
                            row = 0; idx += n;
                            n = numOfSignals[sw++, 0];
                        }
                        else
                        {
                            if (row > 0)
                            {
                                // The step between samples must be the same in every file; each
                                // step is checked against the one before it. Each is rounded to
                                // 0.001 ms, so one step may come out one unit apart (0.062 and
                                // 0.063 for 62.5 us).
                                var ts1 = ConvertSecToMs(val - time[row - 1]);
                                if (Math.Abs(ts - ts1) > 0.0015 && ts != 0)
                                    throw new Exception("Sample rate differs!");
                                ts = ts1;
                            }
                        }
                        // Each file writes its times into the same rows, so the last file's times
                        // remain.
                        time[row] = val;
                        isTime = false;
                    }
                    else
                    {
                        // i / n is the sweep and i % n the signal within it. Example: files with 2
                        // and 3 signals and 4 sweeps give 5 signals and 20 columns; the second
                        // file (idx 2, n 3) puts value i = 7 at 1 + 5*2 + 2 = 13.
                        signals[row, i % n + totalNumOfSignals * (i / n) + idx] = val;
                        i++;
                    }
                }
                row += 1;
            }

        }

        /// <summary>
        /// Strips the "Trace #1 " prefix, skips columns naming Time, and removes the parentheses
        /// and closing quote, keeping the first numOfSignals labels. For example, "Trace #1 (mV)"
        /// gives mV. With numOfSignals 0 the break is never reached, so every column is kept.
        /// </summary>
        private void GetSignalScale(string line, List<string> signalScale, int numOfSignals)
        {
            line = line.Replace("\"Trace #1 ", "");
            var delimiter = "\t";
            int i = 0;
            foreach (string s in line.Split(delimiter.ToCharArray()))
            {
                if (!s.Contains("Time"))
                {
                    signalScale.Add(s.Replace("(", "").Replace(")\"", ""));
                    if (++i == numOfSignals) break;
                }
            }
        }

        private bool AreSweepStartTimesEqual(string sweepStartTimes, string previousSweepStartTimes)
        {
            // The first file has nothing to compare with. Both lists have equal length, since the
            // sweep count is checked before this call.
            if (previousSweepStartTimes == "") return true;

            // Parsed with the invariant culture, as the en-US parse elsewhere in this reader, so
            // the '.' is the decimal point whatever the machine's culture.
            var l1 = sweepStartTimes.Split(new char[] { ',' }).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToList();
            var l2 = previousSweepStartTimes.Split(new char[] { ',' }).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToList();

            for (int i = 0; i < l1.Count; i++)
            {
                if (Math.Abs(l1[i] - l2[i]) > Constants.StartSweepTimeThreshold) return false;
            }
            return true;
        }
    }
}
