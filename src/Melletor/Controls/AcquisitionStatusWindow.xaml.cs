using System;
using System.Windows;

namespace Melletor.Controls
{
    /// <summary>
    /// Shows the progress of a running acquisition and lets the user stop it or follow the
    /// latest samples.
    /// </summary>
    public partial class AcquisitionStatusWindow : Window
    {
        public event EventHandler AcquisitionStopped;

        /// <summary>
        /// Raised with the toggle's Checked or Unchecked routed event args.
        /// </summary>
        public event EventHandler FollowLatestSampleValueChanged;

        public AcquisitionStatusWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        public void SetStatus(string status) => statusBlock.Text = status;

        public void SetProgress(double percent) => progressBar.Value = percent;

        public void SetProgressIndeterminate(bool isIndeterminate) => progressBar.IsIndeterminate = isIndeterminate;

        public void SetFollowLatestSampleButtonState(bool isChecked) => followLatestSampleBtn.IsChecked = isChecked;

        private void FollowLatestSampleBtn_Changed(object sender, RoutedEventArgs e) => FollowLatestSampleValueChanged?.Invoke(this, e);

        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            stopBtn.IsEnabled = false;
            AcquisitionStopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
