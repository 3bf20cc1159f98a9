using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Infrastructure;

namespace Melletor.Controls
{
    /// <summary>
    /// A cursor line the user drags along the time axis. Its counterparts on the other charts
    /// (Annotations) and, for a lead, its copies in the other sweeps move with it, and the cursors'
    /// times follow: in the sweep view X counts from the start of the cursor's sweep.
    /// </summary>
    public class MovableLineAnnotation : LineAnnotation
    {
        private bool _isDragged;

        public PlotModel CurrentPlotModel { get; set; }

        public Cursor Cursor { get; set; }

        public bool Lead { get; set; }

        public double DistanceFromLead { get; set; }

        /// <summary>
        /// Whether the line's text is drawn.
        /// </summary>
        public bool ShowInfoBox { get; set; }

        public List<MovableLineAnnotation> Annotations { get; } = new List<MovableLineAnnotation>();

        public override void Render(IRenderContext rc)
        {
            var text = Text;
            if (!ShowInfoBox)
                Text = null;
            base.Render(rc);
            Text = text;
        }

        protected override void OnMouseDown(OxyMouseDownEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton != OxyMouseButton.Left)
                return;
            // A non-lead Baseline/ROI copy follows its lead and is not dragged on its own.
            _isDragged = Lead || (Cursor.Tag != StaticCursorTag.Baseline.ToString() && Cursor.Tag != StaticCursorTag.ROI.ToString());
            e.Handled = true;
        }

        protected override void OnMouseMove(OxyMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_isDragged)
                return;

            var inSweepView = LineSeriesHelper.DataViewMode == DataViewMode.Sweep;
            MoveTo(InverseTransform(e.Position).X);
            Cursor.Time = inSweepView
                ? X + ProjectHelper.SweepStartTimes[Cursor.SweepNumber - 1]
                : X;
            foreach (var annotation in Annotations)
                annotation.MoveTo(X);
            // The lead's copies in the other sweeps (its tag, not lead) keep DistanceFromLead from
            // its time within the sweep.
            if (Lead)
            {
                var time = Cursor.Time - ProjectHelper.SweepStartTimes[Cursor.SweepNumber - 1];
                foreach (var copy in LineSeriesHelper.SweepModeAnnotations.Keys.Where(a => !a.Lead && a.Cursor.Tag == Cursor.Tag))
                {
                    var sweepStart = ProjectHelper.SweepStartTimes[copy.Cursor.SweepNumber - 1];
                    copy.MoveTo((inSweepView ? 0 : sweepStart) + time + copy.DistanceFromLead);
                    copy.Cursor.Time = inSweepView ? copy.X + sweepStart : copy.X;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Places the line at x, kept between the first and the last point of its chart's data, and
        /// rebuilds its label from the point on the chart's first series, as the view-model does.
        /// </summary>
        private void MoveTo(double x)
        {
            var series = CurrentPlotModel.Series[0] as MelletorLineSeries;
            var first = series.SweepNumber == -1 ? ProjectHelper.SweepStartTimes[0] : 0;
            var last = (series.SweepNumber == -1 ? ProjectHelper.SweepStartTimes.Last() : 0) + ProjectHelper.SweepDuration;
            X = Math.Max(first, Math.Min(last, x));
            var point = LineSeriesHelper.GetSignalPoint(X, series, null);
            Text = LineSeriesHelper.ShowAllSweepsInSweepMode && LineSeriesHelper.DataViewMode == DataViewMode.Sweep
                ? $"{Cursor.Tag}{Environment.NewLine}{point.Time:0.00} ms"
                : $"{Cursor.Tag}{Environment.NewLine}{point.Time:0.00} ms{Environment.NewLine}{point.Voltage:0.000} V";
            CurrentPlotModel.InvalidatePlot(false);
        }

        protected override void OnMouseUp(OxyMouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_isDragged)
                return;
            _isDragged = false;
            e.Handled = true;
        }
    }
}
