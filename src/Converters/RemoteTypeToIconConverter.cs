/*
 * Maps a remote-type string to an emoji for WPF bindings, and returns a phone emoji for null,
 * non-string or unknown values, including "Others".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SwitchBotWin.Converters;

/// <summary>
/// 家電種類をアイコンに変換
/// </summary>
public class RemoteTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The pattern match rejects null and non-string values, so they drop through to the
        // fallback below.
        if (value is string remoteType)
        {
            return remoteType switch
            {
                "Air Conditioner" => "❄\uFE0F",
                "TV" => "📺",
                "Light" => "💡",
                "Fan" => "🌀",
                "DVD" => "📀",
                "Set Top Box" => "📡",
                "Streamer" => "🎬",
                "Speaker" => "🔊",
                "Projector" => "📽",
                "Camera" => "📷",
                "Air Purifier" => "🌿",
                "Water Heater" => "🔥",
                _ => "📱"
            };
        }
        return "📱";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Conversion only works one way, so a TwoWay binding that writes back would hit this
        // exception.
        throw new NotSupportedException();
    }
}
