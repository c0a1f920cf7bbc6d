/*
 * Picks a flag image for a bound header string. Text containing "United States" gets the US image,
 * any other non-null value gets the Canada image, and null gets the UNK image. Each result is a
 * new BitmapImage loaded from a pack URI in the application's resources.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace AppManager
{
    [ValueConversion(typeof(string), typeof(Boolean))]
    public class HeaderToImageConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance that bindings can reference through this static field instead of
        /// creating their own.
        /// </summary>
        public static HeaderToImageConverter Instance = new HeaderToImageConverter();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value != null)
            {
                if((value as string).Contains("United States"))
                {
                    return new BitmapImage(new Uri("pack://application:,,,/Images/US.png"));
                }
                else
                {
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Canada.png"));
                }
            }
            return new BitmapImage(new Uri("pack://application:,,,/Images/UNK.png"));
        }

        /// <summary>
        /// Throws on every call, so any binding that uses this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }

}
