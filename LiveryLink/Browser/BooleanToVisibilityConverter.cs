/*
 * Converts between bool and Visibility in both directions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LiveryLink.Browser
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // False, null or any non-bool value gives Hidden rather than Collapsed, so the element
            // keeps its layout space.
            return value is bool booleanValue && booleanValue ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible maps back to true; Hidden and Collapsed both give false.
            return value is Visibility visibilityValue && visibilityValue == Visibility.Visible;
        }
    }
}
