/*
 * Command handlers for the main window's view model, run from menu, toolbar and window events.
 * They cover opening log files, baseline alignment, the non-modal overlap dialogs, merging
 * projects, switching and closing project tabs, adding, deleting and retagging cursors, Excel
 * export and importing old settings. Open tabs live in _openedProjects, and each project's view
 * state is kept in _openedProjectsCacheData. That state is saved when its tab is deselected and
 * restored when the tab is selected again, with the application mode restored before everything
 * else. Cursor commands share SelectedCursors, the cursor details table and the Add command's
 * enabled state, which ExecuteCursorTagChangedCommand recomputes after each change.
 */
#define TRACE
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.Infrastructure;
using Melletor.IO.Domain;
using Melletor.IO.Serialization;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        #region Private methods: Command implementations

        /// <summary>
        /// Asks the acquisition library for the device log path. If the file exists, it opens in
        /// its associated program; otherwise a modal window, centered on the main window, names the
        /// path that was not found.
        /// </summary>
        private void ExecuteViewDeviceLogfileCommand()
        {
            var acq = new DataAcquisitionLibrary.AcquisitionDevice(false);
            var logFile = acq.GetAcqLogPath();

            if (File.Exists(logFile))
            {
                // Shell-executing a file path opens it in the program Windows associates with
                // its type.
                Process.Start(new ProcessStartInfo(logFile) { UseShellExecute = true });
            }
            else
            {
                InfoWindow infoWindow = new InfoWindow("Show Device Log failed", string.Format("{0} does not exist.", logFile))
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                infoWindow.ShowDialog();
            }
        }

        private void ExecuteViewLogfileCommand()
        {
            // The log path is %LOCALAPPDATA%\Melletor\Melletor.log.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melletor", "Melletor.log")) { UseShellExecute = true });
        }

        /// <summary>
        /// The toggle's checked state becomes IsAlignedToBaseline. AlignToBaseline then runs in
        /// both states with the stored offset and exclusion interval, and the plots are redrawn
        /// through ExecuteShowAllCommand(false).
        /// </summary>
        private void ExecuteAlignSignalsToBaselineCommand(RoutedEventArgs e)
        {
            var btn = e.Source as ToggleButton;
            IsAlignedToBaseline = btn.IsChecked.Value;
            ProjectHelper.AlignToBaseline(_baselineDCOffset, _baselineExclusionInterval);
            ExecuteShowAllCommand(false);
        }

        /// <summary>
        /// Both text fields are parsed with the invariant culture, so '.' is the decimal point;
        /// NumberStyles.Number also accepts a sign, surrounding whitespace and ',' thousands
        /// separators. If either parse fails, nothing changes: the fields keep their old values,
        /// nothing is redrawn and the settings are not saved.
        /// </summary>
        private void ExecuteApplyBaselineDCOffsetCommand()
        {
            double dcOffset;

            if (double.TryParse(BaselineDCOffsetTxt, NumberStyles.Number, CultureInfo.InvariantCulture, out dcOffset))
            {
                double exclInterval;

                if (double.TryParse(BaselineExclusionIntervalTxt, NumberStyles.Number, CultureInfo.InvariantCulture, out exclInterval))
                {
                    _baselineDCOffset = dcOffset;
                    _baselineExclusionInterval = exclInterval;
                    ProjectHelper.AlignToBaseline(_baselineDCOffset, _baselineExclusionInterval);
                    ExecuteShowAllCommand(false);

                    // The raw text is persisted rather than the parsed doubles, so the fields come
                    // back exactly as typed; this runs only after both values have parsed.
                    Melletor.Properties.Settings.Default.BaselineDCOffset = BaselineDCOffsetTxt;
                    Melletor.Properties.Settings.Default.BaselineExclusionInterval = BaselineExclusionIntervalTxt;
                    Melletor.Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Opens a non-modal dialog for the overlapped projects with the current plot colors. Every
        /// offset change it reports triggers RefreshAllWithDelay while the dialog stays open.
        /// </summary>
        private void ExecuteAdjustOverlapOffsetCommand()
        {
            //starts dialog for adjusting overlaps here.
            var overlappedProjects = CurrentProject.GetOverlappedProjects();
            var colors = PlotColors;
            OverlapOffsetWindow win = new OverlapOffsetWindow(overlappedProjects, colors)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.OverlapOffsetChangedEvent += RefreshAllWithDelay; 

            // The handler is detached on Closed, so the subscription lasts only as long as the
            // window.
            win.Closed += (object sender, EventArgs e) => win.OverlapOffsetChangedEvent -= RefreshAllWithDelay;
            win.Show();
        }

        /// <summary>
        /// Like the offset dialog, but the refresh depends on alignment. Aligned views refresh only
        /// the baseline-aligned waveforms, with 500 passed as the delay; other views get the full
        /// refresh.
        /// </summary>
        private void ExecuteAdjustOverlapScalingFactorCommand()
        {
            //starts non-modal dialog for adjusting overlapped projects scaling factor
            var overlappedProjects = CurrentProject.GetOverlappedProjects();
            var colors = PlotColors;
            OverlapScalingWindow win = new OverlapScalingWindow(overlappedProjects, colors)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The lambda is held in a local so that the very same delegate instance can be removed
            // on Closed.
            Action scalingFactorChanged = () =>
            {
                if (IsAlignedToBaseline)
                {
                    RefreshBaselineAlignedWaveformsWithDelay(500);
                }
                else
                {
                    RefreshAllWithDelay();
                }
            }; 
            win.ScalingFactorChangedEvent += scalingFactorChanged;

            win.Closed += (object sender, EventArgs e) => win.ScalingFactorChangedEvent -= scalingFactorChanged;
            win.Show();
        }

        /// <summary>
        /// Visible signals redraw at once, while the thumbnails are redrawn through
        /// RefreshThumbsWithDelay with 1000 as the delay.
        /// </summary>
        private void RefreshAllWithDelay()
        {
            RefreshShownSignals();
            RefreshThumbsWithDelay(1000);
        }

        /// <summary>
        /// The modal dialog lists the projects of every open tab. After it closes, a non-empty
        /// selection that passes VerifyOverlappedProjects becomes a new Project built from those
        /// projects, gets a unique name and its own tab, and enables closing.
        /// </summary>
        private void ExecuteMergeProjectsCommand()
        {
            MergeProjectsWindow mpw = new MergeProjectsWindow(OpenedProjects.Select(p => p.Project))
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mpw.ShowDialog();
            if (mpw.SelectedProjects.Count > 0)
            {
                var projectsAreOverlapped = VerifyOverlappedProjects(mpw.SelectedProjects);
                if (projectsAreOverlapped)
                {
                    var newName = GetAvailableName("Merged project");
                    Project project = new Project(mpw.SelectedProjects)
                    {
                        Name = newName
                    };

                    AddProjectTab(project);

                    // The project name stands in as FilePath, as for a tab opened with no cached
                    // path.
                    FilePath = project.Name;
                    CloseProjectCommandCanExecute = true;
                }

            }

        }

        /// <summary>
        /// Returns nameBase unchanged if no open project has that name; otherwise it appends " (n)"
        /// with the smallest n from 1 that is free. For example, with "Merged project" and "Merged
        /// project (1)" open, the result is "Merged project (2)". Names are compared with ==, so
        /// the match is exact and case-sensitive.
        /// </summary>
        private string GetAvailableName(string nameBase)
        {

            if (_openedProjects.FirstOrDefault(p => p.Name == nameBase) != null)
            {
                // postoji projekat sa tim imenom
                var i = 1;
                var newName = string.Format("{0} ({1})", nameBase, i);

                while (_openedProjects.FirstOrDefault(p => p.Name == newName) != null)
                {
                    i++;
                    newName = string.Format("{0} ({1})", nameBase, i);
                }

                nameBase = newName;
            }

            return nameBase;

        }

        /// <summary>
        /// Four checks run in order, and only the first mismatch is reported. Each requires that
        /// the projects yield exactly one distinct value for sampling period, samples per sweep,
        /// sweep count and signal names. The names are joined with commas in their listed order, so
        /// identical names in a different order fail. A single project always passes.
        /// </summary>
        private bool VerifyOverlappedProjects(List<Project> projects)
        {
            var message = string.Empty;


            if (projects.Select(p => p.SamplingPeriod).Distinct().Count() != 1)
            {
                message = "All projects must have the same sampling period.";
            }
            else if (projects.Select(p => p.NumberOfSamplesInSweep).Distinct().Count() != 1)
            {
                message = "All projects must have the same number of samples in a sweep.";
            }
            else if (projects.Select(p => p.GetSweepCount()).Distinct().Count() != 1)
            {
                message = "All projects must have the same number of sweeps.";
            }
            else if (projects.Select(p => string.Join(",", p.GetAllSignalNames())).Distinct().Count() != 1)
            {
                message = "All projects must have same signals defined.";
            }


            
                // Any message means a check failed. It is shown in a modal window 300 wide, and
                // the merge is refused.
                if(message != string.Empty)
                {
                    InfoWindow win = new InfoWindow("Selected projects are not compatible", message)
                    {
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Width = 300
                    };
                    win.ShowDialog();

                    return false;
                }
                else
                {
                    return true;
                }
            

        }

        /// <summary>
        /// The close button's DataContext is its ProjectTab, so this can close a project whose tab
        /// is not the current one.
        /// </summary>
        private void ExecuteCloseProjectFromToolbarCommand(RoutedEventArgs e)
        {
            var btn = e.Source as Button;
            var projTab = btn.DataContext as ProjectTab;

            ExecuteCloseProjectCommand(projTab.Project);
        }

        /// <summary>
        /// SelectionChanged for the project tabs. The tab that lost selection has its view state
        /// stored in its cache entry, which must already exist because the indexer read throws
        /// otherwise. Then the incoming tab's state is restored from the cache, or set to defaults
        /// on its first visit. The exclusion interval is not cached, so its current value carries
        /// over to every tab.
        /// </summary>
        private void ExecuteSelectedProjectChangedCommand(SelectionChangedEventArgs e)
        {
            if (e.RemovedItems.Count == 1)
            {
                ProjectTab pt = e.RemovedItems[0] as ProjectTab;
                // ToArray copies the current items, so later changes to the live collections leave
                // the cached snapshot as it was.
                _openedProjectsCacheData[pt.Project].ChartModels = ChartModels.ToArray();
                _openedProjectsCacheData[pt.Project].HiddenChartModels = HiddenChartModels.ToArray();
                _openedProjectsCacheData[pt.Project].ThumbModels = ThumbModels.ToArray();
                _openedProjectsCacheData[pt.Project].SweepModeAnnotations = LineSeriesHelper.SweepModeAnnotations;
                _openedProjectsCacheData[pt.Project].SelectedApplicationMode = SelectedApplicationMode;
                _openedProjectsCacheData[pt.Project].DataViewMode = LineSeriesHelper.DataViewMode;
                _openedProjectsCacheData[pt.Project].IsAlignedToBaseline = IsAlignedToBaseline;
                _openedProjectsCacheData[pt.Project].BaselineDcOffset = _baselineDCOffset;
                _openedProjectsCacheData[pt.Project].FilePath = FilePath;
                _openedProjectsCacheData[pt.Project].CursorDetailsDataGridItemSource = CursorDetailsDataGridItemSource;
                _openedProjectsCacheData[pt.Project].ResultsDataGridItemSource = ResultsDataGridItemSource;
                _openedProjectsCacheData[pt.Project].EventModeResultCollection = EventModeResultCollection;
                _openedProjectsCacheData[pt.Project].ExtendedSignalCollection = ExtendedSignalCollection;

                // Saving happens before the context is cleaned, so the cache holds the tab as it
                // was shown.
                CleanCurrentProjectContext();
            }

            if (e.AddedItems.Count == 1)
            {
                ProjectTab pt = e.AddedItems[0] as ProjectTab;
                CurrentProject = pt.Project;

                if (_openedProjectsCacheData.ContainsKey(CurrentProject))
                {
                    SelectedApplicationMode = _openedProjectsCacheData[CurrentProject].SelectedApplicationMode;  //we set this first, since this calls InitWorkspaceAfterProjectLoad, and some of the following
                                                                                                                 // properties update LineSeriesHelper (DataViewMode, ShowPeaks...) and need different plotting strategy in
                                                                                                                 // event or sweep mode. So, line series (and events) are created after that.
                    LineSeriesHelper.DataViewMode = _openedProjectsCacheData[CurrentProject].DataViewMode; 
                    IsAlignedToBaseline = _openedProjectsCacheData[CurrentProject].IsAlignedToBaseline;
                    _baselineDCOffset = _openedProjectsCacheData[CurrentProject].BaselineDcOffset;
                    FilePath = _openedProjectsCacheData[CurrentProject].FilePath;
                    CursorDetailsDataGridItemSource = _openedProjectsCacheData[CurrentProject].CursorDetailsDataGridItemSource;
                    ResultsDataGridItemSource = _openedProjectsCacheData[CurrentProject].ResultsDataGridItemSource;
                    EventModeResultCollection = _openedProjectsCacheData[CurrentProject].EventModeResultCollection;
                    ExtendedSignalCollection = _openedProjectsCacheData[CurrentProject].ExtendedSignalCollection;
                }
                else
                {
                    // First visit: there is no cache entry, so alignment is off and the project
                    // name serves as FilePath.
                    IsAlignedToBaseline = false;
                    FilePath = CurrentProject.Name;
                }

                // The workspace is initialized only after all restored values are in place, and
                // then alignment is applied with the current offset and interval.
                InitWorkspaceAfterProjectLoad();
                ProjectHelper.AlignToBaseline(_baselineDCOffset, _baselineExclusionInterval);
            }
        }

        /// <summary>
        /// Device initialization waits until the window content has rendered, because it opens a
        /// modal status dialog owned by the main window.
        /// </summary>
        private void ExecuteWindowContentRenderedCommand()
        {
            InitializeAcquisitionDevice();
        }

        /// <summary>
        /// Works out which plots fit the scroll viewport. With VerticalOffset 450 and PlotHeight
        /// 200, the first plot index is floor(2.25) = 2. With ViewportHeight 500, Math.Round(2.5)
        /// gives 2 under its default round-half-to-even, plus one extra, so 3 plots. The visible
        /// signals, ordered by Order, then skip 2 and take 3.
        /// </summary>
        private void ExecuteWindowLoadedCommand(ScrollViewer scrollViewer)
        {
            if (CurrentProject != null)
            {
                ContinuousInitialPlotNumber = (int)Math.Floor(scrollViewer.VerticalOffset / PlotHeight);
                NumberOfChartsToPlot = (int)Math.Round(scrollViewer.ViewportHeight / PlotHeight) + 1; //extra plot is added

                LineSeriesHelper.SignalsToShow = SignalCollection.Where(signal => signal.IsVisible).OrderBy(signal => signal.Order)
                                                                .Select(signal => signal.Name).Skip(ContinuousInitialPlotNumber).Take(NumberOfChartsToPlot).ToList();
                RefreshShownSignals();
            }
        }

        /// <summary>
        /// ShowDialog blocks until the status window closes. The temperature sensor is initialized
        /// only after that, and then IsDemoMode is raised so bindings read its new value.
        /// </summary>
        private void InitializeAcquisitionDevice()
        {
            InitializationStatusWindow win = new InitializationStatusWindow
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.ShowDialog();
            InitTemperatureSensor();

            OnPropertyChanged("IsDemoMode");
        }

        /// <summary>
        /// Adds a cursor and makes it the only selected one. The loop counts the sweep start times
        /// at or before the position and stops at the first later one, which gives a 1-based sweep
        /// number. For example, starts [0, 100, 200] and position 150 give sweep 2, while a
        /// position before the first start gives 0.
        /// </summary>
        private void ExecuteAddCursorCommand(double newCursorPosition, string newCursorTag)
        {
            SignalLogger.WriteLog("Add Cursor command executed");
            SetBusyState();

            var currentSweepIndex = 0;

            foreach (var sweepStartTime in ProjectHelper.SweepStartTimes)
            {
                if (newCursorPosition >= sweepStartTime) //gets the right sweep for the new cursor
                {
                    currentSweepIndex++;
                }
                else
                    break;
            }

            // Baseline and ROI cursors may only be placed in sweep 1. The error returns before the
            // busy state is cleared by anything here and before any cursor is created.
            if (currentSweepIndex != 1 && (newCursorTag == StaticCursorTag.Baseline.ToString() || newCursorTag == StaticCursorTag.ROI.ToString())) //if its the first one,its already added
            {
                MessageBox.Show("Cursor with this tag is only allowed in the first sweep", "An error occured when adding new cursor", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Static tags are copied into every sweep before this sweep's own cursor is created.
            if (newCursorTag == StaticCursorTag.Baseline.ToString() || newCursorTag == StaticCursorTag.ROI.ToString())
            {
                ReplicateStaticCursorInAllSweeps(newCursorPosition, newCursorTag);
            }

            var newCursor = CreateNewCursor(newCursorTag, newCursorPosition, currentSweepIndex, true);

            // The flag is true only while the selection below is changed by code.
            _internalCursorOperation = true;


            // Every previous cursor is deselected first, so SelectedCursors ends with just the new
            // cursor.
            foreach (var c in SelectedCursors)
            {
                ToggleCursorSelection(c, false);
            }
            SelectedCursors.Clear();
            ToggleCursorSelection(newCursor, true);
            SelectedCursors.Add(newCursor);

            _internalCursorOperation = false;

            DeleteCursorCommandCanExecute = true;
            OnPropertyChanged("SelectedCursors");

            RefreshShownSignals();
            
            // Recomputes whether Add is allowed. For example, after a Baseline cursor exists,
            // another Baseline add is disabled.
            ExecuteCursorTagChangedCommand();
        }

        /// <summary>
        /// The loop runs over a ToList copy, so it stays valid if DeleteCursor changes
        /// SelectedCursors. After the loop nothing is selected, so Delete is disabled.
        /// </summary>
        private void ExecuteDeleteCursorCommand()
        {
            SignalLogger.WriteLog("Delete Cursor command executed");
            SetBusyState();

            foreach (var selectedCursor in SelectedCursors.ToList())
            {
                DeleteCursor(selectedCursor);
            }
            OnPropertyChanged("SelectedCursors");

            RefreshShownSignals();

            DeleteCursorCommandCanExecute = false;
            ExecuteCursorTagChangedCommand();
        }

        /// <summary>
        /// Retags every selected cursor to UpdatedCursorTag. There are three cases. Static to
        /// static retags every cursor in the project that has the old tag. Static to custom keeps
        /// only this cursor and deletes its copies in all sweeps. Custom to any tag retags just
        /// this cursor, and copies it to every sweep if the new tag is static. Rows.Find looks the
        /// row up by CursorID, so each retagged cursor needs a row in the details table.
        /// </summary>
        private void ExecuteUpdateCursorCommand()
        {
            SignalLogger.WriteLog("Update Cursor command executed");
            SetBusyState();

            foreach (var cursor in SelectedCursors)
            {
                var oldTag = cursor.Tag;

                if (cursor.Tag == StaticCursorTag.Baseline.ToString() || cursor.Tag == StaticCursorTag.ROI.ToString())
                {
                    //ako se updateuje static cursor onda razlikujemo dva slucaja
                    //1. staticcursortag
                    //2. custom cursortag
                    if (UpdatedCursorTag == StaticCursorTag.Baseline.ToString() || UpdatedCursorTag == StaticCursorTag.ROI.ToString())
                    {
                        //ovde menjamo samo tag i primecujemo izmene u svakoj sweep

                        var cursorsWithMatchingTag = CurrentProject.GetAllCursors().Where(cur => cur.Tag == oldTag);
                        foreach (var item in cursorsWithMatchingTag)
                        {
                            item.Tag = UpdatedCursorTag;
                            CursorDetailsDataGridItemSource.Rows.Find(item.CursorID)["Tag"] = item.Tag;
                        }
                    }
                    else
                    {
                        //ovde brisemo ostale cursors na istom mestu i primecujemo izmenu samo u tom sweep. znaci odsecemo od trenutnog
                        // The cursor is renamed first: deleting a static cursor removes every
                        // cursor and line that still carries its tag.
                        cursor.Tag = UpdatedCursorTag;
                        // Sweep numbers run from 1 to the sweep count inclusive.
                        for (int i = 1; i <= CurrentProject.GetSweepCount(); i++)
                        {
                            // The copies to delete are listed before any deletion, and the renamed
                            // cursor itself is excluded.
                            var cursorsToDelete = CurrentProject.GetCursorBySweepNumberAndTag(i, oldTag).Where(cc => cc!=cursor).ToList();
                            for (var j = 0; j < cursorsToDelete.Count; j++)
                                DeleteCursor(cursorsToDelete[j]);
                        }
                        CursorDetailsDataGridItemSource.Rows.Find(cursor.CursorID)["Tag"] = cursor.Tag;
                    }
                }
                else
                {
                    cursor.Tag = UpdatedCursorTag;
                    CursorDetailsDataGridItemSource.Rows.Find(cursor.CursorID)["Tag"] = cursor.Tag;
                    if (UpdatedCursorTag == StaticCursorTag.Baseline.ToString() || UpdatedCursorTag == StaticCursorTag.ROI.ToString())
                    {
                        ReplicateStaticCursorInAllSweeps(cursor.Time, cursor.Tag);
                    }
                }
            }

            OnPropertyChanged("CursorDetailsDataGridItemSource");

            // Each chart's cursor annotations are repositioned and relabeled from their cursors.
            if (ChartModels != null)
            {
                foreach (ChartModel pm in ChartModels)
                {


                    var selectedAnnotations = pm.PlotModel.Annotations.OfType<MovableLineAnnotation>();
                    foreach (MovableLineAnnotation ann in selectedAnnotations)
                    {
                        // In the sweep view annotation X is relative to the sweep: the absolute
                        // cursor time minus the start of its sweep, with SweepNumber 1-based. For
                        // example, time 250 in sweep 3 starting at 200 gives X = 50. The
                        // continuous view keeps the absolute time, as AddCursorToView does.
                        ann.X = ann.Cursor.Time;
                        if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep)
                            ann.X -= ProjectHelper.SweepStartTimes[ann.Cursor.SweepNumber - 1];
                        // The label reads the first series at the annotation's X.
                        var signalPoint = LineSeriesHelper.GetSignalPoint(ann.X, pm.PlotModel.Series[0] as MelletorLineSeries);
                    
                        // With all sweeps overlaid, the label shows the tag and the time to two
                        // decimals. Otherwise it also shows the voltage to three decimals, for
                        // example "ROI", "12.50 ms", "0.123 V" on three lines.
                        if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep && LineSeriesHelper.ShowAllSweepsInSweepMode)
                        {
                            ann.Text = string.Format("{0}{1}{2:0.00} ms", ann.Cursor.Tag, Environment.NewLine, signalPoint.Time);
                        }
                        else
                        {
                            ann.Text = string.Format("{0}{1}{2:0.00} ms{3}{4:0.000} V", ann.Cursor.Tag, Environment.NewLine, signalPoint.Time, Environment.NewLine, signalPoint.Voltage);
                        }
                    }

                    // Removing and re-adding the Lead annotations moves them to the end of the
                    // list, and OxyPlot draws later annotations over earlier ones. ToList is
                    // needed because the collection changes during the loop.
                    foreach (var ann in pm.PlotModel.Annotations.OfType<MovableLineAnnotation>().Where(ann => ann.Lead).ToList())
                    {
                        pm.PlotModel.Annotations.Remove(ann);
                        pm.PlotModel.Annotations.Add(ann);
                    }

                    RefreshShownSignals();
                }
            }

        }

        /// <summary>
        /// Recomputes whether Add is enabled for NewCursorTag and CursorTime. Choosing Baseline or
        /// ROI resets the time to its stored default. That tag is then allowed only with an open
        /// project, no cursor with that tag yet, at least one sweep, and a time no later than the
        /// end of the first sweep. Other tags need only a time within the last sweep. Given sweep
        /// ends [100, 200, 300], a custom tag at 250 is enabled, but ROI at 250 is not. The
        /// &amp;&amp; order reads SweepEndTimes only when sweeps exist. double.Parse uses the
        /// current culture and throws on text that is not a number.
        /// </summary>
        private void ExecuteCursorTagChangedCommand()
        {
            SignalLogger.WriteLog("Cursor Tag Changed command executed");
            if (CursorTime != null)
            {
                if (NewCursorTag == StaticCursorTag.Baseline.ToString())
                {
                    CursorTime = Melletor.Properties.Settings.Default.DefaultBaseCursorTime;
                    AddCursorCommandCanExecute = CurrentProject != null ? (CurrentProject.GetCursorCountByTag(StaticCursorTag.Baseline.ToString()) == 0 && ProjectHelper.CountOfSweeps > 0 && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[0]) : false;
                }
                else if (NewCursorTag == StaticCursorTag.ROI.ToString())
                {
                    CursorTime = Melletor.Properties.Settings.Default.DefaultROICursorTime;
                    AddCursorCommandCanExecute = CurrentProject != null ? (CurrentProject.GetCursorCountByTag(StaticCursorTag.ROI.ToString()) == 0 && ProjectHelper.CountOfSweeps > 0 && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[0]) : false;
                }
                else
                {
                    AddCursorCommandCanExecute = ProjectHelper.CountOfSweeps > 0 && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[ProjectHelper.CountOfSweeps - 1];
                }

                AddCursorCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Writes the visible signals' results to an .xlsx file. The dialog suggests the project
        /// name without its extension. A cancelled dialog or an empty name ends the command, and an
        /// existing file at that path is deleted before writing. Any exception is logged and shown
        /// in a message box.
        /// </summary>
        private void ExecutePublishExcelReportCommand()
        {
            SignalLogger.WriteLog("Publish Excel Report command executed");
            SetBusyState();
            
            try
            {
                SaveFileDialog dialog = new SaveFileDialog()
                {
                     Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                     Title = "Export as Excel file",
                     RestoreDirectory = true
                    
                }; 
                dialog.FileName = Path.GetFileNameWithoutExtension(CurrentProject.Name);
                string savedDialogFilename = string.Empty;
                if (dialog.ShowDialog() == true)
                    if (dialog.FileName != "")
                    {
                        savedDialogFilename = dialog.FileName;
                    }
                if (savedDialogFilename == string.Empty)
                {
                    return;
                }
                var file = new FileInfo(savedDialogFilename);
                if (file.Exists)
                {
                    file.Delete();
                }

                // Distinct keeps each visible signal name once, even if several visible entries
                // share it.
                var selectedSignalNames = SignalCollection.Where(sc => sc.IsVisible).Select(vis => vis.Name).Distinct().ToList();
                // Sweep mode writes measurements collected for those signals, while event mode
                // writes only the event results whose Name is among them.
                if(Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    var measurements = CollectSweepModeMeasurements(selectedSignalNames);
                    ExcelOpenWriter writer = new ExcelOpenWriter(measurements, CurrentProject.Metadata, file);
                }
                else
                {
                    EventModeResultCollection listToSave= new EventModeResultCollection();
                    foreach(var res in EventModeResultCollection)
                    {
                        if(selectedSignalNames.Contains(res.Name))
                        {
                            listToSave.Add(res);
                        }
                    }
                    ExcelOpenWriter writer = new ExcelOpenWriter(listToSave, CurrentProject.Metadata, file);

                }
            }
            catch (Exception ex)
            {
                SignalLogger.WriteLog(ex, LogLevel.Error);
                MessageBox.Show(ex.Message, "Excel Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Any exception from SettingsLoader.Init is reported as no old settings found, whatever
        /// its cause. On success the user is asked to restart.
        /// </summary>
        private void ExecuteImportOldSettingsCommand()
        {
            SignalLogger.WriteLog("Import Old Settings command executed");
            SetBusyState();
            
            try
            {
                Tools.SettingsLoader.Init();

                InfoWindow infoWindow = new InfoWindow("Old settings successfully loaded", "Please restart the application.")
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                infoWindow.ShowDialog();

            }
            catch (Exception)
            {
                InfoWindow infoWindow = new InfoWindow("Settings are not updated", "Old settings that can be loaded were not found on this computer.")
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                infoWindow.ShowDialog();
            }
        }

        private void ExecuteExitApplicationCommand()
        {
            SignalLogger.WriteLog("Application closed");
            // The log entry is written before the main window is closed.
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Closes the current project again and again until none is left; each close makes the
        /// first remaining tab current. Unchanged projects, and all of them after No to All, close
        /// without a prompt. Cancel stops the loop and leaves the remaining projects open.
        /// SetSnapshotCode runs before each close that skips saving, so that the close command's
        /// own HasChanges check does not ask the user a second time.
        /// </summary>
        private void ExecuteCloseAllProjectsCommand()
        {
            bool applyNoToAll = false;

            while (CurrentProject != null)
            {
                if (applyNoToAll || !CurrentProject.HasChanges())
                {
                    CurrentProject.SetSnapshotCode();
                    ExecuteCloseProjectCommand();
                    continue;
                }

                var result = NoToAllMessageBox.Show("Save Changes", "Do you want to save changes made to the project?", System.Windows.Application.Current.MainWindow);
                switch (result)
                {
                    case NoToAllMessageBox.ResultType.Cancel:
                        return;

                    case NoToAllMessageBox.ResultType.Yes:
                        // Yes saves to FilePath, the current project's path, before that project
                        // closes.
                        ExecuteSaveFileCommand(FilePath);
                        break;

                    case NoToAllMessageBox.ResultType.NoToAll:
                        applyNoToAll = true;
                        //to avoid containing this in If condition of applyNoToAll or HasChanges, HasChanges should be evaluated only in loop
                        CurrentProject.SetSnapshotCode();
                        break;
                    // Plain No marks the project as unchanged for this close only, and the next
                    // project is asked again.
                    default:
                        CurrentProject.SetSnapshotCode();
                        break;
                }

                ExecuteCloseProjectCommand();
            }
        }

        /// <summary>
        /// Closes the given project, or the current one when none is given, and does nothing if
        /// both are null. Only projects with at least one sweep and unsaved changes prompt. Yes
        /// saves to the resolved path, Cancel keeps the project open, and No closes it without
        /// saving. Its tab and cache entry are then removed.
        /// </summary>
        private void ExecuteCloseProjectCommand(Project project = null)
        {
            if (project == null)
            {
                project = CurrentProject;
            }

            // The shown project's path is FilePath; the cache holds it only from the last tab change.
            var filePath = project == CurrentProject ? FilePath : _openedProjectsCacheData.ContainsKey(project) ? _openedProjectsCacheData[project].FilePath : null;

            if (project != null)
            {
                SignalLogger.WriteLog("Close Project command executed");
                if (project != null && project.GetSweepCount() > 0)
                {
                    if (project.HasChanges())
                    {
                        MessageBoxResult res = MessageBox.Show("Do you want to save changes made to the document?", "Save Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (res == MessageBoxResult.Yes)
                        {
                            ExecuteSaveFileCommand(filePath, project);
                        }
                        else if (res == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }
                }
                // Single throws unless exactly one tab holds the project.
                _openedProjects.Remove(_openedProjects.Single(op => op.Project == project));

                _openedProjectsCacheData.Remove(project);

                // Closing the shown project cleans the workspace and makes the first remaining tab
                // current, not the closed tab's neighbor. When no tab is left, the workspace shows
                // as empty.
                if (project == CurrentProject)
                {
                    CleanCurrentProjectContext();
                    if( _openedProjects.Count > 0)
                    {
                        CurrentProjectTab = _openedProjects.First();
                    }
                    else
                    {
                        CurrentProject = null;
                        FilePath = "Empty workspace";
                    }
                }
            }
        }
        #endregion
    }
}
