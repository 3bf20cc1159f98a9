using System.Collections.ObjectModel;
using System.Windows;
using Melletor.Domain;

namespace Melletor.Controls
{
    /// <summary>
    /// Asks which project of the legend to export (the index into the overlapped projects) and
    /// what to export with it; closes with true on Export.
    /// </summary>
    public partial class SignalExportSettingsWindow : Window
    {
        public int SelectedProjectIndex => projectCombo.SelectedIndex;

        public bool ExportFilteredSignal => exportFilteredSignalChk.IsChecked == true;

        public bool ExportAcqSettings => exportAcqSettingsChk.IsChecked == true;

        public SignalExportSettingsWindow(ObservableCollection<ProjectLegend> legend)
        {
            InitializeComponent();
            projectCombo.ItemsSource = legend;
            projectCombo.SelectedIndex = 0;
        }

        private void ExportBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
