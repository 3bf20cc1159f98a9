using System.Windows.Input;
using Melletor.Infrastructure;

namespace OxyPlot.Wpf;

/// <summary>
/// Plot view that lowers the number of drawn points while the user drags with the mouse held, and
/// restores it on release.
/// </summary>
public class SignalPlotView : PlotView
{
    private bool isMouseButtonPressed = false;

    /// <summary>
    /// Static, so MelletorLineSeries can see it during rendering; it is shared by every view.
    /// </summary>
    public static bool IsFastModePanning = false;

    protected override void OnMouseMove(MouseEventArgs e)
    {       
        if(isMouseButtonPressed)
        {
            if (LineSeriesHelper.IsFastPanningModeOn)
            {
                // The point budget and series counter are static, so switching them here affects
                // every MelletorLineSeries.
                OxyPlot.Series.MelletorLineSeries.NumOfPointsToDisplay = LineSeriesHelper.NumOfPointsToDisplayInFastPanning;
                OxyPlot.Series.MelletorLineSeries.SeriesNumber = 1;
                IsFastModePanning = true;
            }
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Only a single click starts a possible pan; double clicks do not set the pressed flag.
        if (e.ClickCount == 1)
        {
            isMouseButtonPressed = true;
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if(IsFastModePanning)
        {
             OxyPlot.Series.MelletorLineSeries.NumOfPointsToDisplay = LineSeriesHelper.NumOfPointsToDisplay;
             IsFastModePanning = false;
             // Lets the next render work out the skip factor again with the normal point budget.
             OxyPlot.Series.MelletorLineSeries.IsSkipSampleFactorDetermined = false;
        }

        isMouseButtonPressed = false;

        base.OnMouseUp(e);    
    }
}
