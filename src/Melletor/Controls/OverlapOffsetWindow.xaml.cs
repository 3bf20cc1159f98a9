using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot;
using Melletor.Common.Domain;

namespace Melletor.Controls
{
    /// <summary>
    /// Edits OverlapOffset of each overlapped project while the plots stay open; every accepted
    /// change is applied at once and announced.
    /// </summary>
    public partial class OverlapOffsetWindow : Window
    {
        public event Action OverlapOffsetChangedEvent;

        public OverlapOffsetWindow(List<Project> projects, IList<OxyColor> colors)
        {
            InitializeComponent();
            for (var i = 0; i < projects.Count; i++)
            {
                var project = projects[i];
                var offsetTxt = new TextBox { Text = project.OverlapOffset.ToString(), Width = 80 };
                // Whole numbers are applied; any other text is left until it becomes one.
                offsetTxt.TextChanged += (s, e) =>
                {
                    if (int.TryParse(offsetTxt.Text, out int offset) && offset != project.OverlapOffset)
                    {
                        project.OverlapOffset = offset;
                        OverlapOffsetChangedEvent?.Invoke();
                    }
                };
                projectsPanel.Children.Add(ProjectRow(project.Name, colors[i % colors.Count], offsetTxt));
            }
        }

        /// <summary>
        /// A row of the project's colour, its name and the editor.
        /// </summary>
        internal static DockPanel ProjectRow(string name, OxyColor color, TextBox editor)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var swatch = new Rectangle { Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0), Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)) };
            DockPanel.SetDock(swatch, Dock.Left);
            DockPanel.SetDock(editor, Dock.Right);
            row.Children.Add(swatch);
            row.Children.Add(editor);
            row.Children.Add(new TextBlock { Text = name, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            return row;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
