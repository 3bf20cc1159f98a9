using System;
using System.Globalization;
using System.Windows.Data;

namespace Melletor.Tools.Converters;

/// <summary>
/// Turns a result group's items into the one-row summary (mean and SD) the group header shows.
/// </summary>
public class GroupsToAverageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Melletor.IO.Tools.Converters.GroupsToAverageConverter(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
