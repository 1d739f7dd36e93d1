/*
 * Turns a Visibility value into the loading GIF's pack URI when it is Hidden or Collapsed and into
 * null when it is Visible, which is the opposite of the image converter and returns a Uri rather
 * than a decoded image.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SmartClipboardBRIVERIA {
    public class Visibility2RefreshSourceConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A null or non-Visibility value makes this unboxing cast throw.
            Visibility visibility = (Visibility) value;
            if (visibility == Visibility.Hidden || visibility == Visibility.Collapsed) {
                return new Uri("pack://application:,,,/Images/cloud operation/loading_dot.gif");
            } else {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
