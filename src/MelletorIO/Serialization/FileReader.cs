/*
 * Turns recording files into a ProjectDto. ReadProject splits the file names into batches of at
 * most Constants.NumberOfAtfFilesReadInSinglePass and hands each batch to the overridable
 * ParseFile. ParseFile reports sweep start times, signal names, units, a time axis and a
 * sample-by-column signal table, which CreateProject flattens into one value list. The base
 * ParseFile only fills each output with a one-element array. The FilterLine helpers cut the value
 * list out of a key=value text line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melletor.IO.DTO;

namespace Melletor.IO.Serialization
{
    public abstract class FileReader
    {
        /// <summary>
        /// With a batch size of 10, 25 names are read as 10, 10 and 5; the do-while runs at least
        /// once, so an empty array still calls ParseFile once with an empty batch.
        /// </summary>
        public ProjectDto ReadProject(string[] fileNames)
        {
            ProjectDto projectDto = new ProjectDto();
            string[] cursorTags;
            double[] cursorTimes;
            int[] cursorSweeps;

            // Maximum number of files to read at once
            int read = Constants.NumberOfAtfFilesReadInSinglePass;
            int indexAux = 0;
            int count = fileNames.Length;

            do
            {
                if (indexAux + read > count)
                {
                    read = count - indexAux;
                }

                double[] sweepStartTimesMS;
                string[] signalsExported;
                string[] signalMeasureUnits;
                double[] time;
                double[,] signals;

                string[] files = new string[read];
                Array.Copy(fileNames, indexAux, files, 0, read);

                ParseFile(files, out sweepStartTimesMS, out signalsExported, out signalMeasureUnits,
                          out time, out signals, out cursorTags, out cursorTimes, out cursorSweeps);

                // Each batch's project replaces the previous one and is the one returned.
                projectDto = CreateProject(sweepStartTimesMS, signalsExported, signalMeasureUnits, time, signals);

                int i = 0;
                // Channel numbers 0 to n-1 come from the batch's signal list.
                if (projectDto.SignalChannelInfo == null)
                {
                    projectDto.SignalChannelInfo = new List<int>();

                    foreach (string signalName in signalsExported)
                    {
                        projectDto.SignalChannelInfo.Add(i++);
                    }
                }

                indexAux += read;
            } while (count > indexAux);

            return projectDto;
        }

        protected virtual void ParseFile(string[] fileNames, out double[] sweepStartTimesMS, out string[] signalsExported, out string[] signalMeasureUnits,
                                         out double[] time, out double[,] signals, out string[] cursorTags, out double[] cursorTimes, out int[] cursorSweeps)
        {
            sweepStartTimesMS = new double[1];
            signalsExported = new string[1];
            signalMeasureUnits = new string[1];
            time = new double[1];
            signals = new double[1, 1];
            cursorTags = new string[1];
            cursorSweeps = new int[1];
            cursorTimes = new double[1];
        }

        /// <summary>
        /// signals has one row per sample and one column per signal per sweep, ordered sweep by
        /// sweep: column = sweep * signalCount + signalIndex, so with 2 signals, sweep 1, signal 0
        /// is column 2. SignalValues is flattened sweep, then signal, then sample, the order
        /// ProjectSerializerCSV indexes.
        /// </summary>
        protected ProjectDto CreateProject(double[] sweepStartTimesMS, string[] signalsExported, string[] signalMeasureUnits,
                                           double[] time, double[,] signals)
        {
            ProjectDto projectDto = new ProjectDto();

            int sweepCount = sweepStartTimesMS.Length;
            int sweepSignalValuesCount = signals.GetLength(0);
            int signalCount = signalsExported.Length;

            int index = 0;
            projectDto.SignalMeasureUnits = new List<string>();
            foreach (string signalName in signalsExported)
            {
                // Units are read by position, so signalMeasureUnits needs at least as many entries
                // as signalsExported.
                projectDto.SignalMeasureUnits.Add(signalMeasureUnits[index++]);
            }

            var outTime = new List<double>();
            var signalValues = new List<double>();
            bool timeFilled = false;

            for (int sweep = 0; sweep < sweepCount; sweep++)
            {
                int signalIndex = 0;

                foreach (string signalName in signalsExported)
                {
                    for (int sample = 0; sample < sweepSignalValuesCount; sample++)
                    {
                        // Filled only during the first signal of the first sweep, so Time holds
                        // one sweep's sample times in milliseconds.
                        if (!timeFilled)
                        {
                            outTime.Add(ConvertSecToMs(time[sample]));
                        }
                        
                        signalValues.Add(signals[sample, sweep * signalCount + signalIndex]);
                    }

                    timeFilled = true;
                    signalIndex++;
                }
            }

            projectDto.Time = outTime;
            projectDto.SignalValues = signalValues;

            projectDto.NumberOfSweeps = sweepCount;
            projectDto.NumberOfSignalsInSweep = signalCount;
            projectDto.NumberOfSamplesInSweep = sweepSignalValuesCount;
            // The sampling period is the gap between the first two time values, so time needs at
            // least two samples.
            projectDto.SamplingPeriod = ConvertSecToMs((time[1] - time[0]));
            projectDto.SignalNames = signalsExported;
            projectDto.SweepStartTimes = sweepStartTimesMS;
            projectDto.NumberOfWells = 96;

            return projectDto;
        }

        /// <summary>
        /// Seconds to milliseconds, rounded to three decimals: 0.00123456 s gives 1.235 ms.
        /// </summary>
        protected double ConvertSecToMs(double time)
        {
            return Math.Round(time * 1000, 3);
               
        }

        /// <summary>
        /// Takes the text after the first '=' and drops its last character, returning the number of
        /// commas plus one: "n=a,b,c;" gives "a,b,c" and 3. A line without '=' keeps its whole
        /// text, and an empty remainder after '=' makes the Substring throw.
        /// </summary>
        protected int FilterLine(string inputLine, ref string outString)
        {
            outString = inputLine.Substring((inputLine.IndexOf("=") + 1));
            outString = outString.Substring(0, outString.Length - 1);
            return outString.Count(c => c == ',') + 1;
        }

        /// <summary>
        /// Prefixes each item with commonPart and an underscore, so "a,b,c" with "S" becomes
        /// "S_a,S_b,S_c"; the count is taken before prefixing.
        /// </summary>
        protected int FilterLine(string inputLine, string commonPart, ref string outString)
        {
            int retVal = FilterLine(inputLine, ref outString);
            outString = outString.Replace(",", ("," + commonPart + "_"));
            outString = commonPart + "_" + outString;
            return retVal;
        }
    }
}
