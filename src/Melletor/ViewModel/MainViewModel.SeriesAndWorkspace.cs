/*
 * Builds the OxyPlot line series for a project's signals and keeps charts, thumbnails, signal
 * visibility and workspace state in step with the loaded or acquired project. Chart series are
 * built per sweep or as one continuous trace, and each signal except the excitation signal is
 * low-pass filtered first. Axis-change handlers copy horizontal zoom across all charts and
 * thumbnails and vertical zoom to the matching thumbnail, using the shared _isAxisInternalChange
 * flag to ignore the changes they cause themselves. Delayed refreshes are debounced with
 * cancellation tokens. The workspace methods reset or rebuild state after real-time acquisition, a
 * sweep merge or a project load, and a project load can restore chart models cached per project in
 * _openedProjectsCacheData. The scroll handler works out which visible signals fall in the
 * viewport and stores them in LineSeriesHelper.SignalsToShow.
 */
using DataAcquisitionLibrary;
using JsonFx.Json;
using Microsoft.WindowsAPICodePack.Dialogs;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using ServiceStack.Text;
using Melletor.Analysis;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Common.Tools;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.Infrastructure;
using Melletor.IO;
using Constants = Melletor.Common.Constants;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        /// <summary>
        /// Adds one series per sweep of p for the chart's signal. In an overlapped project, only
        /// the project at index 0 clears the existing series, so the series of later overlapped
        /// projects are appended after it. A project missing from the list gets index -1 and clears
        /// nothing. A non-overlapped project always clears, and its OverlappedIndex is null.
        /// </summary>
        private void CreateSweepSeries(ChartModel chartModel, Project p)
        {
            var indexOfOverlappedProject = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProjects().IndexOf(p) : (int?)null;
            if (!CurrentProject.IsOverlappedProject || indexOfOverlappedProject == 0)
            {
                chartModel.PlotModel.Series.Clear();
            }

            // Sweep numbers on the series start at 1 and go up by one per sweep, in the order
            // GetAllSweeps returns them.
            int sweepNumber = 1;
            foreach (Sweep sweep in p.GetAllSweeps())
            {
                MelletorLineSeries plSeries = new MelletorLineSeries()
                {
                    TrackerFormatString = _trackerFormatString,
                    Tag = chartModel.Name,
                    SignalName = chartModel.Name,
                    SweepNumber = sweepNumber++,
                    ViewMode = DataViewMode.Sweep,
                    OverlappedIndex = indexOfOverlappedProject
                };

                var signal = sweep.GetSignalByName(chartModel.Name);
                // The excitation signal is never low-pass filtered and gets
                // InitFilteredData(false) instead. Every other signal is filtered with the window
                // width parsed from LPFWindowWidth, so a non-integer text makes Int32.Parse throw
                // here.
                if (signal.Name != Constants.ExcSignalName)
                {
                    signal.InitFilteredData();
                    Filters.ApplyLowPassFilter(signal, Int32.Parse(LPFWindowWidth), AreArtifactsRemoved, Filters.GetExcitationSignalMinMax(sweep), p.SamplingPeriod);
                }
                else
                {
                    signal.InitFilteredData(false);
                }

                // Only four points per sweep are added here: the points returned for minimum time,
                // maximum time, minimum voltage and maximum voltage, in that order.
                var minTimePoint = signal.GetMinTimePoint();
                plSeries.Points.Add(new DataPoint(minTimePoint.Time, minTimePoint.Voltage));

                var maxTimePoint = signal.GetMaxTimePoint();
                plSeries.Points.Add(new DataPoint(maxTimePoint.Time, maxTimePoint.Voltage));

                var minVoltPoint = signal.GetMinVoltagePoint();
                plSeries.Points.Add(new DataPoint(minVoltPoint.Time, minVoltPoint.Voltage));

                var maxVoltPoint = signal.GetMaxVoltagePoint();
                plSeries.Points.Add(new DataPoint(maxVoltPoint.Time, maxVoltPoint.Voltage));

                chartModel.PlotModel.Series.Add(plSeries);
            }

            // The bottom axis maximum comes from ProjectHelper, not from p. For example, a
            // sampling period of 0.1 and 10000 samples per sweep give 1000. Single throws unless
            // the plot model has exactly one bottom axis.
            chartModel.PlotModel.Axes.Where(axis => axis.Position == AxisPosition.Bottom).Single().Maximum = ProjectHelper.SamplingPeriod * ProjectHelper.NumberOfSamplesInSweep;
        }
        /// <summary>
        /// Builds a single series for the whole project (SweepNumber -1) by walking the sweeps in
        /// index order and shifting each sweep's points by its StartTime. Series are cleared under
        /// the same overlapped-project rule as in CreateSweepSeries, and the series is added only
        /// after all sweeps are processed.
        /// </summary>
        private void CreateContinuousSeries(ChartModel chartModel, Project p)
        {
            var indexOfOverlappedProject = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProjects().IndexOf(p) : (int?)null;
            if (!CurrentProject.IsOverlappedProject || indexOfOverlappedProject == 0)
            {
                chartModel.PlotModel.Series.Clear();
            }

            // The window width is parsed once here and used both for the filter and for the length
            // of the window carried over from the previous sweep.
            int filterWindowWidth = Int32.Parse(LPFWindowWidth);

            MelletorLineSeries continuousSeries = new MelletorLineSeries()
            {
                TrackerFormatString = _trackerFormatString,
                Tag = chartModel.Name,
                SignalName = chartModel.Name,
                SweepNumber = -1,
                ViewMode = DataViewMode.Continuous,
                OverlappedIndex = indexOfOverlappedProject
            };

            for (int i = 0; i < p.GetSweepCount(); i++)
            {
                Sweep currSweep = p.GetSweepByNumber(i);
                List<Tuple<int, int>> excitationSignalMinMaxList = Filters.GetExcitationSignalMinMax(currSweep);

                var signal = currSweep.GetSignalByName(chartModel.Name);
                if (signal.Name != Constants.ExcSignalName)
                {
                    signal.InitFilteredData();
                    // For every sweep after the first, the last filterWindowWidth voltage points
                    // of the previous sweep's signal are passed to the filter, so the filter can
                    // continue across the sweep boundary. For example, with 1000 points and a
                    // width of 20, this is Skip(980).Take(20). If the width is larger than the
                    // point count, Skip gets a negative count, skips nothing, and fewer than the
                    // width are taken.
                    List<double> previousFilteringWindow = null;
                    if (i != 0)
                    {
                        var previousSweepSignal = p.GetSweepByNumber(i - 1).GetSignalByName(chartModel.Name);
                        previousFilteringWindow = previousSweepSignal.GetVoltagePoints().Skip(previousSweepSignal.NumOfSignalPoints - filterWindowWidth).Take(filterWindowWidth).ToList();
                    }
                    Filters.ApplyLowPassFilter(signal, filterWindowWidth, AreArtifactsRemoved, excitationSignalMinMaxList, p.SamplingPeriod, previousFilteringWindow);
                }
                else
                {
                    signal.InitFilteredData(false);
                }

                var minTimePoint = signal.GetMinTimePoint();
                // Adding StartTime puts sweep-relative times on one project-wide axis. For
                // example, a point at 5 ms in a sweep that starts at 2000 ms is plotted at 2005
                // ms.
                continuousSeries.Points.Add(new DataPoint(minTimePoint.Time + currSweep.StartTime, minTimePoint.Voltage));

                var maxTimePoint = signal.GetMaxTimePoint();
                continuousSeries.Points.Add(new DataPoint(maxTimePoint.Time + currSweep.StartTime, maxTimePoint.Voltage));

                var minVoltPoint = signal.GetMinVoltagePoint();
                continuousSeries.Points.Add(new DataPoint(minVoltPoint.Time + currSweep.StartTime, minVoltPoint.Voltage));

                var maxVoltPoint = signal.GetMaxVoltagePoint();
                continuousSeries.Points.Add(new DataPoint(maxVoltPoint.Time + currSweep.StartTime, maxVoltPoint.Voltage));
            }

            chartModel.PlotModel.Series.Add(continuousSeries);
        }
        /// <summary>
        /// Adds an empty continuous series for a thumbnail chart. Existing series are cleared under
        /// the same overlapped-project rule as the chart builders, and no points are added here.
        /// </summary>
        private void CreateThumbSeries(ChartModel chartModel, Project p, bool clearSeries = true)
        {
            var indexOfOverlappedProject = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProjects().IndexOf(p) : (int?)null;
            if (!CurrentProject.IsOverlappedProject || indexOfOverlappedProject == 0)
            {
                chartModel.PlotModel.Series.Clear();
            }

            // generate a new line series
            MelletorLineSeries plSeries = new MelletorLineSeries()
            {
                TrackerFormatString = _trackerFormatString,
                Tag = chartModel.Name,
                SignalName = chartModel.Name,
                SweepNumber = -1,
                ViewMode = DataViewMode.Continuous,
                OverlappedIndex = indexOfOverlappedProject
            };

            chartModel.PlotModel.Series.Add(plSeries);
        }

        /// <summary>
        /// Copies a horizontal zoom or pan to the bottom axis of every other chart and of every
        /// thumbnail. The flag is set before the Zoom calls, so any AxisChanged they raise back
        /// into this handler returns at once. Charts named in SignalsToShow are redrawn at once,
        /// while thumbnails are redrawn only after the debounced delay.
        /// </summary>
        private void Axis_HorizontalAxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (_isAxisInternalChange)
                return;

            _isAxisInternalChange = true;
            // The sender is cast with as, so an axis that is not a LinearAxis would give null here
            // and fail at the first ActualMinimum read.
            var changedAxis = sender as LinearAxis;
            foreach (var chartModel in ChartModels)
            {
                var xAxis = chartModel.PlotModel.Axes.Where(axis => axis.Position == AxisPosition.Bottom).First() as LinearAxis;
                // The axis that raised the event is skipped because it already has the new range.
                if (xAxis == changedAxis)
                    continue;

                xAxis.Zoom(changedAxis.ActualMinimum, changedAxis.ActualMaximum);
            }

            RefreshShownSignals();
            // Thumbnails are zoomed without a check against the changed axis, because the sender
            // is always a chart axis here.
            foreach (var thumbModel in ThumbModels)
            {
                var xAxis = thumbModel.PlotModel.Axes.Where(axis => axis.Position == AxisPosition.Bottom).First() as LinearAxis;
                xAxis.Zoom(changedAxis.ActualMinimum, changedAxis.ActualMaximum);
            }

            // The flag is cleared before the delayed refresh is scheduled, so a later user change
            // is handled again.
            _isAxisInternalChange = false;
            RefreshThumbsWithDelay();
        }

        /// <summary>
        /// Copies a vertical zoom only to the thumbnail whose left-axis Tag equals the changed
        /// axis's Tag, and redraws that thumbnail at once. The loop stops at the first match, and
        /// charts are not touched.
        /// </summary>
        private void Axis_VerticalAxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (_isAxisInternalChange)
                return;

            var changedAxis = sender as LinearAxis;
            _isAxisInternalChange = true;
            foreach (var thumbModel in ThumbModels)
            {
                var yAxis = thumbModel.PlotModel.Axes.Where(axis => axis.Position == AxisPosition.Left).First() as LinearAxis;
                if (changedAxis.Tag == yAxis.Tag)
                {
                    yAxis.Zoom(changedAxis.ActualMinimum, changedAxis.ActualMaximum);
                    yAxis.PlotModel.InvalidatePlot(false);
                    break;
                }
            }
            _isAxisInternalChange = false;
        }

        /// <summary>
        /// Debounce: each call cancels any pending delay and starts a new one, and the continuation
        /// runs only when a delay completes without being cancelled. For example, calls at 0 ms and
        /// 600 ms with the default delay cause one baseline alignment and refresh at about 1600 ms.
        /// </summary>
        private void RefreshBaselineAlignedWaveformsWithDelay(int delay = 1000)
        {
            if (_refreshWaveformsDelayTaskCancellationTokenSource != null)
            {
                _refreshWaveformsDelayTaskCancellationTokenSource.Cancel();
            }
            _refreshWaveformsDelayTaskCancellationTokenSource = new CancellationTokenSource();
            _refreshWaveformsDelayTask = Task.Delay(delay, _refreshWaveformsDelayTaskCancellationTokenSource.Token);
            _refreshWaveformsDelayTask.ContinueWith((t) =>
            {
                // The baseline alignment runs before both redraws, so charts and thumbnails show
                // the aligned data.
                ProjectHelper.AlignToBaseline(_baselineDCOffset, _baselineExclusionInterval);
                RefreshShownSignals();
                RefreshThumbs();
            }, TaskContinuationOptions.NotOnCanceled);
        }

        /// <summary>
        /// Works like RefreshBaselineAlignedWaveformsWithDelay, but after the delay it only redraws
        /// the thumbnails, without changing any data.
        /// </summary>
        private void RefreshThumbsWithDelay(int delay = 1000)
        {
            if (_refreshThumbsDelayTaskCancellationTokenSource != null)
            {
                _refreshThumbsDelayTaskCancellationTokenSource.Cancel();
            }
            _refreshThumbsDelayTaskCancellationTokenSource = new CancellationTokenSource();
            _refreshThumbsDelayTask = Task.Delay(delay, _refreshThumbsDelayTaskCancellationTokenSource.Token);
            _refreshThumbsDelayTask.ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                    RefreshThumbs();
            }, TaskContinuationOptions.NotOnCanceled);
        }

        /// <summary>
        /// Redraws only the chart models named in LineSeriesHelper.SignalsToShow.
        /// InvalidatePlot(false) redraws without refreshing the series data.
        /// </summary>
        private void RefreshShownSignals()
        {
            if (ChartModels != null)
            {
                foreach (var chartModel in ChartModels.Where(c => LineSeriesHelper.SignalsToShow.Contains(c.Name)))
                    chartModel.PlotModel.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Redraws every thumbnail without refreshing its series data.
        /// </summary>
        private void RefreshThumbs()
        {
            foreach (var chartModel in ThumbModels)
            {
                chartModel.PlotModel.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Sets CommentText from the Comment field of AcquisitionSettings JSON, and sets it to an
        /// empty string when the JSON is null. Malformed JSON makes ReadObject throw.
        /// </summary>
        private void UpdateComment(string json)
        {
            if (json != null)
            {
                // The string is encoded as UTF-16 (Encoding.Unicode), which the
                // DataContractJsonSerializer reader accepts.
                using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(AcquisitionSettings));
                    AcquisitionSettings settings = (AcquisitionSettings)ser.ReadObject(ms);
                    CommentText = settings.Comment;
                }
            }
            else
            {
                CommentText = string.Empty;
            }
        }

        /// <summary>
        /// Detaches the handler from the old plate before it is replaced, so selection changes on
        /// the old plate no longer change signal visibility. The new plate is built from
        /// sourceWellPlate.
        /// </summary>
        private void InitializeSelectionWellPlate(WellPlateDefinition sourceWellPlate)
        {
            if (SelectionWellPlate != null)
                SelectionWellPlate.SelectedWells.CollectionChanged -= SelectedSignalWells_CollectionChanged;
            SelectionWellPlate = new WellPlateDefinition(sourceWellPlate);
            SelectionWellPlate.SelectedWells.CollectionChanged += SelectedSignalWells_CollectionChanged;
        }
        /// <summary>
        /// Keeps signal visibility in step with the well selection in two places: the
        /// SignalCollection items and the ExtendedSignalCollection DataTable rows. Added wells are
        /// made visible and removed wells hidden. A well with no matching signal item is skipped,
        /// and a row is changed only when the filter matches exactly one row.
        /// </summary>
        private void SelectedSignalWells_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                if (e.NewItems != null)
                {
                    foreach (WellDefinition item in e.NewItems)
                    {
                        string wellName = item.ToString();
                        var signalInfo = SignalCollection.Where(s => s.Name == wellName).FirstOrDefault();
                        if (signalInfo != null)
                        {
                            signalInfo.IsVisible = true;
                        }
                        // Single quotes are doubled so that a well name containing one stays a
                        // valid DataTable filter literal. For example, O'1 becomes Name = 'O''1'.
                        var rows = ExtendedSignalCollection.Select(string.Format("Name = '{0}'", wellName?.Replace("'", "''")));
                        if (rows.Length == 1)
                        {
                            rows[0]["IsVisible"] = true;
                        }
                    }
                }
                if (e.OldItems != null)
                {
                    foreach (WellDefinition item in e.OldItems)
                    {
                        string wellName = item.ToString();
                        // As for added wells, a well with no matching signal is skipped.
                        var wellToRemove = SignalCollection.Where(s => s.Name == wellName).FirstOrDefault();
                        if (wellToRemove != null)
                        {
                            wellToRemove.IsVisible = false;
                        }
                        var rows = ExtendedSignalCollection.Select(string.Format("Name = '{0}'", wellName?.Replace("'", "''")));
                        if (rows.Length == 1)
                        {
                            rows[0]["IsVisible"] = false;
                        }
                    }
                }
            }
            else
            {
                // On Reset, every DataTable row except the excitation signal is hidden.
                // SignalCollection items are not changed on this path.
                foreach (DataRow row in ExtendedSignalCollection.Rows)
                {
                    if ((string)row["Name"] != Constants.ExcSignalName)
                        row["IsVisible"] = false;
                }
            }
        }

        /// <summary>
        /// After the options window closes, reloads the cursor tags. The current tag is kept if it
        /// still exists, otherwise the first tag is chosen, and First throws if no tags remain.
        /// Every cursor annotation is then moved back to its cursor's time and its label is
        /// rebuilt.
        /// </summary>
        private void OptionsWindow_Closed(object sender, EventArgs e)
        {
            CursorTagStore.UpdateCursorTags();
            string selectedTagName = NewCursorTag;
            if (CursorTagStore.Tags.Contains(selectedTagName))
                NewCursorTag = CursorTagStore.Tags.Where(ct => ct == selectedTagName).First();
            else
                NewCursorTag = CursorTagStore.Tags.First();
            CursorTags = CursorTagStore.Tags;
            OnPropertyChanged("IsDemoMode");
            if (ChartModels != null)
            {
                var signalsToShow = LineSeriesHelper.SignalsToShow;
                foreach (var chartModel in ChartModels)
                {
                    foreach (MovableLineAnnotation annotation in chartModel.PlotModel.Annotations.OfType<MovableLineAnnotation>())
                    {
                        annotation.X = annotation.Cursor.Time;
                        // The label's point is read from the chart's first series, so Series[0]
                        // must be a MelletorLineSeries.
                        var signalPoint = LineSeriesHelper.GetSignalPoint(annotation.X, chartModel.PlotModel.Series[0] as MelletorLineSeries);
                        // When sweep mode shows all sweeps, the label holds the tag and time only.
                        // Otherwise it also shows the voltage, with two decimals for milliseconds
                        // and three for volts.
                        if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep && LineSeriesHelper.ShowAllSweepsInSweepMode)
                        {
                            annotation.Text = String.Format("{0}{1}{2:0.00} ms", annotation.Cursor.Tag, Environment.NewLine, signalPoint.Time);
                        }
                        else
                        {
                            annotation.Text = String.Format("{0}{1}{2:0.00} ms{3}{4:0.000} V", annotation.Cursor.Tag, Environment.NewLine, signalPoint.Time, Environment.NewLine, signalPoint.Voltage);
                        }
                    }
                    // Only charts currently shown are redrawn. The others get their updated
                    // annotations when they are next redrawn.
                    if (signalsToShow.Contains(chartModel.Name))
                        chartModel.PlotModel.InvalidatePlot(false);
                }
            }
        }

        /// <summary>
        /// Resets the workspace before live acquisition starts. Only Continuous and All are offered
        /// as sweeps at this point, the offsets are reset to 0, the pulse-width threshold to 80,
        /// and closing the project is disabled. A ThreadAbortException is logged and leads to
        /// closing the project.
        /// </summary>
        private void InitWorkspaceBeforeRealTimeAcquisition()
        {
            try
            {
                ShownSweeps = new List<string> { "Continuous", "All" };
                ShownSweep = ShownSweeps[0];
                AOffsetUIValue = AOffset = "0";
                DTOffsetUIValue = DTOffset = "0";
                PWThresholdUIValue = PWThreshold = "80";
                CloseProjectCommandCanExecute = false;
                DetectEventModeCursorsCommandCanExecute = Constants.CurrentApplicationMode == ApplicationMode.Event;
                RealTimeAcquisitionIsInProgress = true;
            }
            catch (ThreadAbortException tEx)
            {
                SignalLogger.WriteLog(tEx, LogLevel.Info);

                ExecuteCloseProjectCommand(null);
            }
        }

        /// <summary>
        /// Appends sweep numbers 1 to the sweep count to the list that already holds Continuous and
        /// All. For example, 3 sweeps give Continuous, All, 1, 2, 3. The results table is built
        /// before the acquisition flag is cleared, and the cursor tag, zoom delta and show-all
        /// steps run after it.
        /// </summary>
        public void UpdateWorkspaceAfterRealTimeAcquisition()
        {
            ShownSweeps.AddRange(Enumerable.Range(1, CurrentProject.GetSweepCount()).Select(sweep => sweep.ToString()));

            CreateResultsTable();

            RealTimeAcquisitionIsInProgress = false;

            ExecuteCursorTagChangedCommand();
            CalculateZoomDelta();
            ExecuteShowAllCommand(true);
        }

        /// <summary>
        /// Rebuilds the whole workspace after sweeps are merged, because the sweep count and data
        /// change. The chart, hidden-chart and thumbnail collections are emptied before the models
        /// and series are recreated, and the view returns to continuous mode on the first entry of
        /// the sweep list.
        /// </summary>
        private void UpdateWorkspaceAfterMergeSweepsCommand()
        {
            SetBusyState(true);

            ProjectHelper.Initialize(CurrentProject);

            try
            {
                var shownSweeps = new List<string> { "Continuous", "All" };
                for (int i = 1; i <= CurrentProject.GetSweepCount(); i++)
                    shownSweeps.Add(i.ToString());
                ShownSweeps = shownSweeps;

                ShownSweep = ShownSweeps[0];

                LineSeriesHelper.DataViewMode = DataViewMode.Continuous;

                InitializeSignalCollection(CurrentProject);
                CreateResultsTable();
                InitPlotColors(CurrentProject);

                ChartModels.Clear();
                HiddenChartModels.Clear();
                ThumbModels.Clear();

                CreateChartModels();
                CreateChartSeries();

                CreateCursorDetailsDataGridItemSource();

                ShowAcqSettingsCommandCanExecute = CurrentProject.AcqSettings != null;
                CloseProjectCommandCanExecute = true;
                DetectEventModeCursorsCommandCanExecute = Constants.CurrentApplicationMode == ApplicationMode.Event;

                ExecuteCursorTagChangedCommand();

                if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    // Cursors are drawn here only in sweep application mode.
                    DrawAllCursors();
                }
            }
            catch (ThreadAbortException tEx)
            {
                SignalLogger.WriteLog(tEx, LogLevel.Info);

                ExecuteCloseProjectCommand(null);
            }
        }

        /// <summary>
        /// Opens the workspace for CurrentProject. The first time a project is seen, a TabCache
        /// entry is created for it. When that cache has no chart models, the charts, series and (in
        /// sweep mode) cursors are built fresh. Otherwise the cached chart, hidden-chart and
        /// thumbnail models, sweep-mode annotations, shown sweep and file path are restored.
        /// Signals, offsets and filter settings are always reloaded from the project.
        /// </summary>
        private void InitWorkspaceAfterProjectLoad()
        {
            if (!_openedProjectsCacheData.ContainsKey(CurrentProject))
            {
                _openedProjectsCacheData.Add(CurrentProject, new TabCache());
            }

            ProjectHelper.Initialize(CurrentProject);

            try
            {
                AreArtifactsRemoved = CurrentProject.AreArtifactsRemoved;
                // The UI value and the working value are set together from the project, so both
                // start out equal.
                LPFWindowWidthUIValue = LPFWindowWidth = CurrentProject.GetFilterWindowLength().ToString();
                InitializeSignalCollection(CurrentProject);
                InitializeSelectionWellPlate(CreateSelectionWellPlateFromLoadedProject());
                AOffsetUIValue = AOffset = CurrentProject.InputSignalOffset.ToString();
                DTOffsetUIValue = DTOffset = CurrentProject.SweepOffset.ToString();
                PWThresholdUIValue = PWThreshold = CurrentProject.GetPWThreshold().ToString();

                if (CursorDetailsDataGridItemSource == null)
                {
                    CreateCursorDetailsDataGridItemSource();
                }

                var shownSweeps = new List<string> { "Continuous", "All" };
                for (int i = 1; i <= CurrentProject.GetSweepCount(); i++)
                    shownSweeps.Add(i.ToString());
                ShownSweeps = shownSweeps;

                if (_openedProjectsCacheData[CurrentProject].ChartModels == null)
                {
                    CreateChartModels();
                    CreateChartSeries();
                    if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                    {
                        DrawAllCursors();
                    }
                    // ShownSweep is set only after the series exist. A fresh build starts on
                    // Continuous, the first entry.
                    ShownSweep = ShownSweeps[0];
                }
                else
                {
                    foreach (var hiddenChartModel in _openedProjectsCacheData[CurrentProject].HiddenChartModels)
                    {
                        HiddenChartModels.Add(hiddenChartModel);
                    }

                    foreach (var chartModel in _openedProjectsCacheData[CurrentProject].ChartModels)
                    {
                        ChartModels.Add(chartModel);
                    }

                    foreach (var thumbModel in _openedProjectsCacheData[CurrentProject].ThumbModels)
                    {
                        ThumbModels.Add(thumbModel);
                    }

                    LineSeriesHelper.SweepModeAnnotations = _openedProjectsCacheData[CurrentProject].SweepModeAnnotations;
                    // Cursor rows are rebuilt from the project's cursors because the cached path
                    // does not recreate the cursor grid rows.
                    foreach (var cursor in CurrentProject.GetAllCursors())
                    {
                        AddCursorToCursorDetailsDataGrid(cursor, "");
                    }

                    ShownSweep = _openedProjectsCacheData[CurrentProject].ShownSweep;
                    FilePath = _openedProjectsCacheData[CurrentProject].FilePath;

                    var firstThumbModel = ThumbModels.FirstOrDefault();
                    if (firstThumbModel != null)
                    {
                        // The palette is taken from the first thumbnail, so restored charts keep
                        // their colors. With no thumbnails, PlotColors is left unchanged.
                        PlotColors = firstThumbModel.PlotModel.DefaultColors;
                    }
                }

                CreateLegend();

                if (ResultsDataGridItemSource == null)
                {
                    CreateResultsTable();
                }

                ShowAcqSettingsCommandCanExecute = CurrentProject.AcqSettings != null;
                AdjustOverlapOffsetCommandCanExecute = CurrentProject.IsOverlappedProject;
                DeleteCursorCommandCanExecute = TabControlSelectedItemTag != "Results" && TabControlSelectedItemTag != "Signals" && SelectedCursors.Count != 0;
                // Event-mode cursor detection is offered only in event mode, and never for
                // overlapped projects.
                DetectEventModeCursorsCommandCanExecute = Constants.CurrentApplicationMode == ApplicationMode.Event && !CurrentProject.IsOverlappedProject;
                SelectedCursors = new List<Cursor>();

                if (TabControlSelectedItemTag == "Results")
                {
                    UpdateSweepModeResultsDataGridItemsSource();
                }

                switch (TabControlSelectedItemTag)
                {
                    case "Results":
                        UpdateSweepModeResultsDataGridItemsSource();
                        break;
                }

                ExecuteCursorTagChangedCommand();
                // For example, 96 signals, 10 sweeps and 5000 samples give "Signals: 96, Sweeps:
                // 10, Samples: 5000".
                StatusbarProjectInfo = $"Signals: {CurrentProject.GetAllSignalNames().Count()}, Sweeps: {CurrentProject.GetSweepCount()}, Samples: {CurrentProject.NumberOfSamplesInSweep}";
                UpdateComment(CurrentProject.AcqSettings);
                CloseProjectCommandCanExecute = true;
            }
            catch (ThreadAbortException tEx)
            {
                SignalLogger.WriteLog(tEx, LogLevel.Info);

                ExecuteCloseProjectCommand(null);
            }
        }
        /// <summary>
        /// Works out which visible signals fall inside the scroll viewer and stores them, ordered
        /// by Order, in LineSeriesHelper.SignalsToShow. It handles both scroll changes and size
        /// changes of the viewer, and it does nothing until chart models exist.
        /// </summary>
        private void ExecuteContinuousScrollViewerScrollChangedCommand(RoutedEventArgs e)
        {
            if (ChartModels == null) return;

            var scrollViewer = e.Source as ScrollViewer;

            // For example, with PlotHeight 200, VerticalOffset 450 and ViewportHeight 600, the
            // initial plot is 2 and the last plot is min(5, ChartModels.Count). Four charts are
            // plotted, Round(3) + 1, so the signals at positions 2 to 5 are shown.
            var initialPlotNumber = (int)Math.Floor(scrollViewer.VerticalOffset / PlotHeight);
            var lastPlotNumber = (int)Math.Min(Math.Floor((scrollViewer.VerticalOffset + scrollViewer.ViewportHeight) / PlotHeight), ChartModels.Count);

            var numberOfChartsToPlot = (int)Math.Round(scrollViewer.ViewportHeight / PlotHeight) + 1;

            if (e is ScrollChangedEventArgs scrollArg)
            {
                _numberOfChartsToPlot = numberOfChartsToPlot;
                if (SignalCollection != null)
                    LineSeriesHelper.SignalsToShow = SignalCollection.Where((signal) => signal.IsVisible).OrderBy((signal) => signal.Order).Select((signal) => signal.Name).Skip(initialPlotNumber).Take(numberOfChartsToPlot).ToList();

                // After a drag or wheel scroll, only the bound that leads in the scroll direction
                // is set through its property. The other is written straight to its field.
                if (scrollArg.ViewportHeight != Math.Abs(scrollArg.VerticalChange)) // if scrolled not by arrow key or Page up/down press
                {
                    if (scrollArg.VerticalChange > 0) // if scrolling towards bottom
                    {
                        _continuousInitialPlotNumber = initialPlotNumber;
                        ContinuousLastPlotNumber = lastPlotNumber;
                    }
                    else
                    {
                        _continuousLastPlotNumber = lastPlotNumber;
                        ContinuousInitialPlotNumber = initialPlotNumber;
                    }
                }
                else                         // if scrolled by arrow key or Page up/down press
                {
                    _continuousInitialPlotNumber = initialPlotNumber;
                    _continuousLastPlotNumber = lastPlotNumber;
                    RefreshShownSignals();
                }

                // In sweep view, each scroll event restarts _scrollTimer, so the timer fires only
                // after scrolling pauses for its full interval. IsScrolling stays true until then.
                if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep)
                {
                    LineSeriesHelper.IsScrolling = true;
                    if (_scrollTimer.IsEnabled)
                        _scrollTimer.Stop();
                    _scrollTimer.Start();
                }
            }
            else if (e is SizeChangedEventArgs) // if ScrollViewer size changed
            {
                // NewSize.Height from the event is used instead of ViewportHeight. On this path
                // the last plot number is not capped at ChartModels.Count.
                var viewPortHeight = (e as SizeChangedEventArgs).NewSize.Height;
                lastPlotNumber = (int)Math.Floor((scrollViewer.VerticalOffset + viewPortHeight) / PlotHeight);

                numberOfChartsToPlot = (int)Math.Round(viewPortHeight / PlotHeight) + 1;

                _continuousInitialPlotNumber = initialPlotNumber;
                _continuousLastPlotNumber = lastPlotNumber;

                if (SignalCollection != null)
                    LineSeriesHelper.SignalsToShow = SignalCollection.Where(signal => signal.IsVisible).OrderBy((signal) => signal.Order).Select((signal) => signal.Name).Skip(ContinuousInitialPlotNumber).Take(numberOfChartsToPlot).ToList();

                NumberOfChartsToPlot = numberOfChartsToPlot;
            }
        }
    }
}
