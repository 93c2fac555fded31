/*
 * Maps a bool to Visible or Collapsed for WPF bindings and back, and the parameter string
 * "Inverse" (matched in any case) flips both directions so they stay mirror images.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SwitchBotWin.Converters
{
    /// <summary>
    /// Bool値をVisibilityに変換するコンバーター。
    /// ConverterParameter="Inverse" を指定すると反転動作（true → Collapsed）になります。
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-bool value, including null, counts as false and so gives Collapsed unless
            // inverted.
            bool boolValue = value is bool b && b;
            string? param = parameter as string;
            bool inverse = param != null && param.Equals("Inverse", StringComparison.OrdinalIgnoreCase);
            return (inverse ? !boolValue : boolValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible reads as true, so Hidden and Collapsed both map back to false.
            bool visible = value is Visibility v && v == Visibility.Visible;
            string? param = parameter as string;
            bool inverse = param != null && param.Equals("Inverse", StringComparison.OrdinalIgnoreCase);
            return inverse ? !visible : visible;
        }
    }
}
