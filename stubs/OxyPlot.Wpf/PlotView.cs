// Stand-in for the PlotView control of OxyPlot.Wpf (the WPF renderer of OxyPlot, not served as a
// package). A plain WPF control: it holds a PlotModel and a controller, attaches itself to the model
// as its IPlotView, draws the model through a WPF render context and hands mouse and key input to
// the controller.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, ModelChanged));

        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register(nameof(Controller), typeof(IController), typeof(PlotView), new PropertyMetadata(null));

        private readonly IController _defaultController = new PlotController();
        private PlotModel _attachedModel;
        private bool _updateData = true;
        private OxyRect? _zoomRectangle;
        private TrackerHitResult _tracker;

        public PlotView()
        {
            Focusable = true;
            Loaded += (s, e) => AttachModel();
            Unloaded += (s, e) => DetachModel();
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IController Controller
        {
            get => (IController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => Controller ?? _defaultController;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            view.DetachModel();
            if (view.IsLoaded)
                view.AttachModel();
        }

        /// <summary>
        /// A model belongs to one view at a time: it is attached while this view is loaded, taken
        /// over from a view that has not let it go yet.
        /// </summary>
        private void AttachModel()
        {
            // OxyPlot.Wpf's own PlotView passes the model straight to AttachPlotView, so PlotModel
            // throws when another view still holds it. This stub first detaches the model from
            // whatever view has it. Two views bound to one model therefore do not fail; they take
            // the model from each other as they load.
            if (Model == null || _attachedModel == Model)
                return;
            ((IPlotModel)Model).AttachPlotView(null);
            ((IPlotModel)Model).AttachPlotView(this);
            _attachedModel = Model;
            InvalidatePlot();
        }

        private void DetachModel()
        {
            if (_attachedModel != null && _attachedModel.PlotView == this)
                ((IPlotModel)_attachedModel).AttachPlotView(null);
            _attachedModel = null;
        }

        public void InvalidatePlot(bool updateData = true)
        {
            _updateData |= updateData;
            if (Dispatcher.CheckAccess())
                InvalidateVisual();
            else
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // A transparent ground, so the mouse is caught over the whole view.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            var model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var rc = new WpfRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Update(_updateData);
                _updateData = false;
                ((IPlotModel)model).Render(rc, ClientArea);
            }

            // The zoom rectangle and tracker are drawn straight into this render: a grey box, and
            // the hit result's ToString as plain text at its position. OxyPlot.Wpf instead shows
            // its templated zoom rectangle and tracker controls.
            if (_zoomRectangle.HasValue)
                rc.DrawRectangle(_zoomRectangle.Value, OxyColor.FromAColor(40, OxyColors.Gray), OxyColors.Black, 1, EdgeRenderingMode.Automatic);
            if (_tracker != null)
                rc.DrawText(_tracker.Position, _tracker.ToString(), OxyColors.Black, null, 12, 400, 0, OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment.Bottom, null);
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            _tracker = trackerHitResult;
            InvalidateVisual();
        }

        public void HideTracker()
        {
            _tracker = null;
            InvalidateVisual();
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            _zoomRectangle = rectangle;
            InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            _zoomRectangle = null;
            InvalidateVisual();
        }

        public void SetCursorType(CursorType cursorType)
        {
            Cursor = cursorType switch
            {
                CursorType.Pan => Cursors.Hand,
                CursorType.ZoomRectangle => Cursors.SizeNWSE,
                CursorType.ZoomHorizontal => Cursors.SizeWE,
                CursorType.ZoomVertical => Cursors.SizeNS,
                _ => Cursors.Arrow
            };
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled)
                return;
            Focus();
            CaptureMouse();
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = Enum.Parse<OxyMouseButton>(e.ChangedButton.ToString()),
                ClickCount = e.ClickCount,
                Position = Position(e),
                ModifierKeys = Modifiers()
            });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Handled)
                return;
            e.Handled = ActualController.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled)
                return;
            ReleaseMouseCapture();
            e.Handled = ActualController.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled)
                return;
            e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            ActualController.HandleMouseEnter(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ActualController.HandleMouseLeave(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            e.Handled = ActualController.HandleKeyDown(this, new OxyKeyEventArgs
            {
                Key = Enum.TryParse(e.Key.ToString(), out OxyKey key) ? key : OxyKey.Unknown,
                ModifierKeys = Modifiers()
            });
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        private static OxyModifierKeys Modifiers()
        {
            var m = OxyModifierKeys.None;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) m |= OxyModifierKeys.Shift;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) m |= OxyModifierKeys.Control;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) m |= OxyModifierKeys.Alt;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) m |= OxyModifierKeys.Windows;
            return m;
        }
    }
}
