using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Series;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;

namespace Melletor.Infrastructure
{
    /// <summary>
    /// State shared by every chart and its series: the point budget, what is being drawn and how,
    /// and the cursor lines of the sweep view.
    /// </summary>
    public static class LineSeriesHelper
    {
        public static int NumOfPointsToDisplay { get; set; } = 2000;

        public static int NumOfPointsToDisplayInFastPanning { get; set; } = 500;

        public static bool IsFastPanningModeOn { get; set; } = true;

        public static bool IsWindowSizeChanged { get; set; }

        public static bool IsDataLoading { get; set; }

        public static bool IsScrolling { get; set; }

        public static bool ShowAllSweepsInSweepMode { get; set; }

        public static DataViewMode DataViewMode { get; set; }

        /// <summary>
        /// Names of the signals still to be drawn after a resize or a load.
        /// </summary>
        public static List<string> SignalsToShow { get; set; } = new List<string>();

        public static Dictionary<MovableLineAnnotation, PlotModel> SweepModeAnnotations { get; set; } = new Dictionary<MovableLineAnnotation, PlotModel>();

        /// <summary>
        /// The point of the series' signal at time x: absolute for a series of all sweeps
        /// (SweepNumber -1), otherwise from the start of the series' sweep.
        /// </summary>
        public static SignalPoint GetSignalPoint(double x, MelletorLineSeries series, int? overlappedIndex = null)
        {
            return ProjectHelper.GetSignalPoint(series.SignalName, series.SweepNumber, x, overlappedIndex);
        }

        /// <summary>
        /// The voltage of the series' signal at an absolute time.
        /// </summary>
        public static double GetVoltage(double time, MelletorLineSeries series)
        {
            return ProjectHelper.GetSignalPoint(series.SignalName, -1, time, series.OverlappedIndex).Voltage;
        }
    }
}
