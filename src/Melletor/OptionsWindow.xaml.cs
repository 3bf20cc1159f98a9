/*
 * Code-behind for the options window, which forwards tab changes and window closing to commands on
 * an OptionsViewModel. Both handlers cast DataContext, so it must be an OptionsViewModel when they
 * run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Melletor.ViewModel;

namespace Melletor
{
    public partial class OptionsWindow : Window
    {
        public OptionsWindow()
        {
            InitializeComponent();
        }

        void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Same read-only rule as the hardware configuration grid: only these three columns are
            // locked.
            if (e.PropertyName == "RowNumber" ||
                e.PropertyName == "ColumnNumber" ||
                e.PropertyName == "Channel")
            {
                e.Column.IsReadOnly = true;
            }
        }

        private void ItemsPresenter_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Handling the request keeps the view from auto-scrolling to a focused item.
            e.Handled = true;
        }

        /// <summary>
        /// The event args object itself is passed as the command parameter.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of the lists and combos inside the tabs bubble up here as well.
            if (e.OriginalSource == sender)
            {
                ((OptionsViewModel)DataContext).WellPlateConfigSelectedTabChangedCommand.Execute(e);
            }
        }

        /// <summary>
        /// Runs after the window has closed; the command gets a null parameter.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            ((OptionsViewModel)DataContext).WindowClosedCommand.Execute(null);
        }
    }
}
