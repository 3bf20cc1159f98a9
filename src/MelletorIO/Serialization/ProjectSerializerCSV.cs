/*
 * Writes a ProjectDto as comma-separated text: a header of Time [ms] and the signal names, then
 * one line per sample of every sweep, holding the sample time shifted by the sweep's start time
 * and each signal's value. Reading throws NotImplementedException.
 */
using System.Globalization;
using System.IO;

using Melletor.IO.DTO;
using Melletor.IO.Interfaces;

namespace Melletor.IO.Serialization
{
    public class ProjectSerializerCSV : ISerializer
    {
        public ProjectDto ReadProject(string fileName)
        {
            throw new System.NotImplementedException();
        }

        public void WriteProject(ProjectDto projectDto, string fileName)
        {
            using (StreamWriter w = new StreamWriter(fileName))
            {
                // With no sweeps the file is still created but left empty.
                if (projectDto.NumberOfSweeps > 0)
                {
                    w.Write("Time [ms]");

                    foreach (string signalName in projectDto.SignalNames)
                    {
                        w.Write("," + signalName);
                    }

                    var st = projectDto.SweepStartTimes;
                    var t = projectDto.Time;

                    for (int f = 0; f < projectDto.NumberOfSweeps; f++)
                    {
                        int offsetStart = f * projectDto.NumberOfSignalsInSweep * projectDto.NumberOfSamplesInSweep;

                        for (int i = 0; i < t.Count; i++)
                        {
                            // Each row starts with a line break, so the file has no trailing
                            // newline; the invariant culture writes '.' as decimal mark, which
                            // keeps it apart from the comma separator.
                            w.WriteLine();
                            w.Write((t[i] + st[f]).ToString(CultureInfo.InvariantCulture));

                            for (int j = 0; j < projectDto.NumberOfSignalsInSweep; j++)
                            {
                                // Same layout as the flat SignalValues list: with 2 signals of 100
                                // samples, sweep 1, signal 1, sample 5 is at 200 + 100 + 5 = 305.
                                int index = offsetStart + j * projectDto.NumberOfSamplesInSweep + i;
                                w.Write("," + projectDto.SignalValues[index].ToString(CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }
            }
        }
    }
}
