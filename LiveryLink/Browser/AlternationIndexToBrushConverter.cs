/*
 * Maps an items control's alternation index to a row background: white for even indexes and a
 * light tint for odd ones. Only the forward direction is supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace LiveryLink.Browser
{
    public class AlternationIndexToBrushConverter : IValueConverter
    {
        private readonly Brush _evenBrush = Brushes.White;
        private readonly Brush _oddBrush = new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xFA));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is cast directly, so a non-int input throws. For example, index 3 leaves
            // remainder 1 and gets the tinted brush.
            if ((int)value % 2 != 0)
            {
                return _oddBrush;
            }
            else
            {
                return _evenBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
