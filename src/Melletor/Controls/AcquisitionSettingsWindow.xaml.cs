/*
 * Takes acquisition settings as a JSON string, deserializes them into an AcquisitionSettings
 * object kept in a field, and builds a read-only summary in code by adding TextBlocks and
 * GroupBoxes to contentPanel. The constructor must call InitializeComponent before deserializing
 * and printing, because PrintSettings writes into contentPanel, which the XAML creates. When the
 * window loads, the system-menu style bit is cleared through user32, which removes the title-bar
 * close button. The apply handler copies most stored values into Settings.Default, saves them and
 * closes the window. The close handler closes the window without writing anything.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Runtime.InteropServices;
using ServiceStack;
using Melletor.Common.Domain;
using System.Windows;
using Melletor.Common;
using Melletor.Properties;

namespace Melletor.Controls
{
    /// <summary>
    /// Interaction logic for AcquisitionSettingsWindow.xaml
    /// </summary>
    public partial class AcquisitionSettingsWindow
    {
        /// <summary>
        ///  Hides close button on windows 10
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        /// <summary>
        /// SetWindowLong writes back the style value that GetWindowLong read, so the two calls work
        /// as a read-modify-write pair on the same index.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// GWL_STYLE is the Win32 index that selects the window style word, and WS_SYSMENU is the
        /// style bit for the system menu, whose presence also puts the close button on the caption.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// The HWND exists only after the window has been created, so the handle is read here in
        /// the load handler rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // ANDing with the complement clears only the WS_SYSMENU bit and keeps every other
            // style bit that GetWindowLong returned.
            var value = GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU;
            SetWindowLong(hwnd, GWL_STYLE, value);
        }

        /// <summary>
        /// Set once in the constructor and never replaced; PrintSettings reads it to build the
        /// display and ApplyBtn_Click reads it to fill Settings.Default.
        /// </summary>
        private AcquisitionSettings _settings;

        /// <summary>
        /// Initialize a new instance of <see cref="AcquisitionSettingsWindow"/> object.
        /// </summary>
        /// <param name="settings"></param>
        public AcquisitionSettingsWindow(string settings)
        {
            // contentPanel is created while the XAML loads here, so this must stay before
            // PrintSettings or the first Add would find no panel.
            InitializeComponent();

            // If the JSON cannot be read, the exception leaves the constructor and no window is
            // shown.
            _settings = DeserializeSettings(settings);

            PrintSettings();
        }

        /// <summary>
        /// printing settings on panel
        /// </summary>
        private void PrintSettings()
        {
            // Optional top-level fields get a line only when they are non-null, so a summary from
            // older or sparse JSON simply omits them.
            if (_settings.AcqApplicationVersion != null)
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"Application Version: {_settings.AcqApplicationVersion}"
                });

            // Enum.GetName turns the stored mode into its member name, and it returns null for a
            // value that matches no ApplicationMode member.
            if (_settings.ApplicationMode != null)
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"Application mode: {Enum.GetName(typeof(ApplicationMode), _settings.ApplicationMode)}"
                });


            // Always shown; a null or empty file name is printed as "None" rather than leaving the
            // value blank.
            contentPanel.Children.Add(new TextBlock()
            {
                Text = $"Loaded Metadata: " +
                $"{(_settings.MetadataFileName != null && _settings.MetadataFileName != string.Empty ? _settings.MetadataFileName : "None")}"
            });


            // In a custom .NET format string, the slash stands for the current culture's date
            // separator, so the printed separator can differ between machines.
            contentPanel.Children.Add(new TextBlock()
            {
                Text = $"Acquisition Time: {_settings.AcqTime.ToString("yyyy/MM/dd HH:mm:ss")}"
            });


            // Max and min temperatures are printed only together with a temperature mode, and the
            // whole block of three lines is skipped when the mode is null.
            if (_settings.AcqTemperatureMode != null)
            {
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"Temperature control: {_settings.AcqTemperatureMode}"
                });
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"T max: {_settings.AcqMaxTemperature}°C"
                });
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"T min: {_settings.AcqMinTemperature}°C"
                });
            }


            // IsNullOrEmpty is the ServiceStack string extension, so both null and "" skip the
            // comment line, and long comments wrap instead of widening the window.
            if (!_settings.Comment.IsNullOrEmpty())
                contentPanel.Children.Add(new TextBlock()
                {
                    Text = $"Comment: {_settings.Comment}",
                    TextWrapping = TextWrapping.Wrap
                });


            // Each section follows the same pattern: a StackPanel as the GroupBox content, with
            // the GroupBox added to contentPanel. The order of these Add calls is the order on
            // screen.
            StackPanel panelWellPlate = new StackPanel();
            GroupBox groupbox_wellplate = new GroupBox()
            {
                Header = "Well-plate Configuration",
                Margin = new Thickness(5, 10, 5, 5),
                Content = panelWellPlate
            };
            contentPanel.Children.Add(groupbox_wellplate);

            // Only 0 maps to 96 wells; any other stored value, not just 1, is shown as 384.
            panelWellPlate.Children.Add(new TextBlock()
            {
                Text = $"Plate Size: {(_settings.AcqPlateSize == 0 ? "96" : "384")}"
            });

            // The quadrant is shown only for a 384-well plate, and a quadrant of 0 is treated as
            // no selection.
            if (_settings.AcqPlateSize == 1 && _settings.AcqSelectedPlateQuadrant != 0)
            {
                panelWellPlate.Children.Add(new TextBlock()
                {
                    Text = $"Selected Quadrant: {_settings.AcqSelectedPlateQuadrant}"
                });
            }

            // Signals are counted as comma-separated entries, so "A1,A2,B1" gives 3. An empty
            // string still gives 1, because Split returns one element.
            panelWellPlate.Children.Add(new TextBlock()
            {
                Text = $"Number of signals: {_settings.AcqSelectedWells.Split(',').Length}"
            });


            StackPanel panelParameters = new StackPanel();
            GroupBox groupbox_Parameters = new GroupBox()
            {
                Header = "Acquisition Parameters",
                Margin = new Thickness(5),
                Content = panelParameters
            };
            contentPanel.Children.Add(groupbox_Parameters);

            // Sweep length and the other parameters are printed as the stored strings with a unit
            // suffix added; their format is not checked here.
            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Sweep Length: {_settings.AcqDefaultSweepLength}ms"
            });

            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Number Of Sweeps: {_settings.AcqDefaultSweepNum}"
            });

            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Sampling Rate: {_settings.AcqSamplingRate}Hz"
            });

            // Sweep length is in ms, so dividing by 1000 gives samples. For example, 1000 Hz * 500
            // ms * 10 sweeps / 1000 = 5000. The product is formed in long before the division, so
            // long runs do not overflow, and each string must parse as an integer or this throws
            // FormatException.
            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Number Of Timepoints: {(long)int.Parse(_settings.AcqSamplingRate) * int.Parse(_settings.AcqDefaultSweepLength) * int.Parse(_settings.AcqDefaultSweepNum) / 1000}"
            });

            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Input Range: {_settings.AcqInputRange}V"
            });

            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Delay Start: {_settings.AcqDelayStart}s"
            });

            // The "Leave In Delay" label shows the AcqDelayBetweenQuadrants flag as Yes or No.
            panelParameters.Children.Add(new TextBlock()
            {
                Text = $"Leave In Delay: {(_settings.AcqDelayBetweenQuadrants ? "Yes" : "No")}"
            });


            // Separators split this group into three blocks: the channel and its intensity, the
            // first pulse, and the second pulse.
            StackPanel panelModExc = new StackPanel();
            GroupBox groupbox_ModExc = new GroupBox()
            {
                Header = "Modulated Excitation",
                Margin = new Thickness(5),
                Content = panelModExc
            };
            contentPanel.Children.Add(groupbox_ModExc);

            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Channel: {_settings.AcqModulatedChannel}"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Intensity: {_settings.AcqModulatedChannelIntensity}"
            });
            // TryFindResource returns null when the key is missing, and the as-cast gives null for
            // a brush that is not a SolidColorBrush. Either way the separator is drawn without
            // that background.
            panelModExc.Children.Add(new Separator()
            {
                Background = Application.Current.TryFindResource("TextBoxBorderBrush") as SolidColorBrush,
                Margin = new Thickness(0, 10, 0, 10)
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"First Pulse Start: {_settings.AcqFirstPulseStart}ms"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"First Pulse Duration: {_settings.AcqFirstPulseDuration}ms"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"First Pulse Amplitude: {_settings.AcqFirstPulseAmplitude}V"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Extend First Pulse: {(_settings.AcqExtendFirstPulse ? "Yes" : "No")}"
            });
            panelModExc.Children.Add(new Separator()
            {
                Background = Application.Current.TryFindResource("TextBoxBorderBrush") as SolidColorBrush,
                Margin = new Thickness(0, 10, 0, 10)
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Second Pulse Start: {_settings.AcqSecondPulseStart}ms"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Second Pulse Duration: {_settings.AcqSecondPulseDuration}ms"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Second Pulse Amplitude: {_settings.AcqSecondPulseAmplitude}V"
            });
            panelModExc.Children.Add(new TextBlock()
            {
                Text = $"Second Pulse DOffset: {_settings.AcqSecondPulseDOffset}ms"
            });


            StackPanel panelConAExc = new StackPanel();
            GroupBox groupbox_ConAExc = new GroupBox()
            {
                Header = "Constant Excitation A",
                Margin = new Thickness(5),
                Content = panelConAExc
            };
            contentPanel.Children.Add(groupbox_ConAExc);

            panelConAExc.Children.Add(new TextBlock()
            {
                Text = $"Channel: {_settings.AcqConstAChannel}"
            });
            panelConAExc.Children.Add(new TextBlock()
            {
                Text = $"Intensity: {_settings.AcqConstAChannelIntensity}"
            });


            StackPanel panelConBExc = new StackPanel();
            GroupBox groupbox_ConBExc = new GroupBox()
            {
                Header = "Constant Excitation B",
                Margin = new Thickness(5),
                Content = panelConBExc
            };
            contentPanel.Children.Add(groupbox_ConBExc);

            panelConBExc.Children.Add(new TextBlock()
            {
                Text = $"Channel: {_settings.AcqConstBChannel}"
            });
            // The source property is spelled AcqConstBChannelIntesity. Apply copies it into
            // AcqConstBChannelIntensity, so the two names must stay paired.
            panelConBExc.Children.Add(new TextBlock()
            {
                Text = $"Intensity: {_settings.AcqConstBChannelIntesity}"
            });


            // The stored int is cast to MultiplexMode, so the whole group is skipped in None
            // mode.
            if ((MultiplexMode)_settings.AcqMultiplexMode != MultiplexMode.None)
            {
                StackPanel panelMultiplex = new StackPanel();
                GroupBox groupbox_Multiplex = new GroupBox()
                {
                    Header = "Multiplex",
                    Margin = new Thickness(5),
                    Content = panelMultiplex
                };
                contentPanel.Children.Add(groupbox_Multiplex);

                panelMultiplex.Children.Add(new TextBlock()
                {
                    Text = $"Multiplex mode: {(MultiplexMode)_settings.AcqMultiplexMode}"
                });

                // The decimation factor matters only in Time (decimation) mode, and the effective-rate
                // formulas below read it only in that mode.
                if ((MultiplexMode)_settings.AcqMultiplexMode == MultiplexMode.Time)
                {
                    panelMultiplex.Children.Add(new TextBlock()
                    {
                        Text = $"Decimation factor: {_settings.AcqMultiplexDecimationFactor}"
                    });
                }

                // AcqDemultiplexResponse controls both this Yes/No line and whether the two
                // effective-value lines below are shown.
                panelMultiplex.Children.Add(new TextBlock()
                {
                    Text = $"Unpack signals: {(_settings.AcqDemultiplexResponse ? "Yes" : "No")}"
                });

                // In Time mode the effective rate is rate / factor * 2, computed with integer
                // division first. For example, 10000 / 5 * 2 = 4000 Hz, while 10000 / 3 * 2 = 6666
                // Hz. In any other mode the sampling rate is shown unchanged. A decimation factor
                // of "0" throws DivideByZeroException, and a non-numeric string throws
                // FormatException.
                if (_settings.AcqDemultiplexResponse)
                {
                    //Correct sampling rate displayed if data was unmultiplexed
                    int effectSampleRate = ((MultiplexMode)_settings.AcqMultiplexMode == MultiplexMode.Time) ? (int.Parse(_settings.AcqSamplingRate) / int.Parse(_settings.AcqMultiplexDecimationFactor)) * 2 : int.Parse(_settings.AcqSamplingRate);

                    panelMultiplex.Children.Add(new TextBlock()
                    {
                        Text = $"Effective sampling rate: {effectSampleRate}Hz"
                    });

                    // Timepoint computed differently (assume an equal set of points to the 1 kHz data used)
                    int effectTimePoints = ((MultiplexMode)_settings.AcqMultiplexMode == MultiplexMode.Time) ? ((int.Parse(_settings.AcqSamplingRate) / int.Parse(_settings.AcqMultiplexDecimationFactor)) * 2 * int.Parse(_settings.AcqDefaultSweepLength) * int.Parse(_settings.AcqDefaultSweepNum) / 1000) : int.Parse(_settings.AcqSamplingRate) * int.Parse(_settings.AcqDefaultSweepLength) * int.Parse(_settings.AcqDefaultSweepNum) / 1000 / 2;

                    // The count was computed just above, in int arithmetic, with no long cast as
                    // in the timepoints line earlier. In Time mode it is (10000 / 5 * 2) * 500 ms
                    // * 10 sweeps / 1000 = 20000. In any other mode it is the plain count halved:
                    // 1000 * 500 * 10 / 1000 / 2 = 2500.
                    panelMultiplex.Children.Add(new TextBlock()
                    {
                        Text = $"Effectove Number Of Timepoints: {effectTimePoints}"
                    });
                }
            }


            StackPanel panelSelectedWells = new StackPanel();
            GroupBox groupbox_SelectedWells = new GroupBox()
            {
                Header = "Selected Wells",
                Margin = new Thickness(5),
                Content = panelSelectedWells
            };
            contentPanel.Children.Add(groupbox_SelectedWells);

            // The well list is shown as stored, with a space added after each comma so that
            // wrapping can break between wells.
            panelSelectedWells.Children.Add(new TextBlock()
            {
                Text = _settings.AcqSelectedWells.Replace(",", ", "),
                TextWrapping = TextWrapping.Wrap
            });
        }

        /// <summary>
        /// Copies the shown settings field by field into Settings.Default. Version, application
        /// mode, metadata file, acquisition time, temperature values, both pulse amplitudes and the
        /// demultiplex flag are not copied, so those keep their current values.
        /// </summary>
        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.AcqSelectedPlateQuadrant = _settings.AcqSelectedPlateQuadrant;
            Settings.Default.AcqPlateSize = _settings.AcqPlateSize;
            Settings.Default.AcqDefaultSweepLength = _settings.AcqDefaultSweepLength;
            Settings.Default.AcqDefaultSweepNum = _settings.AcqDefaultSweepNum;
            Settings.Default.AcqSamplingRate = _settings.AcqSamplingRate;
            Settings.Default.AcqInputRange = _settings.AcqInputRange;
            Settings.Default.AcqDelayStart = _settings.AcqDelayStart;
            Settings.Default.AcqDelayBetweenQuadrants = _settings.AcqDelayBetweenQuadrants;
            Settings.Default.AcqFirstPulseDuration = _settings.AcqFirstPulseDuration;
            Settings.Default.AcqFirstPulseStart = _settings.AcqFirstPulseStart;
            Settings.Default.AcqExtendFirstPulse = _settings.AcqExtendFirstPulse;
            Settings.Default.AcqSecondPulseStart = _settings.AcqSecondPulseStart;
            Settings.Default.AcqSecondPulseDuration = _settings.AcqSecondPulseDuration;
            Settings.Default.AcqSecondPulseDOffset = _settings.AcqSecondPulseDOffset;
            Settings.Default.AcqModulatedChannel = _settings.AcqModulatedChannel;
            Settings.Default.AcqConstantAChannel = _settings.AcqConstAChannel;
            Settings.Default.AcqConstantBChannel = _settings.AcqConstBChannel;
            Settings.Default.AcqModulatedChannelIntensity = _settings.AcqModulatedChannelIntensity;
            Settings.Default.AcqConstAChannelIntensity = _settings.AcqConstAChannelIntensity;
            Settings.Default.AcqConstBChannelIntensity = _settings.AcqConstBChannelIntesity;
            Settings.Default.AcqComment = _settings.Comment;
            Settings.Default.AcqMultiplexMode = _settings.AcqMultiplexMode;
            Settings.Default.AcqDecimationFactor = _settings.AcqMultiplexDecimationFactor;
            Settings.Default.AcqSelectedWells = _settings.AcqSelectedWells;
            // Save runs once, after all assignments, so the stored settings are written together
            // before the window closes.
            Settings.Default.Save();
            Close();
        }

        /// <summary>
        /// Closes without touching Settings.Default, so the deserialized values are dropped.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        ///  Deserialize <see cref="AcquisitionSettings"/> from json.
        /// </summary>
        /// <param name="json">Json reprsentation of settings object.</param>
        /// <returns></returns>
        private AcquisitionSettings DeserializeSettings(string json)
        {
            // The string is encoded as UTF-16 bytes for the stream. The serializer reads that
            // encoding, and disposing the stream when the block ends is enough, because nothing
            // keeps it open.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(AcquisitionSettings));
                // ReadObject builds the object from its data-contract members; malformed JSON
                // throws here and reaches the constructor's caller.
                return (AcquisitionSettings)serializer.ReadObject(stream);
            }
        }
    }
}
