using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Melletor.Controls
{
    /// <summary>
    /// The main window's tab control. Every tab's content stays in the visual tree and laid out, and
    /// only the selected one is visible: the others are hidden, not collapsed, since a collapsed
    /// tab builds no view for a chart added meanwhile. So the charts keep their plot views attached
    /// while another tab is shown (zooming goes through the model's plot view).
    /// </summary>
    public class NotVirtualizedTabControl : TabControl
    {
        private Grid _itemsHolder;

        public NotVirtualizedTabControl()
        {
            var headers = new FrameworkElementFactory(typeof(TabPanel));
            headers.SetValue(Panel.IsItemsHostProperty, true);
            headers.SetValue(DockPanel.DockProperty, Dock.Top);
            var root = new FrameworkElementFactory(typeof(DockPanel));
            root.AppendChild(headers);
            root.AppendChild(new FrameworkElementFactory(typeof(Grid), "PART_ItemsHolder"));
            Template = new ControlTemplate(typeof(TabControl)) { VisualTree = root };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _itemsHolder = (Grid)GetTemplateChild("PART_ItemsHolder");
            UpdateContents();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateContents();
        }

        /// <summary>
        /// One presenter per tab, made the first time round; the selected tab's is visible.
        /// </summary>
        private void UpdateContents()
        {
            if (_itemsHolder == null)
                return;

            foreach (TabItem item in Items)
            {
                var presenter = _itemsHolder.Children.OfType<ContentPresenter>().SingleOrDefault(p => p.Tag == item);
                if (presenter == null)
                {
                    presenter = new ContentPresenter { Content = item.Content, Tag = item };
                    _itemsHolder.Children.Add(presenter);
                }
                presenter.Visibility = item.IsSelected ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
