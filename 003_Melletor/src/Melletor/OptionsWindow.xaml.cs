using System.Windows;
using System.Windows.Controls;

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
            // Columns are matched by property name, so a renamed property stays editable.
            if (e.PropertyName == "RowNumber" ||
                e.PropertyName == "ColumnNumber" ||
                e.PropertyName == "Channel")
            {
                e.Column.IsReadOnly = true;
            }
        }

        private void ItemsPresenter_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Handled so selecting an item doesn't scroll the list to it.
            e.Handled = true;
        }
    }
}
