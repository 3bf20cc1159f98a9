/*
 * Forwards most window and control events to commands on the MainViewModel found in DataContext,
 * and keeps the cursor-details grid's selection in step with a view-model collection in both
 * directions. A static constructor forces left-aligned menu and popup drops for the whole process
 * through a private SystemParameters field. The remaining handlers work directly on the visual
 * tree of the event-mode result grids. OnChecked recomputes a group's aggregate row (mean and
 * standard deviation of each metric, plus a beat rate) whenever a row's inclusion checkbox
 * changes. SummaryPulseCheckBox_Click sets every row of a group and uses
 * _isInternalRefreshOperation so that only one recalculation runs. These handlers reach their
 * targets by walking parents and indexing children by position, so they depend on the exact
 * element layout of the templates.
 */
using Melletor.Common;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Melletor.IO.Domain;
using DataAcquisitionLibrary;
using System.Windows.Data;
using System.ComponentModel;
using Melletor.ViewModel;

namespace Melletor
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Set only while SummaryPulseCheckBox_Click changes rows in bulk, so that OnChecked
		/// returns early for those changes.
		/// </summary>
		private bool _isInternalRefreshOperation = false;
		/// <summary>
		/// Shared guard for the two selection handlers attached in Window_Loaded; while one of them
		/// copies items, the other returns at once.
		/// </summary>
		private bool _isSyncingCursorSelection;

		public MainWindow()
		{
			InitializeComponent();

			// Initialize demo mode from settings
			AcquisitionDevice.IsDemoMode = Melletor.Properties.Settings.Default.AcqIsDemoModeEnabled;
		}

		/// <summary>
		/// Null when DataContext is not a MainViewModel, and every handler uses ?. on it, so events
		/// raised before the view-model is attached are dropped silently.
		/// </summary>
		private MainViewModel ViewModel => DataContext as MainViewModel;

		// The window's and its controls' events are handed on to the view-model's commands.
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The outer scroll viewer itself is the command parameter, so the view-model can read
			// its offsets and size.
			ViewModel?.WindowLoadedCommand.Execute(ContinuousScrollViewer);
			// Cursors picked on a chart are added to the view-model's selection; the grid shows them.
			// Rows picked in the grid enter that selection too; the flag keeps the two from feeding
			// each other.
			if (ViewModel != null)
			{
				ViewModel.CursorDetailsDataGridSelectedItems.CollectionChanged += (s, args) =>
				{
					if (_isSyncingCursorSelection) return;
					_isSyncingCursorSelection = true;
					// NewItems and OldItems are null for change actions that carry none, so an
					// empty array is used in their place; the Contains check keeps an item from
					// being added to the grid's selection twice.
					foreach (var item in args.NewItems ?? new object[0])
						if (!cursorDetailsDataGrid.SelectedItems.Contains(item)) cursorDetailsDataGrid.SelectedItems.Add(item);
					foreach (var item in args.OldItems ?? new object[0])
						cursorDetailsDataGrid.SelectedItems.Remove(item);
					_isSyncingCursorSelection = false;
				};
				cursorDetailsDataGrid.SelectionChanged += (s, args) =>
				{
					if (_isSyncingCursorSelection) return;
					_isSyncingCursorSelection = true;
					// Removals are applied before additions, and the Contains check keeps the
					// view-model collection free of duplicates when a row is reselected.
					foreach (var item in args.RemovedItems)
						ViewModel.CursorDetailsDataGridSelectedItems.Remove(item);
					foreach (var item in args.AddedItems)
						if (!ViewModel.CursorDetailsDataGridSelectedItems.Contains(item)) ViewModel.CursorDetailsDataGridSelectedItems.Add(item);
					_isSyncingCursorSelection = false;
				};
			}
		}

		private void Window_ContentRendered(object sender, EventArgs e) => ViewModel?.WindowContentRenderedCommand.Execute(null);

		private void Window_Closing(object sender, CancelEventArgs e) => ViewModel?.WindowClosingCommand.Execute(e);

		/// <summary>
		/// The raw event args go to the view-model so it can see which tabs were added and removed.
		/// </summary>
		private void ProjectTabs_SelectionChanged(object sender, SelectionChangedEventArgs e) => ViewModel?.SelectedProjectChangedCommand.Execute(e);

		private void CloseProjectButton_Click(object sender, RoutedEventArgs e) => ViewModel?.CloseProjectFromToolbarCommand.Execute(e);

		private void AlignToBaselineButton_Click(object sender, RoutedEventArgs e) => ViewModel?.AlignSignalsToBaselineCommand.Execute(e);

		private void CursorTag_SelectionChanged(object sender, SelectionChangedEventArgs e) => ViewModel?.CursorTagChangedCommand.Execute(null);

		private void ZoomLevel_SelectionChanged(object sender, SelectionChangedEventArgs e) => ViewModel?.StatusBarZoomLevelChangedCommand.Execute(null);

		// The combo boxes inside the tabs raise SelectionChanged too; only the tab control's own and
		// the grids' selections are display-mode changes.
		private void DisplayModeTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.Source == _tabControl || e.Source is DataGrid)
				ViewModel?.DisplayModeTabSelectedCommand.Execute(e);
		}

		// Serves ScrollChanged and SizeChanged; the chart list's inner scroll viewer raises
		// ScrollChanged too, and only the outer one's count.
		private void ContinuousScrollViewer_Changed(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == ContinuousScrollViewer)
				ViewModel?.ContinuousScrollViewerScrollChangedCommand.Execute(e);
		}

		private void CursorDetails_DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
		{
			if ((string)e.Column.Header == "Id")
				e.Cancel = true;
		}
		
		/// <summary>
		/// Runs once per process, before the first MainWindow is used, so the alignment override is
		/// in place before any menu opens.
		/// </summary>
		static MainWindow()
        {
            // Looked up by reflection because the backing field is not public; if it is not found,
            // the field stays null and EnsureStandardPopupAlignment does nothing.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
			
            EnsureStandardPopupAlignment();
			
            // A change to system settings can bring right-aligned drops back, so the override is
            // re-applied on every static property change.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }

        private static void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }

        /// <summary>
        /// Writes false straight into the private field only when the current value is true, which
        /// makes menus and popups drop left-aligned regardless of the handedness setting.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
                _menuDropAlignmentField.SetValue(null, false);
        }
        
        /// <summary>
        /// Marking the request handled stops it from bubbling to an enclosing ScrollViewer, which
        /// would otherwise scroll to bring the element into view, for example when it gets focus.
        /// </summary>
        private void ItemsPresenter_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Assigned only in the static constructor; null means the private field could not be
		/// found.
		/// </summary>
		private static readonly FieldInfo _menuDropAlignmentField;

		/// <summary>
		/// Each row gets its tooltip lazily, on first hover, and keeps it afterwards; Event mode
		/// rows get none.
		/// </summary>
		private void Row_MouseEnter(object sender, MouseEventArgs e)
		{
			if (Constants.CurrentApplicationMode == ApplicationMode.Event)
				return;
			var currentRow = e.Source as DataGridRow;
			if (currentRow.ToolTip == null)
			{
				ToolTip toolTip = new ToolTip();
				// The first cell of the row is split on '-' and the second-to-last segment is the
				// lookup key, so a value "A-7-B" yields "7".
				var blinkPeriod = ((string)((DataRowView)currentRow.Item).Row.ItemArray[0]).Split('-');
				var period=blinkPeriod[blinkPeriod.Length-2];
				toolTip.Content = Constants.ToolTipBindings[period];
				currentRow.ToolTip = toolTip;
			}
		}

		/// <summary>
		/// Repositions the row's tooltip on each move, so it follows the pointer 10 units to the
		/// right of it and 20 below.
		/// </summary>
		private void Row_MouseMove(object sender, MouseEventArgs e)
		{
			if (Constants.CurrentApplicationMode == ApplicationMode.Event)
				return;
			var currentRow = sender as DataGridRow;
			var toolTip = currentRow.ToolTip as ToolTip;
			toolTip.Placement = PlacementMode.Relative;
			toolTip.HorizontalOffset = e.GetPosition(sender as IInputElement).X + 10;
			toolTip.VerticalOffset = e.GetPosition(sender as IInputElement).Y + 20;
		}

		/// <summary>
		/// change events happens of a row
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnChecked(object sender, RoutedEventArgs e)
		{
			// Don't recalculate if this is an internal programmatic update for aggregate row
			if (_isInternalRefreshOperation)
				return;

			//get parent dataRow
			var cell = (sender as CheckBox).FindParent<DataGridCell>();
			// Walks up from the checkbox to its cell and then to its row; a checkbox outside a
			// cell ends the handler.
			if (cell == null) return;
			var dataRow = cell.FindParent<DataGridRow>();

			bool? isIncludedInAggregateResults = null;
			int count = 0;
			int cycleCount = 0;
			// The row's parent presenter holds the sibling row containers, and the aggregate is
			// computed over those containers that are included.
			var datarows = (VisualTreeHelper.GetParent(dataRow) as DataGridRowsPresenter);
			// StartTime and EndTime start at the opposite extremes, so the first included row sets
			// both, and the pair ends as the earliest start and the latest end.
			EventModeResult sumResult = new EventModeResult() { StartTime = Double.MaxValue, EndTime = double.MinValue };
			foreach (DataGridRow dg in datarows.Children)
			{
				EventModeResult ev = dg.Item as EventModeResult;
				if (ev.IsIncludedInAggregateResults.Value)
				{
					if (ev.StartTime < sumResult.StartTime)
						sumResult.StartTime = ev.StartTime;
					if (ev.EndTime > sumResult.EndTime)
						sumResult.EndTime = ev.EndTime;
					sumResult.APD += ev.APD;
					sumResult.DI += ev.DI;
					sumResult.APD20 += ev.APD20;
					sumResult.APD30 += ev.APD30;
					sumResult.APD50 += ev.APD50;
					sumResult.APD80 += ev.APD80;
					sumResult.APD90 += ev.APD90;
					sumResult.DF += ev.DF;
					sumResult.Tp += ev.Tp;
					sumResult.Vp += ev.Vp;
					sumResult.Tmin += ev.Tmin;
					sumResult.Vmin += ev.Vmin;
					sumResult.RiseTime += ev.RiseTime;
					sumResult.CycleLength += ev.CycleLength;

					// Rows with a zero CycleLength still add zero to the sum, but they are left
					// out of cycleCount, so the cycle length mean covers only the rows that have
					// one.
					if (ev.CycleLength != 0) cycleCount++;
					count++;
				}
			}
			// Each metric's sum becomes its mean over the included rows.
			sumResult.APD = sumResult.APD / count;
			sumResult.DI = sumResult.DI / count;
			sumResult.APD20 = sumResult.APD20 / count;
			sumResult.APD30 = sumResult.APD30 / count;
			sumResult.APD50 = sumResult.APD50 / count;
			sumResult.APD80 = sumResult.APD80 / count;
			sumResult.APD90 = sumResult.APD90 / count;
			sumResult.DF = sumResult.DF / count;
			sumResult.Tp = sumResult.Tp / count;
			sumResult.Vp = sumResult.Vp / count;
			sumResult.Tmin = sumResult.Tmin / count;
			sumResult.Vmin = sumResult.Vmin / count;
			sumResult.RiseTime = sumResult.RiseTime / count;
			sumResult.CycleLength = sumResult.CycleLength / cycleCount;

			// Second pass: the population standard deviation of each metric around the mean. For
			// example, APD values 10 and 14 give a mean of 12, squared deviations 4 + 4 = 8, 8 / 2
			// = 4, and a square root of 2.
			EventModeResult errResult = new EventModeResult();
			foreach (DataGridRow dg in datarows.Children)
			{
				EventModeResult ev = dg.Item as EventModeResult;
				if (ev.IsIncludedInAggregateResults.Value)
				{
					errResult.APD += Math.Pow(ev.APD - sumResult.APD, 2);
					errResult.DI += Math.Pow(ev.DI - sumResult.DI, 2);
					errResult.APD20 += Math.Pow(ev.APD20 - sumResult.APD20, 2);
					errResult.APD30 += Math.Pow(ev.APD30 - sumResult.APD30, 2);
					errResult.APD50 += Math.Pow(ev.APD50 - sumResult.APD50, 2);
					errResult.APD80 += Math.Pow(ev.APD80 - sumResult.APD80, 2);
					errResult.APD90 += Math.Pow(ev.APD90 - sumResult.APD90, 2);
					errResult.DF += Math.Pow(ev.DF - sumResult.DF, 2);
					errResult.Tp += Math.Pow(ev.Tp - sumResult.Tp, 2);
					errResult.Vp += Math.Pow(ev.Vp - sumResult.Vp, 2);
					errResult.Tmin += Math.Pow(ev.Tmin - sumResult.Tmin, 2);
					errResult.Vmin += Math.Pow(ev.Vmin - sumResult.Vmin, 2);
					errResult.RiseTime += Math.Pow(ev.RiseTime - sumResult.RiseTime, 2);
					if (ev.CycleLength != 0)
					{
						errResult.CycleLength += Math.Pow(ev.CycleLength - sumResult.CycleLength, 2);
					}
				}
			}
			// Dividing by count rather than count - 1 gives the population form, and the cycle
			// length deviation again uses cycleCount.
			errResult.APD = Math.Sqrt(errResult.APD / count);
			errResult.DI = Math.Sqrt(errResult.DI / count);
			errResult.APD20 = Math.Sqrt(errResult.APD20 / count);
			errResult.APD30 = Math.Sqrt(errResult.APD30 / count);
			errResult.APD50 = Math.Sqrt(errResult.APD50 / count);
			errResult.APD80 = Math.Sqrt(errResult.APD80 / count);
			errResult.APD90 = Math.Sqrt(errResult.APD90 / count);
			errResult.DF = Math.Sqrt(errResult.DF / count);
			errResult.Tp = Math.Sqrt(errResult.Tp / count);
			errResult.Vp = Math.Sqrt(errResult.Vp / count);
			errResult.Tmin = Math.Sqrt(errResult.Tmin / count);
			errResult.Vmin = Math.Sqrt(errResult.Vmin / count);
			errResult.RiseTime = Math.Sqrt(errResult.RiseTime / count);
			errResult.CycleLength = Math.Sqrt(errResult.CycleLength / cycleCount);

			// Three-state result: true when every sibling row is included, false when none is, and
			// null for a mix, which the aggregate checkbox receives later.
			if (count == (VisualTreeHelper.GetParent(dataRow) as DataGridRowsPresenter).Children.Count)
				isIncludedInAggregateResults = true;
			else if (count == 0)
				isIncludedInAggregateResults = false;

			// Each metric becomes a two-element list, index 0 the mean and index 1 the standard
			// deviation.
			var aggregateEv = new EventModeResultAggregate();
			aggregateEv.APD = new List<double>() { sumResult.APD, errResult.APD };
			aggregateEv.DI = new List<double>() { sumResult.DI, errResult.DI };
			aggregateEv.APD20 = new List<double>() { sumResult.APD20, errResult.APD20 };
			aggregateEv.APD30 = new List<double>() { sumResult.APD30, errResult.APD30 };
			aggregateEv.APD50 = new List<double>() { sumResult.APD50, errResult.APD50 };
			aggregateEv.APD80 = new List<double>() { sumResult.APD80, errResult.APD80 };
			aggregateEv.APD90 = new List<double>() { sumResult.APD90, errResult.APD90 };
			aggregateEv.DF = new List<double>() { sumResult.DF, errResult.DF };
			aggregateEv.RiseTime = new List<double>() { sumResult.RiseTime, errResult.RiseTime };
			aggregateEv.Tp = new List<double>() { sumResult.Tp, errResult.Tp };
			aggregateEv.Vp = new List<double>() { sumResult.Vp, errResult.Vp };
			aggregateEv.Tmin = new List<double>() { sumResult.Tmin, errResult.Tmin };
			aggregateEv.Vmin = new List<double>() { sumResult.Vmin, errResult.Vmin };
			aggregateEv.IsIncludedInAggregateResults = sumResult.IsIncludedInAggregateResults;

			// Included rows per span, with the span divided by 1000 and then scaled by 60. For
			// example, 4 rows from StartTime 0 to EndTime 2000 give 4 / 2.0 * 60 = 120.
			aggregateEv.BeatRate = count / ((sumResult.EndTime - sumResult.StartTime) / 1000.0) * 60.0;
			aggregateEv.CycleLength = new List<double>() { sumResult.CycleLength, errResult.CycleLength };


			//change aggregate graph parameters
			var dataPresenter = dataRow.FindParent<DockPanel>();
			// Single throws unless the DockPanel holding the rows has exactly one ToggleButton and
			// one ContentPresenter child.
			var toggle = dataPresenter.Children.OfType<ToggleButton>().Single();
			var content = dataPresenter.Children.OfType<ContentPresenter>().Single();
			var grid = toggle.Content as Grid;
			// The toggle's content Grid is expected to hold the aggregate DataGrid at index 0,
			// whose first item is the aggregate record, and a Grid with the aggregate checkbox at
			// index 1.
			var aggregateGraphAndTable = (grid.Children[0] as DataGrid).Items[0] as EventModeResultAggregate;

			// The values are copied onto the existing aggregate item instead of replacing it, and
			// the grid's Items.Refresh afterwards re-reads the rows so the new values are shown.
			aggregateGraphAndTable.IsIncludedInAggregateResults = isIncludedInAggregateResults;
			aggregateGraphAndTable.APD = aggregateEv.APD;
			aggregateGraphAndTable.DI = aggregateEv.DI;
			aggregateGraphAndTable.APD20 = aggregateEv.APD20;
			aggregateGraphAndTable.APD30 = aggregateEv.APD30;
			aggregateGraphAndTable.APD50 = aggregateEv.APD50;
			aggregateGraphAndTable.APD80 = aggregateEv.APD80;
			aggregateGraphAndTable.APD90 = aggregateEv.APD90;
			aggregateGraphAndTable.DF = aggregateEv.DF;
			aggregateGraphAndTable.Tp = aggregateEv.Tp;
			aggregateGraphAndTable.Vp = aggregateEv.Vp;
			aggregateGraphAndTable.Tmin = aggregateEv.Tmin;
			aggregateGraphAndTable.Vmin = aggregateEv.Vmin;
			aggregateGraphAndTable.RiseTime = aggregateEv.RiseTime;
			aggregateGraphAndTable.BeatRate = aggregateEv.BeatRate;
			aggregateGraphAndTable.CycleLength = aggregateEv.CycleLength;

			(grid.Children[0] as DataGrid).Items.Refresh();

			// The group's summary checkbox shows the three-state result computed above.
			var aggregateEventModeRowsCheckBox = ((grid.Children[1] as Grid).Children[0] as CheckBox);
			aggregateEventModeRowsCheckBox.IsChecked = isIncludedInAggregateResults;
		}

		/// <summary>
		/// Data grid results expander in MainWindow
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MainEventModeExpanderBtnChecked(object sender, RoutedEventArgs e)
		{
			//GET Collapse ALL Btn
			var dataGrid = (sender as ToggleButton).FindParent<DataGridColumnHeadersPresenter>().GetVisualParent<Grid>();
			// Goes from the header toggle up to the DataGrid's inner Grid, then down through each
			// first child from the ScrollContentPresenter until the StackPanel that holds the
			// GroupItems.
			DependencyObject element = dataGrid.Children.OfType<ScrollContentPresenter>().SingleOrDefault();
			while (element != null && !(element is StackPanel))
			{
				element = VisualTreeHelper.GetChild(element, 0);
			}
			if (element != null)
			{
				var check = (sender as ToggleButton).IsChecked;
                var groupItems = (element as StackPanel).Children;
				// Each GroupItem's first visual child is its Expander, and every group is set open
				// or closed to match the toggle; when no StackPanel is found, nothing changes.
				foreach (GroupItem gr in groupItems)
				{
					var expander = VisualTreeHelper.GetChild(gr, 0) as Expander;
					expander.IsExpanded = check.Value;
				}
			}
		}

		private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
		{
			if (((string)e.Column.Header == "Order") || ((string)e.Column.Header == "Name")
				|| ((string)e.Column.Header == "IsVisible") || ((string)e.Column.Header == "IsInDesignMode"))
			{
				e.Cancel = true;
			}
			else
			{
				e.Column.IsReadOnly = true;
			}
		}

		private void SummaryPulseCheckBox_Click(object sender, RoutedEventArgs e)
		{
			var chc = sender as CheckBox;
			var colGroup = chc.DataContext as CollectionViewGroup;
			// An empty group is left alone.
			if (colGroup.Items.Count > 0)
			{
				_isInternalRefreshOperation = true;
				// All rows but the last change while the flag suppresses OnChecked, and the last
				// is turned the other way, so its change then always triggers a single
				// recalculation over the final state. Reordering this loop would recalculate once
				// per row or not at all.
				for (int i = 0; i < colGroup.Items.Count - 1; i++)
				{
					var ev = colGroup.Items[i] as EventModeResult;
					// A null IsChecked counts as unchecked here and for the last row.
					ev.IsIncludedInAggregateResults = chc.IsChecked.HasValue && chc.IsChecked.Value;
				}
				(colGroup.Items[colGroup.Items.Count - 1] as EventModeResult).IsIncludedInAggregateResults = !(chc.IsChecked.HasValue && chc.IsChecked.Value);
				_isInternalRefreshOperation = false;

				// Setting the last row back to the checkbox state is the only change made outside
				// the flag, so it alone runs OnChecked.
				var lastEv = colGroup.Items[colGroup.Items.Count - 1] as EventModeResult;
				lastEv.IsIncludedInAggregateResults = chc.IsChecked.HasValue && chc.IsChecked.Value;
			}
		}
	}
}
