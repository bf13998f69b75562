namespace LiveryLink.Browser
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class WidthToColumnsConverter : IValueConverter
    {
        // Estimate your item width (tile width + margin) here:
        private const double ItemWidth = 188; // adjust if your tile size changes

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double width)
            {
                // Calculate number of columns that fits the width, minimum 1
                return Math.Max(1, (int)(width / ItemWidth));
            }

            // Values that are not doubles fall back to one column.
            return 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
