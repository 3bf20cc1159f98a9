/*
 * Holds a project tab's view state while another tab is shown, as plain settable properties with
 * no logic or checks. A property that was never set stays null, or false or 0 for the value types.
 * The arrays, dictionary and tables are kept by reference, so later changes to those objects also
 * show here.
 */
using System.Collections.Generic;
using System.Data;
using OxyPlot;
using Melletor.Controls;
using Melletor.Domain;
using Melletor.Infrastructure;
using Melletor.IO.Domain;

namespace Melletor.ViewModel
{
    /// <summary>
    /// The view state of a project tab, kept while another tab is shown.
    /// </summary>
    public class TabCache
    {
        public ChartModel[] ChartModels { get; set; }

        public ChartModel[] HiddenChartModels { get; set; }

        public ChartModel[] ThumbModels { get; set; }

        public Dictionary<MovableLineAnnotation, PlotModel> SweepModeAnnotations { get; set; }

        public BindableKeyValue SelectedApplicationMode { get; set; }

        public DataViewMode DataViewMode { get; set; }

        public bool IsAlignedToBaseline { get; set; }

        public double BaselineDcOffset { get; set; }

        public string FilePath { get; set; }

        public string ShownSweep { get; set; }

        public DataTable CursorDetailsDataGridItemSource { get; set; }

        public DataTable ResultsDataGridItemSource { get; set; }

        public DataTable ExtendedSignalCollection { get; set; }

        public EventModeResultCollection EventModeResultCollection { get; set; }
    }
}
