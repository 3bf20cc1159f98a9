using System.Windows;
using Melletor.Common;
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

            // The mode the last session stored ("Sweep Mode" or "Event Mode") is the one the view-model starts in.
            Constants.CurrentApplicationMode = Melletor.Properties.Settings.Default.CurrentApplicationMode == "Event Mode" ? ApplicationMode.Event : ApplicationMode.Sweep;

            // The window is made first: the view-model's start reads Application.Current.MainWindow.
            new MainWindow { DataContext = new MainViewModel() }.Show();
        }
    }
}
