using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Melletor.Analysis;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Properties;

namespace Melletor.Controls
{
    /// <summary>
    /// Detects events in the chosen signals of the first sweep with the saved detection settings,
    /// which can be changed here first. Closes with true once Cursors holds the result.
    /// </summary>
    public partial class SignalDetectionWindow : Window
    {
        private readonly Project _project;

        /// <summary>
        /// Per signal name, the detected event cursors: SignalStart and SignalEnd in turn.
        /// </summary>
        public Dictionary<string, IList<Cursor>> Cursors { get; } = new Dictionary<string, IList<Cursor>>();

        public SignalDetectionWindow(Project project, HashSet<string> visibleSignals)
        {
            InitializeComponent();
            _project = project;

            // Only response signals get cursors.
            var signalNames = project.GetAllSignalNames().Where(name => name != Constants.ExcSignalName).ToList();
            signalList.ItemsSource = signalNames;
            foreach (var name in signalNames.Where(visibleSignals.Contains))
            {
                signalList.SelectedItems.Add(name);
            }

            startThresholdDividerTxt.Text = Settings.Default.StartTresholdDivider;
            startCursorOffsetTxt.Text = Settings.Default.StartCursorOffsetInMs;
            endThresholdDividerTxt.Text = Settings.Default.EndTresholdDivider;
            initialTrimmingTxt.Text = Settings.Default.InitialTrimming.ToString();
            useMinimumMethodChk.IsChecked = Settings.Default.UseMinimumMethodCheckbox;
        }

        private void DetectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(startThresholdDividerTxt.Text, out double startThresholdDivider) ||
                !double.TryParse(startCursorOffsetTxt.Text, out double startCursorOffsetInMs) ||
                !double.TryParse(endThresholdDividerTxt.Text, out double endThresholdDivider) ||
                !int.TryParse(initialTrimmingTxt.Text, out int initialTrimming))
            {
                infoBlock.Text = "The dividers and the offset have to be numbers, the initial trimming a whole number.";
                return;
            }

            Settings.Default.StartTresholdDivider = startThresholdDividerTxt.Text;
            Settings.Default.StartCursorOffsetInMs = startCursorOffsetTxt.Text;
            Settings.Default.EndTresholdDivider = endThresholdDividerTxt.Text;
            Settings.Default.InitialTrimming = initialTrimming;
            Settings.Default.UseMinimumMethodCheckbox = useMinimumMethodChk.IsChecked == true;
            Settings.Default.Save();

            var analyzer = new SignalAnalyzer(_project.SamplingPeriod, _project.InputSignalOffset, _project.SweepOffset);
            var sweep = _project.GetAllSweeps().FirstOrDefault();
            if (sweep != null)
            {
                foreach (var signal in sweep.GetAllSignals().Where(s => signalList.SelectedItems.Contains(s.Name)))
                {
                    var cursors = new List<Cursor>();
                    var startSegment = true;
                    foreach (var time in analyzer.DetectSignalCursors(signal.GetFilteredData().Voltage, initialTrimming,
                        startThresholdDivider, startCursorOffsetInMs, endThresholdDivider, Settings.Default.UseMinimumMethodCheckbox))
                    {
                        cursors.Add(new Cursor(startSegment ? "SignalStart" : "SignalEnd", time, 1));
                        startSegment = !startSegment;
                    }
                    Cursors.Add(signal.Name, cursors);
                }
            }
            DialogResult = true;
        }
    }
}
