/*
 * Turns raw bytes streamed from the acquisition device into voltage points in the current
 * project's sweeps during real-time acquisition, and supports the chart, legend and results views
 * built on that data. Counters and a leftover-byte buffer are passed by reference, so the caller
 * must hand the same variables to every call for one acquisition. Sweeps are created on demand,
 * and data is routed to the project itself or to its overlapped projects according to the
 * protocol's multiplex mode. The remaining methods keep chart axes following the newest samples,
 * tie legend entries to project colours and visibility by position, and run SignalAnalyzer over
 * cursor-marked data to fill event-mode and sweep-mode measurements, logging errors and showing
 * them in a message box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DataAcquisitionLibrary;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using Melletor.Analysis;
using Melletor.Analysis.Domain;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Common.Tools;
using Melletor.Domain;
using Melletor.Infrastructure;
using Melletor.IO;
using Constants = Melletor.Common.Constants;
using Melletor.IO.Domain;

using Point = System.Windows.Point;

namespace Melletor.ViewModel 
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        /// <summary>
        /// Decodes one device buffer and stores each point in the right sweep, signal and project,
        /// advancing the shared counters as it goes. sample and currentChannel are 1-based, and
        /// residualData carries an incomplete trailing point to the next call. Each stored value
        /// also goes through the moving average kept in lpf for that project and signal name, so
        /// lpf must hold an entry for every project and signal that can receive data.
        /// </summary>
        private void ProcessResponseDataInRealTime(Project project, AcquisitionProtocol acqProtocol, byte[] dataFromDevice, ref int sweepNumber, ref int bytesRead, ref double time, ref int sample, ref int currentChannel, ref byte[] residualData, double quantV, WellDefinition[] selectedWells, Dictionary<Project, Dictionary<string, SimpleMovingAverage>> lpf)
        {
            double samplingPeriodMs = acqProtocol.SamplingPeriodMs;
            // The cast truncates toward zero, e.g. 1000 ms / 0.3 ms gives 3333 samples per sweep.
            int numberOfSamplesPerSweep = (int)(acqProtocol.SweepDurationMs / samplingPeriodMs);
            int numberOfChannels = acqProtocol.Channels.Length;
            int numOfSamples = acqProtocol.NumberOfSamplesInAllSweeps;

            // Leftover bytes from the previous buffer are placed in front of the new data so that
            // a point split across two buffers is decoded whole.
            if (residualData != null)
            {
                List<byte> list = residualData.ToList();
                list.AddRange(dataFromDevice);
                dataFromDevice = list.ToArray();
            }

            // iLimit is the length rounded down to whole points, e.g. 7 bytes with a point size of
            // 2 give iLimit 6 and one residual byte.
            int i = 0, iLimit = dataFromDevice.Length / AcquisitionDevice.SizeOfSignalPoint * AcquisitionDevice.SizeOfSignalPoint;
            residualData = null;
            if (iLimit < dataFromDevice.Length)
                residualData = new byte[dataFromDevice.Length - iLimit];
            while (i < iLimit)
            {
                // BitConverter reads the two bytes at offset i in the machine's byte order as an
                // unsigned raw sample.
                ushort rawValue = BitConverter.ToUInt16(dataFromDevice, i);
                
                // quantV converts the raw count to a voltage.
                double value = rawValue * quantV;

                #region REAL TIME SWEEP CREATION + DATA TRANSFER

                // Points arrive interleaved by channel, and currentChannel (1-based) selects the
                // protocol channel that the current point belongs to.
                int channel = acqProtocol.Channels[currentChannel - 1];
                // First throws when no selected well uses this channel, so every protocol channel
                // needs a matching well.
                string signalName = selectedWells.Where(w => w.Channel == channel).First().ToString();
                // A project that is not overlapped always takes the None branch, whatever the
                // protocol's multiplex setting is.
                MultiplexMode overlappedType = (MultiplexMode)(project.IsOverlappedProject ? acqProtocol.Multiplex : 0);

                switch (overlappedType)
                {
                    case MultiplexMode.None:
                        // A sweep is created on the first point that falls into it.
                        Sweep sweep = project.GetSweepByNumber(sweepNumber) ?? CreateSweepDuringRealTimeAcquisition(project, sweepNumber, acqProtocol);
                        Signal sig = sweep.GetSignalByName(signalName);
                        sig.AddSignalPoint(value);
                        sig.AddFilteredSignalPoint(lpf[project][signalName].AddValue(value));
                        break;
                    case MultiplexMode.Time:
                        // Only the last sample of each half decimation period is used, e.g. with
                        // DecimationFactor 4 samples 2, 4, 6, 8 pass and odd samples are dropped.
                        if ((sample - 1) % (acqProtocol.DecimationFactor / 2) == acqProtocol.DecimationFactor / 2 - 1) // -1: offset so that we can use mod
                        {
                            if (project.GetSweepByNumber(sweepNumber) == null)
                                CreateSweepDuringRealTimeAcquisition(project, sweepNumber, acqProtocol);
                            // Picks the overlapped project that the sample belongs to, e.g. with
                            // DecimationFactor 4 sample 2 gives (1 % 4) / 2 = 0, sample 4 gives 3
                            // / 2 = 1, and sample 6 gives 0 again.
                            int ovlProjIdx = (sample - 1) % acqProtocol.DecimationFactor / (acqProtocol.DecimationFactor / 2);
                            Project ovlProj = project.GetOverlappedProject(ovlProjIdx);
                            // A missing overlapped project at this index means the sample is
                            // dropped.
                            if (ovlProj != null)
                            {
                                // The sweep is expected here because
                                // CreateSweepDuringRealTimeAcquisition also adds it to every
                                // overlapped project.
                                Signal sig2 = ovlProj.GetSweepByNumber(sweepNumber).GetSignalByName(signalName);

                                // The first decimation period only seeds each signal; later
                                // periods also insert a midpoint before every kept value.
                                if (sample > acqProtocol.DecimationFactor)
                                {
                                    if (ovlProjIdx == 0)
                                    {
                                        // The midpoint between the previous stored point and the
                                        // new value fills the gap left by decimation, e.g. 1.0 and
                                        // 1.4 give 1.2.
                                        double interpolatedValue = (value + sig2.GetSignalPoint(sig2.NumOfSignalPoints - 1).Voltage) / 2d;
                                        sig2.AddSignalPoint(interpolatedValue);
                                        sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(interpolatedValue));
                                    }
                                    else
                                    {
                                        double extValue = (sig2.GetSignalPoint(sig2.NumOfSignalPoints - 1).Voltage + value) / 2d;
                                        sig2.AddSignalPoint(extValue);
                                        // The third point exists only on the first pass through
                                        // here, after the two seed copies of the first value for
                                        // project 1 plus the first midpoint.
                                        if (sig2.NumOfSignalPoints == 3)
                                        {
                                            // Point 0 is replaced by a linear extrapolation
                                            // backwards from points 1 and 2, e.g. 2.0 and 2.2 give
                                            // a step of -0.2 and a new point 0 of 1.8.
                                            double step = sig2.GetSignalPoint(1).Voltage - sig2.GetSignalPoint(2).Voltage;
                                            double extrapolatedValue = sig2.GetSignalPoint(1).Voltage + step;
                                            sig2.SetSignalPointVoltage(0, extrapolatedValue);
                                            // The two seed points were stored without filtering,
                                            // so they are passed through the filter now, in order,
                                            // before the midpoint.
                                            sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(sig2.GetSignalPoint(0).Voltage));
                                            sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(sig2.GetSignalPoint(1).Voltage));
                                        }
                                        sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(extValue));
                                    }

                                    // add the value
                                    sig2.AddSignalPoint(value);
                                    sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(value));

                                    // extra point interpolation
                                    if (ovlProjIdx == 0 && sig2.NumOfSignalPoints == (numberOfSamplesPerSweep*2/acqProtocol.DecimationFactor - 1))
                                    {
                                        // When project 0 is one point short of twice the samples
                                        // per sweep divided by the decimation factor, the sweep is
                                        // closed with a linear extrapolation 2·value − previous
                                        // point, e.g. previous 1.0 and value 1.2 give 1.4.
                                        double extraPoint = sig2.GetSignalPoint(sig2.NumOfSignalPoints - 2).Voltage - value;
                                        double extraPointValue = value - extraPoint;
                                        sig2.AddSignalPoint(extraPointValue);
                                        sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(extraPointValue));
                                    }
                                }
                                else
                                {
                                    // In the first period project 0 gets the value once, with its
                                    // filtered copy.
                                    if (ovlProjIdx == 0)
                                    {
                                        sig2.AddSignalPoint(value);
                                        sig2.AddFilteredSignalPoint(lpf[ovlProj][signalName].AddValue(value));
                                    }
                                    else
                                    {
                                        // Project 1 gets the value twice without filtered copies;
                                        // the first copy is later overwritten by the extrapolation
                                        // above, and both are filtered then.
                                        sig2.AddSignalPoint(value);
                                        sig2.AddSignalPoint(value);
                                    }
                                }
                            }
                        }
                        break;
                    case MultiplexMode.Sweep:
                        // Consecutive device sweeps alternate between the two overlapped projects,
                        // so device sweeps 4 and 5 both become sweep 2.
                        int sweepIdx = sweepNumber / 2;
                        if (project.GetSweepByNumber(sweepIdx) == null)
                            CreateSweepDuringRealTimeAcquisition(project, sweepIdx, acqProtocol);
                        // An even sweepNumber goes to overlapped project 1 and an odd one to
                        // project 0.
                        int overlappedProjectIndex = 1 - sweepNumber % 2;
                        Project overlappedProject = project.GetOverlappedProject(overlappedProjectIndex);
                        // This lookup relies on CreateSweepDuringRealTimeAcquisition having added
                        // the sweep to every overlapped project.
                        Sweep overlappedSweep = overlappedProject.GetSweepByNumber(sweepIdx);
                        Signal overlappedSignal = overlappedSweep.GetSignalByName(signalName);
                        overlappedSignal.AddSignalPoint(value); overlappedSignal.AddFilteredSignalPoint(lpf[overlappedProject][signalName].AddValue(value));
                        break;
                }

                // After the last channel the next point starts a new sample, and after the last
                // sample of a sweep the next sweep starts, with time and sample reset.
                currentChannel++;
                if (currentChannel > numberOfChannels)
                {
                    currentChannel = 1;
                    time += samplingPeriodMs;
                    sample++; if (sample > numberOfSamplesPerSweep) { time = 0.0; sample = 1; sweepNumber++; }
                }
                // REAL TIME SWEEP CREATION + DATA TRANSFER FINISHED.

                #endregion

                i += AcquisitionDevice.SizeOfSignalPoint;
                // bytesRead counts only whole decoded points; residual bytes are counted when a
                // later call completes them.
                bytesRead += AcquisitionDevice.SizeOfSignalPoint;
            }

            // Saves the incomplete tail for the next call; residualData was sized to exactly these
            // bytes above.
            if (residualData != null)
            {
                i = iLimit;
                int j = 0;
                while (i<dataFromDevice.Length)
                    residualData[j++] = dataFromDevice[i++];
            }
        }

        /// <summary>
        /// Builds a sweep for the project and a matching sweep for each of its overlapped projects,
        /// each holding one empty signal per signal name of the parent project, then reinitialises
        /// ProjectHelper with the project.
        /// </summary>
        private Sweep CreateSweepDuringRealTimeAcquisition(Project project, int sweepNumber, AcquisitionProtocol acqp)
        {
            double acqSweepDurationMs = acqp.SweepDurationMs;
            // Sweeps are laid end to end, e.g. sweep 3 of a 500 ms protocol starts at 1500 ms.
            Sweep sweep = new Sweep { StartTime = acqSweepDurationMs * sweepNumber };
            project.AddSweepStartTime(sweep.StartTime);
            foreach (string signalName in project.GetAllSignalNames())
            {
                Signal sig = new Signal { Name = signalName };
                // InitFilteredData receives false only for the excitation signal and true for all
                // others.
                sig.InitFilteredData(signalName != Constants.ExcSignalName);
                sweep.AddSignal(sig);
            }

            project.AddSweep(sweep);
            // Overlapped projects receive signals named after the parent project's signal names,
            // so the routing in ProcessResponseDataInRealTime finds the same names in every
            // project.
            foreach (Project ovlProj in project.GetOverlappedProjects())
            {
                Sweep ovlSweep = new Sweep { StartTime = acqSweepDurationMs * sweepNumber };
                ovlProj.AddSweepStartTime(ovlSweep.StartTime);
                foreach (string signalName in project.GetAllSignalNames())
                {
                    Signal sig = new Signal { Name = signalName };
                    sig.InitFilteredData(signalName != Constants.ExcSignalName);
                    ovlSweep.AddSignal(sig);
                }

                ovlProj.AddSweep(ovlSweep);
            }

            ProjectHelper.Initialize(project);
            if (project.IsOverlappedProject)
            {
                // Time points receive the decimation factor only for time multiplexing, and 0
                // otherwise.
                ProjectHelper.CreateTimePoints(acqp.Multiplex == (int)MultiplexMode.Time ? acqp.DecimationFactor : 0);
            }

            return sweep;
        }

        /// <summary>
        /// Sets the bottom axis of every chart and thumbnail to the range 0 to 10000.
        /// </summary>
        private void SetInitialZoomLevel()
        {
            if (ChartModels == null) return;

            // The flag stays raised while the axes are zoomed here and is cleared afterwards.
            _isAxisInternalChange = true;

            // Union drops duplicate models, so a model present in both lists is zoomed once.
            foreach (ChartModel chm in ChartModels.Union(ThumbModels))
            {
                OxyPlot.Axes.LinearAxis axis = chm.PlotModel.Axes.Where(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom).SingleOrDefault() as OxyPlot.Axes.LinearAxis;
                if (axis != null)
                {
                    axis.Zoom(0, 10000);
                }
            }
            
            _isAxisInternalChange = false;
        }    

        /// <summary>
        /// Keeps the time axis of every chart covering the newest acquired time and optionally
        /// rescales the vertical axes, otherwise just redraws the shown signals.
        /// </summary>
        private void MoveAndRefreshShownSignals(double acquiredDataInMs, bool autoscaleYAxis)
        {
            if(ChartModels != null)
            {
                // Baseline alignment runs before any scaling so that extents are measured on
                // aligned data.
                ProjectHelper.AlignToBaseline(_baselineDCOffset, _baselineExclusionInterval);

                if (_followLatestSamplesDuringAcquisition)
                {
                    // The excitation chart acts as the reference; when it is absent and following
                    // is on, nothing is moved or refreshed.
                    var firstChannelModel = ChartModels.FirstOrDefault(cm => cm.Name == Constants.ExcSignalName);

                    if (firstChannelModel != null)
                    {
                        OxyPlot.Axes.LinearAxis axis;

                        if (autoscaleYAxis)
                        {
                            var extremes = GetChartModelYExtent(firstChannelModel);
                            double dataMinimum = extremes.Item1, dataMaximum = extremes.Item2;
                            double origYExtent = dataMaximum - dataMinimum;

                            // A flat signal gets a range of 5 so that the zoom never has zero
                            // height.
                            if (origYExtent == 0)
                                origYExtent = 5;

                            // With baseline alignment the excitation range starts at the baseline
                            // DC offset, otherwise at the data minimum.
                            double dataMin = IsAlignedToBaseline ? _baselineDCOffset : dataMinimum;
                            ZoomChartModel(firstChannelModel, dataMin, dataMin + origYExtent);

                            Dictionary<ChartModel, double> minimums = new Dictionary<ChartModel, double>();
                            // Minimums are needed only without alignment; with alignment every
                            // chart starts at the baseline offset instead.
                            if (!IsAlignedToBaseline)
                                foreach (var model in ChartModels.Where(cm => cm.Name != Constants.ExcSignalName))
                                {
                                    var modelExtremes = GetChartModelYExtent(model);
                                    minimums.Add(model, modelExtremes.Item1);
                                }

                            foreach (var model in ChartModels.Where(cm => cm.Name != Constants.ExcSignalName))
                            {
                                double dataZero = IsAlignedToBaseline ? _baselineDCOffset : minimums[model];
                                // A minimum of double.MaxValue is skipped, leaving that chart's
                                // vertical axis unchanged.
                                if (dataZero == double.MaxValue)
                                    continue;
                                // Every other chart gets the same height, ZoomDelta, above its own
                                // starting value.
                                ZoomChartModel(model, dataZero, dataZero + ZoomDelta);
                            }
                        }

                        axis = firstChannelModel.PlotModel.Axes.Where(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom).SingleOrDefault() as OxyPlot.Axes.LinearAxis;
                        if (axis != null)
                        {
                            // The window moves only when the newest time falls outside it;
                            // otherwise a plain refresh is enough.
                            if (axis.ActualMaximum < acquiredDataInMs || axis.ActualMinimum > acquiredDataInMs)
                            {
                                _isAxisInternalChange = true;
                                double interval = axis.ActualMaximum - axis.ActualMinimum;
                                foreach (ChartModel chm in ChartModels)
                                {
                                    OxyPlot.Axes.LinearAxis axis2 = chm.PlotModel.Axes.Where(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom).SingleOrDefault() as OxyPlot.Axes.LinearAxis;
                                    if (axis2 != null)
                                    {
                                        // The window keeps its width and its right edge moves to
                                        // the newest time, e.g. a 0–10000 view with 10500 ms
                                        // acquired becomes 500–10500.
                                        axis2.Zoom(acquiredDataInMs - interval, acquiredDataInMs);
                                        // Only charts of signals in SignalsToShow are redrawn
                                        // after the shift.
                                        if (LineSeriesHelper.SignalsToShow.Contains(chm.Name)) // Because of realtime moving in case of stacked signals
                                            chm.PlotModel.InvalidatePlot(true);
                                    }
                                }
                                _isAxisInternalChange = false;
                            }
                            else
                            {
                                RefreshShownSignals();
                            }
                        }
                    }
                }
                else
                {
                    RefreshShownSignals();
                }
            }
        }

        private void AddProjectTab(Project project)
        {
            // The new tab becomes the current tab straight away.
            ProjectTab tab = new ProjectTab { Project = project, Name = project.Name};
            _openedProjects.Add(tab);
            CurrentProjectTab = tab;
        }

        /// <summary>
        /// Builds an empty results table with a string Measurement key column and one numeric
        /// column per sweep, named "Sweep #1" onward.
        /// </summary>
        private void CreateResultsTable()
        {
            DataTable table = new DataTable();
            DataColumn col = new DataColumn("Measurement", typeof(string));
            table.Columns.Add(col);
            // As the primary key, Measurement rejects duplicate measurement names in the table.
            table.PrimaryKey = new DataColumn[] { col };
            for (int i = 1; i <= CurrentProject.GetSweepCount(); ++i)
            {
                table.Columns.Add("Sweep #" + i.ToString(),typeof(double));
            }
            ResultsDataGridItemSource = table;
        }

        /// <summary>
        /// Detaches the colour handler from every legend entry before the list is emptied.
        /// </summary>
        private void ClearLegend()
        {
            foreach (var l in Legend)
            {
                l.ColorChangedEvent -= Legend_ColorChangedEvent;
            }
            Legend.Clear();
        }
        
        /// <summary>
        /// Rebuilds the legend with one entry per overlapped project, in their order, or a single
        /// entry for a plain project; the handlers below map entries back to projects by that
        /// position.
        /// </summary>
        private void CreateLegend()
        {
            ClearLegend();

            if (CurrentProject.IsOverlappedProject)
            {
                foreach (Project proj in CurrentProject.GetOverlappedProjects())
                {
                    // The visibility toggle starts as the inverse of the project's hidden flag.
                    ProjectLegend newLegend = new ProjectLegend(proj.Name, OxyColor.Parse(proj.ProjectColor), !proj.IsHidden);
                    newLegend.ColorChangedEvent += Legend_ColorChangedEvent;
                    newLegend.VisibilityChangedEvent += Legend_VisibilityChangedEvent;
                    Legend.Add(newLegend);
                }
            }
            else
            { 
                // A plain project's entry gets null visibility.
                ProjectLegend newLegend = new ProjectLegend(CurrentProject.Name, OxyColor.Parse(CurrentProject.ProjectColor), null);
                newLegend.ColorChangedEvent += Legend_ColorChangedEvent;
                newLegend.VisibilityChangedEvent += Legend_VisibilityChangedEvent;
                Legend.Add(newLegend);
            }
        }

        /// <summary>
        /// Stores the new colour both in PlotColors and as a string on the project at the same
        /// legend position, then schedules a full refresh.
        /// </summary>
        private void Legend_ColorChangedEvent(ProjectLegend changedLegend)
        {
            int overlappedProjectIndex = Legend.IndexOf(changedLegend);
            PlotColors[overlappedProjectIndex] = changedLegend.SeriesColor;
            Project ovlProj = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProject(overlappedProjectIndex) : CurrentProject;
            ovlProj.ProjectColor = changedLegend.SeriesColor.ToString();
            RefreshAllWithDelay();
        }

        /// <summary>
        /// Hides or shows the project at the legend position of the changed entry and schedules a
        /// full refresh.
        /// </summary>
        private void Legend_VisibilityChangedEvent(ProjectLegend changedLegend)
        {
            int overlappedProjectIndex = Legend.IndexOf(changedLegend);
            Project ovlProj = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProject(overlappedProjectIndex) : CurrentProject;
            ovlProj.IsHidden = !(bool)changedLegend.IsVisible;
            RefreshAllWithDelay();
        }

        /// <summary>
        /// Rebuilds the event-mode results from the cursor table, where each signal event is a
        /// SignalStart row followed by its SignalEnd row.
        /// </summary>
        private void UpdateEventModeResultsDataGridItemsSource()
        {
            SetBusyState(true);

            // Without a results table nothing is computed.
            if (ResultsDataGridItemSource == null) return;

            SetBusyState(true);

            // The results collection is only rebuilt in event mode.
            if (Constants.CurrentApplicationMode == ApplicationMode.Event)
            {
                SignalAnalyzer analyzer = new SignalAnalyzer(CurrentProject.SamplingPeriod, CurrentProject.InputSignalOffset, CurrentProject.SweepOffset);
                IList<SignalEventModeMeasurement> measurements;
                try
                {
                    measurements = new List<SignalEventModeMeasurement>();
                    if (CursorDetailsDataGridItemSource != null)
                    {
                        string lastSignalName = String.Empty;
                        int pulse = 0;

                        var sweeps = CurrentProject.GetAllSweeps();
                        // Rows are read in pairs, so row si is the start cursor and row si+1 the
                        // end cursor.
                        for (int si = 0; si < CursorDetailsDataGridItemSource.Rows.Count; si += 2)
                        {
                            DataRow row = CursorDetailsDataGridItemSource.Rows[si];
                            DataRow nextRow = CursorDetailsDataGridItemSource.Rows[si+1];
                            // Pulses are numbered from 1 within each run of rows with the same
                            // signal, e.g. rows for A, A, B give pulses 1, 2, 1.
                            if((string)row["Signal"] == lastSignalName)
                            {
                                pulse++;
                            }
                            else
                            {
                                pulse = 1;
                                lastSignalName = (string)row["Signal"];
                            }

                            // Processing stops at the first pair that is not a start followed by
                            // an end, so later rows are ignored.
                            if ((string)row["Tag"] != "SignalStart" || (string)nextRow["Tag"] != "SignalEnd")
                            {
                                break;
                            }

                            SignalEventModeMeasurement measurement = new SignalEventModeMeasurement()
                            {
                                SignalName = (string)row["Signal"],
                                StartTime = (double)row["Time"],
                                EndTime = (double)nextRow["Time"],
                                Pulse = pulse,
                                Sweep = (int)row["Sweep"]
                            };
                            // The Sweep column is 1-based, while the sweep list is indexed from 0,
                            // and the analysis uses the filtered voltages.
                            IList<double> data = sweeps[measurement.Sweep-1].GetSignalByName((string)row["Signal"]).GetFilteredData().Voltage;
                            Analysis.Domain.EventModeMeasurement meas = analyzer.CollectEventModeMeasurements(data, measurement.StartTime, measurement.EndTime);
                            // An event without an analyzer result is left out of the list.
                            if (meas != null)
                            {
                                measurement.TP = meas.TP; measurement.VP = meas.VP; measurement.RiseTime = meas.RiseTime;
                                measurement.TM = meas.TM; measurement.VM = meas.VM; measurement.APD = meas.APD; measurement.DF = meas.DF;
                                measurement.APD90 = meas.APD90; measurement.APD80 = meas.APD80; measurement.APD50 = meas.APD50;
                                measurement.APD30 = meas.APD30; measurement.APD20 = meas.APD20;
                                measurements.Add(measurement);
                            }
                        }
                        var toRemove = new List<SignalEventModeMeasurement>();
                        if (measurements.Count > 0)
                        {
                            lastSignalName = measurements[0].SignalName;
                            // Cycle length is the gap to the next event of the same signal, e.g.
                            // starts at 100 and 350 give 250, and with an APD of 180 the DI is 70.
                            for (int i = 0; i < measurements.Count - 1; ++i)
                            {
                                if (measurements[i + 1].SignalName == lastSignalName)
                                {
                                    measurements[i].CycleLength = measurements[i + 1].StartTime - measurements[i].StartTime;
                                    if (measurements[i].APD != 0)
                                        measurements[i].DI = measurements[i].CycleLength - measurements[i].APD;
                                }
                                else
                                {
                                    lastSignalName = measurements[i + 1].SignalName;
                                    // The last event of each signal except the final one in the
                                    // list has no following event to measure against, so it is
                                    // removed; the final event stays with a cycle length of 0.
                                    toRemove.Add(measurements[i]);
                                }
                            }
                        }
                        for (int i = 0; i < toRemove.Count; ++i)
                            measurements.Remove(toRemove[i]);
                    }
                }
                catch (Exception ex)
                {
                    SignalLogger.WriteLog(ex, LogLevel.Error);
                    MessageBox.Show(ex.Message, "Analysis Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // On any analysis error the previous results remain in place.
                    return;
                }

                EventModeResultCollection results = new EventModeResultCollection();
                foreach (var resultItem in measurements)
                {
                    // All measured values are rounded to three decimals for display.
                    EventModeResult res =  new EventModeResult
                    (
                        resultItem.SignalName,
                        resultItem.StartTime,
                        resultItem.EndTime,
                        resultItem.Pulse,
                        Math.Round(resultItem.APD, 3),
                        Math.Round(resultItem.DI, 3),
                        Math.Round(resultItem.APD90, 3),
                        Math.Round(resultItem.APD80, 3),
                        Math.Round(resultItem.APD50, 3),
                        Math.Round(resultItem.APD30, 3),
                        Math.Round(resultItem.APD20, 3),
                        resultItem.Sweep,
                        Math.Round(resultItem.TP, 3),
                        Math.Round(resultItem.VP, 3),
                        Math.Round(resultItem.DF, 3),
                        Math.Round(resultItem.RiseTime, 3),
                        Math.Round(resultItem.CycleLength, 3),
                        Math.Round(resultItem.TM, 3),
                        Math.Round(resultItem.VM, 3)
                    );

                    results.Add(res);
                }
                EventModeResultCollection = results;
                // The Excel report command is enabled only when there is at least one result.
                PublishExcelReportCommandCanExecute = EventModeResultCollection.Count > 0;
            }
        }

        /// <summary>
        /// Runs the sweep-mode analysis on every visible signal of every sweep, returning results
        /// keyed by sweep pair (1, and 2 when an input signal offset exists) and then by 1-based
        /// sweep number, or null after an error.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<SignalSweepModeMeasurement>>> CollectSweepModeMeasurements(IList<string> visibleSignalNames)
        {
            try
            {
                SignalAnalyzer analyzer = new SignalAnalyzer(CurrentProject.SamplingPeriod, CurrentProject.InputSignalOffset, CurrentProject.SweepOffset) { PWThreshold = CurrentProject.GetPWThreshold() };

                Dictionary<int, Dictionary<int, List<SignalSweepModeMeasurement>>> capturedSignalBuffers =
                    new Dictionary<int, Dictionary<int, List<SignalSweepModeMeasurement>>>();
                capturedSignalBuffers.Add(1, new Dictionary<int, List<SignalSweepModeMeasurement>>());
                // A second pair exists only when the input signal offset is positive.
                if (CurrentProject.InputSignalOffset > 0)
                    capturedSignalBuffers.Add(2, new Dictionary<int, List<SignalSweepModeMeasurement>>());

                var sweeps = CurrentProject.GetAllSweeps();
                // The cursors are taken from sweep 1 only and applied to every sweep. With an
                // input signal offset sweep 1 also holds the pair 2 copy of each tag, so the
                // earliest one, the lead, is taken.
                var startCursor = CurrentProject.GetAllCursors().Where(c => c.SweepNumber == 1 && c.Tag == StaticCursorTag.Baseline.ToString()).OrderBy(c => c.Time).FirstOrDefault();
                var endCursor = CurrentProject.GetAllCursors().Where(c => c.SweepNumber == 1 && c.Tag == StaticCursorTag.ROI.ToString()).OrderBy(c => c.Time).FirstOrDefault();

                // Without both a baseline and an ROI cursor, the inner dictionaries stay empty and
                // the caller receives no measurements.
                if (startCursor != null && endCursor != null)
                {
                    foreach (int sweepPairIndex in capturedSignalBuffers.Keys)
                    {
                        foreach (Sweep sweep in sweeps)
                        {
                            // Sweep numbers are 1-based positions in the sweep list.
                            int sweepIndex = sweeps.IndexOf(sweep) + 1;
                            capturedSignalBuffers[sweepPairIndex].Add(sweepIndex, new List<SignalSweepModeMeasurement>());
                            foreach (Signal signal in sweep.GetAllSignals())
                            {
                                if (visibleSignalNames.Contains(signal.Name))
                                {
                                    IList<double> data = signal.GetFilteredData().Voltage;
                                    var m = new SignalSweepModeMeasurement();
                                    m.SignalName = signal.Name;
                                    // Each signal is analysed on its filtered voltages between the
                                    // two cursor times, and the analyzer is told which pair and
                                    // sweep it is working on.
                                    var analyzerResults = analyzer.CollectSweepModeMeasurements(data, sweepPairIndex, sweepIndex, startCursor.Time, endCursor.Time);
                                    // Signals the analyzer returns nothing for are left out, so a
                                    // sweep's list can be shorter than its visible signals.
                                    if (analyzerResults != null)
                                    {
                                        m.BaselineTime = analyzerResults.SweepBaselineTime; m.BaselineVoltage = analyzerResults.BaselineVoltage; 
                                        m.RMS = analyzerResults.RMS; m.PP = analyzerResults.PP; m.ROITime = analyzerResults.SweepROITime; m.ROIVoltage = analyzerResults.ROIVoltage; m.PeakTime = analyzerResults.PeakTime; m.PeakVoltage = analyzerResults.PeakVoltage;
                                        m.PeakRiseTime = analyzerResults.PeakRiseTime; m.PeakFallTime50 = analyzerResults.PeakFallTime50; m.PeakFallTime90 = analyzerResults.PeakFallTime90; m.PeakWidth = analyzerResults.PeakWidth; m.DF = analyzerResults.DF; m.AreaUnderTheCurve = analyzerResults.AreaUnderTheCurve;
                                        capturedSignalBuffers[sweepPairIndex][sweepIndex].Add(m);
                                    }
                                }
                            }
                        }
                    }
                }
                return capturedSignalBuffers;
            }
            catch (Exception ex)
            {
                SignalLogger.WriteLog(ex, LogLevel.Error);
                MessageBox.Show(ex.Message, "Analysis Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Null tells the caller that the analysis failed and the error has already been
                // shown.
                return null;
            }
        }
    }
}
