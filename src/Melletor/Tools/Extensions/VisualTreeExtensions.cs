using System.Windows;
using System.Windows.Media;

namespace Melletor.Tools.Extensions
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T in the visual tree, or null.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        public static T GetVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            return child.FindParent<T>();
        }
    }
}
