using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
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
            _isDragged = true;
            e.Handled = true;
        }

        protected override void OnMouseMove(OxyMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_isDragged)
                return;

            X = InverseTransform(e.Position).X;
            Cursor.Time = LineSeriesHelper.DataViewMode == DataViewMode.Sweep
                ? X + ProjectHelper.SweepStartTimes[Cursor.SweepNumber - 1]
                : X;
            CurrentPlotModel?.InvalidatePlot(false);
            foreach (var annotation in Annotations)
            {
                annotation.X = X;
                annotation.CurrentPlotModel?.InvalidatePlot(false);
            }
            // The lead's copies in the other sweeps (its tag, not lead) keep DistanceFromLead from
            // its time within the sweep.
            if (Lead)
            {
                var time = Cursor.Time - ProjectHelper.SweepStartTimes[Cursor.SweepNumber - 1];
                foreach (var copy in LineSeriesHelper.SweepModeAnnotations.Keys.Where(a => !a.Lead && a.Cursor.Tag == Cursor.Tag))
                {
                    var sweepStart = ProjectHelper.SweepStartTimes[copy.Cursor.SweepNumber - 1];
                    copy.Cursor.Time = sweepStart + time + copy.DistanceFromLead;
                    copy.X = LineSeriesHelper.DataViewMode == DataViewMode.Sweep ? copy.Cursor.Time - sweepStart : copy.Cursor.Time;
                    copy.CurrentPlotModel?.InvalidatePlot(false);
                }
            }
            e.Handled = true;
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
