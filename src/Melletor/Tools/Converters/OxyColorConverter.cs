using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using OxyPlot;

namespace Melletor.Tools.Converters;

/// <summary>
/// Shows an OxyColor as a brush (for a Brush target) or as its "#AARRGGBB" text, and parses edited
/// text back.
/// </summary>
public class OxyColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = (OxyColor)value;
        if (targetType == typeof(Brush))
        {
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }
        return color.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return OxyColor.Parse((string)value);
    }
}
