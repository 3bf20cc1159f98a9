using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using ServiceStack;
using ServiceStack.Text;
using Melletor.Common;
using Microsoft.Win32;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.Collections.Generic;
using Melletor.Controls;
using Melletor.Common.Domain;
using DataAcquisitionLibrary;
using Melletor.Analysis;
using System.ComponentModel;
using System.Data.SqlTypes;
using Melletor.IO.Serialization;
using Melletor.IO.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Infrastructure;//Needed for using SerializerHelper's xml extension methods
using Melletor.Tools;
using Melletor.Tools.Extensions;
using Melletor.Domain;

namespace Melletor.ViewModel
{
    /// <summary>
    /// Main application's ViewModel class.
    /// </summary>
    public partial class MainViewModel : ObservableRecipient
    {
        #region Methods

        /// <summary>
        /// Closing the currently executed project.
        /// Destroy all references to the high memory used variables.- COMMON
        /// </summary>
        private void CleanCurrentProjectContext()
        {
            // Set before the grids are cleared so that the Cursors-tab selection handling returns
            // early instead of looking up cursors while the project is being torn down; it is
            // reset below once clearing is done.
            _internalCursorOperation = true;
            ProjectHelper.Destroy();
            ProjectHelper.TimePoints = null;
            ChartModels.Clear();
            HiddenChartModels.Clear();
            ThumbModels.Clear();
            CursorDetailsDataGridItemSource = null;
            ResultsDataGridItemSource = null;
            EventModeResultCollection = null;
            SelectionWellPlate = null;
            SignalCollection = null;
            StatusbarProjectInfo = string.Empty;
            // A new dictionary replaces the old one, so no annotation keeps the closed project's
            // plot models reachable.
            LineSeriesHelper.SweepModeAnnotations = new System.Collections.Generic.Dictionary<MovableLineAnnotation, OxyPlot.PlotModel>();
            ClearLegend();
            OnPropertyChanged("ChartModels");
            OnPropertyChanged(nameof(CursorDetailsDataGridItemSource));
            OnPropertyChanged(nameof(ResultsDataGridItemSource));
            OnPropertyChanged(nameof(EventModeResultCollection));
            OnPropertyChanged(nameof(FilePath));
            OnPropertyChanged(nameof(SignalCollection));
            ShowAcqSettingsCommandCanExecute = CloseProjectCommandCanExecute = DetectEventModeCursorsCommandCanExecute = AddCursorCommandCanExecute = PublishExcelReportCommandCanExecute = false;
            _internalCursorOperation = false;
            CommentText = string.Empty;
            // Forces collection right after the large signal data has been released.
            GC.Collect();
        }
        #region Command Functions

        /// <summary>
        /// Executes the delta determmination of the charts and recalculates the NavigationBar range bounding variables. - COMMON
        /// Command for UI: (xmla:Ribbon.ApplicationHelpPaneContent) - tooltip: "Determine Zoom Delta".
        /// </summary>
        private void ExecuteDetermineZoomDeltaCommand()
        {
            SignalLogger.WriteLog("Determine Zoom Delta Command executed", LogLevel.Info);
            CalculateZoomDelta();
        }

        /// <summary>
        /// Executes the opening of the file - COMMON
        /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Open File"
        /// </summary>
        private void ExecuteOpenFileCommand(){
            SignalLogger.WriteLog("Open File command executed", LogLevel.Info);
            try{
              // A load error of the background thread started in ShowOpenFileDialogAndLoadProject
              // is rethrown there, on this thread.
              ShowOpenFileDialogAndLoadProject();
            }catch(Exception ex){
               SignalLogger.WriteLog(ex, LogLevel.Error);
               System.Windows.MessageBox.Show("Incompatible file format!\n"+ex.Message, "Error", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Executes the opening of the file - COMMON
        /// Command for UI: ---
        /// </summary>
        private void ExecuteOpenDoc(string filePath){
            SignalLogger.WriteLog("Open Document command executed", LogLevel.Info);
            ShowOpenFileDialogAndLoadProject(filePath);
        }



       /// <summary>
       /// Executes the Save File As... command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Save (As)"
       /// </summary>
       /// <param name="project"></param>
       private void ExecuteSaveFileAsCommand(Project project = null, string fileName = "")
       {
            SignalLogger.WriteLog("Save File As command executed", LogLevel.Info);
            SetBusyState(true);
            // With no project passed, the current one is saved; with neither, nothing happens.
            if (project == null)
                project = CurrentProject;
            if (project == null)
                return;
            var dialog = new SaveFileDialog
            {
                Filter = "phsw files (*.phsw)|*.phsw",
                Title = "Save Melletor project",
                RestoreDirectory = true,
                FileName = fileName
            };
            if (dialog.ShowDialog() ?? false)
            {
                if (dialog.FileName != "")
                {
                    // A chosen name without the .phsw extension makes ExecuteSaveFileCommand show
                    // this dialog again. FilePath is updated only after that call returns, and
                    // only when the shown project was saved.
                    ExecuteSaveFileCommand(dialog.FileName, project);
                    if (project == CurrentProject)
                        FilePath = dialog.FileName;
                }
            }
       }

       /// <summary>
       /// Executes the Save File command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Save (As)"
       /// </summary>
       /// <param name="project"></param>
       private void ExecuteSaveFileCommand(string filePath, Project project = null)
       {
            SignalLogger.WriteLog("Save File command executed", LogLevel.Info);
            if (project == null)
                project = CurrentProject;
            // The comparison is ordinal, so an empty path, another extension or ".PHSW" goes to
            // Save As with the path prefilled as the file name.
            if (Path.GetExtension(filePath) != ".phsw")
            {
                ExecuteSaveFileAsCommand(project, filePath);
            }
            else
            {
                SetBusyState(true);
                if (filePath != "")
                {
                    SetBusyState(true);
                    // A project with no sweeps is never written.
                    if (project.GetAllSweeps().Count > 0)
                    {
                        // Version, name and snapshot code are set before CreateDto so that the
                        // written file carries them.
                        project.Version = Common.Properties.Settings.Default.ProjectVersion;
                        project.Name = System.IO.Path.GetFileName(filePath);
                        project.SetSnapshotCode();
                        new ProjectSerializerProtoBuf().WriteProject(project.CreateDto(), filePath);
                        if (project == CurrentProject)
                        {
                            // The tab name follows the file name only when the saved project is
                            // the one on screen.
                            CurrentProjectTab.Name = CurrentProject.Name;
                        }
                    }
                    else
                    {
                        MessageBox.Show("The project can't be saved, it contains zero sweeps.", "Save Changes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
       }

       /// <summary>
       /// Executes the Window closing command - COMMON
       /// Command for UI: (Grid) - Event trigger: Closing
       /// </summary>
       /// <param name="e"></param>
       private bool ExecuteWindowClosingCommand(CancelEventArgs e)
       {
            SignalLogger.WriteLog("Close window command executed", LogLevel.Info);

            // Save application settings.
            var registryPersister = new RegistryPersister();
            // Settings are stored before any prompt, so they are kept even if the user cancels
            // closing.
            registryPersister.SaveApplicationSettings(Properties.Settings.Default);
            
            // Check whether the opened project needs to save or not.
            // Display save changes message box
            bool toAll = false;
            // Iterates over a copy, so the loop is not affected if saving changes the opened
            // projects list.
            foreach (var projectTab in _openedProjects.ToArray())
            {
                // After "No to all", the remaining projects are closed without prompting or
                // saving.
                if (toAll)
                    break;

                if (projectTab.Project == null)
                    continue;
                
                if (!projectTab.Project.HasChanges())
                    continue;

                var result = NoToAllMessageBox.Show(
                    "Save Changes",
                    "Do you want to save changes made to the project?", 
                    System.Windows.Application.Current.MainWindow);

                switch (result)
                {
                    // Cancel stops the window from closing and also skips the acquisition device
                    // shutdown below.
                    case NoToAllMessageBox.ResultType.Cancel:
                        if (e != null)
                            e.Cancel = true;
                        return false;
                    case NoToAllMessageBox.ResultType.Yes:
                        // Saving goes through ExecuteSaveFileCommand, so a path without the .phsw
                        // extension opens the Save As dialog. Each tab saves its own project to
                        // its own path: the shown one's is FilePath, the others' are cached (none
                        // for a tab never shown).
                        ExecuteSaveFileCommand(projectTab.Project == CurrentProject ? FilePath : _openedProjectsCacheData.GetValueOrDefault(projectTab.Project)?.FilePath, projectTab.Project);
                        break;
                    case NoToAllMessageBox.ResultType.NoToAll:
                        toAll = true;
                        break;
                }
            }
            // Reached only when closing goes ahead.
            var acqDevice = new AcquisitionDevice(false);
            acqDevice.Shutdown();

            return true;
       }

       /// <summary>
       /// Executes the display mode tab selection changed command - COMMON
       /// Command for UI: (xmla:RibbonTab) - tooltip: Sweep, Cursors, Results
       /// </summary>
       /// <param name="e"></param>
       private void ExecuteDisplayModeTabSelectedCommand(RoutedEventArgs e)
       {
            SignalLogger.WriteLog("Display Mode Tab Changed", LogLevel.Info);

            SetBusyState(true);

            if (CurrentProject is null)
                return;

            // DataGrid selection changes bubble up as the same routed SelectionChanged event as
            // the ribbon tab change, so the event source decides which of the two is handled.
            if (e.Source is DataGrid)
            {
                if (TabControlSelectedItemTag == "Cursors")
                {
                    // While cursors are changed from code (for example while a project is closed),
                    // grid selection events must not alter SelectedCursors or annotation states.
                    if (_internalCursorOperation)
                        return;
                    if (CurrentProject.GetCursorCount() == 0)
                        return;

                    // Each grid row is a DataRowView whose "Id" column must hold a Guid. Removed
                    // rows are handled before added ones, and the Contains checks keep
                    // SelectedCursors free of duplicates.
                    foreach (DataRowView dr in (e as SelectionChangedEventArgs).RemovedItems)
                    {
                        var c = CurrentProject.GetCursorByID((Guid)dr.Row["Id"]);
                        if (SelectedCursors.Contains(c))
                        {
                            SelectedCursors.Remove(c);
                            ChangeAnnotationSelectedState(c, false);
                        }
                    }
                    foreach (DataRowView dr in (e as SelectionChangedEventArgs).AddedItems)
                    {
                        var c = CurrentProject.GetCursorByID((Guid)dr.Row["Id"]);

                        if (!SelectedCursors.Contains(c))
                        {
                            SelectedCursors.Add(c);
                            ChangeAnnotationSelectedState(c, true);
                        }
                    }

                    OnPropertyChanged(nameof(SelectedCursors));
                    DeleteCursorCommandCanExecute = SelectedCursors.Count != 0;
                }
            }
            else
            {
                if (TabControlSelectedItemTag != "Results" && Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    PublishExcelReportCommandCanExecute = false;
                }

                // Cursor deletion is offered only outside the Results and Signals tabs, and only
                // while some cursor is selected.
                DeleteCursorCommandCanExecute = (TabControlSelectedItemTag != "Results")
                                                && (TabControlSelectedItemTag != "Signals")
                                                && (SelectedCursors.Count != 0);

                ApplyPWThresholdChangeCommandCanExecute = TabControlSelectedItemTag != "Results";

                switch (TabControlSelectedItemTag)
                {
                    case "Results":
                        UpdateSweepModeResultsDataGridItemsSource();
                        break;
                    case "Cursors":
                        if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                            UpdateCursorDetailsTableData();
                        break;
                    case "Continuous":
                        if (ChartModels != null)
                        {
                            SetBusyState(true);
                            AdjustCursorsAfterShownSweepChanged(ShownSweep);
                            if (ChartModels != null)
                            {
                                foreach (var sweepModel in ChartModels)
                                {
                                    foreach (var annotation in sweepModel.PlotModel.Annotations.OfType<MovableLineAnnotation>())
                                    {
                                        // Each annotation is moved back onto its cursor time and
                                        // its label is rebuilt from the point found on the first
                                        // series of the chart. Outside "Continuous", X counts from
                                        // the start of the cursor's sweep.
                                        annotation.X = annotation.Cursor.Time;
                                        if (ShownSweep != "Continuous")
                                            annotation.X -= ProjectHelper.SweepStartTimes[annotation.Cursor.SweepNumber - 1];
                                        var signalPoint = LineSeriesHelper.GetSignalPoint(annotation.X, sweepModel.PlotModel.Series[0] as MelletorLineSeries);
                                        // When all sweeps are shown, the label carries the tag and
                                        // time only; otherwise the voltage is added too, e.g. "A",
                                        // "12.35 ms", "0.153 V".
                                        if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep && LineSeriesHelper.ShowAllSweepsInSweepMode)
                                        {
                                            annotation.Text = string.Format("{0}{1}{2:0.00} ms", annotation.Cursor.Tag, Environment.NewLine, signalPoint.Time);
                                        }
                                        else
                                        {
                                            annotation.Text = string.Format("{0}{1}{2:0.00} ms{3}{4:0.000} V", annotation.Cursor.Tag, Environment.NewLine, signalPoint.Time,
                                                Environment.NewLine, signalPoint.Voltage);
                                        }
                                    }
                                    RefreshShownSignals();
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
                // Marked handled only for tab changes so the event stops bubbling; grid selection
                // events are left unhandled.
                e.Handled = true;
            }
       }
       private void ShownSweepChanged(string shownSweep)
       {
            SignalLogger.WriteLog("Shown Sweep Changed command executed", LogLevel.Info);

            //For protecting the offset setting during method execution.
            SetBusyState(true);

            if (ChartModels != null)
            {
                // "All" and "Continuous" show every sweep; any other value names a single sweep.
                LineSeriesHelper.ShowAllSweepsInSweepMode = shownSweep == "All" || shownSweep == "Continuous";
                DataViewMode prev = LineSeriesHelper.DataViewMode;
                // A null selection counts as Continuous.
                if (shownSweep == "Continuous" || shownSweep == null)
                {
                    LineSeriesHelper.DataViewMode = DataViewMode.Continuous;
                }
                else if (LineSeriesHelper.DataViewMode != DataViewMode.Sweep)
                {
                    LineSeriesHelper.DataViewMode = DataViewMode.Sweep;
                }
                // Series are rebuilt only when the mode really changes; moving between single
                // sweeps in Sweep mode keeps them.
                if (prev != LineSeriesHelper.DataViewMode)
                {
                    CreateChartSeries();
                }
                
                AdjustCursorsAfterShownSweepChanged(ShownSweep);
                if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    AdjustSeriesAfterShownSweepChanged(ShownSweep);
                    DeleteCursorCommandCanExecute = (SelectedCursors.Count != 0) && (shownSweep == "All" || shownSweep == "Continuous" || shownSweep == "1");
                }
            }

            if (CurrentProject != null && _openedProjectsCacheData.ContainsKey(CurrentProject))
            {
                // The selection is stored in the project's cache entry only if that entry exists.
                _openedProjectsCacheData[CurrentProject].ShownSweep = ShownSweep;
            }
       }

       /// <summary>
       /// Core algorithm for identifying the largest signal y range and calculating the such Zoom delta value across all (alternatively the baseline aligned) signals.
       /// </summary>
       private void CalculateZoomDelta()
       {
            double largestHeight = 0d;
            // The excitation chart is left out. With no other charts the delta stays 0.
            foreach (var cm in ChartModels.Where(cm => cm.Name != Constants.ExcSignalName))
            {
                (double minY, double maxY, double baselineDCOffset) = GetChartModelYExtent(cm);

                // The largest height over all charts wins. For example, ranges of 0.80 and 1.234
                // give a ZoomDelta of 1.23 after rounding to two decimals.
                largestHeight = Math.Max(largestHeight, IsAlignedToBaseline ? baselineDCOffset : (maxY - minY));
            }
            ZoomDelta = Math.Round(largestHeight, 2);
       }

       /// <summary>
       /// Executes the Show All command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationHelpPaneContent) - tooltip: "Show All (Ctrl+F"
       /// </summary>
       /// <param name="fitXAxis"></param>
       private void ExecuteShowAllCommand(bool fitXAxis = false)
       {
            SignalLogger.WriteLog("Show All command executed", LogLevel.Info);
            SetBusyState(true);

            if (ChartModels == null)
                return;

            var sweepChartZoomAreas = new Dictionary<ChartModel, double>();
            if (ExtendedSignalCollection != null)
            {
                //AxisChanged event is off (only here, where it is also turned on again).
                _isAxisInternalChange = true;

                if (!IsAlignedToBaseline)
                {
                    //Calculate zoom areas
                    {
                        foreach (var cm in ChartModels.Where(cm => cm.Name != Constants.ExcSignalName))
                        {
                            (double minY, double maxY, double _) = GetChartModelYExtent(cm);
                            
                            // Dictionary.Add throws on a key already present, so no chart model
                            // may appear in both ChartModels and ThumbModels.
                            sweepChartZoomAreas.Add(cm, minY);
                        }

                        //Set "zoom to all" value to the thumbs.
                        foreach (var cm in ThumbModels)
                        {
                            (double minY, double maxY, double _) = GetChartModelYExtent(cm);
                           
                            sweepChartZoomAreas.Add(cm, minY);
                        }
                    }
                }

                //Set zoom areas to the sweepmodels.
                foreach (var cm in ChartModels.Where(cm => cm.Name != Constants.ExcSignalName).Union(ThumbModels))
                {
                    // With baseline alignment every chart starts at the shared _baselineDCOffset,
                    // and the dictionary is left empty. A minY of double.MaxValue leaves that
                    // chart's Y axis untouched.
                    var minY = IsAlignedToBaseline ? _baselineDCOffset : sweepChartZoomAreas[cm];
                    if(minY != double.MaxValue)
                    {
                        // Every chart gets the same height ZoomDelta, which keeps them comparable;
                        // minY -0.20 with delta 1.23 shows -0.20 to 1.03.
                        var maxY = minY + ZoomDelta;

                        ZoomChartModel(cm, minY, maxY);
                    }

                    if (fitXAxis)
                    {
                        // The X axis spans every sweep; 10000 samples at a 0.1 ms period give 0 to
                        // 1000.
                        if (cm.PlotModel.Axes.Where(a => a.Position == AxisPosition.Bottom).SingleOrDefault() is LinearAxis bottomAxis)
                            bottomAxis.Zoom(0 , ProjectHelper.NumberOfSamplesInAllSweeps * ProjectHelper.SamplingPeriod);
                    }
                }

                // The excitation chart is zoomed to its own extent rather than to ZoomDelta.
                var excChartModel = ChartModels.FirstOrDefault(cm => cm.Name == Constants.ExcSignalName);
                if (excChartModel != null)
                {
                    (double minY, double maxY, double dcOffset) = GetChartModelYExtent(excChartModel);

                    // A flat trace would give an axis of zero height, so its upper bound is set to
                    // 5.
                    if (minY == maxY)
                        maxY = 5;

                    ZoomChartModel(excChartModel, minY, maxY);

                    if (fitXAxis)
                    {
                        if (excChartModel.PlotModel.Axes.Where(a => a.Position == AxisPosition.Bottom).SingleOrDefault() is LinearAxis bottomAxis)
                            bottomAxis.Zoom(0 , ProjectHelper.NumberOfSamplesInAllSweeps * ProjectHelper.SamplingPeriod);
                    }
                }
                

                // Cleared before the refresh so that axis changes made by the user are handled
                // again.
                _isAxisInternalChange = false;
                RefreshShownSignals();
                RefreshThumbs();
            }
        }

        /// <summary>
        /// Core function for showing the FileOpenDialog, setting up and executing and awaiting the JobQueue based project load with the CancelWindow. - COMMON
        /// </summary>
        /// <param name="filePath"></param>
        private void ShowOpenFileDialogAndLoadProject(string filePath = null)
        {
            SignalLogger.WriteLog("Show Open File Dialog And Load Project command executed", LogLevel.Info);
            SetBusyState(true);

            bool? result;
            if (filePath is null)
            {
                var openFileDialog = new OpenFileDialog
                {
                    DefaultExt = ".phsw",
                    Filter = "Melletor Files (*.phsw)|*.phsw"
                };
                // Launch OpenFileDialog by calling ShowDialog method
                result = openFileDialog.ShowDialog();
                filePath = openFileDialog.FileName;
            }
            else
            {
                // A given path skips the dialog and is loaded directly.
                result = true;
            }
            // Test result.
            if (result ?? false)
            {
                Project loadedProject = null;
                Exception loadError = null;
                Thread loadThread = null;
                // Start background thread.
                loadThread = _backgroundThread = new Thread(new ThreadStart(() =>
                {
                    // Loads off the UI thread while the modal cancel window below keeps the UI
                    // waiting.
                    try { loadedProject = ProjectSerializer.Load(filePath); } catch (Exception ex) { loadError = ex; }
                    // A cancelled load runs to its end and is discarded; its window is already closed.
                    Application.Current.Dispatcher.Invoke(() => { if (_backgroundThread == loadThread) _infoWindow.Close(); });
                }))
                {
                    // As a background thread it does not keep the process alive when the
                    // application exits.
                    IsBackground = true
                };
                // Set the apartment state
                _backgroundThread.SetApartmentState(ApartmentState.STA);
                // Start the thread
                _backgroundThread.Start();

                _infoWindow = CreateCancelWindow();
                // Blocks until the cancel window is closed.
                _infoWindow.ShowDialog();
                if (_backgroundThread != loadThread)
                    return;
                if (loadError != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(loadError).Throw();
                AddProjectTab(loadedProject);
                // The state as shown (sweep-mode cursors replicated) is the unchanged state that
                // HasChanges compares with.
                loadedProject.SetSnapshotCode();
                FilePath = filePath;
            }
        }

       /// <summary>
       /// Executes the Update Offsets command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationHelpPaneContent) - tooltip: "Update Offsets"
       /// </summary>
       private void ExecuteUpdateOffsetsCommand()
       {
            SignalLogger.WriteLog("Update Offsets command executed", LogLevel.Info);

            //For protecting the offset setting during method execution.
            SetBusyState(true);

            // The new offsets are applied first so that the cursors re-created below use them.
            AOffset = AOffsetUIValue;
            DTOffset = DTOffsetUIValue;

            // Takes the earliest Baseline cursor and the earliest ROI cursor of sweep 1; there are at most
            // two.
            var staticCursors = CurrentProject.GetCursorBySweepNumberAndTag(1, StaticCursorTag.Baseline.ToString()).OrderBy(c => c.Time).Take(1).Union(CurrentProject.GetCursorBySweepNumberAndTag(1, StaticCursorTag.ROI.ToString()).OrderBy(c => c.Time).Take(1)).ToList();
            
            for (int i = 0; i < staticCursors.Count; i++)
            {
                // Time and tag are read before deletion and then used to add the cursor again with
                // the new offsets.
                double time = staticCursors[i].Time;
                string tag = staticCursors[i].Tag;
                DeleteCursor(staticCursors[i]);
                ExecuteAddCursorCommand(time, tag);
            }
       }

       
       
       /// <summary>
       /// Executes the Merge Sweeps command - COMMON
       /// Command for UI: - xmla:Ribbon.ApplicationMenu: "Merge Sweeps"
       /// </summary>
       private void ExecuteMergeSweepsCommand()
       {
            SignalLogger.WriteLog("Merge Sweeps command executed", LogLevel.Info);
            if (CurrentProject != null)
            {
                var sweepCount = CurrentProject.GetSweepCount();
                // A single sweep is left as it is.
                if (sweepCount > 1)
                {
                    SetBusyState(true);
                    
                    var mergedSweep = new Sweep { Name = "Sweep #1", StartTime = 0 };

                    List<string> signalsInProject = CurrentProject.GetAllSignalNames().ToList();
                    for (int si = 0; si < sweepCount; si++)
                    {
                        var currentSweep = CurrentProject.GetSweepByNumber(si);
                        for (int j = 0; j < CurrentProject.GetCountOfSignals(); j++)
                        {
                            string signalName = signalsInProject[j];
                            var currentSignal = currentSweep.GetSignalByName(signalName);
                            var mergedSignal = mergedSweep.GetSignalByName(signalName);
                            if (mergedSignal == null)
                            {
                                var msignal = new Signal { Name = signalName };
                                mergedSweep.AddSignal(msignal);
                                mergedSignal = msignal;
                            }
                            // Samples are appended in sweep order, so the merged signal is the
                            // sweeps laid end to end. Every sweep must hold every project signal
                            // with at least NumberOfSamplesInSweep points, otherwise the lookup or
                            // the point read fails. The raw samples are copied: the well's offset
                            // and gain are applied when the merged signal is read.
                            for (int k = 0; k < CurrentProject.NumberOfSamplesInSweep; k++)
                            {
                                mergedSignal.AddSignalPoint(currentSignal.GetVoltagePoints()[k]);
                            }
                        }
                    }
                    for (int i = sweepCount - 1; i >= 0; i--)
                    {
                        CurrentProject.RemoveSweep(CurrentProject.GetSweepByNumber(i));
                    }
                    CurrentProject.AddSweep(mergedSweep);
                    CurrentProject.AddSweepStartTime(0);
                    // Must come after the copy loop, which reads the per-sweep sample count; 3
                    // sweeps of 1000 samples give 3000.
                    CurrentProject.NumberOfSamplesInSweep *= sweepCount;

                    foreach (var cursor in CurrentProject.GetAllCursors())
                    {
                        // Only the sweep number changes; each cursor's Time stays as it was.
                        cursor.SweepNumber = 1;
                    }

                    UpdateWorkspaceAfterMergeSweepsCommand();
                }
            }
       }


       /// <summary>
       /// Executes the Show LPF Window Command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Show LPF Window"
       /// </summary>
       private void ExecuteShowLPFWindowCommand()
       {
            SignalLogger.WriteLog("Show LPF Window command executed", LogLevel.Info);
            var window = new LPFWindow(LPFWindowWidth)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            window.Closed += (object s, EventArgs e) =>
            {
                // An empty width leaves the filter as it is; series are rebuilt only for a changed
                // width, which is applied first (CreateChartSeries filters with LPFWindowWidth).
                if (window.LPFWidth != string.Empty)
                {
                    if (window.LPFWidth != LPFWindowWidth)
                    {
                        LPFWindowWidth = window.LPFWidth;
                        CreateChartSeries();
                    }
                }
            };
            window.ShowDialog();
       }

        /// <summary>
        /// Executes the Zoom Out command - COMMON
        /// Zoom Out command for each ChartModel.
        /// </summary>
        private void ExecuteZoomOutCommand()
        {
            SignalLogger.WriteLog("Zoom Out command executed", LogLevel.Info);

            SetBusyState(true);

            if (ChartModels == null)
                return;
            // Each chart zooms its own axes once (see SyncAxesAfterChartZoom).
            _isAxisInternalChange = true;
            foreach (var sweepModel in ChartModels)
            {
                OxyPlot.PlotCommands.ZoomOut.Execute(sweepModel.PlotModel.PlotView, Controller, new OxyKeyEventArgs());
            }
            SyncAxesAfterChartZoom();

            RefreshShownSignals();
       }

       /// <summary>
       /// Executes the Zoom In command - COMMON
       /// Zoom In command for each ChartModel.
       /// </summary>
       private void ExecuteZoomInCommand()
       {
            SignalLogger.WriteLog("Zoom In command executed", LogLevel.Info);

            SetBusyState(true);

            if (ChartModels == null)
                return;
            // Each chart zooms its own axes once (see SyncAxesAfterChartZoom).
            _isAxisInternalChange = true;
            foreach (var sweepModel in ChartModels)
            {
                OxyPlot.PlotCommands.ZoomIn.Execute(sweepModel.PlotModel.PlotView, Controller, new OxyKeyEventArgs());
            }
            SyncAxesAfterChartZoom();

            RefreshShownSignals();
       }

        /// <summary>
        /// The charts zoom with the axis hand-on off: handing every time-axis change on to the
        /// other charts would zoom their shared time axis once per chart. The thumbs then follow
        /// each chart's value axis and the first chart's time axis.
        /// </summary>
        private void SyncAxesAfterChartZoom()
        {
            _isAxisInternalChange = false;
            foreach (var sweepModel in ChartModels)
                Axis_VerticalAxisChanged(sweepModel.PlotModel.Axes.Single(a => a.Position == AxisPosition.Left), null);
            if (ChartModels.Count > 0)
                Axis_HorizontalAxisChanged(ChartModels[0].PlotModel.Axes.Single(a => a.Position == AxisPosition.Bottom), null);
        }

       
       /// <summary>
       /// Executes the Export Metadata command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Export Metadata"
       /// </summary>
       private void ExecuteExportMetadataCommand()
       {
            SignalLogger.WriteLog("Export Metadata command executed", LogLevel.Info);

            SetBusyState(true);
            if( CurrentProject is null || CurrentProject.Metadata == null)
                return;
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Comma Separated Value (*.csv)|*.csv",
                Title = "Export metadata as CSV",
                RestoreDirectory = true,
            };
            // The dialog result is not checked; a cancelled dialog leaves FileName empty, so
            // nothing is written.
            saveFileDialog.ShowDialog();
            if (saveFileDialog.FileName != "")
            {
                CSVUtils.WriteCSV(CurrentProject.Metadata, saveFileDialog.FileName);
            }
       }

       /// <summary>
       /// Executes the Add Metadata command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Add Metadata"
       /// </summary>
       private void ExecuteAddMetadataCommand()
       {
            SignalLogger.WriteLog("Add Metadata command executed", LogLevel.Info);

            var openFileDialog = new OpenFileDialog()
            {
                DefaultExt = ".csv",
                Filter = "Comma Separated Value (*.csv)|*.csv",
                Multiselect = false

            };
            if (openFileDialog.ShowDialog() ?? false)
            {
                string filename = openFileDialog.FileName;
                try
                {
                    // If reading fails, the previous metadata is kept.
                    CurrentProject.Metadata = CSVUtils.ReadCSV(filename);
                }
                catch (Exception ex)
                {
                    SignalLogger.WriteLog(ex, LogLevel.Error);
                    // Error showing the info window
                    InfoWindow infoWindow = new InfoWindow("Metadata File Format Error", "Metadata file format is invalid" + Environment.NewLine +
                        "Please check the file format.")
                    {
                        Owner = System.Windows.Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    infoWindow.ShowDialog();
                }
            }
            // Runs even when the dialog was cancelled.
            UpdateSignalsDataGridItemsSourceWithMetadata();
       }

       /// <summary>
       /// Executes the Show Acquisition Settings command - COMMON
       /// Command for UI: (xmla:Ribbon.ApplicationMenu) - tooltip: "Acquisition Settings"
       /// </summary>
       private void ExecuteShowAcquisitionSettingsCommand()
       {

            SignalLogger.WriteLog("Show Acquisition Settings command executed", LogLevel.Info);
            if (CurrentProject.AcqSettings != null)
            {
                //Set the project acquisition settings in the secondary window.
                var window = new AcquisitionSettingsWindow(CurrentProject.AcqSettings)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                window.ShowDialog();
            }
       }

       /// <summary>
       /// Executes the Eject Tray command - COMMON
       /// Opens or closes the well plate tray through the plate stage serial port.
       /// </summary>
       private void ExecuteEjectTrayCommand()
       {
            SignalLogger.WriteLog("Eject Tray command executed", LogLevel.Info);

            // A new port is opened for each press and closed again after the single write.
            using var serialPort = new SerialPort
            {
                PortName = Constants.PlateStageCOMPort,
                BaudRate = 9600,
                WriteTimeout = 500
            };
            try
            {
                serialPort.Open();
                // The command sent depends on the remembered tray state; the write throws
                // TimeoutException if it cannot finish within 500 ms.
                serialPort.Write(!_isTrayOpen ? "/Ae1R\r\n" : "/Ae6R\r\n");
                serialPort.Close();
                // The tray state lives only in this field and is not read back from the device. It
                // flips only after the write and close succeed, so after an error the next press
                // sends the same command again.
                _isTrayOpen = !_isTrayOpen;
            }
            catch (Exception ex)
            {
                SignalLogger.WriteLog(ex, LogLevel.Error);
                MessageBox.Show(ex.Message, "Hardware error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
       }

       /// <summary>
       /// Executes the Detect Signals - COMMON
       /// Command for UI: (xmla:RibbonToggleButton) - tooltip: "Detect Signals"
       /// </summary>
       private void ExecuteDetectSignalsCommand()
       {
            SignalLogger.WriteLog("Detect Signals command executed", LogLevel.Info);

            SetBusyState(true);

            //Save the signal visibility for the dialog
            HashSet<string> visibleSignals = new HashSet<string>(SignalCollection.Where(s => s.IsVisible).Select(s => s.Name));

            var window = new SignalDetectionWindow(CurrentProject, visibleSignals)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            bool? result = window.ShowDialog();
            // The detected cursors are analysed first, so the results grid is refreshed from the
            // new analysis.
            if (result.Value)
            {
                AnalyzeProjectInEventMode(window.Cursors);
                UpdateEventModeResultsDataGridItemsSource();
            }

       }

       /// <summary>
       /// Executes the Export To CSV - COMMON
       /// Command for UI: (xmla:RibbonButton) - tooltip: "Export To CSV"
       /// </summary>
       private void ExecuteExportToCSVCommand()
       {
            SignalLogger.WriteLog("Export To CSV command executed", LogLevel.Info);

            SetBusyState(true);

            if (CurrentProject is null)
                return;

            // Initialise the save dialog
            var window = new SignalExportSettingsWindow(Legend) {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (window.ShowDialog().Value)
            {
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    Title = "Export Melletor project to CSV",
                    RestoreDirectory = true,
                    FileName = Path.GetFileNameWithoutExtension(CurrentProject.Name)
                };

                // Show the dialog.
                bool? result = saveFileDialog.ShowDialog();
                if (result.HasValue && result.Value)
                {

                    // If the file name is not an empty string perform the actions
                    if (saveFileDialog.FileName != "")
                    {
                        SetBusyState(true);

                        // Make sure you saving the right project
                        Project proj = CurrentProject.IsOverlappedProject ? CurrentProject.GetOverlappedProject(window.SelectedProjectIndex) : CurrentProject;
                        
                        // This case can happen when the user want to the save as without open the project
                        if (proj.GetAllSweeps().Count > 0)
                        {
                            new ProjectSerializerCSV().WriteProject(proj.CreateDto(window.ExportFilteredSignal), saveFileDialog.FileName);
                            if (window.ExportAcqSettings)
                            {
                                // The settings go next to the CSV under the same name, e.g.
                                // "run1.csv" gives "run1.json".
                                File.WriteAllText(Path.ChangeExtension(saveFileDialog.FileName, ".json"), CurrentProject.AcqSettings);
                            }
                        }
                        else
                        {
                            MessageBox.Show("The project can't be exported, it contains zero sweeps.", "Save Changes", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        // FilePath then ends in .csv, so a later save through
                        // ExecuteSaveFileCommand opens the Save As dialog instead of writing
                        // directly.
                        FilePath = saveFileDialog.FileName;
                    }
                }
            }
       }
        #endregion

        #endregion
    }
}
