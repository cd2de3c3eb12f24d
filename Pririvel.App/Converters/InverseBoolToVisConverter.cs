/*
 * Maps a bool to the inverse WPF visibility for bindings: true gives Collapsed, while false, null
 * or any non-bool value gives Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pririvel.App.Converters;

/// <summary>false → Visible, true → Collapsed</summary>
public class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Collapsed converts back to true; Hidden or Visible gives false.
        return value is Visibility v && v == Visibility.Collapsed;
    }
}
