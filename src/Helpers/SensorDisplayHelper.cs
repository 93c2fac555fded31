/*
 * Static formatters that turn raw sensor readings into display strings with units or Japanese
 * labels, each a pure function with no shared state.
 */
namespace SwitchBotWin.Helpers
{
    /// <summary>
    /// センサーデータの表示文字列を生成するヘルパー。
    /// </summary>
    public static class SensorDisplayHelper
    {
        /// <summary>
        /// The 0.# format keeps at most one decimal and drops a trailing zero: 23.46 shows as
        /// 23.5°C and 23.0 as 23°C.
        /// </summary>
        public static string FormatTemperature(double temperature) =>
            $"{temperature:0.#}°C";

        public static string FormatHumidity(int humidity) =>
            $"{humidity}%";

        public static string FormatBattery(int battery) =>
            $"{battery}%";

        public static string FormatCO2(int co2) =>
            $"{co2} ppm";

        public static string FormatLightLevel(int lightLevel) =>
            $"Lv.{lightLevel}";

        /// <summary>
        /// Unrecognised brightness text is shown unchanged.
        /// </summary>
        public static string FormatBrightness(string brightness) => brightness switch
        {
            "bright" => "明るい",
            "dim"    => "暗い",
            _        => brightness
        };

        public static string FormatMotionState(bool moveDetected) =>
            moveDetected ? "🚶 検知" : "― 未検知";

        /// <summary>
        /// Any other value, including null, falls to the unknown label rather than being shown raw.
        /// </summary>
        public static string FormatOpenState(string openState) => openState switch
        {
            "open"              => "🔓 開",
            "close"             => "🔒 閉",
            "timeoutNotClose"   => "⚠ 未閉",
            _                   => "― 不明"
        };
    }
}
