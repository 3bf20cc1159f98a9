/*
 * Code-behind for a window that switches the acquisition device between demo and hardware mode.
 * The checkbox starts from the device's current flag. Each toggle writes the new mode to the
 * device, marks the board uninitialized, saves the mode to user settings and then shows a modal
 * initialization status window.
 */
using DataAcquisitionLibrary;
using System.Windows;
using System.Windows.Controls;
using Melletor.Controls;

namespace Melletor
{
    public partial class HardwareConfigurationWindow : Window
    {
        public HardwareConfigurationWindow()
        {
            InitializeComponent();
            // Handlers are attached only after this assignment, so setting the initial state does
            // not raise Checked and run UpdateDemoMode when the window opens.
            demoModeChk.IsChecked = AcquisitionDevice.IsDemoMode;
            demoModeChk.Checked += demoModeChk_Checked;
            demoModeChk.Unchecked += demoModeChk_Unchecked;
        }

        void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "RowNumber" ||
                e.PropertyName == "ColumnNumber" ||
                e.PropertyName == "Channel")
            {
                e.Column.IsReadOnly = true;
            }
        }

        private void demoModeChk_Checked(object sender, RoutedEventArgs e)
        {
            UpdateDemoMode(true);
        }

        private void demoModeChk_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateDemoMode(false);
        }

        private void ItemsPresenter_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops it bubbling to an enclosing ScrollViewer, so
            // focusing an item does not scroll the view.
            e.Handled = true;
        }

        private void UpdateDemoMode(bool isDemo)
        {
            AcquisitionDevice.IsDemoMode = isDemo;
            // Cleared on every switch, so the board counts as uninitialized in the new mode.
            AcquisitionDevice.BoardInitialized = false;


            // Saves the value read back from the device, so the stored setting matches the device
            // state.
            Properties.Settings.Default.AcqIsDemoModeEnabled = AcquisitionDevice.IsDemoMode;
            Properties.Settings.Default.Save();

            InitializationStatusWindow isWin = new InitializationStatusWindow
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Blocks here until the status window closes; it is owned by the main window, not this
            // one.
            isWin.ShowDialog();
        }
    }
}
