/*
 * Command handlers and can-execute flags for the main window's view model. Most handlers log
 * through SignalLogger, check that a project or signal table is loaded, then change the project,
 * its chart annotations or series, and often finish with RefreshShownSignals. Charts are always
 * handled as ChartModels united with HiddenChartModels, so hidden charts stay in step with visible
 * ones. CreateChartSeries rebuilds series for the current DataViewMode, one pass per constituent
 * project when the project is overlapped. Each boolean CanExecute property stores a flag and calls
 * NotifyCanExecuteChanged on its commands so bound controls re-query; several first AND the value
 * with "a project is open and is not overlapped".
 */
namespace Melletor.ViewModel
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Microsoft.Win32;
    using OxyPlot;
    using OxyPlot.Annotations;
    using OxyPlot.Series;
    using Melletor.Analysis;
    using Melletor.Common;
    using Melletor.Common.Domain;
    using Melletor.Common.Infrastructure;
    using Melletor.Common.Properties;
    using Melletor.Common.Tools;
    using Melletor.IO;
    using Constants = Melletor.Common.Constants;
    using Melletor.IO.Serialization;
    using HardwareConfigurationWindow = Melletor.HardwareConfigurationWindow;
    using Infrastructure;
    using Melletor.Controls;
    using Melletor.Domain;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    #pragma warning disable CS0169, CS0649, CS1573

    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        /// <summary>
        /// Writes CurrentProject as JSON to a file picked in a save dialog. Busy state is set
        /// before the project check, so it is set even when no project is open. Only a project with
        /// at least one sweep is written.
        /// </summary>
        private void ExecuteExportToJSONCommand()
        {
            SignalLogger.WriteLog("Export To JSON command executed");
            SetBusyState(true);

            if (CurrentProject == null)
            {
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                Title = "Export Melletor project as JSON",
                RestoreDirectory = true
            };

            // Proposes the project name without its extension, e.g. "run1.mel" becomes "run1".
            dlg.FileName = Path.GetFileNameWithoutExtension(CurrentProject.Name);

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "no file chosen".
            if (dlg.ShowDialog() == true)
            {
                if (dlg.FileName != "")
                {
                    SetBusyState(true);

                    if (CurrentProject.GetAllSweeps().Count > 0)
                    {
                        // Version and snapshot code are set on the live project before CreateDto
                        // is called, so the project object holds them when the DTO is built, and
                        // keeps them after the export.
                        CurrentProject.Version = Settings.Default.ProjectVersion;
                        CurrentProject.SetSnapshotCode();
                        var serializer = new ProjectSerializerJSON();
                        serializer.WriteProject(CurrentProject.CreateDto(false), dlg.FileName);                    
                    }
                    else
                    {
                        // With zero sweeps nothing is written; the user only sees this warning.
                        MessageBox.Show("The project can't be exported, it contains zero sweeps.", "Save Changes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // FilePath is set after the sweep check, so it takes the chosen name even when
                    // the warning path was taken and no file was written.
                    FilePath = dlg.FileName;
                }
            }
        }

        private void ExecuteStatusBarZoomLevelChangedCommand()
        {
            SignalLogger.WriteLog("Status Bar Zoom Level Changed command executed");
            SetBusyState(true);

            // Plot height is three times the zoom level, e.g. a zoom level of 100 gives a height
            // of 300; the change notification is raised explicitly here.
            PlotHeight = 3 * StatusbarZoomLevel;
            OnPropertyChanged(nameof(PlotHeight));
        }

        private void ExecuteSetAllSignalsVisibleCommand()
        {
            SignalLogger.WriteLog("Set All Signals Visible command executed");

            // No signal table loaded means nothing to change.
            if (ExtendedSignalCollection == null)
                 return;

            foreach (DataRow row in ExtendedSignalCollection.Rows)
            {
                // Writes the IsVisible column of each row; a table without that column would make
                // the DataRow indexer throw.
                row["IsVisible"] = true;
            }
        }

        private void ExecuteSetAllSignalsInvisibleCommand()
        {
            SignalLogger.WriteLog("Set All Signals Invisible command executed");
            SetBusyState(true);

           // Same guard as the visible case; busy state is already set at this point.
           if (ExtendedSignalCollection == null)
                return;

            foreach (DataRow row in ExtendedSignalCollection.Rows)
            {
                row["IsVisible"] = false;
            }
        }

        /// <summary>
        /// Copies IsCursorInfoBoxVisible onto every movable cursor of visible and hidden charts,
        /// then redraws the shown signals.
        /// </summary>
        private void ExecuteToggleInfoBoxVisibilityCommand()
        {
            SignalLogger.WriteLog("Toggle Info Box Visibility command executed");

            if (CurrentProject == null)
            {
                return;
            }

            // Union removes duplicates, so a chart present in both lists is updated once.
            foreach (var chartModel in ChartModels.Union(HiddenChartModels))
            {
                foreach (var movableCursorAnnotation in chartModel.PlotModel.Annotations.OfType<MovableLineAnnotation>())
                {
                    movableCursorAnnotation.ShowInfoBox = IsCursorInfoBoxVisible;
                }
            }

            RefreshShownSignals();
        }

        /// <summary>
        /// Adds or removes dashed yellow vertical marker lines on every chart, depending on
        /// IsRegistrationHashMarkVisible.
        /// </summary>
        private void ExecuteToggleRegistrationHashMarkCommand()
        {
            SignalLogger.WriteLog("Toggle Registration hash mark command executed");

            if (CurrentProject == null)
            {
                return;
            }

            if (IsRegistrationHashMarkVisible)
            {
                var markerSamples = new List<double>();

                // Sweeps are read by number from 0 to GetSweepCount() - 1.
                for (var s = 0; s < CurrentProject.GetSweepCount(); s++)
                {
                    var sweep = CurrentProject.GetSweepByNumber(s);
                    var minMaxes = Filters.GetExcitationSignalMinMax(sweep);
                    // Each marker time is the sample index times the sampling period plus the
                    // sweep start, e.g. index 200, period 0.05 and start 1000 give 1010.
                    markerSamples.AddRange(minMaxes.Select(m => m.Item1 * ProjectHelper.SamplingPeriod + sweep.StartTime));
                }

                foreach (var chartModel in ChartModels.Union(HiddenChartModels))
                {
                    // Every chart gets the same full list of marker times.
                    foreach (var t in markerSamples)
                    {
                        chartModel.PlotModel.Annotations.Add(new LineAnnotation
                        {
                            X = t,
                            Type = LineAnnotationType.Vertical,
                            LineStyle = LineStyle.Dash,
                            StrokeThickness = 1,
                            Color = OxyColors.Yellow,
                        });
                    }
                }
            }
            else
            {
                foreach (var chartModel in ChartModels.Union(HiddenChartModels))
                {
                    // Only the plain marker lines go; the cursor lines are LineAnnotations too and
                    // stay. ToList takes a copy first, because removing from the annotation
                    // collection while enumerating it would throw.
                    foreach (var annotation in chartModel.PlotModel.Annotations.OfType<LineAnnotation>().Where(a => !(a is MovableLineAnnotation)).ToList())
                    {
                        chartModel.PlotModel.Annotations.Remove(annotation);
                    }
                }
            }

            RefreshShownSignals();
        }

        /// <summary>
        /// Opens the acquisition window modally, owned by the main window. A new window and new
        /// handler subscriptions are made on each call; handlers are attached before ShowDialog
        /// because ShowDialog blocks until the window closes.
        /// </summary>
        private void ExecuteAcquireDataCommand()
        {
            SignalLogger.WriteLog("Show acquisition window command executed");

            _acquisitionWindow = new AcquisitionWindow { Owner = Application.Current.MainWindow };
            _acquisitionWindow.RunButtonClicked += AcquisitionWindow_RunButtonClicked;
            _acquisitionWindow.StopButtonClicked += AcquisitionWindow_StopButtonClicked;
            _acquisitionWindow.Closed += AcquisitionWindow_Closed;
            _acquisitionWindow.ShowDialog();
        }

        /// <summary>
        /// Brings the main window back to the front once the acquisition window has closed.
        /// </summary>
        private void AcquisitionWindow_Closed(object sender, EventArgs e)
        {
            SignalLogger.WriteLog("Acquisition windows is closed");
            Application.Current.MainWindow.Activate();
        }

        /// <summary>
        /// Only logs the cancel; nothing else is stopped here.
        /// </summary>
        private void AcquisitionWindow_StopButtonClicked(object sender, EventArgs e)
        {
            SignalLogger.WriteLog("Acquisition is canceled...");
        }

        /// <summary>
        /// Passes the window's event args straight on to the real-time acquisition.
        /// </summary>
        private void AcquisitionWindow_RunButtonClicked(object sender, EventArgs e)
        {
            DoRealTimeAcquisition(e);
        }

        /// <summary>
        /// Rebuilds the series of every chart and thumbnail for the current view mode, then updates
        /// cursor labels, sweep-mode adjustments, the filter window, the results grid and this
        /// project's cache entry. Returns early with no signal table; otherwise CurrentProject must
        /// be set and have an entry in _openedProjectsCacheData, or the dictionary lookup at the
        /// end throws.
        /// </summary>
        private void CreateChartSeries()
        {
            SignalLogger.WriteLog("Creating chart series");

            if (SignalCollection == null)
            {
                return;
            }

            foreach (var chartModel in ChartModels.Union(HiddenChartModels))
            {
                // A DataViewMode other than Continuous or Sweep adds no series for this chart.
                if (LineSeriesHelper.DataViewMode == DataViewMode.Continuous)
                {
                    if (CurrentProject.IsOverlappedProject)
                    {
                        // An overlapped project gets one series pass per constituent project on
                        // the same chart.
                        var projects = CurrentProject.GetOverlappedProjects();
                        foreach (var project in projects)
                        {
                            CreateContinuousSeries(chartModel, project);
                        }
                    }
                    else
                    {
                        CreateContinuousSeries(chartModel, CurrentProject);
                    }
                }
                else if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep)
                {
                    if (CurrentProject.IsOverlappedProject)
                    {
                        var projects = CurrentProject.GetOverlappedProjects();
                        foreach (var project in projects)
                        {
                            CreateSweepSeries(chartModel, project);
                        }
                    }
                    else
                    {
                        CreateSweepSeries(chartModel, CurrentProject);
                    }
                }

                // Cursor labels are only refreshed on charts that are in the list of signals to
                // show.
                if (LineSeriesHelper.SignalsToShow.Contains(chartModel.Name))
                {
                    // Passing false redraws without making OxyPlot re-read the series data.
                    chartModel.PlotModel.InvalidatePlot(false);

                    foreach (var movableCursorAnnotation in chartModel.PlotModel.Annotations.OfType<MovableLineAnnotation>())
                    {
                        // The point under the cursor is read from the chart's first series; the
                        // "as" cast gives null if that series is not a MelletorLineSeries.
                        var sigPoint = LineSeriesHelper.GetSignalPoint(
                           movableCursorAnnotation.X, chartModel.PlotModel.Series[0] as MelletorLineSeries);

                        // With all sweeps overlaid in sweep mode the label holds tag and time
                        // only; otherwise voltage is added, e.g. "SignalStart", "12.35 ms", "0.123
                        // V" on three lines.
                        if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep &&
                            LineSeriesHelper.ShowAllSweepsInSweepMode)
                        {
                            movableCursorAnnotation.Text = $"{movableCursorAnnotation.Cursor.Tag}" +
                            $"{Environment.NewLine}{sigPoint.Time:0.00} ms";
                        }
                        else
                        {
                            movableCursorAnnotation.Text = $"{movableCursorAnnotation.Cursor.Tag}" +
                            $"{Environment.NewLine}{sigPoint.Time:0.00} ms" +
                            $"{Environment.NewLine}{sigPoint.Voltage:0.000} V";
                        }
                    }
                }
            }

            foreach (var cm in ThumbModels)
            {
                if (CurrentProject.IsOverlappedProject)
                {
                    var projects = CurrentProject.GetOverlappedProjects();
                    foreach (var project in projects)
                    {
                        // Constituent projects of an overlapped project pass false as the third
                        // argument; a single project passes true.
                        CreateThumbSeries(cm, project, false);
                    }
                }
                else
                {
                    CreateThumbSeries(cm, CurrentProject, true);
                }
            }

            // Only done in sweep mode.
            if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
            {
                // ShownSweep is reapplied only in sweep application mode.
                AdjustSeriesAfterShownSweepChanged(ShownSweep);
            }

            // int.Parse throws on text that is not an integer; the null-conditional only guards
            // the project.
            CurrentProject?.SetFilterWindowLength(int.Parse(LPFWindowWidth));

            // The results grid is refreshed only while the Results tab is selected.
            if (TabControlSelectedItemTag == "Results")
            {
                UpdateSweepModeResultsDataGridItemsSource();
            }

            // Stores the mode just used in this project's cache entry.
            _openedProjectsCacheData[CurrentProject].DataViewMode = LineSeriesHelper.DataViewMode;
        }

        /// <summary>
        /// Shows the options dialog modally, then reloads palette and plot colours and pushes them
        /// into every chart. InitPlotColors runs even when no charts exist.
        /// </summary>
        private void ExecuteShowOptionsWindowCommand()
        {
            SignalLogger.WriteLog("Show Options Window command executed");

            var optionsWindow = new OptionsWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            optionsWindow.Closed += OptionsWindow_Closed;
            optionsWindow.ShowDialog();

            InitDefaultPalette();
            InitPlotColors(CurrentProject);

            if (ChartModels != null)
            {
                foreach (var chartModel in ChartModels.Union(HiddenChartModels))
                {
                    for (var i = 0; i < PlotColors.Count; i++)
                    {
                        // Copies colours index by index, so each chart's DefaultColors must
                        // already hold at least PlotColors.Count entries or the indexer throws.
                        chartModel.PlotModel.DefaultColors[i] = PlotColors[i];
                    }

                    // Start and end cursors are found by their tag and recoloured separately.
                    foreach (var annotation in chartModel.PlotModel.Annotations.OfType<MovableLineAnnotation>().Where(a => a.Cursor.Tag == "SignalStart"))
                    {
                        annotation.Color = EventStartCursorColor;
                    }

                    foreach (var annotation in chartModel.PlotModel.Annotations.OfType<MovableLineAnnotation>().Where(a => a.Cursor.Tag == "SignalEnd"))
                    {
                        annotation.Color = EventEndCursorColor;
                    }
                }

                // Charts and thumbnails are redrawn only when chart models exist.
                RefreshShownSignals();
                RefreshThumbs();
            }
        }

        /// <summary>
        /// Shows the hardware configuration dialog modally; the property notification runs only
        /// after it closes.
        /// </summary>
        private void ExecuteShowHardwareConfigurationWindowCommand()
        {
            SignalLogger.WriteLog("Show Hardware Configuration Window command executed");

            var window = new HardwareConfigurationWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            window.ShowDialog();
            // The window switches demo mode, so bindings re-read it.
            OnPropertyChanged("IsDemoMode");
        }

        /// <summary>
        /// Command properties bound from the view; all but the two SetAllSignals commands can only
        /// be assigned inside this class.
        /// </summary>
        public RelayCommand<RoutedEventArgs> ContinuousScrollViewerScrollChangedCommand { get; private set; }
        public RelayCommand AddCursorCommand { get; private set; }
        public RelayCommand PublishExcelReportCommand { get; private set; }
        public RelayCommand ImportOldSettingsCommand { get; private set; }
        public RelayCommand CursorTagChangedCommand { get; private set; }
        public RelayCommand<SelectionChangedEventArgs> SelectedProjectChangedCommand { get; private set; }
        public RelayCommand MergeProjectsCommand { get; private set; }
        public RelayCommand AdjustOverlapOffsetCommand { get; private set; }
        public RelayCommand AdjustOverlapScalingFactorCommand { get; private set; }
        public RelayCommand<RoutedEventArgs> AlignSignalsToBaselineCommand { get; private set; }
        public RelayCommand ViewLogfileCommand { get; private set; }
        public RelayCommand ViewDeviceLogfileCommand { get; private set; }

        public RelayCommand ShowOptionsWindowCommand { get; private set; }
        public RelayCommand ShowHardwareConfigurationWindowCommand { get; private set; }
        public RelayCommand SplitOverlappedProjectCommand { get; private set; }

        public RelayCommand AcquireDataCommand { get; private set; }
        public RelayCommand UpdateCursorCommand { get; private set; }
        public RelayCommand ShowAcquisitionSettingsCommand { get; private set; }
        public RelayCommand AddMetadataCommand { get; private set; }
        public RelayCommand ExportMetadataCommand { get; private set; }
        public RelayCommand RemoveArtifactsCommand { get; private set; }
        public RelayCommand ZoomInCommand { get; private set; }
        public RelayCommand ZoomOutCommand { get; private set; }
        public RelayCommand SetEventModeCommand { get; private set; }
        public RelayCommand MergeSweepsCommand { get; private set; }
        public RelayCommand ShowLPFWindowCommand { get; private set; }
        public RelayCommand SetSweepModeCommand { get; private set; }
        public RelayCommand EjectTrayCommand { get; private set; }

        public RelayCommand OpenFileCommand { get; private set; }

        public RelayCommand DetectSignalsCommand { get; private set; }
        public RelayCommand SaveFileCommand { get; private set; }
        public RelayCommand ExitApplicationCommand { get; private set; }
        public RelayCommand CloseProjectCommand { get; private set; }

        public RelayCommand CloseAllProjectsCommand { get; private set; }

        public RelayCommand<RoutedEventArgs> CloseProjectFromToolbarCommand { get; private set; }
     

        public RelayCommand DetermineZoomDeltaCommand { get; private set; }

        public RelayCommand SaveFileAsCommand { get; private set; }

        public RelayCommand ApplyLPFWindowChangeCommand { get; private set; }

        public RelayCommand ApplyTemperatureSetpointCommand { get; private set; }

        public RelayCommand ApplyBaselineDCOffsetCommand { get; private set; }

        public RelayCommand ApplyPWThresholdChangeCommand { get; private set; }

        public RelayCommand ApplyOffsetsCommand { get; private set; }

        public RelayCommand DeleteCursorCommand { get; private set; }

        public RelayCommand<CancelEventArgs> WindowClosingCommand { get; private set; }

        public RelayCommand<ScrollViewer> WindowLoadedCommand { get; private set; }

        public RelayCommand WindowContentRenderedCommand { get; private set; }

        public RelayCommand<RoutedEventArgs> DisplayModeTabSelectedCommand { get; private set; }

        public RelayCommand ShowAllCommand { get; private set; }

        public RelayCommand ToggleInfoBoxVisibilityCommand { get; private set; }

        public RelayCommand ToggleHeaterOnOffCommand { get; private set; }

        public RelayCommand SetTimeScaleCommand { get; private set; }

        public RelayCommand ToggleRegistrationHashMarkCommand { get; private set; }

        public RelayCommand SetAllSignalsVisibleCommand { get; set; }

        public RelayCommand SetAllSignalsInvisibleCommand { get; set; }
        public RelayCommand StatusBarZoomLevelChangedCommand { get; private set; }
        public RelayCommand ExportToJSONCommand { get; private set; }
        public RelayCommand ExportToCSVCommand { get; private set; }

        /// <summary>
        /// Unchanged values return without notifying; a change stores the flag and makes bound
        /// controls re-query the command.
        /// </summary>
        public bool ApplyLPFWindowChangeCommandCanExecute
        {
            get => _applyLPFWindowChangeCommandCanExecute;
            set
            {
                if (value == _applyLPFWindowChangeCommandCanExecute)
                    return;

                _applyLPFWindowChangeCommandCanExecute = value;
                ApplyLPFWindowChangeCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// The stored state is value AND an open, non-overlapped project, so setting true while an
        /// overlapped project is open stores false and the getter returns false.
        /// </summary>
        public bool ApplyPWThresholdChangeCommandCanExecute
        {
            get => _applyPWThresholdChangeCommandCanExecute;
            set
            {
                var state = CurrentProject != null &&
                            !CurrentProject.IsOverlappedProject && value;

                if (state == _applyPWThresholdChangeCommandCanExecute)
                    return;

                _applyPWThresholdChangeCommandCanExecute = state;
                ApplyPWThresholdChangeCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Same gating as the PW threshold flag: true is kept only for an open, non-overlapped
        /// project.
        /// </summary>
        public bool AddCursorCommandCanExecute
        {
            get => _addCursorCommandCanExecute;
            set
            {
                var state = CurrentProject != null &&
                            !CurrentProject.IsOverlappedProject && value;

                if (state == _addCursorCommandCanExecute)
                    return;

                _addCursorCommandCanExecute = state;
                AddCursorCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gates ApplyOffsetsCommand and also raises PropertyChanged for bindings on this flag
        /// itself.
        /// </summary>
        public bool UpdateOffsetsCommandCanExecute
        {
            get => _updateOffsetsCommandCanExecute;
            set
            {
                var state = CurrentProject != null &&
                            !CurrentProject.IsOverlappedProject && value;

                if (state == _updateOffsetsCommandCanExecute)
                    return;

                _updateOffsetsCommandCanExecute = state;
                ApplyOffsetsCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(UpdateOffsetsCommandCanExecute));
            }
        }

        /// <summary>
        /// Gated by the open, non-overlapped project rule before being compared and stored.
        /// </summary>
        public bool UpdateCursorCommandCanExecute
        {
            get => _updateCursorCommandCanExecute;
            set
            {
                var state = CurrentProject != null &&
                            !CurrentProject.IsOverlappedProject && value;

                if (state == _updateCursorCommandCanExecute)
                    return;

                _updateCursorCommandCanExecute = state;
                UpdateCursorCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Enables applying offsets only when every Baseline and ROI cursor of sweep 1, shifted to
        /// the last sweep's offset start, still ends inside the recorded data. Either offset text
        /// missing gives false; no such cursors gives true.
        /// </summary>
        private void CheckIfUpdateOffsetsCommandCanExecute()
        {
            if (AOffsetUIValue == null || DTOffsetUIValue == null)
            {
                UpdateOffsetsCommandCanExecute = false;

                return;
            }

            // Union drops any cursor present under both tag queries.
            var events = CurrentProject.GetCursorBySweepNumberAndTag(1, StaticCursorTag.Baseline.ToString())
                    .Union(CurrentProject.GetCursorBySweepNumberAndTag(1, StaticCursorTag.ROI.ToString())).ToList();

            if (events.Count == 0)
            {
                UpdateOffsetsCommandCanExecute = true;
                
                return;
            }

            // With no sweeps, nSweeps - 1 would index -1, so at least one sweep is required here.
            var nSweeps = CurrentProject.GetSweepCount();
            // maxTime is the end of the last sweep: its start plus samples times period, e.g.
            // start 200, 100 samples, period 0.5 give 250.
            var maxTime = ProjectHelper.SweepStartTimes[nSweeps - 1] +
                          ProjectHelper.NumberOfSamplesInSweep * ProjectHelper.SamplingPeriod;

            // Start of the shifted window: last sweep start plus A offset plus (nSweeps - 2) DT
            // steps, e.g. 3 sweeps, start 200, A 5, DT 10 give 215; double.Parse throws on
            // non-numeric text.
            var startTime = CurrentProject.GetSweepByNumber(nSweeps - 1).StartTime +
                            double.Parse(AOffsetUIValue) + (nSweeps - 2) * double.Parse(DTOffsetUIValue);

            var inside = true;

            foreach (var cursor in events)
            {
                // Any cursor past maxTime clears the flag, e.g. cursor time 30 gives 245 and
                // passes, 40 gives 255 and fails.
                inside &= cursor.Time + startTime <= maxTime;
            }

            // The setter still ANDs this with the open, non-overlapped project rule.
            UpdateOffsetsCommandCanExecute = inside;
        }

        /// <summary>
        /// One flag for everything that needs an open project: a change re-queries every command
        /// listed below and raises PropertyChanged.
        /// </summary>
        public bool CloseProjectCommandCanExecute
        {
            get => _closeProjectCommandCanExecute;
            set
            {
                if (value == _closeProjectCommandCanExecute)
                    return;

                _closeProjectCommandCanExecute = value;
                // Also drives the CSV/JSON export flag, which applies its own open-project check
                // to this value.
                PublishCSVReportCommandCanExecute = value;
                CloseProjectCommand.NotifyCanExecuteChanged();
                ShowAllCommand.NotifyCanExecuteChanged();
                MergeSweepsCommand.NotifyCanExecuteChanged();
                MergeProjectsCommand.NotifyCanExecuteChanged();
                RemoveArtifactsCommand.NotifyCanExecuteChanged();
                ZoomInCommand.NotifyCanExecuteChanged();
                ZoomOutCommand.NotifyCanExecuteChanged();
                AddMetadataCommand.NotifyCanExecuteChanged();
                SaveFileAsCommand.NotifyCanExecuteChanged();
                ExportToJSONCommand.NotifyCanExecuteChanged();
                ToggleRegistrationHashMarkCommand.NotifyCanExecuteChanged();
                DetermineZoomDeltaCommand.NotifyCanExecuteChanged();
                ApplyPWThresholdChangeCommand.NotifyCanExecuteChanged();
                SaveFileCommand.NotifyCanExecuteChanged();
                SaveFileAsCommand.NotifyCanExecuteChanged();
                AlignSignalsToBaselineCommand.NotifyCanExecuteChanged();
                CloseAllProjectsCommand.NotifyCanExecuteChanged();

                OnPropertyChanged(nameof(CloseProjectCommandCanExecute));
            }
        }

        /// <summary>
        /// Plain flag: stores a changed value and re-queries the event mode command.
        /// </summary>
        public bool SetEventModeCommandCanExecute
        {
            get => _setEventModeCommandCanExecute;
            set
            {
                if (value == _setEventModeCommandCanExecute)
                {
                    return;
                }

                _setEventModeCommandCanExecute = value;
                SetEventModeCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Plain flag for the sweep mode command, same pattern.
        /// </summary>
        public bool SetSweepModeCommandCanExecute
        {
            get => _setSweepModeCommandCanExecute;
            set
            {
                if (value == _setSweepModeCommandCanExecute)
                {
                    return;
                }

                _setSweepModeCommandCanExecute = value;
                SetSweepModeCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Plain flag for the acquisition settings command.
        /// </summary>
        public bool ShowAcqSettingsCommandCanExecute
        {
            get => _showAcqSettingsCommandCanExecute;
            set
            {
                if (value == _showAcqSettingsCommandCanExecute)
                    return;

                _showAcqSettingsCommandCanExecute = value;
                ShowAcquisitionSettingsCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Stored under this name but notifies DetectSignalsCommand.
        /// </summary>
        public bool DetectEventModeCursorsCommandCanExecute
        {
            get => _detectEventModeCursorsCommandCanExecute;
            set
            {
                if (value == _detectEventModeCursorsCommandCanExecute)
                    return;

                _detectEventModeCursorsCommandCanExecute = value;
                DetectSignalsCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Plain flag for the metadata export command.
        /// </summary>
        public bool ExportMetadataCommandCanExecute
        {
            get => _exportMetadataCommandCanExecute;
            set
            {
                if (value == _exportMetadataCommandCanExecute)
                    return;

                _exportMetadataCommandCanExecute = value;
                ExportMetadataCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gated by the open, non-overlapped project rule, and raises PropertyChanged after
        /// re-querying the command.
        /// </summary>
        public bool DeleteCursorCommandCanExecute
        {
            get => _deleteCursorCommandCanExecute;
            set
            {
                var state = CurrentProject != null &&
                            !CurrentProject.IsOverlappedProject && value;

                if (state == _deleteCursorCommandCanExecute)
                    return;

                _deleteCursorCommandCanExecute = state;
                DeleteCursorCommand.NotifyCanExecuteChanged();

                OnPropertyChanged(nameof(DeleteCursorCommandCanExecute));
            }
        }

        /// <summary>
        /// One flag gates three overlap commands: offset, scaling factor and split.
        /// </summary>
        public bool AdjustOverlapOffsetCommandCanExecute
        {
            get => _adjustOverlapOffsetCommandCanExecute;
            set
            {
                if (value == _adjustOverlapOffsetCommandCanExecute)
                    return;

                _adjustOverlapOffsetCommandCanExecute = value;
                AdjustOverlapOffsetCommand.NotifyCanExecuteChanged();
                AdjustOverlapScalingFactorCommand.NotifyCanExecuteChanged();
                SplitOverlappedProjectCommand.NotifyCanExecuteChanged();

                OnPropertyChanged(nameof(AdjustOverlapOffsetCommandCanExecute));
            }
        }

        /// <summary>
        /// Plain flag for the Excel report command.
        /// </summary>
        public bool PublishExcelReportCommandCanExecute
        {
            get => _publishExcelReportCommandCanExecute;
            set
            {
                if (value == _publishExcelReportCommandCanExecute)
                    return;

                _publishExcelReportCommandCanExecute = value;
                PublishExcelReportCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Requires only an open project; overlapped projects are allowed. A change re-queries both
        /// the CSV and the JSON export commands.
        /// </summary>
        public bool PublishCSVReportCommandCanExecute
        {
            get => _publishCSVReportCommandCanExecute;
            set
            {
                var state = CurrentProject != null && value;

                if (state == _publishCSVReportCommandCanExecute)
                {
                    return;
                }

                _publishCSVReportCommandCanExecute = state;
                ExportToCSVCommand.NotifyCanExecuteChanged();
                ExportToJSONCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
