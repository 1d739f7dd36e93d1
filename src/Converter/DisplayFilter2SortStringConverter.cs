/*
 * Turns a ClipboardFilterType bound value into the matching sort label text, read from the running
 * WPF application's resource dictionary, so labels follow whichever resources are loaded.
 */
using SmartClipboardBRIVERIA.Data;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SmartClipboardBRIVERIA.Converter
{
    public class DisplayFilter2SortStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts at All so a null or non-ClipboardFilterType value, whose failed cast is
            // swallowed below, shows the "all" label.
            ClipboardFilterType thisFilter = ClipboardFilterType.All;
            try
            {
                thisFilter = (ClipboardFilterType)value;
            }
            catch { }
            switch (thisFilter)
            {
                case ClipboardFilterType.Text:
                    // Each key must exist in application resources; a missing key yields null and
                    // ToString then throws.
                    return System.Windows.Application.Current.Resources["STRING_SORT_TEXT"].ToString();
                case ClipboardFilterType.Image:
                    return System.Windows.Application.Current.Resources["STRING_SORT_IMAGE"].ToString();
                case ClipboardFilterType.Favorite:
                    return System.Windows.Application.Current.Resources["STRING_SORT_FAVORITE"].ToString();
                case ClipboardFilterType.WebLink:
                    return System.Windows.Application.Current.Resources["STRING_SORT_WEBLINK"].ToString();
                // Reached for All and any other enum value.
                default:
                    return System.Windows.Application.Current.Resources["STRING_SORT_ALL"].ToString();
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
