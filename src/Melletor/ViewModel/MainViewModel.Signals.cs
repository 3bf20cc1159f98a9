/*
 * Keeps the signal list, its metadata grid and the chart models in step with one another.
 * InitializeSignalCollection builds SignalCollection from the project's signal names and
 * subscribes to its changes. UpdateSignalsDataGridItemsSourceWithMetadata flattens each SignalInfo
 * and its matching metadata record into a DataTable, relabels the matching chart, and sends
 * IsVisible edits in the grid back to the signals. Removing items from SignalCollection starts a
 * cascade that updates sweeps, charts, annotations, results, project maps and signal order.
 */
namespace Melletor.ViewModel
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;
    using Microsoft.WindowsAPICodePack.Dialogs;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    using OxyPlot.Wpf;
    using Melletor.Analysis;
    using Melletor.Analysis.Domain;
    using Melletor.Common;
    using Melletor.Common.Domain;
    using Melletor.Common.Infrastructure;
    using Melletor.Controls;
    using Melletor.Infrastructure;
    using Melletor.IO;
    using Constants = Melletor.Common.Constants;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using System.Collections.Generic;
    using System.Windows.Controls;
    
    #endregion

    public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
    {
        #region Methods

        private void UpdateSignalsDataGridItemsSourceWithMetadata()
        {
            // The table's columns are the SignalInfo properties followed by the metadata keys; the
            // well key is left out of the columns and kept only for matching.
            DataTable dt = new DataTable();

            // DeclaredOnly leaves out inherited properties, and the loop below uses the same
            // flags, so each property written to a row has a column.
            foreach (PropertyInfo prop in typeof(SignalInfo).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)) 
            {
                dt.Columns.Add(new DataColumn(prop.Name));
            }

            string wellColumnName = String.Empty;

            if (CurrentProject.Metadata != null && CurrentProject.Metadata.Count > 0)
            {
                // The keys of the first metadata record alone define the columns, so row[key]
                // further down expects every matched record to use only these keys.
                var dict = CurrentProject.Metadata[0] as IDictionary<string, dynamic>;

                foreach (string key in dict.Keys)
                {
                    if (key != String.Empty)
                    {
                        // The check ignores case, but the exact spelling is kept so the lookup
                        // below can use the matching dynamic member name.
                        if (key.ToLower() != "well") dt.Columns.Add(new DataColumn(key));
                        else wellColumnName = key;
                    }
                }
            }

            if (SignalCollection != null)
            {
                foreach(SignalInfo signalInfo in SignalCollection)
                {
                    var row = dt.NewRow();

                    foreach (PropertyInfo prop in signalInfo.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        row[prop.Name] = prop.GetValue(signalInfo, null);
                    }

                    if (wellColumnName != String.Empty)
                    {
                        dynamic metadata = null;

                        var wellName = signalInfo.Name;

                        // For example, "A01" becomes "A" + 1 = "A1", so a record can name the well
                        // with or without the leading zero; any other name must be one character
                        // followed by digits for int.Parse to succeed.
                        string wellNameNoLeadingZero = wellName != Constants.ExcSignalName ? $"{wellName.Substring(0,1)}{int.Parse(wellName.Substring(1)).ToString()}" : Constants.ExcSignalName;

                        // Dynamic member access is case-sensitive, so "Well" and "well" need
                        // separate lambdas; any other spelling, such as "WELL", takes the m.well
                        // branch. SingleOrDefault throws if two records match the same signal.
                        if (wellColumnName == "Well")
                        {
                            metadata = ((List<dynamic>)CurrentProject.Metadata)
                            .Where(m => m.Well == signalInfo.Name || m.Well == wellNameNoLeadingZero)
                            .SingleOrDefault();
                        }
                        else
                        {
                            metadata = ((List<dynamic>)CurrentProject.Metadata)
                           .Where(m => m.well == signalInfo.Name || m.well == wellNameNoLeadingZero)
                           .SingleOrDefault();
                        }


                        if (metadata != null)
                        {
                            var dict = metadata as IDictionary<string, dynamic>;

                            foreach (string key in dict.Keys)
                            {
                                // Blank keys are skipped because no column was created for them.
                                if (key.ToLower() != "well" && key.Trim() != String.Empty) 
                                {
                                    row[key] = dict[key];
                                }
                            }
                        }
                    }

                    dt.Rows.Add(row);

                    if(ChartModels != null)
                    {
                        // Hidden charts are searched as well, so a chart gets its label even while
                        // it is not shown.
                        var chartModel = ChartModels.Union(HiddenChartModels).Where(ccm => ccm.Name == signalInfo.Name).SingleOrDefault();

                        if(chartModel != null)
                        {
                            string newLabel = signalInfo.Name;

                            // For example, name "A01" with compound "X" and concentration "10"
                            // gives the label "A01 X 10"; the string casts expect text values.
                            if (row.Table.Columns.Contains("compound")) 
                            {
                                var compoundValue = row["compound"];
                                // A cell stays DBNull when no record matched or the record had no
                                // value for that key.
                                if (compoundValue.GetType() != typeof(DBNull))
                                {
                                    newLabel = newLabel + " " + (string)compoundValue;
                                }
                            }

                            if (row.Table.Columns.Contains("concentration")) 
                            {
                                var concValue = row["concentration"];
                                if (concValue.GetType() != typeof(DBNull))
                                {
                                    newLabel = newLabel + " " + (string)concValue;
                                }
                            }

                            chartModel.Label = newLabel;
                        }
                    }
                }
            }

            // Columns were created without a type and are therefore string columns, so IsVisible
            // holds "True" or "False" and bool.Parse reads it back. The handler is attached after
            // the rows are filled, so filling the table does not trigger it.
            dt.ColumnChanged += new DataColumnChangeEventHandler((object s, DataColumnChangeEventArgs args) => 
            {
                if(args.Column.ColumnName == "IsVisible")
                {
                    var well = args.Row["Name"] as string;
                    var signal = SignalCollection.Where(sc => sc.Name == well).SingleOrDefault();

                    if (signal != null)
                    {
                        signal.IsVisible = bool.Parse(args.Row["IsVisible"] as string);
                    }
                }
            });
            
            // The table is published only after it is fully built, so the grid never binds to a
            // partly filled table.
            ExtendedSignalCollection = dt;

            ExportMetadataCommandCanExecute = CurrentProject.Metadata != null && CurrentProject.Metadata.Count > 0;
        }

        private void InitializeSignalCollection(Project project)
        {
            // A new collection replaces the old one, and the handler is attached only after the
            // initial Adds.
            SignalCollection = new ObservableCollection<SignalInfo>();

            IList<string> signalNames = project.GetAllSignalNames().OrderBy(sn => sn).ToList();

            // The names are sorted first and then the one equal to Constants.ExcSignalName is
            // moved to the front, e.g. [A01, A02, E] becomes [E, A01, A02] when E is that name.
            var excSignalName = signalNames.Where(s => s == Constants.ExcSignalName).FirstOrDefault();

            if(excSignalName != null)
            {
                signalNames.Remove(excSignalName);
                signalNames.Insert(0, excSignalName);
            }

            foreach (string signalName in signalNames)
            {
                // A signal with no stored visibility is shown.
                var visible = project.GetSignalVisibility(signalName).GetValueOrDefault(true);

                // Order is a 1-based position: Count + 1 is read before the Add.
                SignalInfo signalInfo = new SignalInfo(signalName, visible, SignalCollection.Count + 1);

                SignalCollection.Add(signalInfo);
            }

            UpdateMainVisibilitySwitchValue();

            SignalCollection.CollectionChanged += SignalCollection_CollectionChanged;

            OnPropertyChanged("SignalCollection");
        }

        private void UpdateMainVisibilitySwitchValue()
        {
            // Null stands for a mixed state, e.g. 3 of 5 visible leaves it null. For an empty
            // collection both counts are 0, so the second check wins and the switch ends true.
            IsVisibleMainSwitch = null;

            var visibleSignalCount = SignalCollection.Count(si => si.IsVisible);

            if (visibleSignalCount == 0) IsVisibleMainSwitch = false;
            if (visibleSignalCount == SignalCollection.Count) IsVisibleMainSwitch = true;
        }

        private void SignalCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The busy state is set at the start for any collection change, but only removals are
            // handled.
            SetBusyState(true);
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach(SignalInfo signalInfo in e.OldItems)
                {
                    foreach (Sweep sweep in CurrentProject.GetAllSweeps())
                    {
                        // The removed signal is taken out of every sweep in the project.
                        var signal = sweep.GetSignalByName(signalInfo.Name);

                        sweep.RemoveSignal(signal);
                    }

                    // IsVisible decides whether the chart is in ChartModels or HiddenChartModels;
                    // Single throws if it is not in the chosen list.
                    var chartModel = signalInfo.IsVisible == true ? ChartModels.Where(cm => cm.Name == signalInfo.Name).Single() : HiddenChartModels.Where(cm => cm.Name == signalInfo.Name).Single();

                    // Each movable line on this chart lists linked lines; this removes the
                    // back-reference held by each of those linked lines, so they no longer point
                    // to a line on the chart being removed.
                    foreach (Melletor.Controls.MovableLineAnnotation mla in chartModel.PlotModel.Annotations.OfType<Melletor.Controls.MovableLineAnnotation>())
                    {
                        foreach (Melletor.Controls.MovableLineAnnotation mla2 in mla.Annotations)
                        {
                            mla2.Annotations.Remove(mla);
                        }
                    }

                    if(signalInfo.IsVisible == true)
                    {
                            ChartModels.Remove(chartModel);
                    }
                    else
                    {
                        HiddenChartModels.Remove(chartModel);
                    }
                    // The results table and sweep results are rebuilt once for each removed
                    // signal.
                    CreateResultsTable();

                    UpdateSweepModeResultsDataGridItemsSource();

                    // The signal's stored visibility and channel number are removed from the
                    // project.
                    CurrentProject.RemoveSignalVisibility(signalInfo.Name);
                    CurrentProject.RemoveSignalChannelNumber(signalInfo.Name);

                    // We need to update Order of signals that are greater then the order of currently removed signal
                    foreach(SignalInfo si in SignalCollection.Where(si => si.Order > signalInfo.Order))
                    {
                        // For example, removing order 2 from 1..4 shifts 3 and 4 down to 2 and 3,
                        // so the orders stay contiguous.
                        si.Order--;
                    }

                    // If we are in the Sweep mode - remove respective column from the CursorDetails datatable

                    if(Constants.CurrentApplicationMode == ApplicationMode.Sweep)
                    {
                        // The column is named after the signal. Setting the property to null and
                        // then back to the same table makes the binding refresh, because assigning
                        // the same reference would not raise a change.
                        CursorDetailsDataGridItemSource.Columns.Remove(signalInfo.Name);
                        var dt = CursorDetailsDataGridItemSource;
                        CursorDetailsDataGridItemSource = null;
                        CursorDetailsDataGridItemSource = dt;
                    }
                }

                // Visible signals are paged by Order: for example, with 10 visible,
                // ContinuousInitialPlotNumber 4 and NumberOfChartsToPlot 3, the 5th to 7th are
                // shown.
                LineSeriesHelper.SignalsToShow = SignalCollection.Where((signal) => signal.IsVisible).OrderBy((signal) => signal.Order).Select((signal) => signal.Name).Skip(ContinuousInitialPlotNumber).Take(NumberOfChartsToPlot).ToList();
                UpdateMainVisibilitySwitchValue();
            }
        }
        #endregion
    }
}
