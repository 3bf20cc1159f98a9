/*
 * Builds and wires up the main view-model of the desktop app: its construction order, saved
 * settings, commands, plot controllers, chart collections and default colors. The constructor
 * installs a handler for dispatcher exceptions, then runs settings import, command creation, state
 * initialization and messenger registration, in that order. It also holds the temperature setpoint
 * helpers that read from and write to `_tc` and `_tcAux`, and a few command handlers for time
 * scale, project splitting and the low-pass window. State is shared through partial-class
 * properties, `Settings.Default`, `Constants`, `ProjectHelper` and `LineSeriesHelper`.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JsonFx.Json;
using Microsoft.WindowsAPICodePack.Dialogs;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Globalization;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.Infrastructure;
using Melletor.Messages;
using Melletor.Tools.Extensions;
using Melletor.ViewModel;
using Melletor.Properties;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls;
using Melletor.IO;
using Constants = Melletor.Common.Constants;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Point = OxyPlot.DataPoint;
using PointAnnotation = OxyPlot.Annotations.PointAnnotation;
using System.Threading;
using System.Windows.Controls.Ribbon;
using OxyPlot.Annotations;
using System.Windows.Shapes;
using System.Windows.Threading;
using Melletor.IO.Serialization;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the setpoint reported by `_tc`, or 37 when `_tc` is null, or NaN when reading
        /// fails. When `_tcAux` is also present, its setpoint is read only for comparison. A
        /// mismatch is logged but never changes the returned value.
        /// </summary>
        private double ReadSetpointTemperature()
        {
            double temp;

            if (_tc != null)
            {
                try
                {
                    temp = _tc.GetTemperatureSetpoint();
                    if (_tcAux != null)
                    {
                        double auxTemp = _tcAux.GetTemperatureSetpoint();
                        // Exact floating-point comparison: 37.0 against 37.5 logs an error, and so
                        // would two values that differ only in a late decimal place.
                        if (auxTemp != temp)
                            SignalLogger.WriteLog("Setpoint on aux. controller doesn't match: " + auxTemp.ToString(), LogLevel.Error);
                    }
                }
                catch (Exception e)
                {
                    // NaN tells callers that the read failed. Any exception from either
                    // controller, including the aux one, lands here, so an aux failure also
                    // discards the main setpoint.
                    temp = double.NaN;
                    SignalLogger.WriteLog(e, LogLevel.Error);
                }
            }
            else
            {
                temp = 37;
            }
            return temp;
        }

        /// <summary>
        /// Yields false both when `_tc` is null and when `GetEnable` throws. A caller therefore
        /// can't tell "disabled" apart from "unavailable" by the result alone.
        /// </summary>
        private bool ReadIsEnabled()
        {
            bool isEnabled = false;
            if (_tc != null)
            {
                try
                {
                    isEnabled = _tc.GetEnable();
                }
                catch (Exception e)
                {
                    SignalLogger.WriteLog(e, LogLevel.Error);
                }
            }
            return isEnabled;
        }

        /// <summary>
        /// Applies the text-box setpoint to the main and aux controllers independently. An
        /// exception from one is logged and doesn't stop the other. Text that doesn't parse leaves
        /// everything untouched.
        /// </summary>
        private void ExecuteApplyTemperatureSetpointCommand()
        {
            double setpoint;

            // Parses with the current culture, unlike the baseline values further down, which use
            // the invariant culture. "37,5" is therefore read differently depending on the system
            // locale.
            if (double.TryParse(SetpointTemperatureTxt, out setpoint))
            {
                if (_tc != null)
                {
                    try
                    {
                        _tc.SetTemperatureSetpoint(setpoint);
                        SignalLogger.WriteLog("Setpoint established: " + setpoint.ToString(), LogLevel.Info);
                    }
                    catch (Exception e)
                    {
                        SignalLogger.WriteLog(e, LogLevel.Error);
                    }
                }

                if (_tcAux != null)
                {
                    try
                    {
                        _tcAux.SetTemperatureSetpoint(setpoint);
                        SignalLogger.WriteLog("Aux setpoint established: " + setpoint.ToString(), LogLevel.Info);
                    }
                    catch (Exception e)
                    {
                        SignalLogger.WriteLog(e, LogLevel.Error);
                    }
                }

                // Store the new value in a variable in the GUI section of the ViewModel
                SetpointTemperature = setpoint;
            }
        }

        #region Fields
        /// <summary>
        /// These two instances are the values the Event and Sweep mode commands assign to
        /// `SelectedApplicationMode`.
        /// </summary>
        private readonly BindableKeyValue EventMode = new BindableKeyValue("Event Mode", "Capture spontaneous changes");
        private readonly BindableKeyValue SweepMode = new BindableKeyValue("Sweep Mode", "Capture  changes evoked by periodic light pulses");
        private double _currentTemperature = 0;
        private double _setpointTemperature = 0;
        private Visibility _loadingDataPopupVisibility = Visibility.Visible;
        private string _shownSweep = "Continuous";
        /// <summary>
        /// The doubled braces in the interpolated string leave single braces, giving an OxyPlot
        /// tracker format. For a line series, placeholder 2 is the X value and placeholder 4 is the
        /// Y value. X 1.23456789 shows as "1.2346 s" and Y 0.1234567 as "0.12346 V", each on its
        /// own line.
        /// </summary>
        private readonly string _trackerFormatString = $"{{2:0.####}} s{Environment.NewLine}{{4:0.#####}} V";
        private int _continuousInitialPlotNumber = 0, _continuousLastPlotNumber = 0, _numberOfChartsToPlot = 0;
        /// <summary>
        /// Fixed lookup from integer keys -1 through 9 to annotation colors. Key -1 maps to gray.
        /// </summary>
        private readonly Dictionary<int, OxyColor> _annotationColors = new Dictionary<int, OxyColor>
        {
            { -1, OxyColors.Gray },
            { 0, OxyColors.Blue },
            { 1, OxyColors.Green },
            { 2, OxyColors.Yellow },
            { 3, OxyColors.Violet },
            { 4, OxyColors.Orange },
            { 5, OxyColors.DodgerBlue },
            { 6, OxyColors.Azure },
            { 7, OxyColors.Salmon },
            { 8, OxyColors.Thistle },
            { 9, OxyColors.Teal },
        };
        private double _statusbarZoomLevel = 0;
        private double _progressbarValue = 0;
        private Task? _refreshThumbsDelayTask = null;
        private CancellationTokenSource? _refreshThumbsDelayTaskCancellationTokenSource = null;
        private Task? _refreshWaveformsDelayTask = null;
        private CancellationTokenSource? _refreshWaveformsDelayTaskCancellationTokenSource = null;
        private double _zoomDelta = 0;
        private Stopwatch _acquisitionStopwatch = new Stopwatch();
        private bool _followLatestSamplesDuringAcquisition = true;
        private double _baselineDCOffset = 0;
        private double _baselineExclusionInterval = 0;
        #endregion

        public MainViewModel()
        {

            if (Application.Current != null)
            {
                // Logs any exception that reaches the WPF dispatcher and hides the loading popup
                // so it doesn't stay over the window. It then shows a modal info dialog centred on
                // the main window.
                Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler((s, exc) =>
                {
                    SignalLogger.WriteLog(exc.Exception, LogLevel.Error);
                    if (this.LoadingDataPopupVisibility == Visibility.Visible)
                    {
                        this.LoadingDataPopupVisibility = Visibility.Collapsed;
                    }
                    var window = new InfoWindow("An unhandled exception occured", "Please check the application log for more info.")
                    {
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    window.ShowDialog();
                    // Marking the exception handled stops WPF from ending the application after an
                    // unhandled dispatcher exception.
                    exc.Handled = true;
                });
            }

            SetBusyState(true);

            // Settings are imported first so that `CustomInitialization` reads the values copied
            // from the registry rather than stale local ones.
            InitializeApplicationSettings();
            // Commands are created before the state they query is set up. Their CanExecute
            // delegates are only evaluated later, when the UI asks.
            InitializeCommands();
            CustomInitialization();

            InitializeMessenger();
        }

        /// <summary>
        /// Read all settings stored in registry and overwrite files saved in user localappdata (which are renamewd during upgrade).
        /// </summary>
        private void InitializeApplicationSettings()
        {
            RegistryPersister extractor = new RegistryPersister();
            var settings = extractor.ApplicationSettings();
            foreach (var setting in settings)
            {
                // Registry entries whose key has no matching property in `Settings` are silently
                // skipped.
                var settingProperty = Settings.Default.Properties[setting.Key];
                if (settingProperty != null)
                {
                    try
                    {
                        // Converts the stored value to the property's declared type. For an int
                        // property, "42" becomes 42.
                        object valueToSave = Convert.ChangeType(setting.Value, settingProperty.PropertyType);
                        Settings.Default[setting.Key] = valueToSave;
                    }
                    catch
                    {
                        // A value that can't be converted, such as "abc" for an int property, is
                        // replaced by a default value for that property type instead of aborting
                        // the import.
                        Settings.Default[setting.Key] = ServiceStack.AutoMappingUtils.GetDefaultValue(settingProperty.PropertyType);
                    }
                }
            }

            // One save after the loop persists all imported values together.
            Settings.Default.Save();
        }

        private void CustomInitialization()
        {
            _openedProjects = new ObservableCollection<ProjectTab>();
            _openedProjectsCacheData = new Dictionary<Project, TabCache>();
            ZoomDelta = Settings.Default.ZoomDelta;
            LPFWindowWidth = Settings.Default.LPFWindowWidth;
            // The UI value starts equal to the applied width. Later edits stay staged in the UI
            // value until `ExecuteApplyLPFWindowChangeCommand` copies them over.
            LPFWindowWidthUIValue = LPFWindowWidth;
            IsCursorInfoBoxVisible = Settings.Default.CursorInfoBoxVisibility;
            LoadingDataPopupVisibility = Visibility.Collapsed;
            // Replaces the shared annotation-to-plot map with an empty one, dropping any entries
            // held in the static helper.
            LineSeriesHelper.SweepModeAnnotations = new Dictionary<MovableLineAnnotation, PlotModel>();

            Legend = new ObservableCollection<ProjectLegend>();

            BaselineDCOffsetTxt = Settings.Default.BaselineDCOffset;
            _baselineDCOffset = 0;
            double bDCOffset;
            // Invariant culture with `NumberStyles.Number` accepts "0.5" as 0.5. Because thousands
            // separators are allowed, "0,5" parses as 5. Text that doesn't parse leaves the
            // working offset at 0 while the text property keeps the stored string.
            if (double.TryParse(BaselineDCOffsetTxt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out bDCOffset))
            {
                _baselineDCOffset = bDCOffset;
            }

            BaselineExclusionIntervalTxt = Settings.Default.BaselineExclusionInterval;
            _baselineExclusionInterval = 0;
            double beInterval;
            // Parsed the same way as the DC offset: invariant culture, with a comma read as a
            // group separator and a fallback of 0.
            if (double.TryParse(BaselineExclusionIntervalTxt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out beInterval))
            {
                _baselineExclusionInterval = beInterval;
            }

            // Loads the well plate configuration before cursor tags and plot controllers are set
            // up.
            InitializeWellPlate();

            CursorTagStore.UpdateCursorTags();
            // `CursorTags` refers to the store's own collection after the refresh, not to a
            // separate list.
            CursorTags = CursorTagStore.Tags;

            InitBindingsController();

            FilePath = "Empty workspace";
            CursorDetailsDataGridSelectedItems = new ObservableCollection<object>();
            SignalDataGridSelectedItems = new ObservableCollection<object>();
            SelectedCursors = new List<Melletor.Common.Domain.Cursor>();
            StatusbarZoomLevel = 100;
            // The main plot height follows the status-bar zoom level at three pixels per percent:
            // 100 gives 300.
            PlotHeight = StatusbarZoomLevel * 3;
            ThumbsPlotHeight = 100;
            OnPropertyChanged(nameof(PlotHeight));
            OnPropertyChanged(nameof(ThumbsPlotHeight));

            // 250 ms one-shot timer. Its tick handler stops it, so each Start produces at most one
            // tick.
            _scrollTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 0, 250)
            };
            _scrollTimer.Tick += ScrollTimer_Tick;


            NewCursorTag = CursorTags.FirstOrDefault();
            // A missing tag list is logged as fatal but not thrown. Initialization continues with
            // `NewCursorTag` left null.
            if (NewCursorTag is null)
            {
                Exception ex = new Exception("Fatal Error. Cursor tags do not exist.");
                SignalLogger.WriteLog(ex, LogLevel.Error);
            }
            CursorTime = Settings.Default.DefaultBaseCursorTime;

            IsRegistrationHashMarkVisible = false;
            IsCursorInfoBoxVisible = true;
            IsDTOffsetValueSynced = true;
            IsAOffsetValueSynced = true;
            IsPWThresholdValueSynced = true;
            IsLPFWindowWidthValueSynced = true;

            var appSettingsFromProgramData = AppSettingsManager.ReadFromProgramData();
            // Each port comes from the ProgramData settings if the key is present, otherwise it is
            // an empty string. The same pattern applies to all six port constants.
            Constants.LightSourceCOMPort = appSettingsFromProgramData.ContainsKey("LightSourceCOM") ? appSettingsFromProgramData["LightSourceCOM"] : string.Empty;
            Constants.PlateStageCOMPort = appSettingsFromProgramData.ContainsKey("PlateStageCOM") ? appSettingsFromProgramData["PlateStageCOM"] : string.Empty;
            Constants.MultiplexCOMPort = appSettingsFromProgramData.ContainsKey("MultiplexCOM") ? appSettingsFromProgramData["MultiplexCOM"] : string.Empty;
            Constants.ControlBoardCOMPort = appSettingsFromProgramData.ContainsKey("ControlBoardCOM") ? appSettingsFromProgramData["ControlBoardCOM"] : string.Empty;
            Constants.TemperatureControlCOMPort = appSettingsFromProgramData.ContainsKey("TemperatureControlCOM") ? appSettingsFromProgramData["TemperatureControlCOM"] : string.Empty;
            // Check for AUX controller
            Constants.TemperatureControlAuxCOMPort = appSettingsFromProgramData.ContainsKey("TemperatureControlAuxCOM") ? appSettingsFromProgramData["TemperatureControlAuxCOM"] : string.Empty;
            Constants.WakeUpDelay = Settings.Default.WakeUpDelay; // initialize value from user settings
            // Only the flag of the mode not currently shown is set here, as the mode setter does.
            if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
            {
                SetEventModeCommandCanExecute = true;
            }
            else
            {
                SetSweepModeCommandCanExecute = true;
            }

            // The chart and thumbnail collections must exist before the command-line document is
            // opened below.
            ChartModels = new ObservableCollection<ChartModel>();
            HiddenChartModels = new List<ChartModel>();
            ThumbModels = new ObservableCollection<ChartModel>();

            InitDefaultPalette();

            // The command-line document is opened last, after the chart collections and palette
            // exist, and once the main window is shown and bound to this view-model (its loading
            // window needs a shown owner, and the tab selection reaches the view-model).
            if (Application.Current.Properties["DocumentArgName"] != null)
            {
                var path = Application.Current.Properties["DocumentArgName"].ToString();
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ExecuteOpenDoc(path)));
            }
        }

        private void InitDefaultPalette()
        {
            // The palette string is split on commas without trimming, so "Red, Blue" yields "
            // Blue" with a leading space.
            Constants.DefaultPlotColors = new List<string>(Settings.Default.DefaultPalette.Split(','));
            // `OxyColor.Parse` throws on a color string it can't read, and that exception stops
            // the rest of initialization.
            EventStartCursorColor = OxyColor.Parse(Settings.Default.EventStartCursorColor);
            EventEndCursorColor = OxyColor.Parse(Settings.Default.EventEndCursorColor);
            ConstantAMultiplexColor = OxyColor.Parse(Settings.Default.ConstantAMultiplexColor);
            ConstantBMultiplexColor = OxyColor.Parse(Settings.Default.ConstantBMultiplexColor);
        }

        private void InitializeMessenger()
        {
            // The weak-reference messenger doesn't keep this view-model alive. Each
            // `SignalChangedMessage` passes its value to `UpdateIsShownProperty`.
            WeakReferenceMessenger.Default.Register<SignalChangedMessage>(this, (r, m) => { UpdateIsShownProperty(m.Value); });
        }

        private void InitializeWellPlate()
        {
            SetBusyState(true);
            RegistryPersister extractor = new RegistryPersister();
            var wells = extractor.WellPlateConfiguration();
            // Registry wells are used only when their count matches the plate size exactly. For a
            // plate of 8 rows and 12 columns, 96 entries are needed; any other count falls back to
            // the default plate definition.
            if (wells.Count() == ProjectHelper.NumberOfColumnsOnPlate * ProjectHelper.NumberOfRowsOnPlate)
            {
                ProjectHelper.WellPlateConfig = new WellPlateDefinition(ProjectHelper.NumberOfColumnsOnPlate, ProjectHelper.NumberOfRowsOnPlate, wells, true);
            }
            else
            {
                ProjectHelper.WellPlateConfig = new WellPlateDefinition(ProjectHelper.NumberOfColumnsOnPlate, ProjectHelper.NumberOfRowsOnPlate);
            }
            // Both `ProjectHelper` properties now reference the same definition object.
            ProjectHelper.PlateCurrentlyInUse = ProjectHelper.WellPlateConfig;
        }

        /// <summary>
        /// Ends a scroll burst: the timer is stopped and the scrolling flag cleared. Signals are
        /// redrawn only in Sweep view mode.
        /// </summary>
        private void ScrollTimer_Tick(object? sender, EventArgs e)
        {
            _scrollTimer.Stop();
            LineSeriesHelper.IsScrolling = false;
            if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep)
                RefreshShownSignals();
        }

        private void InitBindingsController()
        {
            // Controller
            Controller = new PlotController();
            // Clearing the default OxyPlot bindings leaves only the four gestures below active:
            // left-drag pans, the wheel zooms, right-drag draws a zoom rectangle and A resets.
            Controller.UnbindAll();
            Controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.PanAt);
            Controller.BindMouseWheel(PlotCommands.ZoomWheel);
            Controller.BindMouseDown(OxyMouseButton.Right, PlotCommands.ZoomRectangle);
            Controller.BindKeyDown(OxyKey.A, PlotCommands.Reset);
            // thumbs controller
            ThumbsController = new PlotController();
            // The thumbnail controller keeps no bindings, so thumbnails ignore mouse and keyboard
            // gestures.
            ThumbsController.UnbindAll();
        }

        private void InitializeCommands()
        {
            // Many commands share `CloseProjectCommandCanExecute` as their CanExecute, so they are
            // enabled and disabled together. The toolkit's RelayCommand re-queries CanExecute only
            // when `NotifyCanExecuteChanged` is raised.
            MergeSweepsCommand = new RelayCommand(() => ExecuteMergeSweepsCommand(), () => CloseProjectCommandCanExecute);
            ShowLPFWindowCommand = new RelayCommand(() => ExecuteShowLPFWindowCommand());
            SetEventModeCommand = new RelayCommand(() => SelectedApplicationMode = EventMode, () => SetEventModeCommandCanExecute);
            SetSweepModeCommand = new RelayCommand(() => SelectedApplicationMode = SweepMode, () => SetSweepModeCommandCanExecute);
            ZoomOutCommand = new RelayCommand(() => ExecuteZoomOutCommand(), () => CloseProjectCommandCanExecute);
            ZoomInCommand = new RelayCommand(() => ExecuteZoomInCommand(), () => CloseProjectCommandCanExecute);
            RemoveArtifactsCommand = new RelayCommand(() => CreateChartSeries(), () => CloseProjectCommandCanExecute);
            ShowAcquisitionSettingsCommand = new RelayCommand(() => ExecuteShowAcquisitionSettingsCommand(), () => ShowAcqSettingsCommandCanExecute);
            EjectTrayCommand = new RelayCommand(() => ExecuteEjectTrayCommand(), () => !RealTimeAcquisitionIsInProgress);
            ExportMetadataCommand = new RelayCommand(() => ExecuteExportMetadataCommand(), () => ExportMetadataCommandCanExecute);
            AddMetadataCommand = new RelayCommand(() => ExecuteAddMetadataCommand(), () => CloseProjectCommandCanExecute);
            OpenFileCommand = new RelayCommand(() => ExecuteOpenFileCommand());
            DetectSignalsCommand = new RelayCommand(() => ExecuteDetectSignalsCommand(), () => DetectEventModeCursorsCommandCanExecute);
            SaveFileCommand = new RelayCommand(() => ExecuteSaveFileCommand(FilePath), () => CloseProjectCommandCanExecute);
            SaveFileAsCommand = new RelayCommand(() => ExecuteSaveFileAsCommand(), () => CloseProjectCommandCanExecute);
            ApplyLPFWindowChangeCommand = new RelayCommand(() => ExecuteApplyLPFWindowChangeCommand(), () => ApplyLPFWindowChangeCommandCanExecute);
            ApplyPWThresholdChangeCommand = new RelayCommand(() => UpdateSweepModeResultsDataGridItemsSource(), () => ApplyPWThresholdChangeCommandCanExecute);
            // `CursorTime` is parsed with `double.Parse` in the current culture at execution time,
            // not when the command is created.
            AddCursorCommand = new RelayCommand(() => ExecuteAddCursorCommand(double.Parse(CursorTime), NewCursorTag), () => AddCursorCommandCanExecute);
            DeleteCursorCommand = new RelayCommand(() => ExecuteDeleteCursorCommand(), () => DeleteCursorCommandCanExecute);
            UpdateCursorCommand = new RelayCommand(() => ExecuteUpdateCursorCommand(), () => UpdateCursorCommandCanExecute);
            DisplayModeTabSelectedCommand = new RelayCommand<RoutedEventArgs>((e) => ExecuteDisplayModeTabSelectedCommand(e));
            ApplyOffsetsCommand = new RelayCommand(() => ExecuteUpdateOffsetsCommand(), () => UpdateOffsetsCommandCanExecute);
            ContinuousScrollViewerScrollChangedCommand = new RelayCommand<RoutedEventArgs>((e) => ExecuteContinuousScrollViewerScrollChangedCommand(e));
            WindowClosingCommand = new RelayCommand<CancelEventArgs>((e) => ExecuteWindowClosingCommand(e));
            WindowLoadedCommand = new RelayCommand<ScrollViewer>((s) => ExecuteWindowLoadedCommand(s));
            WindowContentRenderedCommand = new RelayCommand(() => ExecuteWindowContentRenderedCommand());
            ShowAllCommand = new RelayCommand(() => ExecuteShowAllCommand());
            ExitApplicationCommand = new RelayCommand(() => ExecuteExitApplicationCommand());
            CloseProjectCommand = new RelayCommand(() => ExecuteCloseProjectCommand(), () => CloseProjectCommandCanExecute);
            CloseAllProjectsCommand = new RelayCommand(() => ExecuteCloseAllProjectsCommand(), () => CloseProjectCommandCanExecute);
            CloseProjectFromToolbarCommand = new RelayCommand<RoutedEventArgs>((e) => ExecuteCloseProjectFromToolbarCommand(e));
            DetermineZoomDeltaCommand = new RelayCommand(() => ExecuteDetermineZoomDeltaCommand());
            PublishExcelReportCommand = new RelayCommand(() => ExecutePublishExcelReportCommand(), () => PublishExcelReportCommandCanExecute);
            ImportOldSettingsCommand = new RelayCommand(() => ExecuteImportOldSettingsCommand());
            CursorTagChangedCommand = new RelayCommand(() => ExecuteCursorTagChangedCommand());
            SelectedProjectChangedCommand = new RelayCommand<SelectionChangedEventArgs>((e) => ExecuteSelectedProjectChangedCommand(e));
            MergeProjectsCommand = new RelayCommand(() => ExecuteMergeProjectsCommand(), () => CloseProjectCommandCanExecute);
            AdjustOverlapOffsetCommand = new RelayCommand(() => ExecuteAdjustOverlapOffsetCommand(), () => AdjustOverlapOffsetCommandCanExecute);
            AdjustOverlapScalingFactorCommand = new RelayCommand(() => ExecuteAdjustOverlapScalingFactorCommand(), () => AdjustOverlapOffsetCommandCanExecute);
            AlignSignalsToBaselineCommand = new RelayCommand<RoutedEventArgs>((e) => ExecuteAlignSignalsToBaselineCommand(e), (r) => CloseProjectCommandCanExecute);
            ShowOptionsWindowCommand = new RelayCommand(() => ExecuteShowOptionsWindowCommand());
            ShowHardwareConfigurationWindowCommand = new RelayCommand(() => ExecuteShowHardwareConfigurationWindowCommand());
            SplitOverlappedProjectCommand = new RelayCommand(() => ExecuteSplitOverlappedProjectCommand(), () => AdjustOverlapOffsetCommandCanExecute);
            ViewLogfileCommand = new RelayCommand(() => ExecuteViewLogfileCommand());
            ViewDeviceLogfileCommand = new RelayCommand(() => ExecuteViewDeviceLogfileCommand());
            AcquireDataCommand = new RelayCommand(() => ExecuteAcquireDataCommand(), () => !RealTimeAcquisitionIsInProgress);
            ToggleInfoBoxVisibilityCommand = new RelayCommand(() => ExecuteToggleInfoBoxVisibilityCommand());
            ToggleRegistrationHashMarkCommand = new RelayCommand(() => ExecuteToggleRegistrationHashMarkCommand(), () => CloseProjectCommandCanExecute);
            SetAllSignalsVisibleCommand = new RelayCommand(() => ExecuteSetAllSignalsVisibleCommand());
            SetAllSignalsInvisibleCommand = new RelayCommand(() => ExecuteSetAllSignalsInvisibleCommand());
            StatusBarZoomLevelChangedCommand = new RelayCommand(() => ExecuteStatusBarZoomLevelChangedCommand());
            ExportToJSONCommand = new RelayCommand(() => ExecuteExportToJSONCommand(), () => PublishCSVReportCommandCanExecute);
            ExportToCSVCommand = new RelayCommand(() => ExecuteExportToCSVCommand(), () => PublishCSVReportCommandCanExecute);
            ApplyTemperatureSetpointCommand = new RelayCommand(() => ExecuteApplyTemperatureSetpointCommand());
            ApplyBaselineDCOffsetCommand = new RelayCommand(() => ExecuteApplyBaselineDCOffsetCommand());
            ToggleHeaterOnOffCommand = new RelayCommand(() => ExecuteToggleHeaterOnOffCommand());
            SetTimeScaleCommand = new RelayCommand(() => ExecuteSetTimeScaleCommand());
        }

        /// <summary>
        /// Opens the time-scale dialog modally with the saved default. The closing handler applies
        /// the chosen width in seconds to every main and thumbnail chart.
        /// </summary>
        private void ExecuteSetTimeScaleCommand()
        {
            SignalLogger.WriteLog("Set Time Scale command executed", LogLevel.Info);
            TimeScaleWindow window = new TimeScaleWindow(Settings.Default.DefaultTimeScale)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            window.Closed += new System.EventHandler(delegate (Object? s, EventArgs e)
            {
                // Only whole numbers are accepted: "5" applies and "2.5" does nothing.
                if (window.TimeScale != string.Empty && int.TryParse(window.TimeScale, out int newTimeInterval))
                {
                    // `Union` visits a chart present in both collections only once.
                    foreach (ChartModel chartModel in ChartModels.Union(ThumbModels))
                    {
                        // `SingleOrDefault` throws if a plot has more than one bottom axis. Charts
                        // whose bottom axis isn't a `LinearAxis` are skipped.
                        var timeAxis = chartModel.PlotModel.Axes.Where(a => a.Position == AxisPosition.Bottom).SingleOrDefault() as LinearAxis;
                        if (timeAxis != null)
                        {
                            // The left edge stays fixed and the right edge moves. With
                            // `ActualMinimum` 12 and a time scale of "5", the view becomes 12 to
                            // 17.
                            timeAxis.Zoom(timeAxis.ActualMinimum, timeAxis.ActualMinimum + newTimeInterval);
                        }
                    }

                    RefreshShownSignals();
                    RefreshThumbs();

                    // The setting is written only when the value changed, which avoids a needless
                    // save.
                    if (window.TimeScale != Settings.Default.DefaultTimeScale)
                    {
                        Settings.Default.DefaultTimeScale = window.TimeScale;
                        Settings.Default.Save();
                    }
                }
            });
            window.ShowDialog();
        }

        /// <summary>
        /// Copies each overlapped sub-project into a new tab, leaving the current project open and
        /// unchanged. A project that isn't overlapped produces nothing.
        /// </summary>
        private void ExecuteSplitOverlappedProjectCommand()
        {
            if (CurrentProject.IsOverlappedProject)
            {
                var overlappedProjects = CurrentProject.GetOverlappedProjects();
                foreach (Project overlappedProject in overlappedProjects)
                {
                    // The round trip through a DTO builds the new project from a fresh DTO, so it
                    // isn't the same instance as the overlapped sub-project.
                    Project newProject = new Project(overlappedProject.CreateDto());
                    // Prefixes the sub-project name with the parent's file name without its
                    // extension: "Run1.mel" and "A" give "Run1_A".
                    newProject.Name = $"{System.IO.Path.GetFileNameWithoutExtension(CurrentProject.Name)}_{newProject.Name}";

                    ProjectTab projectTab = new ProjectTab
                    {
                        Project = newProject,
                        Name = newProject.Name
                    };
                    _openedProjects.Add(projectTab);
                }
            }
        }

        /// <summary>
        /// Commits the staged UI width and rebuilds the chart series so the new filter window takes
        /// effect.
        /// </summary>
        private void ExecuteApplyLPFWindowChangeCommand()
        {
            LPFWindowWidth = LPFWindowWidthUIValue;
            CreateChartSeries();
        }
    }
}
