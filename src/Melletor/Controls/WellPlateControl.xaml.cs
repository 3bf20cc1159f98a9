using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Melletor.Common.Domain;

namespace Melletor.Controls
{
    /// <summary>
    /// Shows a well plate as a grid of toggle buttons, one per well. A checked button is a well in
    /// WellPlate.SelectedWells; a plate with AvailableWells enables only those wells.
    /// </summary>
    public partial class WellPlateControl : UserControl
    {
        public enum SelectionMode { None, MultiSelection }

        public enum LabelType { Pin, OffsetAndGain }

        public static readonly DependencyProperty WellPlateProperty =
            DependencyProperty.Register("WellPlate", typeof(WellPlateDefinition), typeof(WellPlateControl),
            new PropertyMetadata(null, WellPlateChanged));

        public static readonly DependencyProperty CurrentSelectionModeProperty =
            DependencyProperty.Register("CurrentSelectionMode", typeof(SelectionMode), typeof(WellPlateControl),
            new PropertyMetadata(SelectionMode.MultiSelection));

        public static readonly DependencyProperty CurrentLabelTypeProperty =
            DependencyProperty.Register("CurrentLabelType", typeof(LabelType), typeof(WellPlateControl),
            new PropertyMetadata(LabelType.Pin, (d, e) => ((WellPlateControl)d).BuildWells()));

        public static readonly DependencyProperty SelectionChangedCommandProperty =
            DependencyProperty.Register("SelectionChangedCommand", typeof(ICommand), typeof(WellPlateControl));

        /// <summary>
        /// 0 is the whole plate; 1 to 4 are the quadrants of a 384-well plate.
        /// </summary>
        private int _quadrant;

        public WellPlateDefinition WellPlate
        {
            get => (WellPlateDefinition)GetValue(WellPlateProperty);
            set => SetValue(WellPlateProperty, value);
        }

        public SelectionMode CurrentSelectionMode
        {
            get => (SelectionMode)GetValue(CurrentSelectionModeProperty);
            set => SetValue(CurrentSelectionModeProperty, value);
        }

        public LabelType CurrentLabelType
        {
            get => (LabelType)GetValue(CurrentLabelTypeProperty);
            set => SetValue(CurrentLabelTypeProperty, value);
        }

        /// <summary>
        /// Executed after the user toggles a well.
        /// </summary>
        public ICommand SelectionChangedCommand
        {
            get => (ICommand)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public WellPlateControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Limits the plate to one quadrant (1 to 4, 0 for all) and drops selected wells outside
        /// it. The numbering is the acquisition window's: 1 even row and column, 2 even row and
        /// odd column, 3 odd row and even column, 4 odd row and column.
        /// </summary>
        public void SetSelectedQuadrant(int quadrant)
        {
            _quadrant = quadrant;
            foreach (var well in WellPlate.SelectedWells.Where(w => !IsInQuadrant(w)).ToList())
            {
                WellPlate.SelectedWells.Remove(well);
            }
            RefreshWells();
        }

        private bool IsInQuadrant(WellDefinition well)
        {
            switch (_quadrant)
            {
                case 1: return well.RowNumber % 2 == 0 && well.ColumnNumber % 2 == 0;
                case 2: return well.RowNumber % 2 == 0 && well.ColumnNumber % 2 == 1;
                case 3: return well.RowNumber % 2 == 1 && well.ColumnNumber % 2 == 0;
                case 4: return well.RowNumber % 2 == 1 && well.ColumnNumber % 2 == 1;
                default: return true;
            }
        }

        private static void WellPlateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (WellPlateControl)d;
            if (e.OldValue is WellPlateDefinition oldPlate)
            {
                oldPlate.SelectedWells.CollectionChanged -= control.SelectedWells_CollectionChanged;
            }
            if (e.NewValue is WellPlateDefinition newPlate)
            {
                newPlate.SelectedWells.CollectionChanged += control.SelectedWells_CollectionChanged;
            }
            control._quadrant = 0;
            control.BuildWells();
        }

        private void SelectedWells_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RefreshWells();

        /// <summary>
        /// One button per well, in row and column order. The label follows the well's values
        /// through bindings: name and channel (Pin), or name, offset and gain.
        /// </summary>
        private void BuildWells()
        {
            wellGrid.Children.Clear();
            if (WellPlate == null)
                return;

            wellGrid.Rows = WellPlate.NumberOfRows;
            wellGrid.Columns = WellPlate.NumberOfColumns;
            foreach (var well in WellPlate.Wells.OrderBy(w => w.RowNumber).ThenBy(w => w.ColumnNumber))
            {
                var label = new MultiBinding { StringFormat = CurrentLabelType == LabelType.Pin ? "{0}\n{1}" : "{0}\nO: {1}\nG: {2}" };
                label.Bindings.Add(new Binding("Name") { Source = well });
                if (CurrentLabelType == LabelType.Pin)
                {
                    label.Bindings.Add(new Binding("Channel") { Source = well });
                }
                else
                {
                    label.Bindings.Add(new Binding("Offset") { Source = well });
                    label.Bindings.Add(new Binding("Gain") { Source = well });
                }
                var text = new TextBlock { TextAlignment = TextAlignment.Center, FontSize = WellPlate.NumberOfColumns > 12 ? 8 : 10 };
                text.SetBinding(TextBlock.TextProperty, label);

                var button = new ToggleButton { Tag = well, Content = text, Margin = new Thickness(1), Padding = new Thickness(0) };
                button.Click += Well_Click;
                wellGrid.Children.Add(button);
            }
            RefreshWells();
        }

        private void RefreshWells()
        {
            if (WellPlate == null)
                return;

            var selected = new HashSet<WellDefinition>(WellPlate.SelectedWells);
            foreach (ToggleButton button in wellGrid.Children)
            {
                var well = (WellDefinition)button.Tag;
                button.IsChecked = selected.Contains(well);
                button.IsEnabled = IsInQuadrant(well) && (WellPlate.AvailableWells.Count == 0 || WellPlate.AvailableWells.Contains(well));
            }
        }

        private void Well_Click(object sender, RoutedEventArgs e)
        {
            var well = (WellDefinition)((ToggleButton)sender).Tag;
            if (CurrentSelectionMode == SelectionMode.None)
            {
                RefreshWells();
                return;
            }

            if (!WellPlate.SelectedWells.Remove(well))
            {
                WellPlate.SelectedWells.Add(well);
            }
            SelectionChangedCommand?.Execute(null);
        }
    }
}
