/*
 * Offers projects in a list; Merge closes the window with the picked ones in list order in
 * SelectedProjects, while Cancel or closing leaves it empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Melletor.Common.Domain;

namespace Melletor.Controls
{
    public partial class MergeProjectsWindow : Window
    {
        /// <summary>
        /// The projects picked, in the order they were offered; empty when cancelled.
        /// </summary>
        public List<Project> SelectedProjects { get; private set; } = new List<Project>();

        public MergeProjectsWindow(IEnumerable<Project> projects)
        {
            InitializeComponent();
            projectList.ItemsSource = projects.ToList();
        }

        private void MergeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Walks Items rather than SelectedItems so the result keeps the offered order, not the
            // click order: offered A, B, C with C then A picked gives A, C.
            SelectedProjects = projectList.Items.Cast<Project>().Where(p => projectList.SelectedItems.Contains(p)).ToList();
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
