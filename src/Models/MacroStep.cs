/*
 * Describes one macro step with fields for all three kinds, where Type decides which fields apply:
 * device and command fields for commands, DelayMs for waits, Condition for branches. JsonIgnore
 * properties build Japanese display text from them, parsing setAll parameters with AcStatusHelper.
 * MacroCondition.Evaluate tests a DeviceStatusBody reading against the stored operator and
 * threshold. MacroStore wraps the saved list.
 */
using System.Text.Json.Serialization;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services;

namespace SwitchBotWin.Models;

/// <summary>マクロステップ（コマンド / 待機 / 条件）</summary>
public class MacroStep
{
    [JsonPropertyName("type")]
    public MacroStepType Type { get; set; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("parameter")]
    public string? Parameter { get; set; }

    [JsonPropertyName("commandType")]
    public string? CommandType { get; set; }

    /// <summary>
    /// Default wait of 300 ms, which DisplayText shows as 待機 0.3 秒 because it divides by 1000.0; a
    /// step loaded without delayMs keeps this value.
    /// </summary>
    [JsonPropertyName("delayMs")]
    public int DelayMs { get; set; } = 300;

    [JsonPropertyName("condition")]
    public MacroCondition? Condition { get; set; }

    /// <summary>UI 表示用テキスト</summary>
    [JsonIgnore]
    public string DisplayText => Type switch
    {
        MacroStepType.Command =>
            $"{DeviceName ?? DeviceId}: {GetCommandDisplayName()}",
        MacroStepType.Delay =>
            $"待機 {DelayMs / 1000.0} 秒",
        MacroStepType.Condition =>
            Condition?.DisplayText ?? "条件",
        _ => "不明なステップ",
    };

    private string GetCommandDisplayName()
    {
        if (string.IsNullOrEmpty(Command))
            return "未設定";

        var paramPart = string.IsNullOrEmpty(Parameter) || Parameter == "default"
            ? "" : $" ({Parameter})";

        // Matching is case-sensitive, so "pause" and "Pause" are separate arms sharing one label.
        // An unlisted command shows its raw name plus the parameter: "custom" with "3" gives
        // "custom (3)", while an empty or "default" parameter is dropped.
        return Command switch
        {
            "turnOn" => "電源 ON",
            "turnOff" => "電源 OFF",
            "toggle" => "ON/OFF トグル",
            "press" => "ボタンを押す",
            "lock" => "施錠する",
            "unlock" => "解錠する",
            "start" => "稼働開始",
            "stop" => "停止",
            "pause" => "一時停止",
            "dock" => "充電ポートに戻る",
            "volumeAdd" => "音量 を上げる",
            "volumeSub" => "音量 を下げる",
            "setMute" => "ミュート",
            "channelAdd" => "次のチャンネル",
            "channelSub" => "前のチャンネル",
            "SetChannel" => $"チャンネル {Parameter}",
            "Play" => "再生",
            "Pause" => "一時停止",
            "Stop" => "停止",
            "FastForward" => "早送り",
            "Rewind" => "巻き戻し",
            "Next" => "次へ",
            "Previous" => "前へ",
            "setAll" => GetSetAllDisplayName(Parameter),
            "brightnessUp" => "明るく",
            "brightnessDown" => "暗く",
            "colorTemperatureUp" => "寒色へ",
            "colorTemperatureDown" => "暖色へ",
            _ => $"{Command}{paramPart}",
        };
    }

    private string GetSetAllDisplayName(string? parameter)
    {
        if (string.IsNullOrEmpty(parameter) || parameter == "default")
            return "設定変更";
        
        // "temp,mode,fan,power" 形式のパース
        var parts = parameter.Split(',');
        // Expects "temp,mode,fan,power"; "26,2,3,on" reads 電源ON (26℃, …) with mode and fan names
        // from AcStatusHelper, and parts beyond the fourth are ignored.
        if (parts.Length >= 4)
        {
            var temp = parts[0];
            // A non-integer or undefined mode or fan falls back to 1 instead of throwing, so
            // "26,x,y,on" shows mode 1 and fan 1; the temperature part is shown unparsed.
            var modeVal = int.TryParse(parts[1], out var m) && Enum.IsDefined(typeof(AcMode), m) ? m : 1;
            var fanVal = int.TryParse(parts[2], out var f) && Enum.IsDefined(typeof(FanSpeed), f) ? f : 1;
            var power = parts[3];

            var modeText = AcStatusHelper.ToDisplayName((AcMode)modeVal);
            var fanText = AcStatusHelper.ToDisplayName((FanSpeed)fanVal);
            // Any text other than "on", in any letter case, displays as OFF.
            var powerText = power.Equals("on", StringComparison.OrdinalIgnoreCase) ? "ON" : "OFF";

            return $"電源{powerText} ({temp}℃, {modeText}, 風量{fanText})";
        }

        // Fewer than four parts falls back to showing the raw parameter.
        return "設定変更 (" + parameter + ")";
    }

    /// <summary>アイコン</summary>
    [JsonIgnore]
    public string Icon => Type switch
    {
        MacroStepType.Command => "⚡",
        MacroStepType.Delay => "⏱",
        MacroStepType.Condition => "🔀",
        _ => "❓",
    };
}

/// <summary>条件分岐定義</summary>
public class MacroCondition
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>判定対象プロパティ: "temperature" | "humidity" | "co2" | "power"</summary>
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    /// <summary>比較演算子: ">" | "<" | ">=" | "<=" | "==" | "!="</summary>
    [JsonPropertyName("operator")]
    public string Operator { get; set; } = string.Empty;

    /// <summary>比較値: "30" | "50" | "1000" など</summary>
    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public ConditionAction Action { get; set; }

    /// <summary>UI 表示用テキスト</summary>
    [JsonIgnore]
    public string PropertyDisplayName => Property switch
    {
        "temperature" => "温度",
        "humidity" => "湿度",
        "co2" => "CO2",
        "power" => "電源",
        _ => Property,
    };

    [JsonIgnore]
    public string DisplayText => $"{DeviceName}の{PropertyDisplayName} {Operator} {Value}";

    /// <summary>条件評価</summary>
    public bool Evaluate(DeviceStatusBody status)
    {
        // OFFLINE 等の非数値ステータスは条件未成立として扱う
        if (status.IsOffline)
            return false;

        // Returns false for every operator, "!=" included, when the status is offline, the
        // property is unknown or misspelled in case, or the reading is missing. Temperature 31.5
        // with ">" and "30" gives true.
        return Property switch
        {
            "temperature" when status.Temperature.HasValue =>
                CompareNumeric(status.Temperature.Value, Value),
            "humidity" when status.Humidity.HasValue =>
                CompareNumeric(status.Humidity.Value, Value),
            "co2" when status.CO2.HasValue =>
                CompareNumeric(status.CO2.Value, Value),
            "power" when !string.IsNullOrWhiteSpace(status.Power) =>
                CompareString(status.Power, Value),
            _ => false,
        };
    }

    /// <summary>
    /// 有限値チェック + CultureInfo.InvariantCulture でパース
    /// 閾値が不正な場合は false を返す
    /// </summary>
    private bool CompareNumeric(double actual, string expected)
    {
        // Invariant culture parses "25.5" the same on any locale; NumberStyles.Float allows a
        // sign, decimals and an exponent but not thousands separators, and an unparsable threshold
        // gives false.
        if (!double.TryParse(expected, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var exp))
            return false;

        // NaN/± Infinity のガード
        if (!double.IsFinite(actual) || !double.IsFinite(exp))
            return false;

        // Equality uses a 0.01 tolerance: 25.995 against "26" differs by 0.005, so "==" is true
        // and "!=" false.
        return Operator switch
        {
            ">" => actual > exp,
            "<" => actual < exp,
            ">=" => actual >= exp,
            "<=" => actual <= exp,
            "==" => Math.Abs(actual - exp) < AppConstants.DoubleComparisonEpsilon,
            "!=" => Math.Abs(actual - exp) >= AppConstants.DoubleComparisonEpsilon,
            _ => false,
        };
    }

    /// <summary>
    /// Only "==" and "!=" are supported, ignoring case so "ON" equals "on"; any other operator
    /// gives false.
    /// </summary>
    private bool CompareString(string actual, string expected) =>
        Operator switch
        {
            "==" => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
}

/// <summary>マクロ永続化ストア</summary>
public class MacroStore
{
    /// <summary>
    /// Root of the persisted JSON, shaped as {"macros": [...]}.
    /// </summary>
    [JsonPropertyName("macros")]
    public List<Macro> Macros { get; set; } = new();
}
