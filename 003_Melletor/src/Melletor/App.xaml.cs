using System.Windows;
using Melletor.ViewModel;

namespace Melletor
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A project given on the command line is opened by the view-model once it starts.
            if (e.Args.Length > 0)
                Properties["DocumentArgName"] = e.Args[0];

            // The window is made first: the view-model's start reads Application.Current.MainWindow.
            new MainWindow { DataContext = new MainViewModel() }.Show();
        }
    }
}
