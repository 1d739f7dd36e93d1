/*
 * Turns a Visibility value into the loading GIF when it is Visible and into null otherwise, so a
 * bound image shows the animation only while the source element is visible.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SmartClipboardBRIVERIA {
    public class Visibility2RefreshAnimeteConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // The unboxing cast throws if the bound value is null or is not a Visibility.
            Visibility visibility = (Visibility) value;
            if (visibility == Visibility.Visible) {
                BitmapImage gif = new BitmapImage(new Uri("pack://application:,,,/Images/cloud operation/loading_dot.gif"));
                // Freezing makes the bitmap read-only, so the returned image can be used from
                // threads other than the one that created it.
                gif.Freeze();
                return gif;
            } else {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
