using System.Windows;

namespace Melletor.Controls
{
    public partial class WellNumberSelectionWindow : Window
    {
        public WellNumberSelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The chosen plate size, 96 or 384, however the window was closed.
        /// </summary>
        public int GetNumberOfWells() => wells384Radio.IsChecked == true ? 384 : 96;

        private void OkBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
