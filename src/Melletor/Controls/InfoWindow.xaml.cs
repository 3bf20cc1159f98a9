using System.Windows;

namespace Melletor.Controls
{
    /// <summary>
    /// A message with a title and an OK button.
    /// </summary>
    public partial class InfoWindow : Window
    {
        public InfoWindow(string title, string message)
        {
            InitializeComponent();
            Title = title;
            titleBlock.Text = title;
            messageBlock.Text = message;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
