using System;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;

namespace Melletor.Domain
{
    /// <summary>
    /// A named colour entry of a legend or palette. A change of colour or visibility is announced
    /// through the matching event, with the entry itself.
    /// </summary>
    public class ProjectLegend : ObservableObject
    {
        private OxyColor _seriesColor;
        private bool? _isVisible;

        public ProjectLegend(string name, OxyColor color, bool? isVisible = null)
        {
            Name = name;
            _seriesColor = color;
            _isVisible = isVisible;
        }

        public event Action<ProjectLegend> ColorChangedEvent;

        public event Action<ProjectLegend> VisibilityChangedEvent;

        public string Name { get; }

        public OxyColor SeriesColor
        {
            get => _seriesColor;
            set
            {
                if (SetProperty(ref _seriesColor, value))
                    ColorChangedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Null when the entry has no visibility of its own.
        /// </summary>
        public bool? IsVisible
        {
            get => _isVisible;
            set
            {
                if (SetProperty(ref _isVisible, value))
                    VisibilityChangedEvent?.Invoke(this);
            }
        }
    }
}
