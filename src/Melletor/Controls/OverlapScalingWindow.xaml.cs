using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using Melletor.Common.Domain;

namespace Melletor.Controls
{
    /// <summary>
    /// Edits ScalingFactor of each overlapped project while the plots stay open; every accepted
    /// change is applied at once and announced.
    /// </summary>
    public partial class OverlapScalingWindow : Window
    {
        public event Action ScalingFactorChangedEvent;

        public OverlapScalingWindow(List<Project> projects, IList<OxyColor> colors)
        {
            InitializeComponent();
            for (var i = 0; i < projects.Count; i++)
            {
                var project = projects[i];
                var factorTxt = new TextBox { Text = project.ScalingFactor.ToString(), Width = 80 };
                // Numbers are applied; any other text is left until it becomes one.
                factorTxt.TextChanged += (s, e) =>
                {
                    if (double.TryParse(factorTxt.Text, out double factor) && factor != project.ScalingFactor)
                    {
                        project.ScalingFactor = factor;
                        ScalingFactorChangedEvent?.Invoke();
                    }
                };
                projectsPanel.Children.Add(OverlapOffsetWindow.ProjectRow(project.Name, colors[i % colors.Count], factorTxt));
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
