/*
 * Turns an air conditioner's last known state into a short Japanese status line. FormatStatus
 * first handles a missing state and the powered-off case. It then maps the stored integer mode and
 * fan speed onto the enums, falling back to Auto for values the enums do not define. The two
 * ToDisplayName extensions supply the labels, and fan-only mode leaves out the temperature.
 */
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;

namespace SwitchBotWin.Services
{
    public static class AcStatusHelper
    {
        public static string ToDisplayName(this AcMode mode) => mode switch
        {
            AcMode.Auto => "自動",
            AcMode.Cool => "冷房",
            AcMode.Dry => "除湿",
            AcMode.Fan => "送風",
            AcMode.Heat => "暖房",
            _ => "不明"
        };

        public static string ToDisplayName(this FanSpeed fan) => fan switch
        {
            FanSpeed.Auto => "自動",
            FanSpeed.Low => "弱",
            FanSpeed.Medium => "中",
            FanSpeed.High => "強",
            _ => "不明"
        };

        public static string FormatStatus(DeviceLastState state)
        {
            // A null state returns 未送信 before any field is read.
            if (state is null) return "未送信";

            // Only the exact string "on" counts as powered, because the comparison is ordinal and
            // case-sensitive; "On", null or any other value gives 電源オフ.
            if (state.Power != "on") return "電源オフ";

            // Enum.IsDefined guards the cast, so an out-of-range stored value such as 99 is shown
            // as Auto instead of falling through to 不明.
            var mode = System.Enum.IsDefined(typeof(AcMode), state.Mode)
                ? (AcMode)state.Mode
                : AcMode.Auto;

            var fan = System.Enum.IsDefined(typeof(FanSpeed), state.FanSpeed)
                ? (FanSpeed)state.FanSpeed
                : FanSpeed.Auto;

            string modeName = mode.ToDisplayName();
            // When the fan is Auto it reads 風量自動, which keeps it distinct from the mode label 自動
            // when both are Auto.
            string fanName = fan == FanSpeed.Auto ? "風量自動" : fan.ToDisplayName();

            // Fields are separated by three spaces. Cool at 25 with High fan gives "冷房   25℃   強",
            // and Fan mode with Low gives "送風   弱".
            return mode == AcMode.Fan
                ? $"{modeName}   {fanName}"
                : $"{modeName}   {state.Temperature}℃   {fanName}";
        }
    }
}
