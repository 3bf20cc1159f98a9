using System.Windows;

namespace Melletor.Controls
{
    public partial class LPFWindow : Window
    {
        /// <summary>
        /// The entered filter window width; empty when the window was closed without OK.
        /// </summary>
        public string LPFWidth { get; private set; } = string.Empty;

        public LPFWindow(string lpfWidth)
        {
            InitializeComponent();
            lpfWidthTxt.Text = lpfWidth;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            LPFWidth = lpfWidthTxt.Text;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
