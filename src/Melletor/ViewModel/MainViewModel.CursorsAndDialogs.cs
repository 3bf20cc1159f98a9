/*
 * Keeps the charts, their cursor lines, the cursor details grid and the project's cursor records
 * in step as signals are shown or hidden and cursors are created, selected, deleted or rebuilt
 * from event detection. A new cursor goes to the project first, then one line per chart is built,
 * shown only where it matches the current sweep, and recorded in
 * LineSeriesHelper.SweepModeAnnotations. A lead cursor's lines each list their counterparts on the
 * other charts; recolouring, raising and deleting reach the other charts through that list,
 * starting from the first chart. ChartModels, HiddenChartModels, SelectedCursors, the grid's
 * DataTable and the _internalCursorOperation flag are shared by these paths. SetBusyState shows a
 * wait cursor that an idle-priority timer clears. A serial command for moving the plate stage and
 * two borderless loading and error windows complete the set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.WindowsAPICodePack.Dialogs;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Infrastructure;
using Cursor = Melletor.Common.Domain.Cursor;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient
    {
        #region Private Methods

        /// <summary>
        /// Updates the IsShown property of the appropriate element in the ChartModels or HiddenChartModels collection and applies the updated value
        /// </summary>
        /// <param name="signalInfo">The updated signal info</param>
        private void UpdateIsShownProperty(SignalInfo signalInfo)
        {
            // show progress bar
            SetBusyState(true);

            #region Variables

            // Finds the appropriate ChartModel for updating the background

            ChartModel firstShownChartModel = ThumbModels.Where(tm => tm.Name == signalInfo.Name).FirstOrDefault();

            #endregion Variables

            #region Update appropriate List

            // A visible signal moves from HiddenChartModels back into ChartModels. A hidden one
            // moves the other way and its thumbnail takes the secondary background colour.
            if (signalInfo.IsVisible)
            {
                // Single throws unless exactly one hidden chart has this name, so a signal already
                // shown cannot be shown twice.
                ChartModel hiddenChartModelToBeTransferedToChartModelList =
                    HiddenChartModels.Where(hiddenchartModel => hiddenchartModel.Name == signalInfo.Name).Single();

                // Stays 0 when no earlier signal is visible, which puts the chart at the top.
                int insertIndex = 0;

                // Walks back through lower Order values to find the nearest visible signal before
                // this one. Order 0 is never checked. Example: Order 4, Order 3 hidden, Order 2
                // visible at ChartModels index 1, so insertIndex becomes 2.
                for (int i = signalInfo.Order - 1; i > 0; i--)
                {
                    // First throws if no signal has Order i, so Orders below this signal's must
                    // all exist.
                    SignalInfo currentInfo =
                        SignalCollection.Where(info => info.Order == i).First();

                    if (currentInfo.IsVisible)
                    {
                        // The chart goes directly after the nearest earlier visible signal's
                        // chart, which keeps ChartModels in Order.
                        insertIndex =
                            ChartModels.IndexOf(
                                ChartModels.Where(cm => cm.Name == currentInfo.Name).First()) + 1;
                        break;
                    }
                }
                // Inserting before removing means the model is never held in neither list.
                ChartModels.Insert(insertIndex, hiddenChartModelToBeTransferedToChartModelList);
                HiddenChartModels.Remove(hiddenChartModelToBeTransferedToChartModelList);
            }
            else
            {
                // The hidden list is created on the first hide if it does not exist yet.
                if (HiddenChartModels == null)
                    HiddenChartModels = new List<ChartModel>();

                // Single throws unless exactly one shown chart has this name.
                ChartModel chartModelToBeTransferedToHiddenChartModelList =
                    ChartModels.Where(chartModel => chartModel.Name == signalInfo.Name).Single();

                HiddenChartModels.Add(chartModelToBeTransferedToHiddenChartModelList);
                ChartModels.Remove(chartModelToBeTransferedToHiddenChartModelList);

                // The WPF brush colour is copied into an OxyColor channel by channel. Its alpha is
                // not carried over, so the thumbnail background is opaque.
                var secondaryBackgroundbrush =
                    (SolidColorBrush)Application.Current.FindResource("ButtonBackgroundBrush");

                // change the plotmodel colors to the secondary background app color
                if (firstShownChartModel != null)
                {
                    firstShownChartModel.PlotModel.Background =
                        OxyColor.FromRgb(
                            secondaryBackgroundbrush.Color.R,
                            secondaryBackgroundbrush.Color.G,
                            secondaryBackgroundbrush.Color.B);
                }
            }

            // InvalidatePlot(false) redraws the thumbnail without updating its series data.
            if (firstShownChartModel != null)
            {
                // checking firstShownChartModel for null to avoid exceptions when switching off "show main charts" on main pannel in continuous mode under some circumstances
                firstShownChartModel.PlotModel.InvalidatePlot(false);
            }
            #endregion

            // save state
            CurrentProject.AddOrUpdateSignalVisibility(signalInfo.Name, signalInfo.IsVisible);

            // Recomputes which charts the continuous view draws: visible names in Order, skipping
            // the first ContinuousInitialPlotNumber and taking NumberOfChartsToPlot. Example:
            // visible A,B,C,D,E with 1 and 3 gives B,C,D.
            LineSeriesHelper.SignalsToShow =
                SignalCollection
                .Where(info => info.IsVisible == true)
                .OrderBy(info => info.Order)
                .Select(info => info.Name)
                .Skip(ContinuousInitialPlotNumber)
                .Take(NumberOfChartsToPlot)
                .ToList();

            //update IsVisibleMainSwitch property
            UpdateMainVisibilitySwitchValue();
        }

        /// <summary>
        /// Copies a static cursor, placed in sweep 1 at cursorTime, into every other sweep as
        /// non-lead lines. Sweep numbers are 1-based, while GetSweepByNumber and SweepStartTimes
        /// take 0-based indexes. Example: cursorTime 5 with sweep 2 starting at 100 gives 105.
        /// </summary>
        private void ReplicateStaticCursorInAllSweeps(double cursorTime, string cursorTag)
        {
            // starting from second sweep
            for (int sweep = 2; sweep <= CurrentProject.GetSweepCount(); sweep++)
            {
                // Each copy sits at the same distance from its sweep's start as the original does
                // from sweep 1's start.
                double newCursorPosition =
                    CurrentProject.GetSweepByNumber(sweep - 1).StartTime + cursorTime;

                // distanceFromLead works out to this sweep's project start time minus its
                // SweepStartTimes entry, because cursorTime cancels out.
                CreateNewCursor(
                    cursorTag,
                    newCursorPosition,
                    sweep,
                    false,
                    newCursorPosition - cursorTime - Common.Infrastructure.ProjectHelper.SweepStartTimes[sweep - 1]);
            }
            // if the AOffset has value show Baseline and ROI cursors
            if (AOffset != "0")
            {
                // This loop starts at sweep 1, so sweep 1 also gets an offset copy with the same
                // tag. AOffset and DTOffset are parsed with double.Parse, which throws on text
                // that is not a number.
                for (int sweep = 1; sweep <= CurrentProject.GetSweepCount(); sweep++)
                {
                    // Position is the sweep start plus cursorTime plus AOffset.
                    double newCursorPosition = CurrentProject.GetSweepByNumber(sweep - 1).StartTime + cursorTime + double.Parse(AOffset);

                    // From sweep 2 on, each sweep adds one more DTOffset step. Example: cursorTime
                    // 5, AOffset 2, DTOffset 0.5, sweep 3 starting at 200 gives 200+5+2+1 = 208.
                    if (sweep >= 2)
                        newCursorPosition += ((sweep - 1) * double.Parse(DTOffset));

                    CreateNewCursor(
                        cursorTag,
                        newCursorPosition,
                        sweep,
                        false,
                        newCursorPosition - cursorTime - Common.Infrastructure.ProjectHelper.SweepStartTimes[sweep - 1]);
                }
            }
        }

        /// <summary>
        /// Creates a new cursor with the given parameters, adds a new annotation to the graph and gets calculated values of y axis for different signals
        /// </summary>
        /// <param name="tag">The tag of the cursor</param>
        /// <param name="position">The time of the cursor</param>
        /// <param name="sweep">The sweep of the cursor</param>
        private Cursor CreateNewCursor(string tag, double position, int sweep, bool lead, double distanceFromLead = 0)
        {
            // adding the new cursor to the proper collection
            var newCursor = new Cursor(tag, position, sweep);

            // updates current project's Cursors
            CurrentProject.AddCursor(newCursor);

            // adds the cursor to graphs and sets calculated values in cursor details datagrid and in properties window
            AddCursorToView(newCursor, lead, distanceFromLead);

            // The project holds the record before any line is drawn, and the returned cursor is
            // that same object.
            return newCursor;
        }

        /// <summary>
        /// Puts a cursor that is already in the project onto the charts and into the details grid.
        /// By default it is a lead cursor.
        /// </summary>
        private void AddCursorToView(Cursor cursor, bool lead = true, double distanceFromLead = 0)
        {
            // adds the cursor to graphs
            if (LineSeriesHelper.DataViewMode == DataViewMode.Continuous)
            {
                // In continuous mode the chart axis uses absolute time, so the cursor time is used
                // directly.
                AddCursorAnnotation(cursor.Time, cursor, lead, distanceFromLead);
            }
            else
            {
                // In sweep mode each sweep is drawn from its own start. Example: time 105 in sweep
                // 2 starting at 100 gives X = 5. SweepNumber must be 1 or more.
                AddCursorAnnotation(
                    cursor.Time - Common.Infrastructure.ProjectHelper.SweepStartTimes[cursor.SweepNumber - 1], cursor, lead, distanceFromLead);
            }

            // sets calculated values in cursor details datagrid and in properties window
            AddCursorToCursorDetailsDataGrid(cursor, "");
        }

        /// <summary>
        /// Adds a new annotation to data graph for the sweep the new cursor belongs to
        /// </summary>
        /// <param name="newCursorPosition">Position of the new cursor</param>
        /// <param name="cursor">The cursor object related to the new annotation</param>
        private void AddCursorAnnotation(double newCursorPosition, Cursor cursor, bool lead, double distanceFromLead)
        {
            // Pairs each new line with the plot it was built for. Lines are new objects, so keys
            // never clash.
            var annotationToPlotModelDic = new Dictionary<MovableLineAnnotation, PlotModel>();
            
            // One line is built for every chart, shown or hidden, so hiding or showing a signal
            // later needs no new lines.
            foreach (var plotmodel in ChartModels.Union(HiddenChartModels).Select(cm => cm.PlotModel))
            {
                // The tag must be in CursorTags: IndexOf returns -1 otherwise and the colour
                // lookup throws. _annotationColors needs an entry for every tag index.
                var newAnnotation =
                    new MovableLineAnnotation
                    {
                        X = newCursorPosition,
                        Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                        LineStyle = OxyPlot.LineStyle.Solid,
                        StrokeThickness = 2,
                        TextLinePosition = 0.8,
                        TextOrientation = OxyPlot.Annotations.AnnotationTextOrientation.Horizontal,
                        TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                        CurrentPlotModel = plotmodel,
                        Cursor = cursor,
                        Color = _annotationColors[CursorTags.IndexOf(cursor.Tag)],
                        Lead = lead,
                        DistanceFromLead = distanceFromLead,
                        ShowInfoBox = IsCursorInfoBoxVisible,
                        // sets properties
                    };
                // Pressing a line raises it and may change the selection. Releasing it
                // re-evaluates the offsets command.
                newAnnotation.MouseDown += LineAnnotation_MouseDown;
                newAnnotation.MouseUp += LineAnnotation_MouseUp;
                annotationToPlotModelDic.Add(newAnnotation, plotmodel);
            }

            // For a lead cursor every annotation lists all of its counterparts on the other
            // charts. ChangeAnnotationSelectedState, DeleteCursor and MoveAnnotationToTop reach
            // the other charts only through this list. Non-lead cursors get no counterparts here.
            if (lead)
            {
                // Each line gets every other chart's line as a counterpart, so with n charts each
                // list holds n-1 entries.
                foreach (var annotation in annotationToPlotModelDic.Keys)
                {
                    foreach (var follower in annotationToPlotModelDic.Keys.Where(a=>a!=annotation))
                    {
                        annotation.Annotations.Add(follower);
                    }
                }
            }

            // For "All" or "Continuous" the parse fails and shownSweepNum is 0, which matches no
            // sweep.
            int.TryParse(ShownSweep, out var shownSweepNum);

            foreach (var annotation in annotationToPlotModelDic.Keys)
            {
                // A line is placed on its chart only when its sweep is on screen. "All" shows only
                // sweep 1's lines, and "Continuous" shows every line.
                if ((ShownSweep == "All" && annotation.Cursor.SweepNumber == 1) || (ShownSweep == "Continuous") || (annotation.Cursor.SweepNumber == shownSweepNum))
                {
                    // The first series of each chart is read as the signal. It must be a
                    // MelletorLineSeries, otherwise null is passed.
                    SignalPoint signalPoint =
                        LineSeriesHelper.GetSignalPoint(annotation.X, annotationToPlotModelDic[annotation].Series[0] as MelletorLineSeries);

                    // When all sweeps are overlaid in sweep mode, the label omits the voltage and
                    // shows only the tag and time.
                    if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep && LineSeriesHelper.ShowAllSweepsInSweepMode)
                    {
                        // The time is printed with two decimals and the voltage with three, as
                        // read from the chart's first series at the line's X.
                        annotation.Text = $"{annotation.Cursor.Tag}{Environment.NewLine}{signalPoint.Time:0.00} ms";
                    }
                    else
                    {
                        annotation.Text =
                            $"{annotation.Cursor.Tag}{Environment.NewLine}{signalPoint.Time:0.00} ms{Environment.NewLine}{signalPoint.Voltage:0.000} V";
                    }
                    // Lines for sweeps not on screen stay off the chart.
                    annotationToPlotModelDic[annotation].Annotations.Add(annotation);
                }

                // Every line, placed or not, is recorded against its plot in SweepModeAnnotations,
                // which DeleteCursor later searches.
                LineSeriesHelper.SweepModeAnnotations.Add(annotation, annotationToPlotModelDic[annotation]);
            }
        }

        /// <summary>
        /// Adds a new event mode annotation to the apropriate plot model
        /// </summary>
        /// <param name="signalName">The name of the signal</param>
        /// <param name="cursors">The cursors of the event, Start and End</param>
        private void AddEventModeCursorAnnotation(string signalName, IList<Cursor> cursors)
        {
            // Draws detected event cursors only on the chart of the named signal, with no
            // counterparts on other charts.
            SetBusyState(true);

            var allPlotModels = ChartModels.Union(HiddenChartModels);

            // Single throws unless exactly one chart, shown or hidden, has this signal name.
            PlotModel signalPlotModel = allPlotModels.Where(cm => cm.Name == signalName).Select(cm => cm.PlotModel).Single();

            foreach (Cursor cursor in cursors)
            {
                // Lead and DistanceFromLead are not set here. These lines are not added to
                // SweepModeAnnotations either.
                var newAnnotation =
                    new MovableLineAnnotation
                    {
                        X = cursor.Time,
                        Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                        LineStyle = OxyPlot.LineStyle.Solid,
                        StrokeThickness = 2,
                        TextLinePosition = 0.8,
                        TextOrientation = OxyPlot.Annotations.AnnotationTextOrientation.Horizontal,
                        TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                        CurrentPlotModel = signalPlotModel,
                        Cursor = cursor,
                        Color = cursor.Tag == "SignalStart" ? EventStartCursorColor : EventEndCursorColor,
                        ShowInfoBox = IsCursorInfoBoxVisible
                        // sets properties
                    };

                // The cursor time is used as X unchanged, with no shift to the sweep start.
                SignalPoint signalPoint =
                    LineSeriesHelper.GetSignalPoint(newAnnotation.X, signalPlotModel.Series[0] as MelletorLineSeries);

                if (LineSeriesHelper.DataViewMode == DataViewMode.Sweep && LineSeriesHelper.ShowAllSweepsInSweepMode)
                {
                    newAnnotation.Text = $"{newAnnotation.Cursor.Tag}{Environment.NewLine}{signalPoint.Time:0.00} ms";
                }
                else
                {
                    newAnnotation.Text =
                        $"{newAnnotation.Cursor.Tag}{Environment.NewLine}{signalPoint.Time:0.00} ms{Environment.NewLine}{signalPoint.Voltage:0.000} V";
                }

                // Each cursor is drawn and then written to the grid with the signal name, once per
                // cursor in the list.
                signalPlotModel.Annotations.Add(newAnnotation);

                // set calculated values in cursor details datagrid and in properties window
                AddCursorToCursorDetailsDataGrid(cursor, signalName);
            }
        }

        /// <summary>
        /// Changes the color of the selected cursor's annotations
        /// </summary>
        /// <param name="cursor">The cursor to modify</param>
        /// <param name="isSelectedState">Visualizes if it currenty should be changed to selection mode or normal mode</param>
        private void ChangeAnnotationSelectedState(Cursor cursor, bool isSelectedState)
        {
            // Recolours a cursor's line and its counterparts, red when selected and the tag's own
            // colour otherwise.
            SetBusyState(true);
            // The search covers only the first chart's annotations. SingleOrDefault throws if that
            // chart holds two lines for the same cursor, and finds nothing when the line is not
            // placed there.
            var currentAnnotation = ChartModels
                        .Union(HiddenChartModels)
                        .First()
                        .PlotModel.Annotations.OfType<MovableLineAnnotation>().Where(a => a.Cursor == cursor).SingleOrDefault();
                        
            if (currentAnnotation != null)
            {
                // The tag must be in CursorTags, as in AddCursorAnnotation, or the colour lookup
                // throws.
                OxyColor originalColor = _annotationColors[CursorTags.IndexOf(cursor.Tag)];
                currentAnnotation.Color = isSelectedState ? OxyColors.Red : originalColor;

                // The other charts are reached only through the counterpart list. A non-lead line
                // has an empty list, so only the first chart's line changes colour.
                foreach (MovableLineAnnotation ann in currentAnnotation.Annotations)
                {
                    ann.Color = isSelectedState ? OxyColors.Red : originalColor;
                }
            }
        }

        /// <summary>
        /// Re-evaluates whether the offsets can be updated once a line has been released.
        /// </summary>
        private void LineAnnotation_MouseUp(object sender, OxyMouseEventArgs e)
        {
            CheckIfUpdateOffsetsCommandCanExecute();
        }

        private void LineAnnotation_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            // The cast gives null when the sender is not a MovableLineAnnotation, and the next
            // call would then throw.
            MovableLineAnnotation currentAnnotation = sender as MovableLineAnnotation;

            // The line is raised before the check below, so non-lead Baseline and ROI copies still come to
            // the top but never change the selection.
            MoveAnnotationToTop(currentAnnotation);

            // if cursor is one of the static cursors and is not lead return;
            if (!currentAnnotation.Lead && (currentAnnotation.Cursor.Tag == StaticCursorTag.Baseline.ToString() || 
                    currentAnnotation.Cursor.Tag == StaticCursorTag.ROI.ToString()))
                return;
            
            // Only a single click changes the selection. A double click only raises the line and
            // refreshes the delete flag.
            if (e.ClickCount == 1)
            {
                // initializing event rasing cursor selecting events
                _internalCursorOperation = true;

                // Unselected plus Ctrl adds the cursor. Unselected without Ctrl replaces the whole
                // selection with it. Selected plus Ctrl removes it. Selected without Ctrl leaves
                // the selection as it is.
                if (!SelectedCursors.Contains(currentAnnotation.Cursor))
                {
                    if (e.IsControlDown)
                    {
                        SelectedCursors.Add(currentAnnotation.Cursor);
                        ToggleCursorSelection(currentAnnotation.Cursor, true);
                    }
                    else
                    {
                        // ToggleCursorSelection changes only colours and grid rows, not
                        // SelectedCursors, so looping over it here is followed by a separate
                        // Clear.
                        foreach (var cur in SelectedCursors)
                        {
                            ToggleCursorSelection(cur, false);
                        }
                        SelectedCursors.Clear();
                        ToggleCursorSelection(currentAnnotation.Cursor, true);
                        SelectedCursors.Add(currentAnnotation.Cursor);
                    }
                }
                else
                {
                    if (e.IsControlDown)
                    {
                        ToggleCursorSelection(currentAnnotation.Cursor, false);
                        SelectedCursors.Remove(currentAnnotation.Cursor);
                    }
                }
                // Raised by name after the changes, since changing the collection's contents does
                // not notify on its own.
                OnPropertyChanged("SelectedCursors");
                
                // finishing event rasing cursor selecting events
                _internalCursorOperation = false;
            }

            // Runs on every press, so the delete command follows the selection even after a double
            // click.
            DeleteCursorCommandCanExecute = SelectedCursors.Count != 0;
        }

        /// <summary>
        /// Keeps a cursor's chart colour and its grid row selection in the same state.
        /// </summary>
        private void ToggleCursorSelection(Cursor cursor, bool isSelected)
        {
            // Rows.Find looks up the row by primary key, so the DataTable needs one on the cursor
            // ID. With no primary key, Find throws.
            ChangeAnnotationSelectedState(cursor, isSelected);

            //change selection state in datagrid
            var cursorDataRow = CursorDetailsDataGridItemSource.Rows.Find(cursor.CursorID);
            if (cursorDataRow != null)
            {
                // converting the datarow to a dataRow view in order to have access to DataGrid functionalities
                DataRowView cursorDataRowView = null;
                // The grid selects DataRowView items, so the view wrapping this row is searched
                // for one by one. A row hidden by the view's filter is not found, and the grid
                // selection is then left unchanged.
                foreach (DataRowView drv in CursorDetailsDataGridItemSource.DefaultView)
                {
                    if (drv.Row == cursorDataRow)
                    {
                        cursorDataRowView = drv;
                        break;
                    }
                }

                if (cursorDataRowView != null)
                {
                    if (isSelected)
                    {
                        CursorDetailsDataGridSelectedItems.Add(cursorDataRowView);
                    }
                    else
                    {
                        CursorDetailsDataGridSelectedItems.Remove(cursorDataRowView);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a cursor
        /// </summary>
        /// <param name="cursor">The cursor to delete</param>
        private void DeleteCursor(Cursor cursor)
        {
            // Removes a cursor's lines from the charts and its records from the project, the grid
            // and the selection.
            SetBusyState(true);
            // The search covers only ChartModels[0], which must exist. SingleOrDefault throws on
            // two lines for one cursor on that chart, and a cursor with no line there is not
            // deleted.
            var currentAnnotation =
                ChartModels[0].PlotModel.Annotations.OfType<MovableLineAnnotation>().Where(a => a.Cursor == cursor).SingleOrDefault();

            if (currentAnnotation != null)
            {
                // The counterparts plus the line itself make up the set to remove, one per chart
                // for a lead cursor.
                List<MovableLineAnnotation> allAnnotationsToRemove = currentAnnotation.Annotations;
                allAnnotationsToRemove.Add(currentAnnotation);
                
                // The tag test depends only on the deleted cursor, so each annotation in the set
                // takes the same branch.
                foreach (var annotation in allAnnotationsToRemove)
                {
                    // For Baseline and ROI cursors every line with that tag on the chart is removed, copies
                    // for all sweeps included, together with their SweepModeAnnotations entries.
                    // ToList() takes a snapshot so the removals do not break the enumeration.
                    if (cursor.Tag == StaticCursorTag.Baseline.ToString() || cursor.Tag == StaticCursorTag.ROI.ToString())
                    {
                        //remove all annotations
                        foreach (var ann in annotation.CurrentPlotModel.Annotations.OfType<MovableLineAnnotation>().Where(ann => ann.Cursor.Tag == annotation.Cursor.Tag).ToList())
                        {
                            annotation.CurrentPlotModel.Annotations.Remove(ann);
                        }

                        foreach (var ann in LineSeriesHelper.SweepModeAnnotations.Where(sma=>sma.Value==annotation.CurrentPlotModel && sma.Key.Cursor.Tag == annotation.Cursor.Tag)
                                                                                .Select(s => s.Key).ToList())
                        {
                            LineSeriesHelper.SweepModeAnnotations.Remove(ann);
                        }
                    }
                    else
                    {
                        // Other cursors remove only their own line and its SweepModeAnnotations
                        // entry.
                        annotation.CurrentPlotModel.Annotations.Remove(annotation);
                        LineSeriesHelper.SweepModeAnnotations.Remove(annotation);
                    }

                }

                // A Baseline or ROI deletion removes every project cursor with that tag, including
                // the per-sweep copies made by ReplicateStaticCursorInAllSweeps. The snapshot
                // keeps the query valid while records are removed.
                if (cursor.Tag == StaticCursorTag.Baseline.ToString() || cursor.Tag == StaticCursorTag.ROI.ToString())
                {
                    //remove all cursor records
                    foreach (var cur in CurrentProject.GetAllCursors().Where(cur => cur.Tag == cursor.Tag).ToList())
                    {
                        RemoveCursorFromProjectAndBoundDatagrids(cur);
                    }
                }
                else
                RemoveCursorFromProjectAndBoundDatagrids(cursor);
            }

        }

        /// <summary>
        /// Unselects the cursor in the grid before removing its row, because the row view is needed
        /// to unselect it.
        /// </summary>
        private void RemoveCursorFromProjectAndBoundDatagrids(Cursor cursor)
        {
            SetBusyState(true);
            // Find relies on the table's primary key, as in ToggleCursorSelection.
            var cursorDataRow = CursorDetailsDataGridItemSource.Rows.Find(cursor.CursorID);
            if (SelectedCursors.Contains(cursor))
            {
                if (cursorDataRow != null)
                {
                    // converting the datarow to a dataRow view in order to have access to DataGrid functionalities
                    DataRowView cursorDataRowView = null;
                    foreach (DataRowView drv in CursorDetailsDataGridItemSource.DefaultView)
                    {
                        if (drv.Row == cursorDataRow)
                        {
                            cursorDataRowView = drv;
                            break;
                        }
                    }
                    //remove the associated row from selected items of datagrid
                    if (cursorDataRowView != null)
                    {
                        // The flag is set only around this grid change, so the grid selection
                        // handlers see it as coming from here.
                        _internalCursorOperation = true;
                        CursorDetailsDataGridSelectedItems.Remove(cursorDataRowView);
                        _internalCursorOperation = false;
                    }
                }
                //remove the cursor from selected list
                SelectedCursors.Remove(cursor);
            }
            // remove the row from the datagrid
            if (cursorDataRow != null)
            {
                // The row is removed even when the cursor was not selected.
                CursorDetailsDataGridItemSource.Rows.Remove(cursorDataRow);
            }
            // remove the cursor record from project
            CurrentProject.RemoveCursor(cursor);
        }

        /// <summary>
        /// A line and each of its counterparts must belong to a plot model, or the lookup throws.
        /// </summary>
        private void MoveAnnotationToTop(MovableLineAnnotation annotation)
        {
            var plotModel = annotation.PlotModel;

            // Removing and re-adding puts the line last in the collection, so OxyPlot draws it
            // over the others.
            plotModel.Annotations.Remove(annotation);
            plotModel.Annotations.Add(annotation);
            foreach (MovableLineAnnotation ann in annotation.Annotations)
            {
                PlotModel pm = ann.PlotModel;
                pm.Annotations.Remove(ann);
                pm.Annotations.Add(ann);
            }

            // The charts are refreshed once, after all lines have been moved.
            RefreshShownSignals();
        }

        /// <summary>
        /// Does nothing unless the state actually changes, so repeated busy calls while busy start
        /// no further timers.
        /// </summary>
        private void SetBusyState(bool busy = true)
        {
            if (busy != ProgressbarIsIndeterminate)
            {
                ProgressbarIsIndeterminate = busy;
                // The wait cursor overrides the mouse cursor for the whole application until it is
                // set back to null.
                Mouse.OverrideCursor = busy ? Cursors.Wait : null;
                if (ProgressbarIsIndeterminate)
                {
                    // This constructor starts the timer at once. A zero interval at
                    // ApplicationIdle priority fires only after the dispatcher has finished
                    // higher-priority work, rendering included. The timer is not kept in a field.
                    DispatcherTimer dispatcherTimer
                        = new DispatcherTimer(
                            TimeSpan.FromSeconds(0),
                            DispatcherPriority.ApplicationIdle,
                            new EventHandler(DispatcherTimer_Tick),
                            Application.Current.Dispatcher);
                }
            }
        }

        /// <summary>
        /// Ends a busy period, hides the loading popup if it is visible, and stops the timer so it
        /// fires only once.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (sender is DispatcherTimer dispatcherTimer)
            {
                if (LoadingDataPopupVisibility == Visibility.Visible)
                {
                    LoadingDataPopupVisibility = Visibility.Collapsed;
                }
                SetBusyState(false);
                dispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// Repositions the plate stage and microelectrode using a COM serial communication.
        /// </summary>
        /// <param name="selectedQuadrant">The quadrant to move to</param>
        private void RepositionTheAcquisitionDevice(int selectedQuadrant)
        {
            // The port name comes from a constant, at 9600 baud. A write that cannot finish within
            // 500 ms throws, and the using statement still disposes the port.
            using var serialPort = new SerialPort
            {
                PortName = Common.Constants.PlateStageCOMPort,
                BaudRate = 9600,
                WriteTimeout = 500
            };
            // Open throws if the port does not exist or is already in use.
            serialPort.Open();
            // Quadrants 0 to 4 each send a different fixed command. Any other value opens and
            // closes the port without writing anything.
            switch (selectedQuadrant)
            {
                case 0:
                    serialPort.Write("/Ae6R\r\n");
                    break;
                case 1:
                    serialPort.Write("/Ae5R\r\n");
                    break;
                case 2:
                    serialPort.Write("/Ae4R\r\n");
                    break;
                case 3:
                    serialPort.Write("/Ae2R\r\n");
                    break;
                case 4:
                    serialPort.Write("/Ae3R\r\n");
                    break;
            }

            serialPort.Close();
            
            // Blocks the calling thread for half a second after the port is closed.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Replaces every chart line and every grid row with the detected event cursors, keyed by
        /// signal name.
        /// </summary>
        private void AnalyzeProjectInEventMode(Dictionary<string, IList<Cursor>> detectedCursors)
        {
            SetBusyState(true);
            // clear all annotations
            foreach (PlotModel plotmodel in ChartModels.Union(HiddenChartModels).Select(cm => cm.PlotModel))
            {
                // Cursor, start and end lines alike are cleared from every chart, shown or hidden.
                plotmodel.Annotations.Clear();
            }

            CursorDetailsDataGridItemSource.Rows.Clear();

            // Each key must name exactly one chart, or AddEventModeCursorAnnotation throws.
            foreach (string sn in detectedCursors.Keys)
            {
                AddEventModeCursorAnnotation(sn, detectedCursors[sn]);
            }

            // update main charts
            RefreshShownSignals();
        }

        #region cancel window functions

        /// <summary>
        /// Builds a borderless 320 by 160 loading window with a title, the file name, a Cancel
        /// button and an endless progress bar. It returns the window without showing it.
        /// </summary>
        private Window CreateCancelWindow()
        {
            var window = new Window
            {
                Width = 320,
                Height = 160,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false
            };

            // The main window becomes the owner only while it is active, so the centring follows
            // it only in that case.
            if (Application.Current.MainWindow.IsActive)
                window.Owner = Application.Current.MainWindow;

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var label1 = new System.Windows.Controls.Label
            {
                Content = "Loading project, please wait...",
                Margin = new Thickness(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 20
            };

            // Only the file name part of FilePath is shown, without its folder.
            var label2 = new System.Windows.Controls.Label
            {
                Content = string.Format("Opening File: {0}", Path.GetFileName(FilePath)),
                Margin = new Thickness(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Width = 100,
                Height = 30,
                Content = "Cancel",
                Margin = new Thickness(5)
            };

            // The handler closes _infoWindow, not the sender, so Cancel closes this window only
            // when it is the one held there.
            cancelButton.Click += CancelButton_Click;

            var progressBar = new System.Windows.Controls.ProgressBar
            {
                Height = 15,
                IsIndeterminate = true,
                Margin = new Thickness(5)
            };

            var stackPanel = new System.Windows.Controls.StackPanel();
            stackPanel.Children.Add(label1);
            stackPanel.Children.Add(label2);
            stackPanel.Children.Add(cancelButton);
            stackPanel.Children.Add(progressBar);

            var border = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                Child = stackPanel
            };

            window.Content = border;
            // FindResource throws if the ButtonBackgroundBrush resource is missing.
            window.Background = (SolidColorBrush)Application.Current.FindResource("ButtonBackgroundBrush");

            return window;
        }

        /// <summary>
        /// Builds an unshown error window with the same frame and style as the loading window, with
        /// the given title, message and an Ok button.
        /// </summary>
        private Window CreateErrorWindow(string title, string content)
        {
            var errorWindow = new Window
            {
                Width = 320,
                Height = 160,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false
            };

            if (Application.Current.MainWindow.IsActive)
                errorWindow.Owner = Application.Current.MainWindow;

            errorWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var label1 = new System.Windows.Controls.Label
            {
                Content = title,
                Margin = new Thickness(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 20
            };

            var label2 = new System.Windows.Controls.Label
            {
                Content = content,
                Margin = new Thickness(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var okButton = new System.Windows.Controls.Button
            {
                Width = 100,
                Height = 30,
                Content = "Ok",
                Margin = new Thickness(5)
            };

            // The lambda captures errorWindow, so Ok closes this window and no other.
            okButton.Click += (sender, e) => { errorWindow.Close(); };

            var stackPanel = new System.Windows.Controls.StackPanel();
            stackPanel.Children.Add(label1);
            stackPanel.Children.Add(label2);
            stackPanel.Children.Add(okButton);

            var border = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                Child = stackPanel
            };

            errorWindow.Content = border;
            errorWindow.Background = (SolidColorBrush)Application.Current.FindResource("ButtonBackgroundBrush");

            return errorWindow;
        }

        /// <summary>
        /// The loading thread is let finish and its project discarded; the project already shown
        /// stays. The info window is closed.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _backgroundThread = null;
            // Set directly rather than through SetBusyState, so the mouse override cursor is left
            // unchanged here.
            ProgressbarIsIndeterminate = false;
            _infoWindow.Close();
        }

        #endregion cancel window functions

        #endregion Private Methods
    }
}
