using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;

namespace Melletor.ViewModel
{
    /// <summary>
    /// One chart of the view: the plot model of a signal, the controller it is driven by, and the
    /// label shown with it (the signal name until metadata extends it).
    /// </summary>
    public class ChartModel : ObservableObject
    {
        private string _label;

        public ChartModel(string name, PlotModel plotModel, PlotController controller)
        {
            Name = name;
            PlotModel = plotModel;
            Controller = controller;
            _label = name;
        }

        public string Name { get; }

        public PlotModel PlotModel { get; }

        public PlotController Controller { get; }

        public string Label
        {
            get => _label;
            set => SetProperty(ref _label, value);
        }
    }
}
