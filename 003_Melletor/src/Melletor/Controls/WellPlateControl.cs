using System.Windows.Controls;

namespace Melletor.Controls
{
    public partial class WellPlateControl : UserControl
    {
    }
}
