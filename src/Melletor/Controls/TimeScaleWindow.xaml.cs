using System.Windows;

namespace Melletor.Controls
{
    public partial class TimeScaleWindow : Window
    {
        /// <summary>
        /// The entered time scale; empty when the window was closed without OK.
        /// </summary>
        public string TimeScale { get; private set; } = string.Empty;

        public TimeScaleWindow(string timeScale)
        {
            InitializeComponent();
            timeScaleTxt.Text = timeScale;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            TimeScale = timeScaleTxt.Text;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
