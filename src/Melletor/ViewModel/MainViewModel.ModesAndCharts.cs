/*
 * Switches the view model between Sweep and Event modes, builds the OxyPlot chart and thumbnail
 * models for each signal, places the cursor annotations for the shown sweep, and fills the
 * Sweep-mode results table. CreateChartModels sets the colours with InitPlotColors and then builds
 * each chart with CreateModel and CreateThumbsModel. DrawAllCursors trims the static Baseline/ROI
 * cursors down to one per tag and may then rebuild the results table.
 * Constants.CurrentApplicationMode is shared state: CreateModel,
 * AdjustCursorsAfterShownSweepChanged and UpdateSweepModeResultsDataGridItemsSource read it, so
 * the Load*Mode methods set it before they do anything else. The selected-event highlight is kept
 * in two fields that are always set and cleared together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Infrastructure;
using Melletor.IO.Domain;

namespace Melletor.ViewModel
{
    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        #region Private methods
        /// <summary>
        /// Rebuilds the results table in two passes. The first pass adds 14 rows for each
        /// measurement found under inner key 1 of each outer key. The second pass looks those rows
        /// up by their "Measurement" text and writes each value into the column "Sweep #n", where n
        /// is the inner key.
        /// </summary>
        private void UpdateSweepModeResultsDataGridItemsSource()
        {
            SetBusyState(true);
            // The UI threshold is copied into PWThreshold before the null check, so it is updated
            // even when there is no table to fill.
            PWThreshold = PWThresholdUIValue;

            if (ResultsDataGridItemSource == null)
                return;

            SetBusyState(true);

            // In Event mode the table is left exactly as it was.
            if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
            {
                // Results are only built when sweep 1 has at most two Baseline and at most two ROI
                // cursors. Returning here leaves the previous table contents in place.
                if (CurrentProject.GetCursorCountBySweepNumberAndTag(1, StaticCursorTag.Baseline.ToString()) > 2 || CurrentProject.GetCursorCountBySweepNumberAndTag(1, StaticCursorTag.ROI.ToString()) > 2)
                    return;

                // Rows are cleared only after the cursor-count check above has passed.
                ResultsDataGridItemSource.Clear();
                // Distinct passes each signal name once, even if several entries in
                // SignalCollection share a name.
                var signalNames = SignalCollection.Select(sc => sc.Name).Distinct().ToList();
                var results = CollectSweepModeMeasurements(signalNames);

                // When no results come back the table stays empty, and the property notification
                // and the Excel command flag below are not touched.
                if(results != null)
                {
                    foreach (var currentSweep in results.Keys)
                    {
                        // Rows are created only from entries under inner key 1. An outer key with
                        // no key-1 entry gets no rows, and the second pass relies on every signal
                        // found under another inner key also appearing under key 1.
                        if (results[currentSweep].ContainsKey(1))
                        {
                            foreach (var signalMeasurement in results[currentSweep][1])
                            {
                                // Example: signal "Ch1" under outer key 3 gives the rows
                                // "Ch1-TB-3" through "Ch1-PP-3". The "Measurement" text is the
                                // lookup key used by Rows.Find in the second pass.
                                DataRow newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-TB-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-VB-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-TRoi-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-VRoi-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-Vp-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-Tp-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-Tpr-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-Tpf50-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-Tpf90-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-PW-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-dF-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-AUC-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-RMS-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);

                                newDataRow = ResultsDataGridItemSource.NewRow();
                                newDataRow["Measurement"] = $"{signalMeasurement.SignalName}-PP-{currentSweep}";
                                ResultsDataGridItemSource.Rows.Add(newDataRow);
                            }
                        }
                    }

                    // Second pass: it fills every inner key, including key 1. Each inner key
                    // becomes its own "Sweep #n" column in the same row.
                    foreach (var currentSweep in results.Keys)
                    {
                        foreach (var signal in results[currentSweep].Keys)
                        {
                            foreach (var signalMeasurement in results[currentSweep][signal])
                            {
                                // DataRowCollection.Find searches by the table's primary key, so
                                // the table must have one set on the Measurement column; otherwise
                                // Find throws.
                                DataRow dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-TB-{currentSweep}");
                                // Times are rounded to 1 decimal place and voltages and the other
                                // values to 5. For example, a BaselineTime of 12.3456 is stored as
                                // 12.3, and a BaselineVoltage of 0.1234567 is stored as 0.12346.
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.BaselineTime, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-VB-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.BaselineVoltage, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-TRoi-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.ROITime, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-VRoi-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.ROIVoltage, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-Vp-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakVoltage, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-Tp-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakTime, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-Tpr-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakRiseTime, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-Tpf50-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakFallTime50, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-Tpf90-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakFallTime90, 1);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-PW-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PeakWidth, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-dF-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.DF, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-AUC-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.AreaUnderTheCurve, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-RMS-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.RMS, 5);
                                dataRow = ResultsDataGridItemSource.Rows.Find($"{signalMeasurement.SignalName}-PP-{currentSweep}");
                                dataRow[$"Sweep #{signal}"] = Math.Round(signalMeasurement.PP, 5);
                            }
                        }
                    }

                    // Editing rows leaves the property's reference unchanged, so the change is
                    // announced explicitly to make bindings read it again.
                    OnPropertyChanged(nameof(ResultsDataGridItemSource));
                    // Excel publishing is enabled only when at least one row was produced.
                    PublishExcelReportCommandCanExecute = ResultsDataGridItemSource.Rows.Count > 0;
                }
            }
        }
        #endregion

        /// <summary>
        /// The mode is set first so that AdjustCursorsAfterShownSweepChanged below adds the
        /// annotations back; in Event mode it only removes them.
        /// </summary>
        private void LoadSweepMode()
        {
            Constants.CurrentApplicationMode = ApplicationMode.Sweep;

            // Recreates the cursor grid's source, then fills it again with every cursor in the
            // project.
            CreateCursorDetailsDataGridItemSource();

            // A tab change sets the tab's mode before its signals and charts are back; their rows
            // are added then by InitWorkspaceAfterProjectLoad.
            if (CurrentProject != null && SignalCollection != null)
            {
                foreach (var cursor in CurrentProject.GetAllCursors())
                {
                    AddCursorToCursorDetailsDataGrid(cursor);
                }

                // "Continuous" takes the branch where every annotation is re-added at its absolute
                // cursor time, with no sweep start offset subtracted.
                AdjustCursorsAfterShownSweepChanged("Continuous");
            }

            // Automatic event-cursor detection is off in Sweep mode.
            DetectEventModeCursorsCommandCanExecute = false;

            // Saves the mode name to the user settings.
            Properties.Settings.Default.CurrentApplicationMode = "Sweep Mode";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The mode is set before the cursor adjustment, so every sweep-mode annotation is removed
        /// and none is added back.
        /// </summary>
        private void LoadEventMode()
        {
            Constants.CurrentApplicationMode = ApplicationMode.Event;

            // When ShownSweep changes, only the property is assigned here. When it is already
            // "Continuous", the annotations are adjusted directly.
            if (ShownSweep != "Continuous")
            {
                ShownSweep = "Continuous";
            }
            else
            {
                AdjustCursorsAfterShownSweepChanged(ShownSweep);
            }

            CreateCursorDetailsDataGridItemSource();
            // Detection is offered only when a project is open and it is not an overlapped
            // project.
            DetectEventModeCursorsCommandCanExecute = CurrentProject != null && !CurrentProject.IsOverlappedProject;

            Properties.Settings.Default.CurrentApplicationMode = "Event Mode";
            Properties.Settings.Default.Save();
        }

        public static string GetAssemblyVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            Version version = assembly.GetName().Version;
            return version.ToString();
        }

        /// <summary>
        /// Shows every series for null, "All" or "Continuous"; otherwise it shows only the series
        /// whose SweepNumber matches the parsed number. For example, "3" leaves only the sweep-3
        /// series visible on each chart.
        /// </summary>
        private void AdjustSeriesAfterShownSweepChanged(string shownSweep)
        {
            SetBusyState(true);

            if (ChartModels != null)
            {
                bool isAll = shownSweep == null || shownSweep == "All" || shownSweep == "Continuous";
                // A string that doesn't parse and isn't one of the three names leaves the number
                // at 0, so only series with SweepNumber 0 stay visible.
                int.TryParse(shownSweep, out int shownSweepNumber);

                foreach (var chart in ChartModels)
                {
                    for (int i = 0; i < chart.PlotModel.Series.Count; i++)
                    {
                        // Every series on a chart must be a MelletorLineSeries.
                        var series = chart.PlotModel.Series[i] as MelletorLineSeries;
                        series.IsVisible = isAll || series.SweepNumber == shownSweepNumber;
                    }
                }
                // Called only when ChartModels exists.
                RefreshShownSignals();
            }
        }

        /// <summary>
        /// Takes every sweep-mode annotation off its plot, then in Sweep mode puts back the
        /// matching ones. "All" keeps only sweep-1 cursors, "Continuous" keeps all of them, and a
        /// number keeps that sweep's cursors.
        /// </summary>
        private void AdjustCursorsAfterShownSweepChanged(string shownSweep)
        {
            SetBusyState(true);
            // "All" and "Continuous" fail to parse and give 0. Those two cases are handled by the
            // string comparisons below.
            int.TryParse(shownSweep, out int shownSweepNumber);
            foreach (var movableLineAnnotation in LineSeriesHelper.SweepModeAnnotations.Keys)
            {
                PlotModel plotModel = LineSeriesHelper.SweepModeAnnotations[movableLineAnnotation];
                
                // Removing first means a re-added annotation never appears twice on the same plot.
                if (plotModel.Annotations.Contains(movableLineAnnotation))
                    plotModel.Annotations.Remove(movableLineAnnotation);
                
                // In Event mode the annotations are removed and never added back.
                if(Constants.CurrentApplicationMode == ApplicationMode.Event)
                    continue;
                if ((shownSweep == "All" && movableLineAnnotation.Cursor.SweepNumber == 1) || (shownSweep == "Continuous") || movableLineAnnotation.Cursor.SweepNumber == shownSweepNumber)
                {
                    // Sweep numbers start at 1 and SweepStartTimes starts at index 0. For example,
                    // a sweep-3 cursor at 250 ms with SweepStartTimes[2] = 200 is drawn at X = 50.
                    // In "Continuous" it stays at 250.
                    movableLineAnnotation.X = movableLineAnnotation.Cursor.Time;
                    
                    if(shownSweep != "Continuous")
                        movableLineAnnotation.X -= ProjectHelper.SweepStartTimes[movableLineAnnotation.Cursor.SweepNumber - 1];

                    // The readout is taken from the plot's first series, so the plot must have at
                    // least one series.
                    SignalPoint sp = LineSeriesHelper.GetSignalPoint(movableLineAnnotation.X, plotModel.Series[0] as MelletorLineSeries, null);

                    // When all sweeps are overlaid in the sweep data view, the label shows only
                    // the time; otherwise it also shows the voltage.
                    if (LineSeriesHelper.ShowAllSweepsInSweepMode && LineSeriesHelper.DataViewMode == DataViewMode.Sweep)
                        movableLineAnnotation.Text = $"{movableLineAnnotation.Cursor.Tag}{Environment.NewLine}{sp.Time:0.00} ms";
                    else
                        movableLineAnnotation.Text = $"{movableLineAnnotation.Cursor.Tag}{Environment.NewLine}{sp.Time:0.00} ms{Environment.NewLine}{sp.Voltage:0.000} V";
                    plotModel.Annotations.Add(movableLineAnnotation);
                }
            }
            RefreshShownSignals();
        }

        /// <summary>
        /// Resets PlotColors to the defaults, then puts the project colours over the first entries.
        /// The list is overwritten in place once it exists. Plot models hold this same list as
        /// DefaultColors, so existing charts see the new colours.
        /// </summary>
        private void InitPlotColors(Project project)
        {
            if (PlotColors == null)
            {
                PlotColors = Constants.DefaultPlotColors.Select(c => OxyColor.Parse(c)).ToList();
            }
            else
            {
                // Walks the length of PlotColors, so Constants.DefaultPlotColors must have at
                // least that many entries.
                for (int i = 0; i < PlotColors.Count; i++)
                {
                    PlotColors[i] = OxyColor.Parse(Constants.DefaultPlotColors[i]);
                }
            }

            if (project != null)
            {
                if (project.IsOverlappedProject)
                {
                    List<Project> overlappedProjects = project.GetOverlappedProjects();
                    // Overlapped project i takes colour slot i, so the number of overlapped
                    // projects must not exceed the number of colour slots.
                    for (int i = 0; i < overlappedProjects.Count; i++)
                    {
                        PlotColors[i] = OxyColor.Parse(overlappedProjects[i].ProjectColor);
                    }
                }
                else
                {
                    PlotColors[0] = OxyColor.Parse(project.ProjectColor);
                }
            }
        }

        /// <summary>
        /// For each signal, builds a main chart and files it under ChartModels or HiddenChartModels
        /// by visibility. Every signal except the excitation one also gets a thumbnail. The
        /// metadata grid is refreshed once, after all charts are built.
        /// </summary>
        private void CreateChartModels()
        {
            InitPlotColors(CurrentProject);

            if (SignalCollection != null)
            {
                foreach (var signal in SignalCollection)
                {
                    PlotModel plotModel = CreateModel(signal.Name);
                    // Single throws unless there is exactly one axis at that position. CreateModel
                    // adds exactly one bottom axis and one left axis.
                    plotModel.Axes.Single(a => a.Position == AxisPosition.Bottom).AxisChanged += Axis_HorizontalAxisChanged;
                    plotModel.Axes.Single(a => a.Position == AxisPosition.Left).AxisChanged += Axis_VerticalAxisChanged;

                    if (signal.IsVisible)
                    {
                        ChartModels.Add(new ChartModel(signal.Name, plotModel, Controller));
                    }
                    else
                    {
                        HiddenChartModels.Add(new ChartModel(signal.Name, plotModel, Controller));
                    }

                    // Thumbnails are built for hidden signals too; only the signal named
                    // Constants.ExcSignalName is skipped.
                    if (signal.Name != Constants.ExcSignalName)
                    {
                        PlotModel thumbPlotModel = CreateThumbsModel(signal.Name);
                        ChartModel thumbnail = new ChartModel(signal.Name, thumbPlotModel, ThumbsController);
                        ThumbModels.Add(thumbnail);
                        // The handler is declared before it is assigned so that the lambda can
                        // refer to itself and unsubscribe.
                        EventHandler handler = null;
                        handler = (object sender, EventArgs e) =>
                        {
                            var actualSignalXAxis = plotModel.Axes.Where(axis => axis.Position == AxisPosition.Bottom).First() as LinearAxis;
                            var actualSignalYAxis = plotModel.Axes.Where(axis => axis.Position == AxisPosition.Left).First() as LinearAxis;
                            var thumbSignalXAxis = thumbPlotModel.Axes.Where(axis => axis.Position == AxisPosition.Bottom).First() as LinearAxis;
                            var thumbSignalYAxis = thumbPlotModel.Axes.Where(axis => axis.Position == AxisPosition.Left).First() as LinearAxis;

                            // ActualMinimum and ActualMaximum are known only after the main plot
                            // has updated. The handler therefore copies them on the first Updated
                            // event and then detaches itself, so the thumbnail is synced only
                            // once.
                            thumbSignalXAxis.Zoom(actualSignalXAxis.ActualMinimum, actualSignalXAxis.ActualMaximum);
                            thumbSignalYAxis.Zoom(actualSignalYAxis.ActualMinimum, actualSignalYAxis.ActualMaximum);
                            thumbPlotModel.InvalidatePlot(false);

                            plotModel.Updated -= handler;
                        };

                        plotModel.Updated += handler;
                    }
                }

                UpdateSignalsDataGridItemsSourceWithMetadata();
            }
        }

        /// <summary>
        /// Draws every non-static cursor and keeps only the earliest Baseline and earliest ROI
        /// cursor of sweep 1. That cursor is copied into all sweeps and drawn. Removals are
        /// collected during the loop and applied after it.
        /// </summary>
        private void DrawAllCursors()
        {
            if (CurrentProject != null)
            {
                SetBusyState(true);
                List<Cursor> cursorsToBeRemoved = new List<Cursor>();
                List<Cursor> cursorsToBeRemovedAndReplicated = new List<Cursor>();

                foreach (var cursor in CurrentProject.GetAllCursors())
                {
                    // Static Baseline/ROI cursors are kept only for sweep 1, and only the earliest
                    // per tag. That cursor is then copied into every sweep. All other static
                    // cursors are dropped.
                    if(cursor.Tag == StaticCursorTag.Baseline.ToString() || cursor.Tag == StaticCursorTag.ROI.ToString())
                    {
                        if(cursor.SweepNumber != 1)
                        {
                            cursorsToBeRemoved.Add(cursor);
                            continue;
                        }
                        
                        // OrderBy is stable, so when two cursors share the earliest time, the one
                        // listed first wins.
                        var staticCursorInSweepNumber1 = CurrentProject.GetCursorBySweepNumberAndTag(cursor.SweepNumber, cursor.Tag).OrderBy(cur => cur.Time).First();
                        if(cursor == staticCursorInSweepNumber1)
                        {
                            cursorsToBeRemovedAndReplicated.Add(cursor);
                        }
                        else
                        {
                            cursorsToBeRemoved.Add(cursor);
                        }
                        // Static cursors are never drawn in this loop; the kept ones are drawn
                        // after they have been replicated.
                        continue;
                    }
                    AddCursorToView(cursor);
                }

                foreach(var cursor in cursorsToBeRemoved) 
                {
                    CurrentProject.RemoveCursor(cursor);
                }

                // Example: sweep-1 Baseline cursors at 5 ms and 12 ms plus a sweep-2 Baseline at 7
                // ms. The 12 ms and sweep-2 cursors are removed, and the 5 ms cursor is replicated
                // into every sweep.
                string[] staticCursorTags = Enum.GetNames(typeof(StaticCursorTag));
                foreach (string tag in staticCursorTags)
                {
                    var cursorToBeReplicated = cursorsToBeRemovedAndReplicated.Where(cur => cur.Tag == tag).OrderBy(c => c.Time).FirstOrDefault();                 
                    if(cursorToBeReplicated != null)
                    {
                        ReplicateStaticCursorInAllSweeps(cursorToBeReplicated.Time, cursorToBeReplicated.Tag);
                        AddCursorToView(cursorToBeReplicated);
                    }
                }

                // The results table is rebuilt only while the Results tab is selected.
                if(TabControlSelectedItemTag == "Results") 
                {
                    UpdateSweepModeResultsDataGridItemsSource();
                }
            }
        }
         
        /// <summary>
        /// Builds the thumbnail plot: no border, no margins, two hidden axes tagged with the signal
        /// name, and the shared PlotColors list.
        /// </summary>
        private PlotModel CreateThumbsModel(string name)
        {
            PlotModel plotModel = new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0),
                Padding = new OxyThickness(5),
                DefaultColors = PlotColors,
            };

            LinearAxis baselineXAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                Tag = name
            };
            plotModel.Axes.Add(baselineXAxis);

            LinearAxis baselineYAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                IsAxisVisible = false,
                Tag = name
            };
            plotModel.Axes.Add(baselineYAxis);

            return plotModel;
        }

        /// <summary>
        /// Builds a main signal chart. The bottom axis cannot be zoomed below a span of 0.001, and
        /// its labels show up to five decimals without trailing zeros, so 0.25 shows as "0.25".
        /// </summary>
        private PlotModel CreateModel(string name)
        {
            PlotModel plot = new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0, 1, 1, 0),
                PlotAreaBorderColor = OxyColors.Gray,
                PlotMargins = new OxyThickness(10, 0, 0, 30),
                DefaultColors = PlotColors,
            };

            LinearAxis xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                TickStyle = TickStyle.Outside,
                TicklineColor = OxyColors.Gray,
                MajorGridlineStyle = LineStyle.Solid,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.Gray,
                AxislineThickness = 1,
                TextColor = OxyColors.LightGray,
                Tag = name,
                MinimumRange = 0.001,
                StringFormat = "0.#####"
            };
            plot.Axes.Add(xAxis);

            LinearAxis yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                TickStyle = TickStyle.Outside,
                TicklineColor = OxyColors.Gray,
                MajorGridlineStyle = LineStyle.Solid,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.Gray,
                AxislineThickness = 1,
                TextColor = OxyColors.LightGray,
                Angle = 270,
                Tag = name
            };
            plot.Axes.Add(yAxis);

            #region Register events for model

            // The double-click handler is attached only if Event mode is active when the chart is
            // created. Charts built in Sweep mode never get it.
            if (Constants.CurrentApplicationMode == ApplicationMode.Event)
            {
                plot.MouseDown += (s, e) =>
                {
                    // Double left mouse click
                    if (e.ClickCount == 2 && e.ChangedButton == OxyMouseButton.Left)
                    {
                        if (EventModeResultCollection == null || EventModeResultCollection.Count == 0)
                            return;

                        // Converts the click's screen position to a data X value on this chart's
                        // axes.
                        double mousePositionX = xAxis.InverseTransform(e.Position.X, e.Position.Y, yAxis).X;
                        UpdateSelectedEventRectangleAnnotation(name, mousePositionX, plot);
                    }
                };
            }
            #endregion

            return plot;
        }

        /// <summary>
        /// Finds the event of this signal whose half-open span [StartTime, EndTime) contains x.
        /// With events at 10–20 and 20–30, x = 20 selects the second one. Two events of one signal
        /// covering the same x make SingleOrDefault throw.
        /// </summary>
        private void UpdateSelectedEventRectangleAnnotation(string signalName, double xPosition, PlotModel plotModel)
        {
            var selectedEvent = EventModeResultCollection.Where(r => r.Name == signalName).Where(r => r.StartTime <= xPosition && r.EndTime > xPosition).SingleOrDefault();
            if (selectedEvent != null)
            {
                RectangleAnnotation rectangleAnnotation = new RectangleAnnotation
                {
                    MinimumX = selectedEvent.StartTime,
                    MaximumX = selectedEvent.EndTime,
                    Fill = OxyColor.FromArgb(50, 0, 128, 0)
                };

                // The earlier highlight is removed first, even when it is on another chart, so at
                // most one highlight exists. A click outside every event leaves the current
                // highlight as it is.
                RemoveSelectedEventRectangleAnnotation();
                plotModel.Annotations.Add(rectangleAnnotation);
                plotModel.InvalidatePlot(false);

                // The plot is remembered so that RemoveSelectedEventRectangleAnnotation can later
                // find the rectangle.
                _selectedEventPlotModel = plotModel;
                _selectedEventRectangleAnnotation = rectangleAnnotation;
                SelectedEvent = selectedEvent;
            }
        }

        /// <summary>
        /// Both fields are checked and cleared together, so calling this when nothing is selected
        /// does nothing.
        /// </summary>
        private void RemoveSelectedEventRectangleAnnotation()
        {
            if(_selectedEventRectangleAnnotation != null)
            {
                _selectedEventPlotModel.Annotations.Remove(_selectedEventRectangleAnnotation);
                _selectedEventPlotModel.InvalidatePlot(false);
                _selectedEventPlotModel = null;
                _selectedEventRectangleAnnotation = null;
            }
        }
    }
}
