/*
 * Builds and checks the settings for one data acquisition run, keeps them in the application
 * settings and hands them to a listener through RunButtonClicked. The constructor loads saved
 * values into the controls and maps the device excitation channels to saved display names. Only
 * then does it attach the change handlers, so loading does not validate field by field. After
 * that, every edit goes through InputTextChanged, which enables runBtn and writes values back to
 * settings only when all checks pass. _multiplexMode, _chanAInd and _chanBInd are shared by
 * initialization, the indexConst handler, the run, the settings and JSON .acqp protocol save and
 * load.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Input;
using Melletor.IO.Serialization;
using DataAcquisitionLibrary;

namespace Melletor.Controls
{
    /// <summary>
    /// Interaction logic for AcquisitionWindow.xaml
    /// </summary>
    public partial class AcquisitionWindow : Window, Domain.IAcquisitionWindow
    {
        /// <summary>
        /// Multiplex mode passed to the run: 0 for the two interleaved indexConst positions, 1 and
        /// 2 for the last two positions. InitDefaultValues sets it from settings, and
        /// IndexConst_SelectionChanged sets it afterwards.
        /// </summary>
        private int _multiplexMode;
        /// <summary>
        /// Index into _deviceExcitationChannels of constant channel A; _chanBInd below is channel
        /// B. With exactly two device channels they are fixed at 1 and 2, and the run and settings
        /// code read the B name only when there are more than two channels.
        /// </summary>
        private int _chanAInd;
        private int _chanBInd;

        /// <summary>
        /// Lista svih excitation kanala koji su dostupni uredjaju
        /// </summary>
        private List<string> _deviceExcitationChannels { get; set; }
        
        /// <summary>
        /// Event handlers
        /// </summary>
        public event EventHandler RunButtonClicked;
        /// <summary>
        /// Both event fields are set to null in CloseBtn_Click, so handlers attached by a caller
        /// receive nothing more from this window once it is closed that way.
        /// </summary>
        public event EventHandler StopButtonClicked;

        public ObservableCollection<AcquisitionProtocol> AcquisitionProtocolList { get; set; }

        /// <summary>
        /// This class only ever sets it to false, in RunBtn_Click. A true value has to come through
        /// this public setter, and it then shows the acquiring message.
        /// </summary>
        public bool AcquisitionStarted
        {
            get => (bool)GetValue(AcquisitionStartedProperty);
            set
            {
                SetValue(AcquisitionStartedProperty, value);
            }
        }

        /// <summary>
        /// Callbacks registered with PropertyMetadata fire only when the value actually changes.
        /// That is why RunBtn_Click resets all three flags to false before each run: otherwise a
        /// second run's true would match the old value and be ignored.
        /// </summary>
        public static readonly DependencyProperty AcquisitionStartedProperty =
        DependencyProperty.Register("AcquisitionStarted", typeof(bool), typeof(AcquisitionWindow),
        new PropertyMetadata(false, AcquisitionStartedChanged));

        /// <summary>
        /// Reacts only to the change to true. d is this window because the property is registered
        /// with AcquisitionWindow as owner.
        /// </summary>
        private static void AcquisitionStartedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Acquisition can only be run once, so there's no point in trying to make code for the inverse behavior
            if (!(bool)e.NewValue)
                return;

            var acqWindow = d as AcquisitionWindow;
            acqWindow.infoBlock.Text = "Acquiring data...";
        }

        /// <summary>
        /// On a change to true only runBtn is re-enabled; infoBlock keeps whatever text it had.
        /// </summary>
        public bool AcquisitionCanceled
        {
            get => (bool)GetValue(AcquisitionCanceledProperty);
            set
            {
                SetValue(AcquisitionCanceledProperty, value);
            }
        }

        public static readonly DependencyProperty AcquisitionCanceledProperty =
        DependencyProperty.Register("AcquisitionCanceled", typeof(bool), typeof(AcquisitionWindow),
        new PropertyMetadata(false, AcquisitionCanceledChanged));

        private static void AcquisitionCanceledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                return;

            var acqWindow = d as AcquisitionWindow;
            acqWindow.runBtn.IsEnabled = true;
        }

        /// <summary>
        /// Returns the autosave folder as shown right now in _saveWaveformTxt, which
        /// CustomInitialization fills from settings and the folder dialog updates. It is read at
        /// call time, not cached.
        /// </summary>
        public string GetAutoSavePath() => _saveWaveformTxt.Text;
        /// <summary>
        /// Returns the prefix as typed; every edit is also persisted by
        /// _saveFileNameTxt_TextChanged.
        /// </summary>
        public string GetFileNamePrefix() => _saveFileNameTxt.Text;

        public bool AcquisitionFinished
        {
            get => (bool)GetValue(AcquisitionFinishedProperty);
            set
            {
                SetValue(AcquisitionFinishedProperty, value);
            }
        }

        public static readonly DependencyProperty AcquisitionFinishedProperty =
        DependencyProperty.Register("AcquisitionFinished", typeof(bool), typeof(AcquisitionWindow),
        new PropertyMetadata(false, AcquisitionFinishedChanged));
        
        /// <summary>
        /// A finished run re-enables runBtn and replaces the acquiring message set by
        /// AcquisitionStartedChanged with a success message.
        /// </summary>
        private static void AcquisitionFinishedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                return;

            var acqWindow = d as AcquisitionWindow;
            acqWindow.runBtn.IsEnabled = true;
            acqWindow.infoBlock.Text = "Acquisition has finished successfully.";
        }

        #region Constructor

        /// <summary>
        /// InitializeComponent has to run first, because it creates every named control that
        /// CustomInitialization touches.
        /// </summary>
        public AcquisitionWindow()
        {
            InitializeComponent();
            CustomInitialization();
        }

        private void CustomInitialization()
        {
            _saveWaveformTxt.Text = Properties.Settings.Default.AcqAutosaveFolder;
            _saveWaveformTxt.ToolTip = Properties.Settings.Default.AcqAutosaveFolder;

            // Pulse settings can only be edited in Sweep mode.
            _pulseExcGBox.IsEnabled = Constants.CurrentApplicationMode == ApplicationMode.Sweep;

            // IMPORTANT: This approach has two unchecked assumptions:
            // 1. The order of the names of exc. channels does not change - both dictionary and _deviceExcitationChannels use indexes for
            // mapping to full names, so if we change the indexes of the channels on the device, we in effect rename them in this case
            // 2. The dictionary ALWAYS contains all of the channels defined in the device. 
            var savedExcitationChannelNames = ((List<object>)ExpandoSerializerJSON.Deserialize(Properties.Settings.Default.ExcitationChannelNames)).ToDictionary(item => (string)((dynamic)item).Key, item => (string)((dynamic)item).Value);
            // Device channels keep device order. Each channel found in the saved map is shown
            // under its saved name, and the others keep the device name. Example: device channels
            // c0, c1 with a map of c0 to Blue give Blue, c1. ToDictionary above throws on a
            // duplicate saved key.
            _deviceExcitationChannels = AcquisitionDevice.ExcitationChannels.Select(chn => savedExcitationChannelNames.ContainsKey(chn) ? savedExcitationChannelNames[chn] : chn).ToList();

            // With two channels the modulated and constant channel are fixed, one each, and both
            // combos are disabled so the choice cannot be changed.
            if (_deviceExcitationChannels.Count == 2)
            {
                indexMod.ItemsSource = new List<string> { _deviceExcitationChannels[0] }; indexMod.SelectedIndex = 0; indexMod.IsEnabled= false;
                indexConst.ItemsSource = new List<string> { _deviceExcitationChannels[1] }; indexConst.SelectedIndex = 0; indexConst.IsEnabled = false;
            }
            else if (_deviceExcitationChannels.Count > 2)
            {
                // Every channel but the last may be modulated; with four channels c0 to c3 that is
                // c0, c1, c2.
                var indexModItems = _deviceExcitationChannels.Take(_deviceExcitationChannels.Count - 1).ToList();
                indexMod.ItemsSource = indexModItems; indexMod.IsEnabled = true;

                // The constant combo lists the last two channels, then the mode entries. With four
                // channels it offers c2, c3 and Interleaved, plus Alternated in Sweep mode.
                // IndexConst_SelectionChanged maps these positions 0 to 3 onto mode and channel
                // indices.
                var indexConstItems = _deviceExcitationChannels.Skip(_deviceExcitationChannels.Count - 2).Take(2).ToList();
                indexConstItems.Add("Interleaved");
                if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    indexConstItems.Add("Alternated");
                }
                indexConst.ItemsSource = indexConstItems; indexConst.IsEnabled = true;
            }
            else
            {
                // Throwing here aborts the constructor, so the window is never shown for a device
                // with fewer than two channels.
                throw new Exception("There has to be at least two channels defined on the device");
            }

            // Order matters: defaults are loaded while the InitEvents handlers are not yet
            // attached, then the handlers are attached, then one explicit validation pass sets
            // runBtn, infoBlock and the settings for the loaded state.
            InitDefaultValues();
            InitEvents();
            InputTextChanged(null, null);

            // Check autosave checkbox status
            saveProjectChk.IsEnabled = _saveWaveformTxt.Text != string.Empty;
            // The autosave options need a target folder, so they stay disabled while no folder is
            // set; the Excel option also needs Event mode.
            // ChooseWaveformFolderLocationButton_Click applies the same rule after a new folder is
            // picked.
            saveWaveformChk.IsEnabled = _saveWaveformTxt.Text != string.Empty;
            saveExcelChk.IsEnabled = _saveWaveformTxt.Text != string.Empty && Constants.CurrentApplicationMode == ApplicationMode.Event;
        }

        /// <summary>
        /// Fills every control from Properties.Settings.Default and derives the channel state. It
        /// runs before InitEvents, so setting Text or SelectedIndex here does not invoke the
        /// handlers InitEvents attaches; that is why the plate and its wells are built here
        /// directly.
        /// </summary>
        private void InitDefaultValues()
        {
            numberOfWells.SelectedIndex = Properties.Settings.Default.AcqPlateSize;
            quadrant.SelectedIndex = Properties.Settings.Default.AcqSelectedPlateQuadrant;

            // The plate size is read from the ComboBoxItem Content, which must hold a boxed int
            // such as 96 or 384, or the cast throws. The same pattern recurs wherever platesize is
            // read.
            var platesize = (int)(numberOfWells.SelectedValue as ComboBoxItem).Content;
            wellPlateControl.WellPlate = ProjectHelper.CreateWellPlateFromConfig(platesize);
            if (platesize == 384) {
                wellPlateControl.SetSelectedQuadrant(quadrant.SelectedIndex);
            }
            // With loadPersisted true, only the wells saved on the last valid pass are selected,
            // limited to the current quadrant.
            SelectAllWells(true);

            // The acquisition plate is published through ProjectHelper as the plate in use;
            // NumberOfWells_SelectionChanged repeats this whenever the plate is rebuilt.
            ProjectHelper.AcqWellPlate = wellPlateControl.WellPlate;
            ProjectHelper.PlateCurrentlyInUse = ProjectHelper.AcqWellPlate;

            _saveFileNameTxt.Text = Properties.Settings.Default.AcqAutosavePrefix;
            _saveWaveformTxt.Text = Properties.Settings.Default.AcqAutosaveFolder;
            saveProjectChk.IsChecked = Properties.Settings.Default.AcqAutosaveProject;
            saveWaveformChk.IsChecked = Properties.Settings.Default.AcqAutosaveVaweform;
            saveExcelChk.IsChecked = Properties.Settings.Default.AcqAutosaveExcel;
            comment.Text = Properties.Settings.Default.AcqComment;

            // Text fields stay strings here and are parsed only by InputTextChanged, so a bad
            // saved value shows up as a red field rather than an exception.
            sweepLength.Text = Properties.Settings.Default.AcqDefaultSweepLength;
            // Outside Sweep mode a run always has one sweep, and the field is locked.
            sweepNum.Text = Constants.CurrentApplicationMode == ApplicationMode.Sweep ? Properties.Settings.Default.AcqDefaultSweepNum : "1";
            sweepNum.IsEnabled = Constants.CurrentApplicationMode == ApplicationMode.Sweep;
            samplingRate.Text = Properties.Settings.Default.AcqSamplingRate;
            delayStart.Text = Properties.Settings.Default.AcqDelayStart;
            firstPulseDuration.Text = Properties.Settings.Default.AcqFirstPulseDuration;
            firstPulseStart.Text = Properties.Settings.Default.AcqFirstPulseStart;

            secondPulseEnabled.IsChecked = Properties.Settings.Default.AcqSecondPulseEnabled;
            secondPulseStart.Text = Properties.Settings.Default.AcqSecondPulseStart;
            secondPulseDuration.Text = Properties.Settings.Default.AcqSecondPulseDuration;
            dOffset.Text = Properties.Settings.Default.AcqSecondPulseDOffset;

            delayBetweenQuadrants.IsChecked = Properties.Settings.Default.AcqDelayBetweenQuadrants;
            intensityMod.Text = Properties.Settings.Default.AcqModulatedChannelIntensity;
            intensityConstA.Text = Properties.Settings.Default.AcqConstAChannelIntensity;
            intensityConstB.Text = Properties.Settings.Default.AcqConstBChannelIntensity;

            // An input range saved that no combo item matches is logged and replaced by the
            // settings' default of 10 V, so the selection is never empty.
            inputRange.SelectedItem = inputRange.Items.OfType<ComboBoxItem>().Where(cbitem => (double)cbitem.Content == Properties.Settings.Default.AcqInputRange).FirstOrDefault();
            if (inputRange.SelectedItem == null)
            {
                var wrongValueEx = new Exception("Fatal Error. Input range combo item is invalid.");
                SignalLogger.WriteLog(wrongValueEx, LogLevel.Error);
                // First throws if the combo has no item whose Content is 10.
                inputRange.SelectedItem = inputRange.Items.OfType<ComboBoxItem>().First(cbitem => (double)cbitem.Content == 10d);
            }
            extendFirstPulse.IsChecked = Properties.Settings.Default.AcqExtendFirstPulse;

            var srcIndexItems = (List<string>)indexMod.ItemsSource; // It's safe to assume ItemSource is a set of strings, since we're setting it that way in CustomInit
            // This is true only with more than two channels, because indexMod then lists Count - 1
            // names; with two channels its single item is already selected. A saved modulated name
            // that no longer exists gives IndexOf -1 and falls back to the first entry.
            if (srcIndexItems.Count > 1)
            {
                if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                {
                    var modSelIndex = srcIndexItems.IndexOf(Properties.Settings.Default.AcqModulatedChannel);
                    indexMod.SelectedIndex = modSelIndex != -1 ? modSelIndex : 0;
                }
                else
                {
                    indexMod.SelectedIndex = 0;
                }
            }

            // With two channels there is no multiplex choice, so mode 0 and the fixed indices are
            // used regardless of settings.
            if (_deviceExcitationChannels.Count == 2)
            {
                _multiplexMode = 0;
                _chanAInd = 1;
                _chanBInd = 2;
            }
            else
            {
                // Channels are saved by name, so they are looked up again here; a name that is not
                // on the device gives -1.
                _chanAInd = _deviceExcitationChannels.IndexOf(Properties.Settings.Default.AcqConstantAChannel);
                _chanBInd = _deviceExcitationChannels.IndexOf(Properties.Settings.Default.AcqConstantBChannel);
                _multiplexMode = Properties.Settings.Default.AcqMultiplexMode;

                // Example with c0 to c3: saved A = c2 and B = c3 are kept. If A equals B, or
                // either name is not on the device, A resets to c3 and B to c2.
                if ((_chanAInd == -1 || _chanBInd == -1) || _chanAInd == _chanBInd)
                {
                    // Reset to default acq channels
                    _chanAInd = _deviceExcitationChannels.Count - 1;
                    _chanBInd = _deviceExcitationChannels.Count - 2;
                }

                // Mode 2 is only offered in Sweep mode, so in Event mode it falls back to mode 0.
                if ((_multiplexMode == 0) || ((_multiplexMode == 2) && (Constants.CurrentApplicationMode == ApplicationMode.Event)))
                {
                    // Only the two orders of the last two channels match a combo position. Example
                    // with four channels: A = 2, B = 3 selects position 0, and A = 3, B = 2
                    // selects 1. Valid saved channels outside that pair, such as A = 0 and B = 3,
                    // match neither, so indexConst keeps no selection and the indices stay as
                    // saved.
                    if ((_chanAInd == _deviceExcitationChannels.Count - 2) && (_chanBInd == _deviceExcitationChannels.Count - 1))
                    {
                        indexConst.SelectedIndex = 0; // Interleaved A->B
                    }
                    else if ((_chanAInd == _deviceExcitationChannels.Count - 1) && (_chanBInd == _deviceExcitationChannels.Count - 2))
                    {
                        indexConst.SelectedIndex = 1; // Interleaved B->A
                    }
                    // Reset here so that a mode 2 from settings becomes 0 when running in Event
                    // mode.
                    _multiplexMode = 0;
                }
                else
                { 
                    // The indexConst handler is not attached yet, so selecting position 2 or 3
                    // leaves _chanAInd and _chanBInd at their saved values, not the ones
                    // IndexConst_SelectionChanged would assign.
                    if (_multiplexMode == 1)
                    {
                        indexConst.SelectedIndex = 2; // Alternate
                    }
                    else if (_multiplexMode == 2)
                    {
                        indexConst.SelectedIndex = 3; // Alternate and Interleaved
                    }
                }
            }

            // The Tag keeps the bare channel name shown in the label, and
            // IndexConst_SelectionChanged compares it with the new A and B channels to detect a
            // change.
            intensityConstALabel.Text = $"{_deviceExcitationChannels[_chanAInd]} Intensity";
            intensityConstALabel.Tag = _deviceExcitationChannels[_chanAInd];

            // With two channels the B label is left untouched, because _chanBInd (2) lies past the
            // end of the two-entry list.
            if (_deviceExcitationChannels.Count > 2)
            {
                intensityConstBLabel.Text = $"{_deviceExcitationChannels[_chanBInd]} Intensity";
                intensityConstBLabel.Tag = _deviceExcitationChannels[_chanBInd];
            }
        }

        /// <summary>
        /// Every input that affects validation is routed to InputTextChanged, so any edit re-checks
        /// the whole form. The CollectionChanged subscription belongs to the current plate's
        /// SelectedWells, and NumberOfWells_SelectionChanged moves it to each new plate.
        /// </summary>
        private void InitEvents()
        {
            sweepLength.TextChanged += InputTextChanged;
            samplingRate.TextChanged += InputTextChanged;
            sweepNum.TextChanged += InputTextChanged;
            firstPulseDuration.TextChanged += InputTextChanged;
            firstPulseStart.TextChanged += InputTextChanged;
            secondPulseStart.TextChanged += InputTextChanged;
            secondPulseDuration.TextChanged += InputTextChanged;
            dOffset.TextChanged += InputTextChanged;
            delayStart.TextChanged += InputTextChanged;
            intensityMod.TextChanged += InputTextChanged;
            intensityConstA.TextChanged += InputTextChanged;
            intensityConstB.TextChanged += InputTextChanged;
            
            delayBetweenQuadrants.Checked += InputCheckboxCheckedOrUnchecked;
            delayBetweenQuadrants.Unchecked += InputCheckboxCheckedOrUnchecked;

            extendFirstPulse.Checked += InputCheckboxCheckedOrUnchecked;
            extendFirstPulse.Unchecked += InputCheckboxCheckedOrUnchecked;

            indexMod.SelectionChanged += InputComboSelectionChanged;

            numberOfWells.SelectionChanged += NumberOfWells_SelectionChanged;
            quadrant.SelectionChanged += Quadrant_SelectionChanged;
            wellPlateControl.WellPlate.SelectedWells.CollectionChanged += SelectedWells_CollectionChanged;

            // Attached last, after InitDefaultValues has chosen the initial position, so that
            // initial selection does not run the channel and intensity swap.
            indexConst.SelectionChanged += IndexConst_SelectionChanged;
        }

        /// <summary>
        /// This maps each position in indexConst to a multiplex mode and to the channel indices
        /// used for A and B, which are the last two channels that the combo lists. Positions 0
        /// and 1 are interleaved in opposite orders. Positions 2 and 3 set modes 1 and 2.
        /// </summary>
        private void IndexConst_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any other index, such as -1 when nothing is selected, matches no case and leaves the
            // mode and indices unchanged, but the label checks below still run.
            switch (indexConst.SelectedIndex)
            {
                case 0:
                    _multiplexMode = 0;
                    _chanAInd = _deviceExcitationChannels.Count - 2;
                    _chanBInd = _deviceExcitationChannels.Count - 1;
                    break;
                case 1:
                    _multiplexMode = 0;
                    _chanAInd = _deviceExcitationChannels.Count - 1;
                    _chanBInd = _deviceExcitationChannels.Count - 2;
                    break;
                case 2:
                    _multiplexMode = 1;
                    _chanAInd = _deviceExcitationChannels.Count - 1;
                    _chanBInd = _deviceExcitationChannels.Count - 2;
                    break;
                case 3:
                    _multiplexMode = 2;
                    _chanAInd = _deviceExcitationChannels.Count - 1;
                    _chanBInd = _deviceExcitationChannels.Count - 2;
                    break;
            }

            // Both intensities are read before any label changes, so the swap below uses the
            // values from before the selection change.
            string intensityA = intensityConstA.Text;
            string intensityB = intensityConstB.Text;
            // When A now names a different channel, the intensity for that channel was in the B
            // field, so the two fields trade values. Example with c0 to c3: moving from position 0
            // (A = c2, B = c3) to 1 (A = c3, B = c2) changes both Tags, so A gets B's old
            // intensity and B gets A's. Moving from 1 to 2 changes only the mode; the Tags still
            // match and nothing is swapped.
            if ((string)intensityConstALabel.Tag != _deviceExcitationChannels[_chanAInd])
            {
                intensityConstALabel.Text = $"{_deviceExcitationChannels[_chanAInd]} Intensity";
                intensityConstALabel.Tag = _deviceExcitationChannels[_chanAInd];
                intensityConstA.Text = intensityB;
            }

            if ((string)intensityConstBLabel.Tag != _deviceExcitationChannels[_chanBInd])
            {
                intensityConstBLabel.Text = $"{_deviceExcitationChannels[_chanBInd]} Intensity";
                intensityConstBLabel.Tag = _deviceExcitationChannels[_chanBInd];
                intensityConstB.Text = intensityA;
            }

            // Revalidates, which also persists the new mode, channel names and intensities when
            // the form is valid.
            InputTextChanged(null, null);
        }

        #endregion

        #region Methods

        /// <summary>
        /// GetValueOrDefault turns an indeterminate (null) check state into false; the two getters
        /// below work the same way.
        /// </summary>
        public bool GetAutoSaveProject()
        {
            return saveProjectChk.IsChecked.GetValueOrDefault();
        }

        public bool GetAutoSaveWaveform()
        {
            return saveWaveformChk.IsChecked.GetValueOrDefault();
        }

        public bool GetAutoSaveExcel()
        {
            return saveExcelChk.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Any add, remove or clear of the selected wells revalidates, which is how the well-count
        /// check keeps runBtn current.
        /// </summary>
        private void SelectedWells_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            InputTextChanged(null, null);
        }

        /// <summary>
        /// Resets the three state flags so the next true on each fires its change callback again.
        /// It also disables runBtn until AcquisitionCanceledChanged or AcquisitionFinishedChanged
        /// re-enables it.
        /// </summary>
        private void RunBtn_Click(object sender, RoutedEventArgs e)
        {
            AcquisitionFinished = false;
            AcquisitionCanceled = false;
            AcquisitionStarted = false;
            runBtn.IsEnabled = false;

            // Orders the selected wells row by row and, within a row, by column. Example: wells at
            // (row 2, col 1), (1, 3) and (1, 1) become (1, 1), (1, 3), (2, 1).
            var selectedWells = wellPlateControl.WellPlate.SelectedWells
                .GroupBy(well => well.RowNumber)
                .Select(group => new { RowNum = group.Key, Wells = group.OrderBy(well => well.ColumnNumber) })
                .OrderBy(group => group.Wells.First().RowNumber)
                .SelectMany(group => group.Wells)
                .ToArray();

            // Nothing below is built or raised unless a handler is attached to RunButtonClicked.
            if (RunButtonClicked != null)
            {
                // Maps each quadrant number to its selected wells; a quadrant with no selected
                // well gets no key.
                var quadrantWells = new Dictionary<int, List<WellDefinition>>();

                if ((int)(numberOfWells.SelectedItem as ComboBoxItem).Content == 384)
                {
                    // With a single quadrant chosen, every selected well is filed under that
                    // quadrant's number, taken from the chosen item's int Content.
                    if ((quadrant.SelectedValue as ComboBoxItem).Content as string != "All")
                    {
                        var selectedQuadrant = (int)(quadrant.SelectedValue as ComboBoxItem).Content;
                        if (!quadrantWells.ContainsKey(selectedQuadrant))
                        {
                            quadrantWells.Add(selectedQuadrant, new List<WellDefinition>());
                        }

                        foreach (var well in selectedWells)
                        {
                            quadrantWells[selectedQuadrant].Add(well);
                        }
                    }
                    else
                    {
                        foreach (var well in selectedWells)
                        {
                            // With All chosen, the quadrant follows from row and column parity,
                            // the same split that SelectAllWells uses for quadrants 1 to 4.
                            // Example: row 3, column 4 is an odd row and an even column, so
                            // quadrant 3; row 2, column 6 gives quadrant 1.
                            var wellQuadrant = 0;
                            if (well.RowNumber % 2 == 0)
                            {
                                if (well.ColumnNumber % 2 == 0)
                                {
                                    wellQuadrant = 1;
                                }
                                else
                                {
                                    wellQuadrant = 2;
                                }
                            }
                            else
                            {
                                if (well.ColumnNumber % 2 == 0)
                                {
                                    wellQuadrant = 3;
                                }
                                else
                                {
                                    wellQuadrant = 4;
                                }
                            }

                            if (!quadrantWells.ContainsKey(wellQuadrant))
                            {
                                quadrantWells.Add(wellQuadrant, new List<WellDefinition>());
                            }

                            quadrantWells[wellQuadrant].Add(well);
                        }
                    }
                }
                else // plate size is 96
                {
                    // Any size other than 384 puts all selected wells under key 0, in the
                    // row-major order built above.
                    quadrantWells.Add(0, selectedWells.ToList());
                }

                // A snapshot of the form that keeps the raw texts and stores channels by name,
                // attached to the event args below. With the second pulse off, its amplitude,
                // start and duration are stored as 0, while dOffset is kept either way.
                var acqSettings = new AcquisitionSettings
                {
                    ApplicationMode = (int)Constants.CurrentApplicationMode,
                    AcqDefaultSweepLength = sweepLength.Text,
                    AcqDefaultSweepNum = sweepNum.Text,
                    AcqSamplingRate = samplingRate.Text,
                    AcqInputRange = (double)(inputRange.SelectedItem as ComboBoxItem).Content,
                    AcqDelayStart = delayStart.Text,
                    AcqDelayBetweenQuadrants = delayBetweenQuadrants.IsChecked.GetValueOrDefault(),
                    AcqFirstPulseAmplitude = $"{Constants.PulseAmplitudeV}",
                    AcqFirstPulseDuration = firstPulseDuration.Text,
                    AcqFirstPulseStart = firstPulseStart.Text,

                    AcqExtendFirstPulse = extendFirstPulse.IsChecked.GetValueOrDefault(),

                    AcqSecondPulseAmplitude = secondPulseEnabled.IsChecked.GetValueOrDefault() ? $"{Constants.PulseAmplitudeV}" : $"0",
                    AcqSecondPulseStart = secondPulseEnabled.IsChecked.GetValueOrDefault() ? secondPulseStart.Text : "0",
                    AcqSecondPulseDuration = secondPulseEnabled.IsChecked.GetValueOrDefault() ? secondPulseDuration.Text : "0",
                    AcqSecondPulseDOffset = dOffset.Text,
                    AcqMultiplexDecimationFactor = Properties.Settings.Default.AcqDecimationFactor,
                    AcqDemultiplexResponse = Properties.Settings.Default.AcqDemultiplexResponse,
                    AcqSelectedWells = string.Join(",", wellPlateControl.WellPlate.SelectedWells.Select(well => well.ToString())),
                    AcqSelectedPlateQuadrant = quadrant.SelectedIndex,
                    AcqPlateSize = numberOfWells.SelectedIndex,
                    Comment = comment.Text,
                    MetadataFileName = metadataLocation.Text,
                    AcqModulatedChannel = (string)indexMod.SelectedValue,
                    AcqMultiplexMode = _multiplexMode,
                    AcqConstAChannel = _deviceExcitationChannels[_chanAInd], 
                    AcqConstBChannel = _deviceExcitationChannels.Count > 2 ? _deviceExcitationChannels[_chanBInd] : string.Empty,
                    AcqModulatedChannelIntensity = intensityMod.Text, 
                    AcqConstAChannelIntensity = intensityConstA.Text, 
                    AcqConstBChannelIntesity = intensityConstB.Text
                };

                // int.Parse is used here without a fallback. This relies on the validation in
                // InputTextChanged having succeeded, because that is the only path that enables
                // runBtn; the second-pulse fields, not validated while it is off, go through
                // SecondPulseValue.
                RunButtonClicked(this, new Domain.AcquisitionEventArgs(
                    int.Parse(sweepNum.Text), 
                    int.Parse(sweepLength.Text), 
                    int.Parse(samplingRate.Text), 
                    (double)(inputRange.SelectedItem as ComboBoxItem).Content, 
                    int.Parse(delayStart.Text), 
                    delayBetweenQuadrants.IsChecked.Value, 
                    quadrantWells, 
                    AcquisitionDevice.IsDemoMode, 
                    extendFirstPulse.IsChecked.Value, 
                    int.Parse(firstPulseStart.Text), 
                    int.Parse(firstPulseDuration.Text), 
                    Constants.PulseAmplitudeV, 
                    secondPulseEnabled.IsChecked.GetValueOrDefault(), 
                    SecondPulseValue(secondPulseStart), 
                    SecondPulseValue(secondPulseDuration), 
                    Constants.PulseAmplitudeV, 
                    int.Parse(dOffset.Text), 
                    int.Parse(intensityMod.Text), 
                    int.Parse(intensityConstA.Text), 
                    int.Parse(intensityConstB.Text),
                    _deviceExcitationChannels.IndexOf((string)indexMod.SelectedValue),
                    _chanAInd, _chanBInd, 
                    int.Parse(Properties.Settings.Default.AcqDecimationFactor), 
                    Constants.CurrentApplicationMode == ApplicationMode.Event,
                    _multiplexMode
                )
                { 
                    // The snapshot is attached through the object initializer before any handler
                    // sees the args. In the args themselves, the modulated channel is passed as
                    // its position in _deviceExcitationChannels, found by name, while A and B are
                    // passed as the stored indices.
                    AcquisitionSettings = acqSettings 
                });
            }
        }

        /// <summary>
        /// Detaching the handlers first means no caller receives further events from this window.
        /// Settings written in memory by InputTextChanged and the other handlers are saved before
        /// the window closes; window_KeyDown reuses this on Escape.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            RunButtonClicked = null;
            StopButtonClicked = null;
            Properties.Settings.Default.Save();
            Close();
        }

        /// <summary>
        /// A second-pulse field as Run and Save protocol pass it. With the second pulse off the
        /// field is not validated, so it counts only when it holds a whole number, and is 0 otherwise.
        /// </summary>
        private int SecondPulseValue(TextBox field) =>
            secondPulseEnabled.IsChecked.GetValueOrDefault() || int.TryParse(field.Text, out _) ? int.Parse(field.Text) : 0;

        /// <summary>
        /// Runs on every input change and checks the form in a fixed order, stopping at the first
        /// failure: it marks the failing fields red, shows one message and disables runBtn. Only
        /// when every check passes does it show the sample count, write all values to settings in
        /// memory and enable runBtn, so the settings always hold the last fully valid form. Both
        /// arguments are unused, which is why callers pass null.
        /// </summary>
        private void InputTextChanged(object sender, TextChangedEventArgs e)
        {
            int sweepNumVal = 0;
            int sweepLengthVal = 0;
            int pulseStartVal = 0;
            int pulseDurationVal = 0;
            Brush errColor = Brushes.Red;
            Brush txtErrColor = Brushes.Red;
            // Earlier messages and red backgrounds are cleared first, so only the current first
            // failure is highlighted.
            infoBlock.Text = String.Empty;
            infoBlock.Foreground = Brushes.Black;
            sweepLength.ClearValue(TextBox.BackgroundProperty);
            samplingRate.ClearValue(TextBox.BackgroundProperty);
            sweepNum.ClearValue(TextBox.BackgroundProperty);
            firstPulseStart.ClearValue(TextBox.BackgroundProperty);
            delayStart.ClearValue(TextBox.BackgroundProperty);
            firstPulseDuration.ClearValue(TextBox.BackgroundProperty);
            intensityMod.ClearValue(TextBox.BackgroundProperty);
            intensityConstA.ClearValue(TextBox.BackgroundProperty);
            intensityConstB.ClearValue(TextBox.BackgroundProperty);
            secondPulseStart.ClearValue(TextBox.BackgroundProperty);
            secondPulseDuration.ClearValue(TextBox.BackgroundProperty);
            dOffset.ClearValue(TextBox.BackgroundProperty);
            wellPlateControl.ClearValue(TextBox.BackgroundProperty);

            // No run is possible until a light source COM port is set, and this check comes before
            // any field check.
            var acqConfigOk = Constants.LightSourceCOMPort != null;
            if (!acqConfigOk)
            {
                infoBlock.Text = "Please set the COM port for light source in options dialog.";
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            // Accepted range is 701 to 10000; 700 itself fails.
            var acqSamplingRateOk = int.TryParse(samplingRate.Text, out int _samplingRate) && _samplingRate > 700 && _samplingRate <= 10000;
            acqConfigOk &= acqSamplingRateOk;
            if (!acqSamplingRateOk)
            {
                infoBlock.Text = "Acquisition sample rate has to be a whole number larger than 700 with max value 10000.";
                samplingRate.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            var acqDelayStartOk = int.TryParse(delayStart.Text, out int _delayStart) && _delayStart >= 0;
            acqConfigOk &= acqDelayStartOk;
            if (!acqDelayStartOk)
            {
                infoBlock.Text = "Delay start has to be a whole number not smaller than zero.";
                delayStart.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            var acqSweepLengthOk = int.TryParse(sweepLength.Text, out sweepLengthVal) && sweepLengthVal > 0;
            acqConfigOk &= acqSweepLengthOk;
            if (!acqSweepLengthOk)
            {
                infoBlock.Text = "Sweep length should be a whole number larger than zero.";
                sweepLength.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            var acqSweepNum = int.TryParse(sweepNum.Text, out sweepNumVal) && sweepNumVal > 0;
            acqConfigOk &= acqSweepNum;
            if (!acqSweepNum)
            {
                infoBlock.Text = "Number of sweeps should be a whole number larger than zero.";
                sweepNum.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            // The first pulse start has to be a whole number, as the run parses it with int.Parse.
            var acqFirstPulseStartOk = int.TryParse(firstPulseStart.Text, out pulseStartVal);
            acqConfigOk &= acqFirstPulseStartOk;
            if (!acqFirstPulseStartOk)
            {
                infoBlock.Text = "Start time of the first pulse has to be a whole number.";
                firstPulseStart.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }
            // Neither pulse value has a lower bound here, so a negative start or duration passes
            // as long as the sum below fits.
            var acqFirstPulseDurationOk = int.TryParse(firstPulseDuration.Text, out pulseDurationVal);
            acqConfigOk &= acqFirstPulseDurationOk;
            if (!acqFirstPulseDurationOk)
            {
                infoBlock.Text = "Duration of the first pulse has to be a whole number.";
                firstPulseDuration.Background = errColor;
                infoBlock.Foreground = txtErrColor;
                runBtn.IsEnabled = false;
                return;
            }

            // The pulse may end exactly at the sweep end: with length 1000, start 100 and duration
            // 900 sum to 1000 and pass, while duration 901 fails.
            var acqFirstPulseWithinSweepOk = pulseStartVal + pulseDurationVal <= sweepLengthVal;
            acqConfigOk &= acqFirstPulseWithinSweepOk;
            if (!acqFirstPulseWithinSweepOk)
            {
                infoBlock.Text = "The defined pulse has to fit in the sweep (start + duration < length).";
                infoBlock.Foreground = txtErrColor;
                firstPulseStart.Background = errColor;
                firstPulseDuration.Background = errColor;
                sweepLength.Background = errColor;
                runBtn.IsEnabled = false;
                return;
            }

            // All three intensity fields accept 0 to 1000 inclusive.
            var acqIntensityModOk = int.TryParse(intensityMod.Text, out int _intensityModInt) && _intensityModInt >= 0 && _intensityModInt <= 1000;
            acqConfigOk &= acqIntensityModOk;
            if (!acqIntensityModOk)
            {
                infoBlock.Text = "Intensity has to be a positive whole number not larger than 1000.";
                infoBlock.Foreground = txtErrColor;
                intensityMod.Background = errColor;
                runBtn.IsEnabled = false;
                return;
            }

            var acqIntensityConstAOk = int.TryParse(intensityConstA.Text, out int _intensityConstA) && _intensityConstA >= 0 && _intensityConstA <= 1000;
            acqConfigOk &= acqIntensityConstAOk;
            if (!acqIntensityConstAOk)
            {
                infoBlock.Text = "Intensity has to be a positive whole number not larger than 1000.";
                infoBlock.Foreground = txtErrColor;
                intensityConstA.Background = errColor;
                runBtn.IsEnabled = false;
                return;
            }

            var acqIntensityConstBOk = int.TryParse(intensityConstB.Text, out int _intensityConstB) && _intensityConstB >= 0 && _intensityConstB <= 1000;
            acqConfigOk &= acqIntensityConstBOk;
            if (!acqIntensityConstBOk)
            {
                infoBlock.Text = "Multiplex Intensity has to be a positive whole number not larger than 1000.";
                infoBlock.Foreground = txtErrColor;
                intensityConstB.Background = errColor;
                runBtn.IsEnabled = false;
                return;
            }


            // The offset is checked even with the second pulse off, because the extended-pulse
            // checks below and the run both use it. Negative values pass.
            var acqSecondPulseDOffsetOk = int.TryParse(dOffset.Text, out int _dOffset);
            if (!acqSecondPulseDOffsetOk)
            {
                infoBlock.Text = "Offset of the second pulse has to be a whole number.";
                infoBlock.Foreground = txtErrColor;
                dOffset.Background = errColor;
                runBtn.IsEnabled = false;
                return;
            }

            // The second-pulse fields are checked only while the second pulse is enabled;
            // otherwise their text may be anything, and SecondPulseValue deals with it.
            if (secondPulseEnabled.IsChecked.GetValueOrDefault())
            {
                var acqSecondPulseStartOk = int.TryParse(secondPulseStart.Text, out int secPulseStartInt);
                if (!acqSecondPulseStartOk)
                {
                    infoBlock.Text = "Start time of the second pulse has to be a whole number.";
                    infoBlock.Foreground = txtErrColor;
                    secondPulseStart.Background = errColor;
                    runBtn.IsEnabled = false;
                    return;
                }

                var acqSecondPulseDurationOk = int.TryParse(secondPulseDuration.Text, out int secondPulseDurationInt);
                if (!acqSecondPulseDurationOk)
                {
                    infoBlock.Text = "Duration of the second pulse has to be a whole number.";
                    infoBlock.Foreground = txtErrColor;
                    secondPulseDuration.Background = errColor;
                    runBtn.IsEnabled = false;
                    return;
                }

                // The second pulse may start exactly where the first ends: a first start of 100
                // with duration 200 allows a second start of 300.
                var acqSecondPulseAfterFirstOk = secPulseStartInt >= pulseStartVal + pulseDurationVal;
                acqConfigOk &= acqSecondPulseAfterFirstOk;
                if (!acqSecondPulseAfterFirstOk)
                {
                    infoBlock.Text = "Start time of the second pulse has to be larger than the first pulse end time.";
                    infoBlock.Foreground = txtErrColor;
                    secondPulseStart.Background = errColor;
                    firstPulseStart.Background = errColor;
                    firstPulseDuration.Background = errColor;
                    runBtn.IsEnabled = false;
                    return;
                }

                var acqSecondPulseWithinSweepOk = secPulseStartInt + secondPulseDurationInt <= sweepLengthVal;
                acqConfigOk &= acqSecondPulseWithinSweepOk;
                if (!acqSecondPulseWithinSweepOk)
                {
                    infoBlock.Text = "Second pulse has to fit in the sweep (start + duration < length).";
                    infoBlock.Foreground = txtErrColor;
                    secondPulseStart.Background = errColor;
                    secondPulseDuration.Background = errColor;
                    sweepLength.Background = errColor;
                    runBtn.IsEnabled = false;
                    return;
                }

                if (extendFirstPulse.IsChecked.GetValueOrDefault())
                {
                    // With extension, each later sweep shifts the end by dOffset, so the last
                    // sweep ends (sweepNum - 1) * dOffset later. Example: second start 500,
                    // duration 100, 5 sweeps and offset 50 give 600 + 200 = 800, which fits a
                    // length of 1000; offset 110 gives 1040 and fails. With one sweep the offset
                    // term is zero.
                    var acqSecondPulseAndOffsetInSweepOk = (secPulseStartInt + secondPulseDurationInt + ((sweepNumVal - 1) * _dOffset)) <= sweepLengthVal;
                    acqConfigOk &= acqSecondPulseAndOffsetInSweepOk;
                    if (!acqSecondPulseAndOffsetInSweepOk)
                    {
                        infoBlock.Text = "Second pulse has to fit in the sweep when first is extended.";
                        infoBlock.Foreground = txtErrColor;
                        secondPulseStart.Background = errColor;
                        secondPulseDuration.Background = errColor;
                        dOffset.Background = errColor;
                        sweepLength.Background = errColor;
                        sweepNum.Background = errColor;
                        runBtn.IsEnabled = false;
                        return;
                    }
                }
            }
            else
            {
                if (extendFirstPulse.IsChecked.GetValueOrDefault())
                {
                    // The same rule applied to the end of the first pulse when there is no second
                    // pulse. Example: start 100, duration 300, 3 sweeps and offset 250 give 400 +
                    // 500 = 900.
                    var acqPulsesAndOffsetInSweepOk = ((pulseStartVal + pulseDurationVal) + ((sweepNumVal - 1) * _dOffset)) <= sweepLengthVal;
                    acqConfigOk &= acqPulsesAndOffsetInSweepOk;
                    if (!acqPulsesAndOffsetInSweepOk)
                    {
                        infoBlock.Text = "Extended pulses have to fit in the sweep.";
                        infoBlock.Foreground = txtErrColor;
                        firstPulseStart.Background = errColor;
                        firstPulseDuration.Background = errColor;
                        dOffset.Background = errColor;
                        sweepLength.Background = errColor;
                        sweepNum.Background = errColor;
                        runBtn.IsEnabled = false;
                        return;
                    }
                }
            }

            // Every earlier failure has already returned, so acqConfigOk can only become false
            // here through an empty well selection.
            acqConfigOk &= wellPlateControl.WellPlate.SelectedWells.Count != 0;
            if (!acqConfigOk)
            {
                infoBlock.Text = "At least one well has to be selected on the well plate.";
                infoBlock.Foreground = txtErrColor;
                wellPlateControl.Background = Brushes.Red;
                runBtn.IsEnabled = false;
                return;
            }

            // Samples per sweep treat the length as milliseconds and the rate as per second, and
            // the product is widened to long before the division. Example: 2000 ms at 1000 gives
            // 2000 samples, and 3 sweeps take 6000 ms in total.
            infoBlock.Text = $"Number of samples per sweep: {(long)int.Parse(sweepLength.Text) * int.Parse(samplingRate.Text)/1000}, Total acquisition time: {(long)sweepLengthVal * sweepNumVal} ms";

            // Values go to Properties.Settings.Default in memory only; CloseBtn_Click,
            // LoadAcqProtocolButton_Click and the autosave handlers call Save.
            Properties.Settings.Default.AcqDefaultSweepLength = sweepLength.Text;
            Properties.Settings.Default.AcqDefaultSweepNum = sweepNum.Text;
            Properties.Settings.Default.AcqSamplingRate = samplingRate.Text;
            Properties.Settings.Default.AcqInputRange = (double)(inputRange.SelectedItem as ComboBoxItem).Content;
            Properties.Settings.Default.AcqDelayStart = delayStart.Text;
            Properties.Settings.Default.AcqFirstPulseDuration = firstPulseDuration.Text;
            Properties.Settings.Default.AcqFirstPulseStart = firstPulseStart.Text;
            Properties.Settings.Default.AcqExtendFirstPulse = extendFirstPulse.IsChecked.Value;
            Properties.Settings.Default.AcqSecondPulseEnabled = secondPulseEnabled.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.AcqSecondPulseStart = secondPulseStart.Text;
            Properties.Settings.Default.AcqSecondPulseDuration = secondPulseDuration.Text;
            Properties.Settings.Default.AcqSecondPulseDOffset = dOffset.Text;
            Properties.Settings.Default.AcqPlateSize = numberOfWells.SelectedIndex;
            Properties.Settings.Default.AcqSelectedPlateQuadrant = quadrant.SelectedIndex;
            Properties.Settings.Default.AcqDelayBetweenQuadrants = delayBetweenQuadrants.IsChecked.Value;
            Properties.Settings.Default.AcqSelectedWells = string.Join(",", wellPlateControl.WellPlate.SelectedWells.Select(well => well.ToString()));

            Properties.Settings.Default.AcqComment = comment.Text;
            Properties.Settings.Default.AcqMultiplexMode = _multiplexMode;
            Properties.Settings.Default.AcqConstantAChannel = _deviceExcitationChannels[_chanAInd]; // We are saving names, since we'll filter saved protocols per names, not indexes
            // B has a name only with more than two channels; otherwise the saved B name is left as
            // it was.
            if (_deviceExcitationChannels.Count > 2)
            {
                Properties.Settings.Default.AcqConstantBChannel = _deviceExcitationChannels[_chanBInd];
            }
            Properties.Settings.Default.AcqModulatedChannel = (string)indexMod.SelectedValue;
            Properties.Settings.Default.AcqModulatedChannelIntensity = intensityMod.Text;
            Properties.Settings.Default.AcqConstAChannelIntensity = intensityConstA.Text;
            Properties.Settings.Default.AcqConstBChannelIntensity = intensityConstB.Text;

            // acqConfigOk is true here, since every failing branch has already returned.
            runBtn.IsEnabled = acqConfigOk;
        }

        /// <summary>
        /// Writes the current form to a JSON .acqp file. The ShowDialog result is not used; a
        /// canceled dialog shows up as an empty FileName.
        /// </summary>
        private void SaveAcqProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "acqp files (*.acqp)|*.acqp",
                Title = "Save an acquisition profile",
                RestoreDirectory = true,
            };
            dialog.ShowDialog();

            if (dialog.FileName != "")
            {
                // Uses the same row-major ordering as RunBtn_Click, but keeps each well's Channel
                // instead of the well; LoadAcqProtocolButton_Click selects wells by these Channel
                // values.
                var selectedWells = wellPlateControl.WellPlate.SelectedWells
                    .GroupBy(well => well.RowNumber)
                    .Select(group => new { RowNum = group.Key, Wells = group.OrderBy(well => well.ColumnNumber) })
                    .OrderBy(group => group.Wells.First().RowNumber)
                    .SelectMany(group => group.Wells.Select(well => well.Channel))
                    .ToArray();

                // A and B are taken by name from the settings written on the last valid pass and
                // turned back into indices, and IndexOf gives -1 for a name not on the device. The
                // quadrant is stored as text, either All or its number, and the indexConst
                // position comes last.
                var acqProtocol = new AcquisitionProtocol(
                    int.Parse(sweepNum.Text),
                    int.Parse(sweepLength.Text),
                    int.Parse(samplingRate.Text),
                    (double)(inputRange.SelectedItem as ComboBoxItem).Content,
                    int.Parse(delayStart.Text),
                    delayBetweenQuadrants.IsChecked.Value,
                    selectedWells,
                    DataAcquisitionLibrary.AcquisitionDevice.IsDemoMode,
                    extendFirstPulse.IsChecked.Value,
                    int.Parse(firstPulseStart.Text),
                    int.Parse(firstPulseDuration.Text),
                    Constants.PulseAmplitudeV,
                    secondPulseEnabled.IsChecked.GetValueOrDefault(),
                    SecondPulseValue(secondPulseStart),
                    SecondPulseValue(secondPulseDuration),
                    Constants.PulseAmplitudeV,
                    int.Parse(dOffset.Text),
                    int.Parse(intensityMod.Text),
                    int.Parse(intensityConstA.Text),
                    int.Parse(intensityConstB.Text),
                    indexMod.SelectedIndex,
                    _deviceExcitationChannels.IndexOf(Properties.Settings.Default.AcqConstantAChannel),
                    _deviceExcitationChannels.IndexOf(Properties.Settings.Default.AcqConstantBChannel),
                    int.Parse(Properties.Settings.Default.AcqDecimationFactor),
                    Constants.CurrentApplicationMode == ApplicationMode.Event,
                    false,
                    false,
                    (int)(numberOfWells.SelectedItem as ComboBoxItem).Content,
                    (quadrant.SelectedItem as ComboBoxItem).Content.ToString(),
                    comment.Text,
                    metadataLocation.Text,
                    indexConst.SelectedIndex);

                // FileMode.Create replaces an existing file. It is opened only once the protocol is
                // built, so a field that does not parse leaves an existing file as it was.
                using (var fs = new FileStream(dialog.FileName, FileMode.Create))
                {
                    var serializer = new DataContractJsonSerializer(typeof(AcquisitionProtocol));
                    serializer.WriteObject(fs, acqProtocol);
                }
            }
        }

        /// <summary>
        /// Reads a protocol and copies its values into the controls. The InitEvents handlers stay
        /// attached, so each assignment to a checked field revalidates and, when the form happens
        /// to be valid, rewrites the settings; runBtn ends in the state the last handled change
        /// leaves.
        /// </summary>
        private void LoadAcqProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog() { DefaultExt = ".acqp", Filter = "Melletor Acquisition Profile Files (*.acqp)|*.acqp", Multiselect = false };
            // GetValueOrDefault treats a dialog closed without a result (null) like Cancel.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                using (FileStream fs = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(AcquisitionProtocol));
                        // as yields null when the file holds some other type; the next line then
                        // throws into the catch below.
                        var acqProtocol = ser.ReadObject(fs) as AcquisitionProtocol;

                        // Outside Sweep mode the sweep count is forced to 1, as in
                        // InitDefaultValues.
                        sweepNum.Text = Constants.CurrentApplicationMode == ApplicationMode.Sweep ? acqProtocol.NumberOfSweeps.ToString() : "1";
                        sweepLength.Text = acqProtocol.SweepDurationMs.ToString();
                        // Single throws if no item or more than one item matches. The catch below
                        // logs and shows this, and fields set before the failure keep their new
                        // values.
                        inputRange.SelectedItem = inputRange.Items.OfType<ComboBoxItem>().Where(cbi => (double)cbi.Content == acqProtocol.InputRange).Single();
                        
                        // The plate size is applied before the quadrant and the wells. If it differs
                        // from the current size, the plate is rebuilt, so the wells are then looked
                        // up on the new plate.
                        numberOfWells.SelectedItem = numberOfWells.Items.OfType<ComboBoxItem>().Where(cbi => (int)cbi.Content == acqProtocol.NumberOfWells).Single();
                        // The quadrant is matched by the text saved in the protocol. This
                        // selection runs Quadrant_SelectionChanged, which selects that quadrant's
                        // wells before the Clear below.
                        quadrant.SelectedItem = quadrant.Items.OfType<ComboBoxItem>().Where(cbi => cbi.Content.ToString() == acqProtocol.ActiveQuadrant).Single();
                        // Delete all previously selected wells, the quadrant's own included
                        wellPlateControl.WellPlate.SelectedWells.Clear();

                        foreach (var wellChannel in acqProtocol.Channels)
                        {
                            // Every plate well whose Channel equals a saved channel is selected,
                            // and a saved channel with no matching well is skipped. Each Add
                            // raises CollectionChanged and so revalidates.
                            foreach (var well in wellPlateControl.WellPlate.Wells.Where(w => w.Channel == wellChannel)) {
                                wellPlateControl.WellPlate.SelectedWells.Add(well);
                            }
                        }

                        extendFirstPulse.IsChecked = acqProtocol.ExtendFirstPulse;
                        firstPulseStart.Text = acqProtocol.FirstPulseStart.ToString();
                        firstPulseDuration.Text = acqProtocol.FirstPulseDuration.ToString();
                        
                        secondPulseStart.Text = acqProtocol.SecondPulseStart.ToString();
                        secondPulseDuration.Text = acqProtocol.SecondPulseDuration.ToString();
                        dOffset.Text = acqProtocol.SecondPulseDOffset.ToString();
                        
                        samplingRate.Text = acqProtocol.SamplingRate.ToString();
                        intensityMod.Text = acqProtocol.IntensityMod.ToString();
                        intensityConstA.Text = acqProtocol.IntensityConstA.ToString();
                        intensityConstB.Text = acqProtocol.IntensityConstB.ToString();
                        delayStart.Text = acqProtocol.DelayStart.ToString();

                        // The enable flag is applied after both second-pulse fields, so once it is
                        // set the form already holds the loaded start and duration.
                        secondPulseEnabled.IsChecked = acqProtocol.SecondPulseEnabled;

                        metadataLocation.Text = acqProtocol.MetadataFileName;
                        comment.Text = acqProtocol.Comment;

                        // Saves whatever the revalidations above wrote to settings during the
                        // load.
                        Properties.Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        SignalLogger.WriteLog(ex, LogLevel.Error);
                        MessageBox.Show(ex.Message, "The protocol could not be loaded fully", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Searches the visual tree below obj depth first and returns the first element of type T
        /// in pre-order, or null if there is none; obj itself is never returned. Each child is
        /// tested before its own subtree is searched, and the next sibling only after that whole
        /// subtree.
        /// </summary>
        public T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                    return (T)child;
                else
                {
                    var childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the DataGridCell at the given column of a row container, or null when the row or
        /// its cell presenter is missing. Under virtualization the presenter or the cell may not be
        /// generated yet, so each is retried once: first after applying the row template, then
        /// after scrolling the column into view.
        /// </summary>
        public DataGridCell GetCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            if (rowContainer != null)
            {
                DataGridCellsPresenter presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);

                // try to get the cell but it may possibly be virtualized
                if (presenter == null)
                {
                    // now try to bring into view and retreive the cell
                    rowContainer.ApplyTemplate();
                    presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);
                }
                if (presenter != null)
                {
                    var cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    if (cell == null)
                    {
                        // bring the column into view
                        dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                        cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    }
                    return cell;
                }
            }
            return null;
        }
        /// <summary>
        /// Rebuilds the plate for the new size. The CollectionChanged handler is detached from the
        /// old plate first and attached to the new one last, so the old plate no longer revalidates
        /// and the default wells added by UpdateSelectedQuadrant do not each trigger
        /// InputTextChanged.
        /// </summary>
        private void NumberOfWells_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // select all wells in the plate if plate size changed
            if (wellPlateControl.WellPlate != null)
            {
                wellPlateControl.WellPlate.SelectedWells.CollectionChanged -= SelectedWells_CollectionChanged;
            }

            var platesize = (int)(numberOfWells.SelectedValue as ComboBoxItem).Content;
            wellPlateControl.WellPlate = ProjectHelper.CreateWellPlateFromConfig(platesize);

            ProjectHelper.AcqWellPlate = wellPlateControl.WellPlate;
            ProjectHelper.PlateCurrentlyInUse = ProjectHelper.AcqWellPlate;
            UpdateSelectedQuadrant();
            // RemovedItems is empty when there was no previous selection, so only a change away
            // from an earlier size is persisted.
            if (e.RemovedItems.Count != 0)
            {
                Properties.Settings.Default.AcqPlateSize = numberOfWells.SelectedIndex;
            }
            wellPlateControl.WellPlate.SelectedWells.CollectionChanged += SelectedWells_CollectionChanged;
        }

        /// <summary>
        /// Selects the new quadrant's wells on top of the current selection, and persists the index
        /// under the same RemovedItems rule as the plate size.
        /// </summary>
        private void Quadrant_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateSelectedQuadrant();
            if (e.RemovedItems.Count != 0)
            {
                Properties.Settings.Default.AcqSelectedPlateQuadrant = quadrant.SelectedIndex;
            }
        }

        /// <summary>
        /// Only a 384-well plate has quadrants; for other sizes only the default well selection is
        /// made.
        /// </summary>
        private void UpdateSelectedQuadrant() {
            var platesize = (int)(numberOfWells.SelectedValue as ComboBoxItem).Content;
            if (platesize == 384) {
                wellPlateControl.SetSelectedQuadrant(quadrant.SelectedIndex);
            }
            SelectAllWells();
        }
        /// <summary>
        /// Selects the default wells: all wells, or on a 384-well plate those of the chosen
        /// quadrant by row and column parity. Indices 1 to 4 use the same parity mapping as
        /// RunBtn_Click, so wells chosen here are filed under the same quadrant number at run time.
        /// </summary>
        private void SelectAllWells(bool loadPersisted = false)
        {
            var wells = wellPlateControl.WellPlate.Wells;
            var platesize = (int)(numberOfWells.SelectedValue as ComboBoxItem).Content;
            if (platesize == 384)
            {
                switch (quadrant.SelectedIndex)
                {
                    case 0:
                        // All wells already selected
                        break;
                    case 1:
                        // Even rows and columns
                        wells = wells.Where(w => w.ColumnNumber % 2 == 0 && w.RowNumber % 2 == 0).ToList();
                        break;
                    case 2:
                        // Odd columns, even rows
                        wells = wells.Where(w => w.ColumnNumber % 2 == 1 && w.RowNumber % 2 == 0).ToList();
                        break;
                    case 3:
                        // Even columns, odd rows
                        wells = wells.Where(w => w.ColumnNumber % 2 == 0 && w.RowNumber % 2 == 1).ToList();
                        break;
                    case 4:
                        // Odd rows and columns
                        wells = wells.Where(w => w.ColumnNumber % 2 == 1 && w.RowNumber % 2 == 1).ToList();
                        break;
                }
            }

            // Saved names come from well.ToString() in InputTextChanged and are matched against
            // well.Name, so both must give the same text for a well to be restored.
            if (loadPersisted)
            {
                // If there's already saved selected wells, we want to remove all wells in the quadrant that are not part of that set,
                // since we're by default selecting the entire quadrant, which is undesired in case of loading the saved state
                HashSet<string> persistedWellNames = Properties.Settings.Default.AcqSelectedWells.Split(',').ToHashSet(); wells = wells.Where(w => persistedWellNames.Contains(w.Name)).ToList();
            }

            // This only adds wells. Wells selected earlier on the same plate stay selected, once.
            foreach (var well in wells)
            {
                if (!wellPlateControl.WellPlate.SelectedWells.Contains(well))
                    wellPlateControl.WellPlate.SelectedWells.Add(well);
            }
        }

        private void ClearCommentBtn_Click(object sender, RoutedEventArgs e) => comment.Text = string.Empty;

        /// <summary>
        /// Only records the chosen path. The file is not read or checked here, and the path reaches
        /// the run and the protocol as text.
        /// </summary>
        private void SelectMetadataBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog() { DefaultExt = ".csv", Filter = "Comma Separated Value (*.csv)|*.csv", Multiselect = false };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                metadataLocation.Text = dialog.FileName;
            }
        }

        private void ClearMetadataLocationBtn_Click(object sender, RoutedEventArgs e) => metadataLocation.Text = string.Empty;

        /// <summary>
        /// Extending the first pulse adds the offset checks in InputTextChanged, so the form is
        /// rechecked.
        /// </summary>
        private void extendFirstPulse_CheckedChanged(object sender, RoutedEventArgs e)
        {
            InputTextChanged(null, null);
        }

        /// <summary>
        /// Lets the user pick the autosave folder. InitialDirectory is used when a folder was saved
        /// before, and DefaultDirectory, the user's Personal folder, otherwise.
        /// </summary>
        private void ChooseWaveformFolderLocationButton_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new CommonOpenFileDialog
            {
                Title = "Select output folder",
                IsFolderPicker = true,
            };

            // Set inital folder
            if (Properties.Settings.Default.AcqAutosaveFolder != string.Empty)
            {
                folderBrowserDialog.InitialDirectory = Properties.Settings.Default.AcqAutosaveFolder;
            }
            folderBrowserDialog.AddToMostRecentlyUsedList = true;
            folderBrowserDialog.AllowNonFileSystemItems = false;
            folderBrowserDialog.DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            folderBrowserDialog.EnsureFileExists = true;
            folderBrowserDialog.EnsurePathExists = true;
            folderBrowserDialog.EnsureReadOnly = false;
            folderBrowserDialog.EnsureValidNames = true;
            folderBrowserDialog.Multiselect = false;
            folderBrowserDialog.ShowPlacesList = true;

            // On cancel nothing changes. On OK the folder is shown, the autosave options are
            // enabled by the same rule as in CustomInitialization, and the setting is saved to
            // disk at once.
            if (folderBrowserDialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
               
                _saveWaveformTxt.Text = folderBrowserDialog.FileName;
                _saveWaveformTxt.ToolTip = folderBrowserDialog.FileName;
                saveProjectChk.IsEnabled = _saveWaveformTxt.Text != string.Empty;
                saveWaveformChk.IsEnabled = _saveWaveformTxt.Text != string.Empty;
                saveExcelChk.IsEnabled = _saveWaveformTxt.Text != string.Empty && Constants.CurrentApplicationMode == ApplicationMode.Event;
                Properties.Settings.Default.AcqAutosaveFolder = folderBrowserDialog.FileName;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Persists the prefix on every text change, saving the settings to disk each time.
        /// </summary>
        private void _saveFileNameTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.AcqAutosavePrefix = _saveFileNameTxt.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Finds the checkbox by reference and stores its current IsChecked value, whatever it is,
        /// then saves the settings at once.
        /// </summary>
        private void AutosaveChk_Checked(object sender, RoutedEventArgs e)
        {
            var chkbox = sender as CheckBox;
            if (chkbox == saveProjectChk)
            {
                Properties.Settings.Default.AcqAutosaveProject = saveProjectChk.IsChecked.Value;
            }
            else if (chkbox == saveWaveformChk)
            {
                Properties.Settings.Default.AcqAutosaveVaweform = saveWaveformChk.IsChecked.Value;
            }
            else if (chkbox == saveExcelChk)
            {
                Properties.Settings.Default.AcqAutosaveExcel = saveExcelChk.IsChecked.Value;
            }
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Toggle-checks

        /// <summary>
        /// Turning the second pulse on or off changes which checks InputTextChanged applies, so the
        /// form is rechecked.
        /// </summary>
        private void secondPulseEnabled_ToggleChecked(object sender, RoutedEventArgs e)
        {
            InputTextChanged(null, null);
        }

        private void InputCheckboxCheckedOrUnchecked(object sender, RoutedEventArgs e)
        {
            InputTextChanged(null, null);
        }

        private void InputComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InputTextChanged(null, null);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Escape closes through CloseBtn_Click, so handlers are detached and settings saved just
        /// as with the close button.
        /// </summary>
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseBtn_Click(null, null);
            }
        }

        #endregion
    }
}
