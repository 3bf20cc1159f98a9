using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Melletor.Tools.Converters;

/// <summary>
/// Shows a list (e.g. a summary's mean and SD) one entry per line; other values pass unchanged.
/// </summary>
public class ListToLinesConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is IList list)
            return string.Join(Environment.NewLine, list.Cast<object>().Select(o => string.Format(culture, "{0:0.###}", o)));
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
