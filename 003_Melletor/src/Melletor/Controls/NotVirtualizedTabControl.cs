using System.Windows.Controls;

namespace Melletor.Controls
{
    /// <summary>
    /// The main window's tab control.
    /// </summary>
    public class NotVirtualizedTabControl : TabControl
    {
    }
}
