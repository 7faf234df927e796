/*
 * Picks a corner radius from the running OS version: versions below 10.0.22000 get 0, all others
 * get 8, whatever value, target type or parameter is bound.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welletec.AU.ControlCenter.Launcher
{
    public class CornerRadiusConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (Environment.OSVersion.Version.CompareTo(new Version("10.0.22000")) < 0)
            {
                return 0;
            }
            else
            {
                return 8;
            }
        }

        /// <summary>
        /// Conversion is one-way; any attempt to write a value back through the binding throws.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
