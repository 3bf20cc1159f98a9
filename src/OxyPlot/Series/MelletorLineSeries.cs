/*
 * Draws a line series by rebuilding, on each Render, a list of only the samples inside the visible
 * X range, thinned by a skip factor to about NumOfPointsToDisplay points and read through
 * ProjectHelper. In Continuous mode it walks sweeps by their start and end indices and shifts each
 * sweep's times by that sweep's start time; in Sweep mode it reads one sweep on its own time base.
 * The point budget, skip factor, freeze flag and series counter are static, so every instance
 * shares them, and SignalPlotView changes them while fast panning. After a resize or data load,
 * LineSeriesHelper.SignalsToShow lists the series still to draw, and InitialPlottingFinished fires
 * once it is empty.
 */
using System.Collections.Generic;
using System;
using Melletor.Infrastructure;
using Melletor.Common.Infrastructure;
using static System.Math;
using System.Linq;
using Melletor.Common.Domain;
using OxyPlot.Wpf;

namespace OxyPlot.Series;

/// <summary>
/// Provides a line series for the plot model.
/// </summary>
public class MelletorLineSeries : LineSeries
{
    /// <summary>
    /// Name passed to ProjectHelper for every sample read.
    /// </summary>
    public string SignalName = "";
    /// <summary>
    /// Passed unchanged to GetSignalPoint and GetLastSignalPoint.
    /// </summary>
    public int? OverlappedIndex = null;
    /// <summary>
    /// In Sweep mode the sample reads use SweepNumber - 1, so the value is counted from one there.
    /// </summary>
    public int SweepNumber = -1;
    public DataViewMode ViewMode = DataViewMode.Continuous;

    public static int NumOfPointsToDisplay = LineSeriesHelper.NumOfPointsToDisplay;
    public static bool IsSkipSampleFactorDetermined = false;
    public static int SeriesNumber = 1;
   
    /// <summary>
    /// Shared by all series, so the factor worked out by one render is used by the next unless
    /// recomputed.
    /// </summary>
    protected static int _skipSampleFactor = 1;

    List<DataPoint> _actualPoints;

    public static event EventHandler InitialPlottingFinished;

    /// <summary>
    /// The render.
    /// </summary>
    /// <param name="rc">
    /// The render context.
    /// </param>
    public override void Render(IRenderContext rc)
    {
        // While a resize or load is pending, a series in the other view mode, or whose tag is
        // already removed, returns here and draws nothing.
        var model = this.PlotModel;
        //Config Visibily of Series
        if (LineSeriesHelper.IsWindowSizeChanged || LineSeriesHelper.IsDataLoading)
        {
            if (LineSeriesHelper.DataViewMode != ViewMode) return;

            if (!LineSeriesHelper.SignalsToShow.Contains<object>(Tag)) return;
            
            if (LineSeriesHelper.SignalsToShow.Contains<object>(Tag))
            {
                // Each series removes its own tag once; when the list is empty, every expected
                // series has drawn and the pending flags are cleared.
                LineSeriesHelper.SignalsToShow.Remove((string)Tag);
            }

            if (LineSeriesHelper.SignalsToShow.Count == 0)
            {
                if (LineSeriesHelper.IsWindowSizeChanged)
                {
                    LineSeriesHelper.IsWindowSizeChanged = false;
                }
                if (LineSeriesHelper.IsDataLoading)
                {
                    LineSeriesHelper.IsDataLoading = false;
                }

                // The sender is the last series to draw, and the event arguments are null.
                InitialPlottingFinished?.Invoke(this, null);
            }        
        }


        _actualPoints = new List<DataPoint>();        
        int indexPastWindow;

        // actualStartIndex is the sample index for time 0, and startIndex and endIndex are those
        // for the axis limits, all using the last sample index as the second argument.
        int actualStartIndex = ProjectHelper.GetAbsoluteTimeIndex(0d, (ProjectHelper.GetSignalPointsCount(SweepNumber) - 1));
        int startIndex = ProjectHelper.GetAbsoluteTimeIndex(model.DefaultXAxis.ActualMinimum, (ProjectHelper.GetSignalPointsCount(SweepNumber) - 1));
        int endIndex = ProjectHelper.GetAbsoluteTimeIndex(model.DefaultXAxis.ActualMaximum, (ProjectHelper.GetSignalPointsCount(SweepNumber) - 1));
        // Counts both ends, e.g. indices 200 to 1199 give 1000 points.
        int numOfPointsVisible = endIndex - startIndex + 1;

        if (!IsSkipSampleFactorDetermined)
        {
            // For example, 100000 visible points with a budget of 2000 give a factor of 50; 2999
            // points give 1.4995, which rounds to 1.
            _skipSampleFactor = (int)Math.Round((double)numOfPointsVisible / NumOfPointsToDisplay);

            // Freezing the factor during fast panning keeps the step from the first pan frame
            // until OnMouseUp clears the flag.
            if (SignalPlotView.IsFastModePanning)
            {
                IsSkipSampleFactorDetermined = true;
            }
        }

        // A zoomed-in view is never thinned, and this also keeps the factor from being 0.
        if (numOfPointsVisible < NumOfPointsToDisplay)
            _skipSampleFactor = 1;

        // Counts grid slots, so thinned points fall at actualStartIndex + k * factor and stay on
        // the same samples while panning.
        int gridPoint = 0;

        if (ViewMode == DataViewMode.Continuous)
        {
            // Plot contains multiple sweeps
            bool isSweepStartFound = false;
            bool isEndOfDataReached = false;

            int startSweepIndex = -1;          

            //Find start sweep index
            while (!isSweepStartFound && !isEndOfDataReached)
            {
                // One pass from time 0 to the window end: at or after startIndex it stops at the
                // first index that is a sweep start, and before that it adds grid points.
                for (int pointIndex = actualStartIndex; pointIndex <= endIndex; pointIndex++)
                {
                    if (pointIndex >= startIndex)
                    {
                        startSweepIndex = ProjectHelper.SweepStartTimesIndex.IndexOf(pointIndex);
                        if (startSweepIndex != -1)
                        { 
                            isSweepStartFound = true;
                            break;
                        }
                    }

                    // With a factor of 50 and actualStartIndex 0, points 0, 50, 100 and so on are
                    // taken, and the slot count also advances left of the window.
                    if (_skipSampleFactor * gridPoint == pointIndex - actualStartIndex)
                    {
                        if (pointIndex >= startIndex)
                        {
                            AddPointInContinuousMode(-1, pointIndex);
                        }
                        gridPoint++;
                    }
                }

                if (isSweepStartFound == false )
                    isEndOfDataReached = true;
            }

            if (!isEndOfDataReached)
            {
                // Steps back to the previous sweep and drops the grid points, so the sweep loop
                // draws that sweep from its own start.
                if (startSweepIndex > 0)
                {
                    startSweepIndex--;
                    _actualPoints.Clear();
                }
                           
                // Each sweep is stepped from its start index to its end index, stopping past
                // endIndex, with times shifted by that sweep's start time.
                for (int i=startSweepIndex; i<ProjectHelper.SweepStartTimes.Count; i++)
                {
                    int s = ProjectHelper.SweepStartTimesIndex[i];
                    while (s <= ProjectHelper.SweepEndTimesIndex[i])
                    {                     
                        if(s > endIndex)
                        {
                             break;
                        }
                        AddPointInContinuousMode(i, s);
                        s = s + _skipSampleFactor;
                    }

                    SignalPoint sp = ProjectHelper.GetLastSignalPoint(SignalName, i, OverlappedIndex);
                    // Adds the last point of each sweep so the trace reaches the sweep end even
                    // when the skip step passes over it; a sweep cut by the window end is left to
                    // the point past the window below.
                    if (ProjectHelper.SweepEndTimesIndex[i] <= endIndex)
                        _actualPoints.Add(ConvertSignalPoint(sp, ProjectHelper.SweepStartTimes[i]));

                    // Stops once the step has reached the window end, so later sweeps are not
                    // visited.
                    if(s >= endIndex)
                    {
                        break;
                    }
                }
            }                
        }
        else if (ViewMode == DataViewMode.Sweep)
        {
            // Plot contains one sweep
            bool isReducedRedraw = (SignalPlotView.IsFastModePanning || LineSeriesHelper.IsScrolling)
                && SeriesNumber % ProjectHelper.CountOfSweeps != 0;

            // While panning with all sweeps shown, points are only drawn when SeriesNumber is a
            // multiple of CountOfSweeps, e.g. the 4th and 8th call with 4 sweeps.
            if (!isReducedRedraw || !LineSeriesHelper.ShowAllSweepsInSweepMode)
            {
                // Snaps the start to the grid by integer division: startIndex 1037,
                // actualStartIndex 0 and factor 50 give 1000, so the first point added is 1050.
                int i = (startIndex - actualStartIndex) / _skipSampleFactor * _skipSampleFactor + actualStartIndex;
                while (i <= endIndex)
                {
                    if (i >= startIndex)
                    {
                        _actualPoints.Add(ConvertSignalPoint(ProjectHelper.GetSignalPoint(SignalName, SweepNumber - 1, i, OverlappedIndex), 0));
                    }
                    i = i + _skipSampleFactor;
                }
            }

            // Advances even when nothing was drawn, so the modulo test above counts every
            // Sweep-mode render.
            SeriesNumber++;
        }

        indexPastWindow = endIndex + 1;
        // Adds the first point past the window so the line runs to the right edge; in Sweep mode
        // the index counts within the series' sweep, and nothing is added when no point was drawn.
        if (_actualPoints.Count > 0 && indexPastWindow <= ProjectHelper.GetSignalPointsCount(SweepNumber) - 1)
        {
            if (ViewMode == DataViewMode.Sweep)
                _actualPoints.Add(ConvertSignalPoint(ProjectHelper.GetSignalPoint(SignalName, SweepNumber - 1, indexPastWindow, OverlappedIndex), 0));
            else
                AddPointInContinuousMode(-1, indexPastWindow);
        }

     
        // An empty list skips drawing, labels and the legend for this pass.
        if (_actualPoints == null || _actualPoints.Count == 0)
        {
            return;
        }

        this.VerifyAxes();

        // Draws the thinned list built above rather than the series' own points.
        this.RenderPoints(rc, _actualPoints);

        if (this.LabelFormatString != null)
        {
            this.RenderPointLabels(rc);
        }

        if (this.LineLegendPosition != LineLegendPosition.None
            && !string.IsNullOrEmpty(this.Title))
        {
            this.RenderLegendOnLine(rc);
        }
    }

    /// <summary>
    /// Given -1, it finds the sweep from the absolute index, then reads the sample by its offset in
    /// that sweep, e.g. sweep start 5000 and point 5120 give 120.
    /// </summary>
    private void AddPointInContinuousMode(int sweepNum, int pointNum)
    {
        if (sweepNum == -1)
        {
            sweepNum = ProjectHelper.GetSweepNumber(pointNum) - 1;
        }
        int relativeSweepStartIndex = pointNum - ProjectHelper.SweepStartTimesIndex[sweepNum];
        SignalPoint sp = ProjectHelper.GetSignalPoint(SignalName, sweepNum, relativeSweepStartIndex, OverlappedIndex);
        _actualPoints.Add(ConvertSignalPoint(sp, ProjectHelper.SweepStartTimes[sweepNum]));
    }

    /// <summary>
    /// A point ProjectHelper does not give (a hidden project, or an overlap offset past the data)
    /// becomes a gap in the line.
    /// </summary>
    private DataPoint ConvertSignalPoint(SignalPoint sp, double timeOffset = 0)
    {
        return sp == null ? DataPoint.Undefined : new DataPoint(sp.Time + timeOffset, sp.Voltage);
    }
}
