/*
 * Holds the bindable state of the main window as properties, most of which raise PropertyChanged
 * only when the new value differs from the stored one. Several setters do more than store the
 * value: some save it to Settings.Default, some parse text with double.Parse and push the number
 * into CurrentProject and ProjectHelper, and some recompute command-availability flags or re-query
 * commands. Edit fields come in pairs of a UI value and an applied value, and each pair has a
 * synced flag that is true while the two strings match. Temperature support creates up to two
 * controllers and reads them once. It then re-reads every five seconds on a DispatcherTimer, and
 * logs each reading while the acquisition stopwatch runs. Setting SelectedApplicationMode loads
 * event or sweep mode and flips which of the two mode commands may run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DataAcquisitionLibrary;
using Microsoft.WindowsAPICodePack.Dialogs;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melletor.Analysis;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.IO;
using Constants = Melletor.Common.Constants;
using Melletor.IO.Domain;
using Melletor.Properties;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for RealTimeAcquisitionIsInProgress. Write through the property so that
        /// the acquire and eject commands are re-queried.
        /// </summary>
        private bool _realTimeAcquisitionIsInProgress = false;

        /// <summary>
        /// Availability flags named after the commands they gate. The matching ...CommandCanExecute
        /// properties are assigned from setters such as CursorTime, LPFWindowWidth, PWThreshold,
        /// UpdatedCursorTag and SelectedApplicationMode.
        /// </summary>
        private bool _applyLPFWindowChangeCommandCanExecute;
        private bool _applyPWThresholdChangeCommandCanExecute;
        private bool _addCursorCommandCanExecute;
        private bool _closeProjectCommandCanExecute;
        private bool _showAcqSettingsCommandCanExecute;
        private bool _detectEventModeCursorsCommandCanExecute;
        private bool _exportMetadataCommandCanExecute;
        private bool _deleteCursorCommandCanExecute;
        private bool _adjustOverlapOffsetCommandCanExecute;
        private bool _publishExcelReportCommandCanExecute;
        private bool _publishCSVReportCommandCanExecute;
        private bool _updateOffsetsCommandCanExecute;
        private bool _updateCursorCommandCanExecute;
        private bool _setEventModeCommandCanExecute;
        private bool _setSweepModeCommandCanExecute;

        private Thread _backgroundThread;
        private Window _infoWindow;
        private AcquisitionStatusWindow _acqStatusWindow;
        private bool _cancelAcquisition;
        private DispatcherTimer _scrollTimer;

        #region Global Props

        // Analysis Session
        public bool RealTimeAcquisitionIsInProgress
        {
            get { return _realTimeAcquisitionIsInProgress; }
            set
            {
                if (_realTimeAcquisitionIsInProgress != value)
                {
                    _realTimeAcquisitionIsInProgress = value;
                    // The two commands are re-queried before PropertyChanged is raised, so the
                    // bound buttons enable or disable as soon as acquisition starts or stops.
                    // Assigning the current value does nothing.
                    AcquireDataCommand.NotifyCanExecuteChanged();
                    EjectTrayCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(RealTimeAcquisitionIsInProgress));
                }
            }
        }

        /// <summary>
        /// These are plain auto-properties: assigning any of these colours later raises no
        /// PropertyChanged, so a bound view keeps the value it read first.
        /// </summary>
        public IList<OxyColor> PlotColors { get; set; }
        public OxyColor EventStartCursorColor { get; set; }
        public OxyColor EventEndCursorColor { get; set; }

        public OxyColor ConstantAMultiplexColor { get; set; }
        public OxyColor ConstantBMultiplexColor { get; set; }

        /// <summary>
        /// Only this class can replace the collection. Items added or removed still reach bindings
        /// through ObservableCollection's own change events.
        /// </summary>
        public ObservableCollection<ProjectLegend> Legend { get; private set; }
        #endregion

        #region Temperature Sensor

        /// <summary>
        /// Refreshed from ReadTemperature by InitTemperatureSensor and by every timer tick. NaN !=
        /// NaN is true, so a NaN reading raises PropertyChanged on every tick, even when the
        /// previous value was NaN as well.
        /// </summary>
        public double CurrentTemperature
        {
            get { return _currentTemperature; }
            set
            {
                if (_currentTemperature != value)
                {
                    _currentTemperature = value;
                    OnPropertyChanged(nameof(CurrentTemperature));
                }
            }
        }

        /// <summary>
        /// InitTemperatureSensor shows a NaN setpoint as "?" in SetpointTemperatureTxt.
        /// </summary>
        public double SetpointTemperature
        {
            get { return _setpointTemperature; }
            set
            {
                if (_setpointTemperature != value)
                {
                    _setpointTemperature = value;
                    OnPropertyChanged(nameof(SetpointTemperature));
                }
            }
        }
        private string _setpointTemperatureTxt;
        /// <summary>
        /// Display text for the setpoint, built from SetpointTemperature in InitTemperatureSensor.
        /// The SetpointTemperature setter does not touch it, so a later setpoint change leaves this
        /// text as it was.
        /// </summary>
        public string SetpointTemperatureTxt
        {
            get
            {
                return _setpointTemperatureTxt;
            }
            set
            {
                if (_setpointTemperatureTxt != value)
                {
                    _setpointTemperatureTxt = value;
                    OnPropertyChanged(nameof(SetpointTemperatureTxt));
                }
            }
        }

        /// <summary>
        /// Main and auxiliary temperature controllers. Either one is null in demo mode or when its
        /// port constant is empty. ReadTemperature and ExecuteToggleHeaterOnOffCommand check each
        /// for null before use.
        /// </summary>
        private TemperatureController _tc;
        private TemperatureController _tcAux;

        /// <summary>
        /// Polls ReadTemperature. It is created and started in InitTemperatureSensor.
        /// </summary>
        private DispatcherTimer _temperatureTimer;
        private bool _wasHeaterEnabledBeforeAcquisition;
        /// <summary>
        /// Must exist before _acquisitionStopwatch starts, since each tick adds to it while the
        /// stopwatch runs. Keys are elapsed milliseconds. Dictionary.Add throws ArgumentException
        /// on a repeated key, and ticks five seconds apart give keys about 5000 apart.
        /// </summary>
        private Dictionary<long, double> _acquisitionTemperature;

        private bool _isHeaterEnabled;
        /// <summary>
        /// Holds the requested heater state only. The controllers are switched when
        /// ExecuteToggleHeaterOnOffCommand sends this value, so set the property before that
        /// command runs. InitTemperatureSensor loads the starting value from ReadIsEnabled.
        /// </summary>
        public bool IsHeaterEnabled
        {
            get { return _isHeaterEnabled; }
            set
            {
                if (_isHeaterEnabled != value)
                {
                    _isHeaterEnabled = value;
                    OnPropertyChanged(nameof(IsHeaterEnabled));
                }
            }
        }

        private bool _pauseHeaterWhileAcqInProgress;
        /// <summary>
        /// Set to true at the end of InitTemperatureSensor. This setter only stores the value and
        /// notifies.
        /// </summary>
        public bool PauseHeaterWhileAcqInProgress
        {
            get { return _pauseHeaterWhileAcqInProgress; }
            set
            {
                if (_pauseHeaterWhileAcqInProgress != value)
                {
                    _pauseHeaterWhileAcqInProgress = value;
                    OnPropertyChanged(nameof(PauseHeaterWhileAcqInProgress));
                }
            }
        }

        /// <summary>
        /// Sends IsHeaterEnabled to each controller that exists. Each call has its own try block,
        /// so when the main controller throws, the error is logged and the auxiliary controller is
        /// still switched. No exception leaves this method, and IsHeaterEnabled keeps the requested
        /// value whether or not a controller accepted it.
        /// </summary>
        private void ExecuteToggleHeaterOnOffCommand()
        {
            if (_tc != null)
            {
                try
                {
                    _tc.SetEnable(IsHeaterEnabled);
                }
                catch (Exception ex)
                {
                    SignalLogger.WriteLog(ex, LogLevel.Error);
                }
            }

            if (_tcAux != null)
            {
                try
                {
                    _tcAux.SetEnable(IsHeaterEnabled);
                }
                catch (Exception ex)
                {
                    SignalLogger.WriteLog(ex, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Creates the controllers, takes one reading each of temperature, setpoint and heater
        /// state, then starts the five-second polling timer. The controllers come first because
        /// every read checks them for null and falls back when they are absent.
        /// </summary>
        private void InitTemperatureSensor()
        {
            // In demo mode both controllers stay null, and so does one whose port is not set (a
            // serial port refuses an empty name). Every read below then takes its no-controller
            // path.
            if (!AcquisitionDevice.IsDemoMode)
            {
                _tc = string.IsNullOrEmpty(Common.Constants.TemperatureControlCOMPort) ? null : new TemperatureController(Common.Constants.TemperatureControlCOMPort);
                _tcAux = string.IsNullOrEmpty(Common.Constants.TemperatureControlAuxCOMPort) ? null : new TemperatureController(Common.Constants.TemperatureControlAuxCOMPort);
            }

            // Runs before the timer starts, so a value is shown at once rather than after the
            // first five-second interval.
            CurrentTemperature = ReadTemperature();

            SetpointTemperature = ReadSetpointTemperature();
            // A NaN setpoint shows as "?". Otherwise double.ToString follows the current culture,
            // so 37.5 appears as "37.5" or "37,5" depending on the locale.
            SetpointTemperatureTxt = string.Format("{0}",
                double.IsNaN(SetpointTemperature) ? "?" : SetpointTemperature.ToString());

            IsHeaterEnabled = ReadIsEnabled();

            // A DispatcherTimer raises Tick on the dispatcher of the thread that creates it.
            // Calling this method from the UI thread therefore keeps the tick handler on the
            // thread that owns the bound properties.
            _temperatureTimer = new DispatcherTimer();
            // The arguments are days, hours, minutes, seconds and milliseconds, giving a
            // five-second interval.
            _temperatureTimer.Interval = new TimeSpan(0, 0, 0, 5, 0);
            _temperatureTimer.Tick += TemperatureTimer_Tick;
            _temperatureTimer.Start();

            PauseHeaterWhileAcqInProgress = true;
        }

        /// <summary>
        /// Refreshes the displayed temperature. While _acquisitionStopwatch runs, it also records
        /// the reading against elapsed milliseconds, so temperatures can be matched to acquisition
        /// time. A NaN reading is stored as NaN.
        /// </summary>
        private void TemperatureTimer_Tick(object sender, EventArgs e)
        {
            CurrentTemperature = ReadTemperature();

            if (_acquisitionStopwatch.IsRunning)
            {
                _acquisitionTemperature.Add(_acquisitionStopwatch.ElapsedMilliseconds, CurrentTemperature);
            }
        }
        /// <summary>
        /// Returns the mean of the main and auxiliary readings. If the main read throws, the error
        /// is logged and NaN is returned without trying the auxiliary controller. A missing or
        /// failing auxiliary controller is replaced by the main reading: main 36.8 alone gives
        /// (36.8 + 36.8) / 2 = 36.8, while main 36.0 with auxiliary 37.0 gives 36.5. With no main
        /// controller, the auxiliary one is not read.
        /// </summary>
        private double ReadTemperature()
        {
            double temperature;

            if (_tc != null)
            {
                double temperature1 = double.NaN;
                try
                {
                    temperature1 = _tc.GetTemperature();
                }
                catch (Exception ex)
                {
                    SignalLogger.WriteLog(ex, LogLevel.Error);
                    return double.NaN;
                }

                double temperature2 = double.NaN;

                if (_tcAux != null)
                {
                    try
                    {
                        temperature2 = _tcAux.GetTemperature();
                    }
                    catch (Exception ex)
                    {
                        temperature2 = temperature1;
                        SignalLogger.WriteLog(ex, LogLevel.Error);
                    }
                }
                else
                {
                    temperature2 = temperature1;
                }
                temperature = (temperature1 + temperature2) / 2;
            }
            else
            {
                Random r = new Random();
                // Random.Next excludes its upper bound, so this yields 360 to 389, and the
                // division below turns that into 36.0 to 38.9 in steps of 0.1.
                temperature = r.Next(360, 390);
                temperature = temperature / 10;
            }
            return temperature;
        }
        #endregion

        #region General

        /// <summary>
        /// Each distinct value is written to the user settings and saved at once, so every
        /// zoom-delta change causes a settings write.
        /// </summary>
        public double ZoomDelta
        {
            get => _zoomDelta;
            set
            {
                if (_zoomDelta != value)
                {
                    _zoomDelta = value;
                    Settings.Default.ZoomDelta = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(ZoomDelta));
                }
            }
        }

        public Visibility LoadingDataPopupVisibility
        {
            get => _loadingDataPopupVisibility;
            set
            {
                if (value != _loadingDataPopupVisibility)
                {
                    _loadingDataPopupVisibility = value;
                    OnPropertyChanged(nameof(LoadingDataPopupVisibility));
                }
            }
        }
        #endregion

        #region Event Mode

        /// <summary>
        /// Highlight rectangle for the selected event. Its MinimumX is compared with the new
        /// event's StartTime to decide whether the highlight is rebuilt.
        /// </summary>
        private OxyPlot.Annotations.RectangleAnnotation _selectedEventRectangleAnnotation;
        private PlotModel _selectedEventPlotModel;

        private EventModeResult _selectedEvent;
        /// <summary>
        /// Choosing an event highlights it on the chart whose Name equals the event's Name, and
        /// assigning null removes the highlight. The highlight is rebuilt only when none exists or
        /// when its MinimumX differs from the new event's StartTime.
        /// </summary>
        public EventModeResult SelectedEvent
        {
            get => _selectedEvent;
            set
            {
                if (_selectedEvent != value)
                {
                    _selectedEvent = value;

                    if (value != null)
                    {
                        if (_selectedEventRectangleAnnotation == null || _selectedEventRectangleAnnotation.MinimumX != value.StartTime)
                        {
                            if (ChartModels != null)
                            {
                                // SingleOrDefault returns null when no chart has that name, which
                                // skips the highlight. It throws InvalidOperationException when
                                // two or more charts share the name.
                                var chart = ChartModels.Where(cm => cm.Name == _selectedEvent.Name).SingleOrDefault();
                                if (chart != null)
                                {
                                    UpdateSelectedEventRectangleAnnotation(_selectedEvent.Name, _selectedEvent.StartTime, chart.PlotModel);
                                }
                            }
                        }
                    }
                    else
                    {
                        RemoveSelectedEventRectangleAnnotation();
                    }

                    // Raised after the annotation work, so listeners see the new event and its
                    // highlight together.
                    OnPropertyChanged(nameof(SelectedEvent));
                }
            }
        }
        #endregion

        #region Sweep Mode properties
        private List<String> _shownSweeps;
        /// <summary>
        /// There is no equality check: every assignment raises PropertyChanged, even with the same
        /// list instance, which makes bound lists re-read it.
        /// </summary>
        public List<string> ShownSweeps
        {
            get => _shownSweeps;
            set
            {
                _shownSweeps = value;
                OnPropertyChanged(nameof(ShownSweeps));
            }
        }

        /// <summary>
        /// PropertyChanged is raised before ShownSweepChanged runs, so bindings already hold the
        /// new sweep while the handler works. Assigning the current value runs neither.
        /// </summary>
        public String ShownSweep
        {
            get => _shownSweep;
            set
            {
                if (_shownSweep != value)
                {
                    _shownSweep = value;
                    OnPropertyChanged(nameof(ShownSweep));
                    ShownSweepChanged(_shownSweep);
                }
            }
        }

        private bool _internalCursorOperation = false;

        #endregion

        #region Application Mode Properties

        private IAcquisitionWindow _acquisitionWindow;

        /// <summary>
        /// Each read builds a new two-item list, EventMode then SweepMode, and the setter discards
        /// its value. The entries are the same objects each time, so SelectedApplicationMode can
        /// compare them by reference.
        /// </summary>
        public List<BindableKeyValue> ApplicationModes
        {
            get
            {
                return [EventMode, SweepMode];
            }
            private set
            {
            }
        }

        private BindableKeyValue _selectedApplicationMode;
        /// <summary>
        /// On first read, the getter falls back to the mode in Common.Constants: Event maps to
        /// EventMode, and any other value maps to SweepMode.
        /// </summary>
        public BindableKeyValue SelectedApplicationMode
        {
            get
            {
                if (_selectedApplicationMode == null)
                {
                    _selectedApplicationMode = Common.Constants.CurrentApplicationMode == ApplicationMode.Event ? EventMode : SweepMode;
                }
                return _selectedApplicationMode;
            }
            set
            {
                if (value != _selectedApplicationMode)
                {
                    _selectedApplicationMode = value;

                    // The busy state is set before the chosen mode is loaded.
                    SetBusyState(true);

                    // Selecting a mode disables the command for that mode and enables the command
                    // for the other one, so only a switch away is offered.
                    if (_selectedApplicationMode == EventMode)
                    {
                        LoadEventMode();
                        SetEventModeCommandCanExecute = false;
                        SetSweepModeCommandCanExecute = true;
                    }
                    else
                    {
                        LoadSweepMode();
                        SetEventModeCommandCanExecute = true;
                        SetSweepModeCommandCanExecute = false;
                    }

                    // CurrentApplicationMode has no stored value of its own, so its change is
                    // announced here to make bindings re-read Common.Constants.
                    OnPropertyChanged(nameof(CurrentApplicationMode));
                    OnPropertyChanged(nameof(SelectedApplicationMode));
                }
            }
        }

        private WellPlateDefinition _selectionWellPlate = null;
        /// <summary>
        /// There is no equality check, so every assignment notifies.
        /// </summary>
        public WellPlateDefinition SelectionWellPlate
        {
            get
            {
                return _selectionWellPlate;
            }
            set
            {
                _selectionWellPlate = value;
                OnPropertyChanged(nameof(SelectionWellPlate));
            }
        }

        /// <summary>
        /// Reads Common.Constants.CurrentApplicationMode as text on every get. The setter ignores
        /// assignments, and change notification comes from SelectedApplicationMode.
        /// </summary>
        public string CurrentApplicationMode
        {
            get
            {
                return Common.Constants.CurrentApplicationMode.ToString();
            }
            private set
            {
            }
        }

        /// <summary>
        /// Starts as an empty collection, so it is non-null until something assigns null.
        /// Assignments are not compared, so each one notifies.
        /// </summary>
        private EventModeResultCollection _eventModeResultCollection = new();
        public EventModeResultCollection EventModeResultCollection 
        { 
            get => _eventModeResultCollection;
            set 
            { 
                _eventModeResultCollection = value; 
                OnPropertyChanged(nameof(EventModeResultCollection));
            }
        }
        #endregion

        #region Statusbar Props

        private string _statusbarProjectInfo;
        public string StatusbarProjectInfo
        {
            get => _statusbarProjectInfo;
            set
            {
                if (value != _statusbarProjectInfo)
                {
                    _statusbarProjectInfo = value;
                    OnPropertyChanged(nameof(StatusbarProjectInfo));
                }
            }
        }

        public double StatusbarZoomLevel
        {
            get => _statusbarZoomLevel;
            set
            {
                if (value != _statusbarZoomLevel)
                {
                    _statusbarZoomLevel = value;
                    OnPropertyChanged(nameof(StatusbarZoomLevel));
                }
            }
        }

        private bool _progressbarIsIndeterminate;
        public bool ProgressbarIsIndeterminate
        {
            get => _progressbarIsIndeterminate;
            set
            {
                if (value != _progressbarIsIndeterminate)
                {
                    _progressbarIsIndeterminate = value;
                    OnPropertyChanged(nameof(ProgressbarIsIndeterminate));
                }
            }
        }

        public double ProgressbarValue
        {
            get => _progressbarValue;
            set
            {
                if (value != _progressbarValue)
                {
                    _progressbarValue = value;
                    OnPropertyChanged(nameof(ProgressbarValue));
                }
            }
        }
        #endregion

        #region Cursors Props

        private List<string> _cursorTags;
        /// <summary>
        /// Raises PropertyChanged with a string literal rather than nameof, so renaming the
        /// property means changing this text too. There is no equality check.
        /// </summary>
        public List<string> CursorTags
        {
            get => _cursorTags;
            set
            {
                _cursorTags = value;
                OnPropertyChanged("CursorTags");
            }
        }

        private String _cursorTime;
        /// <summary>
        /// Stores the time typed for a new cursor and decides whether a cursor may be added. For
        /// the Baseline and ROI tags, the value also becomes the default in Settings.Default,
        /// without Save. A cursor is then allowed only if the project has none with that tag and
        /// the time is no later than the end of the first sweep. Other tags allow any time up to
        /// the end of the last sweep.
        /// </summary>
        public String CursorTime
        {
            get => _cursorTime;

            set
            {
                if (_cursorTime != value)
                {
                    _cursorTime = value;

                    // A null value differs from String.Empty and so takes this branch. With
                    // NewCursorTag null, the add flag keeps its previous state.
                    if (value != String.Empty)
                    {
                        if (NewCursorTag != null)
                        {
                            if (NewCursorTag == StaticCursorTag.Baseline.ToString())
                            {
                                Settings.Default.DefaultBaseCursorTime = _cursorTime;
                                // The conditions short-circuit left to right, so SweepEndTimes[0]
                                // is read only when a sweep exists, and double.Parse (current
                                // culture) runs only after the earlier checks pass. With
                                // SweepEndTimes [2.0, 4.0, 6.0] and no Baseline cursor, "1.5"
                                // enables adding and "2.5" does not.
                                AddCursorCommandCanExecute = CurrentProject != null
                                    && CurrentProject.GetCursorCountByTag(StaticCursorTag.Baseline.ToString()) == 0
                                    && ProjectHelper.CountOfSweeps > 0 && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[0];
                            }
                            else if (NewCursorTag == StaticCursorTag.ROI.ToString())
                            {
                                Settings.Default.DefaultROICursorTime = _cursorTime;
                                AddCursorCommandCanExecute = CurrentProject != null
                                    && CurrentProject.GetCursorCountByTag(StaticCursorTag.ROI.ToString()) == 0
                                    && ProjectHelper.CountOfSweeps > 0 && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[0];
                            }
                            else
                            {
                                // Other tags are compared with the last sweep's end: with the same
                                // end times, "5.0" is checked against 6.0 and allowed.
                                AddCursorCommandCanExecute = CurrentProject != null && ProjectHelper.CountOfSweeps > 0
                                    && double.Parse(CursorTime) <= ProjectHelper.SweepEndTimes[ProjectHelper.CountOfSweeps - 1];
                            }
                        }
                    }
                    else
                    {
                        // Clearing the text disables adding.
                        AddCursorCommandCanExecute = false;
                    }



                    OnPropertyChanged(nameof(CursorTime));
                }
            }
        }
        #endregion

        #region IO

        private string _filePath;
        public string FilePath
        {
            get => _filePath;
            set
            {
                if (value != _filePath)
                {
                    _filePath = value;
                    OnPropertyChanged(nameof(FilePath));
                }
            }
        }

        private bool _isAxisInternalChange = false;

        /// <summary>
        /// Reports AcquisitionDevice.IsDemoMode on each read. The setter ignores assignments.
        /// </summary>
        public bool IsDemoMode
        {
            get
            {
                return AcquisitionDevice.IsDemoMode;
            }
            private set
            {
            }
        }
        #endregion

        #region LPF Window Width

        private string _lPFWindowWidth;
        /// <summary>
        /// Applied window width as text. Apply stays off for "" and "0" but not for equivalents
        /// such as "0.0", because the check compares strings. A new value is saved to
        /// Settings.Default only when it differs from the stored setting, and is then copied into
        /// the edit field.
        /// </summary>
        public string LPFWindowWidth
        {
            get => _lPFWindowWidth;
            set
            {
                if (_lPFWindowWidth != value)
                {
                    _lPFWindowWidth = value;
                    ApplyLPFWindowChangeCommandCanExecute = (value != String.Empty && value != "0");

                    if (Settings.Default.LPFWindowWidth != value)
                    {
                        Settings.Default.LPFWindowWidth = value;
                        Settings.Default.Save();
                    }

                    // The edit-field setter ignores empty strings, so an empty width is not copied
                    // there.
                    LPFWindowWidthUIValue = LPFWindowWidth;
                    IsLPFWindowWidthValueSynced = true;

                    OnPropertyChanged(nameof(LPFWindowWidth));
                }
            }
        }

        private bool _isLPFWindowWidthValueSynced;
        /// <summary>
        /// Marks whether the edit-field text matches the applied width text.
        /// </summary>
        public bool IsLPFWindowWidthValueSynced
        {
            get { return _isLPFWindowWidthValueSynced; }
            set
            {
                if (_isLPFWindowWidthValueSynced != value)
                {
                    _isLPFWindowWidthValueSynced = value;
                    OnPropertyChanged(nameof(IsLPFWindowWidthValueSynced));
                }
            }
        }

        private string _lPFWindowWidthUIValue;
        /// <summary>
        /// Text being edited before it is applied. Empty input is ignored, so the field keeps its
        /// last non-empty value. The synced flag uses C# string equality, so "5" against an applied
        /// "5.0" reads as not synced.
        /// </summary>
        public string LPFWindowWidthUIValue
        {
            get => _lPFWindowWidthUIValue;
            set
            {
                if (_lPFWindowWidthUIValue != value && value != String.Empty)
                {
                    _lPFWindowWidthUIValue = value;
                    ApplyLPFWindowChangeCommandCanExecute = value != String.Empty;
                    IsLPFWindowWidthValueSynced = LPFWindowWidthUIValue == LPFWindowWidth;

                    OnPropertyChanged(nameof(LPFWindowWidthUIValue));
                }
            }
        }
        #endregion

        #region PW Threshold

        private string _pWThreshold;
        /// <summary>
        /// Applied threshold text. A change is accepted only when the text is non-empty, different
        /// and a project is open, and the parsed number then goes to CurrentProject.SetPWThreshold.
        /// double.Parse follows the current culture and throws on non-numeric text after the field
        /// already holds it, before any notification.
        /// </summary>
        public string PWThreshold
        {
            get => _pWThreshold;
            set
            {
                if (_pWThreshold != value && value != String.Empty && CurrentProject != null)
                {
                    _pWThreshold = value;

                    CurrentProject.SetPWThreshold(double.Parse(_pWThreshold));

                    IsPWThresholdValueSynced = PWThresholdUIValue == PWThreshold;

                    OnPropertyChanged(nameof(PWThreshold));
                }

                // Runs even when the guard above rejected the value, so any assignment still
                // updates whether Apply is available.
                ApplyPWThresholdChangeCommandCanExecute = value != String.Empty;
            }
        }

        private bool _isPWThresholdValueSynced;
        public bool IsPWThresholdValueSynced
        {
            get { return _isPWThresholdValueSynced; }
            set
            {
                if (_isPWThresholdValueSynced != value)
                {
                    _isPWThresholdValueSynced = value;
                    OnPropertyChanged(nameof(IsPWThresholdValueSynced));
                }
            }
        }

        private string _pWThresholdUIValue;
        /// <summary>
        /// Edit-field text for the threshold. It is ignored while no project is open and when
        /// empty, and the synced flag compares it with PWThreshold as strings.
        /// </summary>
        public string PWThresholdUIValue
        {
            get => _pWThresholdUIValue;
            set
            {
                if (_pWThresholdUIValue != value && value != String.Empty && CurrentProject != null)
                {
                    _pWThresholdUIValue = value;

                    ApplyPWThresholdChangeCommandCanExecute = value != String.Empty;
                    IsPWThresholdValueSynced = PWThresholdUIValue == PWThreshold;

                    OnPropertyChanged(nameof(PWThresholdUIValue));
                }
            }
        }
        #endregion

        #region A & DT Offset Fields UI state

        private string _aOffsetUIValue;
        /// <summary>
        /// Edit-field text for the A offset. The field is stored before
        /// CheckIfUpdateOffsetsCommandCanExecute runs, so that check sees the new text.
        /// </summary>
        public string AOffsetUIValue
        {
            get => _aOffsetUIValue;
            set
            {
                if (_aOffsetUIValue != value && value != String.Empty && CurrentProject != null)
                {
                    _aOffsetUIValue = value;

                    CheckIfUpdateOffsetsCommandCanExecute();

                    IsAOffsetValueSynced = AOffsetUIValue == AOffset;

                    OnPropertyChanged(nameof(AOffsetUIValue));
                }
            }
        }

        private String _commentText;
        public String CommentText
        {
            get => _commentText;
            set
            {
                if (_commentText != value)
                {
                    _commentText = value;
                    OnPropertyChanged(nameof(CommentText));
                }
            }
        }

        private string _aOffset;
        /// <summary>
        /// Applied A offset. The parsed value goes into CurrentProject.InputSignalOffset and is
        /// then copied from there into ProjectHelper.AOffset, so both hold the same double. The
        /// value is ignored when empty or unchanged, or when no project is open.
        /// </summary>
        public string AOffset
        {
            get => _aOffset;
            set
            {
                if (_aOffset != value && value != String.Empty && CurrentProject != null)
                {
                    _aOffset = value;

                    CurrentProject.InputSignalOffset = double.Parse(_aOffset);
                    ProjectHelper.AOffset = CurrentProject.InputSignalOffset;

                    IsAOffsetValueSynced = AOffsetUIValue == AOffset;

                    OnPropertyChanged(nameof(AOffset));
                }
            }
        }

        private string _dtOffsetUIValue;
        /// <summary>
        /// Edit-field text for the DT offset, following the same rules as AOffsetUIValue.
        /// </summary>
        public string DTOffsetUIValue
        {
            get => _dtOffsetUIValue;
            set
            {
                if (_dtOffsetUIValue != value && value != String.Empty && CurrentProject != null)
                {
                    _dtOffsetUIValue = value;

                    CheckIfUpdateOffsetsCommandCanExecute();

                    IsDTOffsetValueSynced = DTOffsetUIValue == DTOffset;

                    OnPropertyChanged(nameof(DTOffsetUIValue));
                }
            }
        }

        private string _dtOffset;
        /// <summary>
        /// Applied DT offset. It is stored as CurrentProject.SweepOffset and then mirrored into
        /// ProjectHelper.DtOffset, in that order.
        /// </summary>
        public string DTOffset
        {
            get => _dtOffset;
            set
            {
                if (_dtOffset != value && value != String.Empty && CurrentProject != null)
                {
                    _dtOffset = value;

                    CurrentProject.SweepOffset = double.Parse(_dtOffset);
                    ProjectHelper.DtOffset = CurrentProject.SweepOffset;

                    IsDTOffsetValueSynced = DTOffsetUIValue == DTOffset;

                    OnPropertyChanged(nameof(DTOffset));
                }
            }
        }

        private bool _isDTOffsetValueSynced;
        public bool IsDTOffsetValueSynced
        {
            get { return _isDTOffsetValueSynced; }
            set
            {
                if (_isDTOffsetValueSynced != value)
                {
                    _isDTOffsetValueSynced = value;
                    OnPropertyChanged(nameof(IsDTOffsetValueSynced));
                }
            }
        }
        private bool _isAOffsetValueSynced;
        public bool IsAOffsetValueSynced
        {
            get { return _isAOffsetValueSynced; }
            set
            {
                if (_isAOffsetValueSynced != value)
                {
                    _isAOffsetValueSynced = value;
                    OnPropertyChanged(nameof(IsAOffsetValueSynced));
                }
            }
        }
        #endregion

        #region Plot Props
        /// <summary>
        /// Raises no PropertyChanged. On change, the chart at index value is redrawn with
        /// InvalidatePlot(false), which re-renders without refreshing its data. While charts exist,
        /// the value must be a valid index, or ArgumentOutOfRangeException is thrown.
        /// </summary>
        public int ContinuousInitialPlotNumber
        {
            get => _continuousInitialPlotNumber;
            set
            {
                if (_continuousInitialPlotNumber != value)
                {
                    _continuousInitialPlotNumber = value;

                    if (ChartModels != null && ChartModels.Count > 0)
                    {
                        ChartModels[value].PlotModel.InvalidatePlot(false);
                    }
                }
            }
        }

        /// <summary>
        /// The guard skips value == Count, one past the last chart: with 10 charts, 10 is skipped
        /// and 9 redraws the last one. Other values must be valid indexes.
        /// </summary>
        public int ContinuousLastPlotNumber
        {
            get => _continuousLastPlotNumber;
            set
            {
                if (_continuousLastPlotNumber != value)
                {
                    _continuousLastPlotNumber = value;

                    if (ChartModels != null && ChartModels.Count != value)
                    {
                        ChartModels[value].PlotModel.InvalidatePlot(false);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the count without notifying.
        /// </summary>
        public int NumberOfChartsToPlot
        {
            get => _numberOfChartsToPlot;
            set
            {
                if (_numberOfChartsToPlot != value)
                {
                    _numberOfChartsToPlot = value;
                }
            }
        }

        public ObservableCollection<SignalInfo> SignalCollection { get; set; }

        private DataTable _extendedSignalCollection;
        public DataTable ExtendedSignalCollection
        {
            get => _extendedSignalCollection;
            set
            {
                if (value != _extendedSignalCollection)
                {
                    _extendedSignalCollection = value;
                    OnPropertyChanged(nameof(ExtendedSignalCollection));
                }
            }
        }

        public double PlotHeight { get; set; }
        public double ThumbsPlotHeight { get; set; }

        /// <summary>
        /// Computed by GetAssemblyVersion on every read.
        /// </summary>
        public string AssemblyVersion
        {
            get
            {
                return GetAssemblyVersion();
            }
        }
        #endregion

        #region Analysis Session Management

        private ObservableCollection<ProjectTab> _openedProjects = new();
        /// <summary>
        /// Replacing the collection raises no PropertyChanged, so bindings keep the old instance.
        /// Tabs added or removed are seen through the collection's own events.
        /// </summary>
        public ObservableCollection<ProjectTab> OpenedProjects
        {
            get => _openedProjects;
            set
            {
                if (value != _openedProjects)
                {
                    _openedProjects = value;
                }
            }
        }

        /// <summary>
        /// Cached tab data for each open project, looked up with the Project as the dictionary key.
        /// </summary>
        private Dictionary<Project, TabCache> _openedProjectsCacheData = new();

        private Project _currentProject = null;
        /// <summary>
        /// Several setters here, such as PWThreshold, AOffset and DTOffset, ignore input while this
        /// is null.
        /// </summary>
        public Project CurrentProject
        {
            get => _currentProject;
            set
            {
                if (value != _currentProject)
                {
                    _currentProject = value;
                    OnPropertyChanged(nameof(CurrentProject));
                }
            }
        }

        private ProjectTab _currentProjectTab;
        public ProjectTab CurrentProjectTab
        {
            get => _currentProjectTab;
            set
            {
                if (value != _currentProjectTab)
                {
                    _currentProjectTab = value;
                    OnPropertyChanged(nameof(CurrentProjectTab));
                }
            }
        }
        #endregion

        #region Plot

        public PlotController Controller
        {
            get => _controller;
            set
            {
                if (value != _controller)
                {
                    _controller = value;
                    OnPropertyChanged(nameof(Controller));
                }
            }
        }

        PlotController _controller;
        PlotController _thumbsController;

        public PlotController ThumbsController
        {
            get => _thumbsController;
            set
            {
                if (value != _thumbsController)
                {
                    _thumbsController = value;
                    OnPropertyChanged(nameof(ThumbsController));
                }
            }
        }

        public TabItem TabControlSelectedItem { get; set; }

        private bool _isTrayOpen;

        private string _tabControlSelectedItemTag;
        public string TabControlSelectedItemTag
        {
            get => _tabControlSelectedItemTag;
            set
            {
                if (_tabControlSelectedItemTag != value)
                {
                    _tabControlSelectedItemTag = value;
                    OnPropertyChanged(nameof(TabControlSelectedItemTag));
                }
            }
        }

        private String _newCursorTag;
        /// <summary>
        /// Chooses which rule CursorTime applies. Changing the tag alone does not re-evaluate
        /// AddCursorCommandCanExecute; that happens when CursorTime next changes.
        /// </summary>
        public String NewCursorTag
        {
            get => _newCursorTag;
            set
            {
                if (_newCursorTag != value)
                {
                    _newCursorTag = value;
                    OnPropertyChanged("NewCursorTag");
                }
            }
        }


        private string _updatedCursorTag;
        /// <summary>
        /// Update availability is copied from delete availability at the moment the tag changes.
        /// Later changes to the delete flag are not followed here.
        /// </summary>
        public string UpdatedCursorTag
        {
            get => _updatedCursorTag;
            set
            {
                if (_updatedCursorTag != value)
                {
                    _updatedCursorTag = value;
                    OnPropertyChanged(nameof(UpdatedCursorTag));
                    UpdateCursorCommandCanExecute = DeleteCursorCommandCanExecute;
                }

            }
        }

        private DataTable _cursorDetailsDataGridItemSource;

        public DataTable CursorDetailsDataGridItemSource
        {
            get => _cursorDetailsDataGridItemSource;
            set
            {
                if (_cursorDetailsDataGridItemSource != value)
                {
                    _cursorDetailsDataGridItemSource = value;
                    OnPropertyChanged(nameof(CursorDetailsDataGridItemSource));
                }
            }
        }

        private DataTable _resultsDataGridItemSource;

        public DataTable ResultsDataGridItemSource
        {
            get => _resultsDataGridItemSource;
            set
            {
                if (_resultsDataGridItemSource != value)
                {
                    _resultsDataGridItemSource = value;
                    OnPropertyChanged(nameof(ResultsDataGridItemSource));
                }
            }
        }

        public IList<Common.Domain.Cursor> SelectedCursors { get; set; }

        private ObservableCollection<object> _cursorDetailsDataGridSelectedItems = new ObservableCollection<object>();

        public ObservableCollection<object> CursorDetailsDataGridSelectedItems
        {
            get => _cursorDetailsDataGridSelectedItems;
            set
            {
                _cursorDetailsDataGridSelectedItems = value;
                OnPropertyChanged(nameof(CursorDetailsDataGridSelectedItems));
            }
        }

        private ObservableCollection<object> _signalDataGridSelectedItems = new ObservableCollection<object>();
        public ObservableCollection<object> SignalDataGridSelectedItems
        {
            get => _signalDataGridSelectedItems;
            set
            {
                _signalDataGridSelectedItems = value;
                OnPropertyChanged(nameof(SignalDataGridSelectedItems));
            }
        }

        /// <summary>
        /// Nullable and starting as null. There is no equality check, so every assignment notifies.
        /// </summary>
        private bool? _isVisibleMainSwitch = null;
        public bool? IsVisibleMainSwitch
        {
            get => _isVisibleMainSwitch;
            set
            {
                _isVisibleMainSwitch = value;
                OnPropertyChanged(nameof(IsVisibleMainSwitch));
            }
        }

        private ObservableCollection<ChartModel> _chartModels;
        public ObservableCollection<ChartModel> ChartModels
        {
            get => _chartModels;
            set
            {
                if (value != _chartModels)
                {
                    _chartModels = value;
                    OnPropertyChanged(nameof(ChartModels));
                }
            }
        }

        private ObservableCollection<ChartModel> _thumbModels;
        public ObservableCollection<ChartModel> ThumbModels
        {
            get => _thumbModels;
            set
            {
                if (value != _thumbModels)
                {
                    _thumbModels = value;
                    OnPropertyChanged(nameof(ThumbModels));
                }
            }
        }

        public List<ChartModel> HiddenChartModels { get; set; }

        private bool _isRegistrationHashMarkVisible;
        /// <summary>
        /// Stores the value without raising PropertyChanged, so bound views do not see changes made
        /// here.
        /// </summary>
        public bool IsRegistrationHashMarkVisible
        {
            get => _isRegistrationHashMarkVisible;
            set
            {
                if (_isRegistrationHashMarkVisible != value)
                {
                    _isRegistrationHashMarkVisible = value;
                }
            }
        }

        private bool _isCursorInfoBoxVisible;
        /// <summary>
        /// A new value is also saved to Settings.Default, but only when it differs from the stored
        /// setting.
        /// </summary>
        public bool IsCursorInfoBoxVisible
        {
            get => _isCursorInfoBoxVisible;
            set
            {
                if (_isCursorInfoBoxVisible != value)
                {
                    _isCursorInfoBoxVisible = value;

                    if (Settings.Default.CursorInfoBoxVisibility != value)
                    {
                        Settings.Default.CursorInfoBoxVisibility = value;
                        Settings.Default.Save();
                    }

                    OnPropertyChanged(nameof(IsCursorInfoBoxVisible));
                }
            }
        }

        private bool _areArtifactsRemoved = false;
        /// <summary>
        /// Precondition: CurrentProject must be set whenever the value changes, because it is
        /// written without a null check after the field is updated.
        /// </summary>
        public bool AreArtifactsRemoved
        {
            get => _areArtifactsRemoved;
            set
            {
                if (_areArtifactsRemoved != value)
                {
                    _areArtifactsRemoved = value;

                    CurrentProject.AreArtifactsRemoved = value;

                    OnPropertyChanged(nameof(AreArtifactsRemoved));
                }
            }
        }

        private bool _isAlignedToBaseline = false;
        /// <summary>
        /// Also sets ProjectHelper.IsAlignedToBaseline, so code reading the flag there sees the
        /// change.
        /// </summary>
        public bool IsAlignedToBaseline
        {
            get => _isAlignedToBaseline;
            set
            {
                if (_isAlignedToBaseline != value)
                {
                    _isAlignedToBaseline = value;

                    ProjectHelper.IsAlignedToBaseline = value;

                    OnPropertyChanged(nameof(IsAlignedToBaseline));
                }
            }
        }

        private string _baselineDCOffsetTxt;
        /// <summary>
        /// Display text only: the setter neither parses the text nor writes settings.
        /// </summary>
        public string BaselineDCOffsetTxt
        {
            get
            {
                return _baselineDCOffsetTxt;
            }
            set
            {
                if (_baselineDCOffsetTxt != value)
                {
                    _baselineDCOffsetTxt = value;

                    OnPropertyChanged(nameof(BaselineDCOffsetTxt));
                }
            }
        }

        private string _baselineExclusionIntervalTxt;
        public string BaselineExclusionIntervalTxt
        {
            get
            {
                return _baselineExclusionIntervalTxt;
            }
            set
            {
                if (_baselineExclusionIntervalTxt != value)
                {
                    _baselineExclusionIntervalTxt = value;

                    OnPropertyChanged(nameof(BaselineExclusionIntervalTxt));
                }
            }
        }
        #endregion

    }
}
