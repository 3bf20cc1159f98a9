using System;
using System.Windows;
using DataAcquisitionLibrary;
using Melletor.Common;

namespace Melletor.Controls
{
    /// <summary>
    /// Initializes the acquisition board, or demo mode, once the window is shown, sets
    /// AcquisitionDevice.BoardInitialized and shows the outcome.
    /// </summary>
    public partial class InitializationStatusWindow : Window
    {
        public InitializationStatusWindow()
        {
            InitializeComponent();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Reading the channels opens the board; in demo mode they are simulated.
                var channels = AcquisitionDevice.ExcitationChannels;
                AcquisitionDevice.BoardInitialized = true;
                statusBlock.Text = AcquisitionDevice.IsDemoMode
                    ? $"Demo mode is on: acquisitions use {channels.Count} simulated excitation channels."
                    : $"The acquisition board is ready with {channels.Count} excitation channels.";
            }
            catch (Exception ex)
            {
                AcquisitionDevice.BoardInitialized = false;
                SignalLogger.WriteLog(ex, LogLevel.Error);
                statusBlock.Text = $"The acquisition board could not be initialized: {ex.Message}";
            }
            okBtn.IsEnabled = true;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
