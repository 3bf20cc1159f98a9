/*
 * Backs a WPF options window for instrument settings and for the shared well-plate configuration.
 * The constructor builds the commands and then loads state: cursor tags from the registry,
 * palettes, excitation channel names and COM port choices. While the window is open, the commands
 * edit the wells in ProjectHelper.WellPlateConfig in place. They handle per-well offset and gain,
 * bulk initial values, clipboard paste and file import or export. WindowClosed resets the view
 * state, stores the wells through RegistryPersister and writes the palettes and channel names back
 * to the application settings.
 */
using CommunityToolkit.Mvvm.Input;
using JsonFx.Json;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Xml.XPath;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using static Melletor.Controls.WellPlateControl;
using Melletor.Infrastructure;
using Melletor.Domain;
using Melletor.IO.Serialization;
using Melletor.Tools.Extensions;
using SelectionMode = Melletor.Controls.WellPlateControl.SelectionMode;

namespace Melletor.ViewModel
{
    /// <summary>
    /// Exposes bindable state and RelayCommands to the options view. The well data itself lives in
    /// the static ProjectHelper.WellPlateConfig rather than in this object, so other parts of the
    /// program see every edit.
    /// </summary>
    public class OptionsViewModel : INotifyPropertyChanged
    {
        private string _newCursorTagName;
        private List<string> _cursorTags;
        private string _selectedCursorTag;
        private Visibility _cursorTagRemovedInfoVisibility;
        private Visibility _cursorTagAddedInfoVisibility;
        private WellDefinition _singleSelectedWell;
        private SelectionMode _currentSelectionMode;
        private LabelType _currentLabelType;

        private Visibility _initOffsetGainDialogVisibility;
        private Visibility _offsetGainTableVisibility;
        private bool _isOGApplyChangesButtonEnabled;
        private bool _isToggleOffsetGainListViewChecked;
        /// <summary>
        /// Placeholder well that the panel edits when two or more wells are selected.
        /// ApplySelectedWellPlateOffsetGainValues copies its Gain and Offset onto each selected
        /// well, and it is kept across selections, so the last values typed stay there.
        /// </summary>
        private WellDefinition _multipleSelectionWell;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The check avoids a null invocation when no view has subscribed yet, for example
            // while the constructor is still assigning initial values.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ObservableCollection<ProjectLegend> Palette { get; set; }
        public ObservableCollection<ProjectLegend> CursorPalette { get; set; }
        public ObservableCollection<ProjectLegend> MultiplexPalette { get; set; }
        public ObservableCollection<BindableKeyValue> ExcitationChannelNames { get; set; }
        /// <summary>
        /// The getter reads straight from ProjectHelper, so raising the change notification makes
        /// the view re-read whatever configuration ProjectHelper currently holds.
        /// </summary>
        public WellPlateDefinition WellPlateConfig
        {
            get => ProjectHelper.WellPlateConfig;
            set
            {
                OnPropertyChanged("WellPlateConfig");
            }
        }
        /// <summary>
        /// Each COM port property reads and writes a shared Constants field. A change is saved to
        /// program data under its own key only when the new value differs, and these setters raise
        /// no change notification.
        /// </summary>
        public string LightSourceCOMPort
        {
            get => Constants.LightSourceCOMPort;
            set
            {
                if (value != Constants.LightSourceCOMPort)
                {
                    Constants.LightSourceCOMPort = value;
                    AppSettingsManager.SaveToProgramData("LightSourceCOM", value);
                }
            }
        }
        public string TemperatureControlCOMPort
        {
            get => Constants.TemperatureControlCOMPort;
            set
            {
                if (value != Constants.TemperatureControlCOMPort)
                {
                    Constants.TemperatureControlCOMPort = value;
                    AppSettingsManager.SaveToProgramData("TemperatureControlCOM", value);
                }
            }
        }
        public string TemperatureControlAuxCOMPort
        {
            get => Constants.TemperatureControlAuxCOMPort;
            set
            {
                if (value != Constants.TemperatureControlAuxCOMPort)
                {
                    Constants.TemperatureControlAuxCOMPort = value;
                    AppSettingsManager.SaveToProgramData("TemperatureControlAuxCOM", value);
                }
            }
        }
        public string ControlBoardCOMPort
        {
            get => Constants.ControlBoardCOMPort;
            set
            {
                if (value != Constants.ControlBoardCOMPort)
                {
                    Constants.ControlBoardCOMPort = value;
                    AppSettingsManager.SaveToProgramData("ControlBoardCOM", value);
                }
            }
        }
        public string PlateStageCOMPort
        {
            get => Constants.PlateStageCOMPort;
            set
            {
                if (value != Constants.PlateStageCOMPort)
                {
                    Constants.PlateStageCOMPort = value;
                    AppSettingsManager.SaveToProgramData("PlateStageCOM", value);
                }
            }
        }
        public string MultiplexCOMPort
        {
            get => Constants.MultiplexCOMPort;
            set
            {
                if (value != Constants.MultiplexCOMPort)
                {
                    Constants.MultiplexCOMPort = value;
                    AppSettingsManager.SaveToProgramData("MultiplexCOM", value);
                }
            }
        }
        /// <summary>
        /// Unlike the port names, the delay is kept in the per-application settings, and it is
        /// saved immediately on every real change.
        /// </summary>
        public float WakeUpDelay
        {
            get => Constants.WakeUpDelay;
            set
            {
                if (value != Constants.WakeUpDelay)
                {
                    Constants.WakeUpDelay = value;
                    Properties.Settings.Default.WakeUpDelay = value;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// The system is queried on every read, so a port plugged in after the window opened
        /// appears when the view binds again.
        /// </summary>
        public List<string> SerialPortsNames
        {
            get => SerialPort.GetPortNames().ToList();
        }

        /// <summary>
        /// The extra "NONE" entry gives the multiplex port list a choice that stands for no device,
        /// which the plain port list does not offer.
        /// </summary>
        public List<string> SerialPortsNamesMultiplex
        {
            get
            {
                List<string> items = SerialPort.GetPortNames().ToList();
                items.Add("NONE");
                return items;
            }
        }
        public double NewInitOffset { get; set; }
        public double NewInitGain { get; set; }

        public bool IsOGApplyChangesButtonEnabled
        {
            get => _isOGApplyChangesButtonEnabled;
            set
            {
                if (value != _isOGApplyChangesButtonEnabled)
                {
                    _isOGApplyChangesButtonEnabled = value;
                    OnPropertyChanged("IsOGApplyChangesButtonEnabled");
                }
            }
        }

        /// <summary>
        /// Checking the toggle also drives the table visibility. This keeps the list view and the
        /// checkbox in step without a separate binding.
        /// </summary>
        public bool IsToggleOffsetGainListViewChecked
        {
            get => _isToggleOffsetGainListViewChecked;
            set
            {
                if (value != _isToggleOffsetGainListViewChecked)
                {
                    _isToggleOffsetGainListViewChecked = value;
                    OnPropertyChanged("IsToggleOffsetGainListViewChecked");
                    OffsetGainTableVisibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public Visibility InitOffsetGainDialogVisibility
        {
            get => _initOffsetGainDialogVisibility;
            set
            {
                if (value != _initOffsetGainDialogVisibility)
                {
                    _initOffsetGainDialogVisibility = value;
                    OnPropertyChanged("InitOffsetGainDialogVisibility");
                }
            }
        }

        public Visibility OffsetGainTableVisibility
        {
            get => _offsetGainTableVisibility;
            set
            {
                if (value != _offsetGainTableVisibility)
                {
                    _offsetGainTableVisibility = value;
                    OnPropertyChanged("OffsetGainTableVisibility");
                }
            }
        }

        public SelectionMode CurrentSelectionMode
        {
            get => _currentSelectionMode;
            set
            {
                if (value != _currentSelectionMode)
                {
                    _currentSelectionMode = value;
                    OnPropertyChanged("CurrentSelectionMode");
                }
            }
        }

        public LabelType CurrentLabelType
        {
            get => _currentLabelType;
            set
            {
                if (value != _currentLabelType)
                {
                    _currentLabelType = value;
                    OnPropertyChanged("CurrentLabelType");
                }
            }
        }

        public WellDefinition SingleSelectedWell
        {
            get => _singleSelectedWell;
            set
            {
                if (value != _singleSelectedWell)
                {
                    _singleSelectedWell = value;
                    OnPropertyChanged("SingleSelectedWell");
                }
            }
        }

        /// <summary>
        /// Persists the cursor tags and the well-plate configuration. It is created in
        /// ColdStartInit before UpdateCursorTags first reads from it.
        /// </summary>
        public RegistryPersister RegistryPersister { get; set; }
        /// <summary>
        /// This setter and SelectedCursorTag, CursorTagAddedInfoVisibility and
        /// CursorTagRemovedInfoVisibility raise a notification on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public string NewCursorTagName
        {
            get => _newCursorTagName;
            set
            {
                _newCursorTagName = value;
                OnPropertyChanged("NewCursorTagName");
            }
        }
        public string SelectedCursorTag
        {
            get => _selectedCursorTag;
            set
            {
                _selectedCursorTag = value;
                OnPropertyChanged("SelectedCursorTag");
            }
        }
        public List<string> CursorTags
        {
            get => _cursorTags;
            set
            {
                if (value != _cursorTags)
                {
                    _cursorTags = value;
                    OnPropertyChanged("CursorTags");
                }
            }
        }
        public Visibility CursorTagAddedInfoVisibility
        {
            get => _cursorTagAddedInfoVisibility;
            set
            {
                _cursorTagAddedInfoVisibility = value;
                OnPropertyChanged("CursorTagAddedInfoVisibility");
            }
        }
        public Visibility CursorTagRemovedInfoVisibility
        {
            get => _cursorTagRemovedInfoVisibility;
            set
            {
                _cursorTagRemovedInfoVisibility = value;
                OnPropertyChanged("CursorTagRemovedInfoVisibility");
            }
        }
        public RelayCommand AddNewCursorTagCommand { get; private set; }
        public RelayCommand DeleteCursorTagCommand { get; private set; }
        public RelayCommand WellPlateSelectionChangedCommand { get; private set; }
        public RelayCommand<SelectionChangedEventArgs> WellPlateConfigSelectedTabChangedCommand { get; private set; }
        public RelayCommand WindowClosedCommand { get; private set; }
        public RelayCommand ExportConfigurationCommand { get; private set; }
        public RelayCommand ImportConfigurationCommand { get; private set; }
        public RelayCommand InitOffsetGainCommand { get; private set; }
        public RelayCommand ApplyWellPlateInitialOffsetGainValuesCommand { get; private set; }
        public RelayCommand CancelApplyingWellPlateInitialOffsetGainValuesCommand { get; private set; }
        public RelayCommand ApplySelectedWellPlateOffsetGainValuesCommand { get; private set; }
        public RelayCommand PasteGainOffsetDataFromExcelCommand { get; set; }
        public OptionsViewModel()
        {
            // InitCommands runs before ColdStartInit, so the commands exist before any bound
            // property notifies the view.
            CustomInitialization();
        }

        private void CustomInitialization()
        {
            InitCommands();
            ColdStartInit();
        }
        /// <summary>
        /// Sets the first state for the window. The cursor tags, the collapsed banners and dialogs,
        /// the None selection mode and the Pin labels match what WindowClosed resets to.
        /// </summary>
        private void ColdStartInit()
        {
            RegistryPersister = new RegistryPersister();
            UpdateCursorTags();

            CursorTagAddedInfoVisibility = Visibility.Collapsed;
            CursorTagRemovedInfoVisibility = Visibility.Collapsed;
            InitOffsetGainDialogVisibility = Visibility.Collapsed;
            CurrentSelectionMode = SelectionMode.None;
            CurrentLabelType = LabelType.Pin;
            OffsetGainTableVisibility = Visibility.Collapsed;
            _multipleSelectionWell = new WellDefinition(0, 0, -1);
            LightSourceCOMPort = Constants.LightSourceCOMPort;
            ControlBoardCOMPort = Constants.ControlBoardCOMPort;
            PlateStageCOMPort = Constants.PlateStageCOMPort;
            TemperatureControlCOMPort = Constants.TemperatureControlCOMPort;
            TemperatureControlAuxCOMPort = Constants.TemperatureControlAuxCOMPort;
            Palette = new ObservableCollection<ProjectLegend>();
            // DefaultPalette is a comma-separated list of colour strings that OxyColor.Parse can
            // read. For example, three entries become legends named "#1", "#2" and "#3", in that
            // order. WindowClosed joins them back with commas, so the order is kept across
            // sessions.
            string[] pl = Properties.Settings.Default.DefaultPalette.Split(',');
            for (int i = 0; i < pl.Length; i++)
            {
                Palette.Add(new ProjectLegend("#" + (i + 1).ToString(), OxyColor.Parse(pl[i])));
            }
            CursorPalette = new ObservableCollection<ProjectLegend>
            {
                new ProjectLegend("Event Start Cursor", OxyColor.Parse(Properties.Settings.Default.EventStartCursorColor)),
                new ProjectLegend("Event End Cursor", OxyColor.Parse(Properties.Settings.Default.EventEndCursorColor)),
            };
            MultiplexPalette = new ObservableCollection<ProjectLegend>
            {
                new ProjectLegend("Constant A", OxyColor.Parse(Properties.Settings.Default.ConstantAMultiplexColor)),
                new ProjectLegend("Constant B", OxyColor.Parse(Properties.Settings.Default.ConstantBMultiplexColor)),
            };
            // The saved names are stored as a JSON list of Key/Value items, which WindowClosed
            // writes from ExcitationChannelNames. Each item maps a device channel to the name the
            // user gave it.
            Dictionary<string, string> translator = ((List<dynamic>)ExpandoSerializerJSON.Deserialize(Properties.Settings.Default.ExcitationChannelNames)).ToDictionary(item => (string)item.Key, item => (string)item.Value);
            ExcitationChannelNames = new ObservableCollection<Domain.BindableKeyValue>();
            // The list follows the channels the acquisition device reports now, not the saved
            // list. A channel with no saved name shows its own identifier, and saved entries for
            // channels the device no longer reports are dropped the next time the window closes.
            foreach (var exChannel in DataAcquisitionLibrary.AcquisitionDevice.ExcitationChannels)
            {
                string newName = translator.ContainsKey(exChannel) ? translator[exChannel] : exChannel;
                ExcitationChannelNames.Add(new Domain.BindableKeyValue(exChannel, newName));
            }
        }

        /// <summary>
        /// Most commands forward to a private method. The open and cancel commands for the initial
        /// offset/gain dialog only switch its visibility, and nothing is applied until
        /// ApplyWellPlateInitialOffsetGainValuesCommand runs.
        /// </summary>
        private void InitCommands()
        {
            AddNewCursorTagCommand = new RelayCommand(() => AddNewCursorTag());
            DeleteCursorTagCommand = new RelayCommand(() => DeleteCursorTag());
            WellPlateSelectionChangedCommand = new RelayCommand(() => WellPlateSelectionChanged());
            WellPlateConfigSelectedTabChangedCommand = new RelayCommand<SelectionChangedEventArgs>(e => WellPlateConfigSelectedTabChanged(e));
            ImportConfigurationCommand = new RelayCommand(() => ImportConfiguration());
            ExportConfigurationCommand = new RelayCommand(() => ExportConfiguration());
            WindowClosedCommand = new RelayCommand(() => WindowClosed());
            InitOffsetGainCommand = new RelayCommand(() => InitOffsetGainDialogVisibility = Visibility.Visible);
            CancelApplyingWellPlateInitialOffsetGainValuesCommand = new RelayCommand(() => InitOffsetGainDialogVisibility = Visibility.Collapsed);
            ApplyWellPlateInitialOffsetGainValuesCommand = new RelayCommand(() => ApplyWellPlateInitialOffsetGainValues());
            ApplySelectedWellPlateOffsetGainValuesCommand = new RelayCommand(() => ApplySelectedWellPlateOffsetGainValues());
            PasteGainOffsetDataFromExcelCommand = new RelayCommand(() => PasteGainOffsetDataFromExcel());
        }
        
        /// <summary>
        /// Reads tab-separated text copied from a spreadsheet. The first row holds WellDefinition
        /// property names, and every later row holds one well's values in the order of
        /// ProjectHelper.WellPlateConfig.Wells.
        /// </summary>
        private void PasteGainOffsetDataFromExcel()
        {
            DataObject dataInClipboard = (DataObject)Clipboard.GetDataObject();
            if (dataInClipboard.GetDataPresent(DataFormats.Text))
            {
                List<string> properties = new List<string>();
                bool isHeaderOver = false;
                // Trailing line breaks are trimmed first, because spreadsheet copies usually end
                // with one. Without the trim, a trailing empty row would throw off the row count
                // below.
                string[] excelRows = System.Text.RegularExpressions.Regex.Split(dataInClipboard.GetData(DataFormats.Text).ToString().TrimEnd("\r\n".ToCharArray()), "\r\n");
                // The paste must hold exactly one header row plus one row per well, or nothing is
                // changed. For example, with 96 wells, 97 rows are needed.
                if (excelRows.Length != ProjectHelper.WellPlateConfig.Wells.Count + 1)
                    return;

                for (int i = 0; i < excelRows.Length; i++)
                {
                    // Row i maps to Wells[i - 1], and cell j maps to the property named by header
                    // cell j. With the header "Gain\tOffset" and row 1 "1.5\t0.2", Wells[0].Gain
                    // becomes 1.5 and Wells[0].Offset becomes 0.2.
                    string[] curData = excelRows[i].Split('\t');
                    if (!isHeaderOver)
                    {
                        for (int j = 0; j < curData.Length; j++)
                            properties.Add(curData[j]);
                        isHeaderOver = true;
                        if (properties.Count == 0)
                            break;
                    }
                    else
                    {
                        for (int j = 0; j < curData.Length; j++)
                        {
                            // Columns whose header names no WellDefinition property are skipped,
                            // so extra spreadsheet columns are tolerated. A blank or non-numeric
                            // cell under a numeric column is skipped too, keeping that well's value.
                            var prop = typeof(WellDefinition).GetProperty(properties[j]);
                            if (prop != null)
                            {
                                try
                                {
                                    // Convert.ChangeType parses the cell text into the property's
                                    // type using the current culture. Wells are updated one by one
                                    // as they are read, so cells written before a later failure
                                    // stay applied.
                                    prop.SetValue(ProjectHelper.WellPlateConfig.Wells[i - 1], Convert.ChangeType(curData[j], prop.PropertyType)); // i -1 because of the header
                                }
                                catch (FormatException)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the values entered on the placeholder well onto every selected well at once. This
        /// is only reachable through the button that WellPlateSelectionChanged enables for two or
        /// more wells.
        /// </summary>
        private void ApplySelectedWellPlateOffsetGainValues()
        {
            foreach (var item in ProjectHelper.WellPlateConfig.SelectedWells)
            {
                item.Gain = _multipleSelectionWell.Gain;
                item.Offset = _multipleSelectionWell.Offset;
            }
        }
        /// <summary>
        /// Overwrites the gain and offset of every well in the plate, selected or not, and then
        /// closes the dialog.
        /// </summary>
        private void ApplyWellPlateInitialOffsetGainValues()
        {
            foreach (var item in ProjectHelper.WellPlateConfig.Wells)
            {
                item.Gain = this.NewInitGain;
                item.Offset = this.NewInitOffset;
            }
            InitOffsetGainDialogVisibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Replaces the whole well-plate configuration with one read from a .wpcfg JSON file
        /// written by ExportConfiguration.
        /// </summary>
        private void ImportConfiguration()
        {
            OpenFileDialog sfd = new OpenFileDialog();
            sfd.Filter = "Well Plate Configuration Files (*.wpcfg)|*.wpcfg";
            sfd.Title = "Import Well Plate Configuration";
            sfd.Multiselect = false;
            if (sfd.ShowDialog() == true)
            {
                using (FileStream fs = new FileStream(sfd.FileName, FileMode.Open, FileAccess.Read))
                {
                    DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(WellPlateDefinition));
                    var importedData = deserializer.ReadObject(fs) as WellPlateDefinition;
                    // Each imported well takes its Channel from the current well at the same row
                    // and column. This keeps channel assignments from the current setup rather
                    // than from the file. A well with no match is logged and keeps the channel
                    // stored in the file.
                    foreach (var well in importedData.Wells)
                    {
                        var existingWell = ProjectHelper.WellPlateConfig.Wells.Where(w => w.ColumnNumber == well.ColumnNumber && w.RowNumber == well.RowNumber).FirstOrDefault();
                        if (existingWell == null)
                        {
                            Exception ex = new Exception("Fatal Error. Requested well is not present in the config.");
                            SignalLogger.WriteLog(ex, LogLevel.Error);
                            continue;
                        }
                        well.Channel = existingWell.Channel;
                    }
                    // The imported object replaces the configuration rather than being merged into
                    // it. The notification makes bindings on WellPlateConfig pick up the new
                    // instance.
                    ProjectHelper.WellPlateConfig = importedData;
                    this.OnPropertyChanged("WellPlateConfig");
                }
            }
        }

        /// <summary>
        /// Writes the current configuration as JSON, in the format ImportConfiguration reads.
        /// </summary>
        private void ExportConfiguration()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Well Plate Configuration Files (*.wpcfg)|*.wpcfg";
            sfd.Title = "Export Well Plate Configuration";
            sfd.RestoreDirectory = true;

            sfd.ShowDialog();
            // When the dialog is cancelled, FileName stays empty, so this check is what stops a
            // file from being created.
            if (sfd.FileName != "")
            {
                using (FileStream fs = new FileStream(sfd.FileName, FileMode.Create))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(WellPlateDefinition));
                    serializer.WriteObject(fs, ProjectHelper.WellPlateConfig);
                }
            }
        }

        /// <summary>
        /// Chooses what the offset/gain panel edits, based on how many wells are selected.
        /// </summary>
        private void WellPlateSelectionChanged()
        {
            switch (ProjectHelper.WellPlateConfig.SelectedWells.Count)
            {
                case 0:
                    {
                        SingleSelectedWell = null;
                        IsOGApplyChangesButtonEnabled = false;
                        break;
                    }
                // With one well selected, the panel shows that well object itself, so nothing
                // needs a separate apply step and the button stays off.
                case 1:
                    {
                        SingleSelectedWell = ProjectHelper.WellPlateConfig.SelectedWells[0];
                        IsOGApplyChangesButtonEnabled = false;
                        break;
                    }
                // With two or more wells selected, the panel shows the shared placeholder well,
                // and its values reach the wells only through the apply button.
                default:
                    SingleSelectedWell = _multipleSelectionWell;
                    IsOGApplyChangesButtonEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no tag is selected. Otherwise it removes the tag from the registry and
        /// shows the removed banner for three seconds. Then it reloads the list so the view matches
        /// what the registry holds.
        /// </summary>
        private void DeleteCursorTag()
        {
            if (SelectedCursorTag == null) return;

            RegistryPersister.RemoveCursorTag(SelectedCursorTag);
            SelectedCursorTag = null;
            CursorTagRemovedInfoVisibility = Visibility.Visible;
            // Each call starts a new three-second timer. The tick handler stops the timer that
            // raised it, so each timer fires only once.
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            dispatcherTimer.Start();
            UpdateCursorTags();
        }
        /// <summary>
        /// A null or empty name is ignored, but a name made only of spaces passes this check. After
        /// the insert, the text box is cleared so the same name is not added twice by a second
        /// click.
        /// </summary>
        private void AddNewCursorTag()
        {
            if (NewCursorTagName == null || NewCursorTagName == string.Empty) return;

            RegistryPersister.InsertCursorTag(NewCursorTagName);
            NewCursorTagName = string.Empty;
            CursorTagAddedInfoVisibility = Visibility.Visible;
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            dispatcherTimer.Start();
            UpdateCursorTags();
        }
        /// <summary>
        /// The list is always read back from the registry instead of being edited locally, so it
        /// shows what was actually stored.
        /// </summary>
        private void UpdateCursorTags()
        {
            CursorTags = RegistryPersister.CursorTags();
        }
        /// <summary>
        /// Shared by the add and delete timers, so one tick hides both banners.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            CursorTagAddedInfoVisibility = Visibility.Collapsed;
            CursorTagRemovedInfoVisibility = Visibility.Collapsed;
            (sender as DispatcherTimer).Stop();
        }
        /// <summary>
        /// Resets the modes and panels to their start-up defaults, so the window opens in the same
        /// state next time. It clears the selection before the wells are saved.
        /// </summary>
        private void WindowClosed()
        {
            this.CurrentSelectionMode = SelectionMode.None;
            this.CurrentLabelType = LabelType.Pin;
            this.IsToggleOffsetGainListViewChecked = false;
            OffsetGainTableVisibility = Visibility.Collapsed;
            InitOffsetGainDialogVisibility = Visibility.Collapsed;
            ProjectHelper.WellPlateConfig.SelectedWells.Clear();
            RegistryPersister.SaveWellPlateConfiguration(ProjectHelper.WellPlateConfig.Wells);
            // Colours are written as strings that OxyColor.Parse reads back in ColdStartInit. The
            // cursor and multiplex palettes are read by index, in the order ColdStartInit built
            // them.
            Properties.Settings.Default.DefaultPalette = string.Join(",", Palette.Select(x => x.SeriesColor.ToString()).ToArray());
            Properties.Settings.Default.EventStartCursorColor = CursorPalette[0].SeriesColor.ToString();
            Properties.Settings.Default.EventEndCursorColor = CursorPalette[1].SeriesColor.ToString();
            Properties.Settings.Default.ConstantAMultiplexColor = MultiplexPalette[0].SeriesColor.ToString();
            Properties.Settings.Default.ConstantBMultiplexColor = MultiplexPalette[1].SeriesColor.ToString();
            Properties.Settings.Default.ExcitationChannelNames = new JsonWriter().Write(ExcitationChannelNames);
            // One Save call stores all the assigned settings. Without it, the assignments above
            // would last only for this run.
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Switches the plate control's mode to match the tab that was just selected, read from the
        /// TabItem's Tag.
        /// </summary>
        private void WellPlateConfigSelectedTabChanged(SelectionChangedEventArgs e)
        {
            string tag = (e.AddedItems[0] as TabItem).Tag as string;
            switch (tag)
            {
                // The offsets tab allows multi-selection and shows offset/gain labels. The table
                // reappears only if the user had checked the list-view toggle.
                case "offsets":
                    {
                        this.CurrentSelectionMode = SelectionMode.MultiSelection;
                        this.CurrentLabelType = LabelType.OffsetAndGain;
                        OffsetGainTableVisibility = IsToggleOffsetGainListViewChecked ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    }
                case "persistence":
                    {
                        this.CurrentSelectionMode = SelectionMode.None;
                        this.CurrentLabelType = LabelType.Pin;
                        OffsetGainTableVisibility = Visibility.Collapsed;
                        break;
                    }
                // Tabs with any other tag leave the mode and labels as they were.
                default:
                    break;
            }
            // The selection is cleared on every tab change, so wells picked under one mode never
            // carry over into another.
            ProjectHelper.WellPlateConfig.SelectedWells.Clear();
        }
    }
}
