/*
 * Turns a string URL from a binding into a BitmapImage; null maps to null, and converting back
 * always yields null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Imaging;

namespace Chaos.GameLauncher
{
    public class URLToBitmapImageConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // A value that is not a string fails the cast, and a relative or malformed string
            // makes the Uri constructor throw.
            return new BitmapImage(new Uri((string)value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
