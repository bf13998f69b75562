/*
 * Turns a bound module into an aircraft picture. Any value that is not a module gets the
 * detector's default icon. A module first tries a packed application asset named after its first
 * unit. If building that image throws, it falls back to the detector's search of the install
 * folders. Only the forward direction is supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using LiveryLink.Core;

namespace LiveryLink.Browser
{
    [ValueConversion(typeof(ModuleDefinition), typeof(BitmapImage))]
    public class AircraftImageConverter : IValueConverter
    {
        private readonly AircraftImageDetector _aircraftImageDetector;

        public AircraftImageConverter(AircraftImageDetector aircraftImageDetector)
        {
            _aircraftImageDetector = aircraftImageDetector;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not ModuleDefinition module)
            {
                return _aircraftImageDetector.DefaultIcon;
            }

            try
            {
                // For example, a first unit of X gives Assets/Aircraft/X.png. An empty Units list
                // also throws here and goes to the fallback.
                var path = $"pack://application:,,,/Assets/Aircraft/{module.Units[0]}.png";
                return new BitmapImage(new Uri(path));
            }
            catch
            {
                // If preloaded image not found, attempt dynamic detection
                return _aircraftImageDetector.TryFindAircraftIcon(module);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
