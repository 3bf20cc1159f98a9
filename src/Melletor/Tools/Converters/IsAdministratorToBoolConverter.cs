/*
 * Answers every binding with the result of Constants.IsAdministrator(), whatever the bound value,
 * and only binds one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Melletor.IO;

namespace Melletor.Tools.Converters;

public class IsAdministratorToBoolConverter : System.Windows.Data.IValueConverter
{
    #region Implementation of IValueConverter

    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {            
        return Constants.IsAdministrator();
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Throwing here means a TwoWay binding on this converter fails when it writes back.
        throw new System.NotSupportedException();
    }

    #endregion Implementation of IValueConverter

}
