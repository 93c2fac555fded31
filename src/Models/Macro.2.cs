/*
 * Holds the JSON-serialized macro model and the Japanese text shown for it. A MacroStep is a
 * command, a delay or a condition, chosen by Type. DisplayText and Icon are computed from the
 * stored fields and marked JsonIgnore, so they are never saved. A condition step delegates its
 * text to MacroCondition, whose Evaluate checks one property of a DeviceStatusBody. MacroStore is
 * the root object holding the list of macros.
 */
using System.Text.Json.Serialization;
using SwitchBotWin.Models.Enums;

namespace SwitchBotWin.Models;

/// <summary>
/// マクロの1ステップ
/// </summary>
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
    /// When JSON omits delayMs, the initializer leaves 300, because System.Text.Json only sets
    /// properties that are present.
    /// </summary>
    [JsonPropertyName("delayMs")]
    public int DelayMs { get; set; } = 300;

    [JsonPropertyName("condition")]
    public MacroCondition? Condition { get; set; }

    /// <summary>
    /// 表示用テキスト
    /// </summary>
    [JsonIgnore]
    public string DisplayText =>
        Type switch
        {
            MacroStepType.Command => $"{DeviceName ?? DeviceId}: {GetCommandDisplayName()}",
            MacroStepType.Delay => $"待機 {DelayMs / 1000.0} 秒",
            MacroStepType.Condition => Condition?.DisplayText ?? "条件",
            _ => "不明なステップ"
        };

    /// <summary>
    /// コマンドの表示名を日本語で取得
    /// </summary>
    private string GetCommandDisplayName()
    {
        // A command step with no command shows "未設定" whatever DeviceName or Parameter hold.
        if (string.IsNullOrEmpty(Command))
            return "未設定";

        // A parameter of "default" counts as no parameter. The suffix is used only by the fallback
        // arm, so "setBrightness" with "50" shows "setBrightness (50)", while known commands drop
        // it.
        var paramSuffix = string.IsNullOrEmpty(Parameter) || Parameter == "default"
            ? "" : $" ({Parameter})";

        // Matching is case-sensitive, so "pause" and "Pause" are separate entries and an unlisted
        // casing falls through to the raw command text.
        return Command switch
        {
            // 共通
            "turnOn" => "電源 ON",
            "turnOff" => "電源 OFF",
            "toggle" => "ON/OFF トグル",
            "press" => "ボタンを押す",
            // スマートロック
            "lock" => "施錠する",
            "unlock" => "解錠する",
            // ロボット掃除機
            "start" => "稼働開始",
            "stop" => "停止",
            "pause" => "一時停止",
            "dock" => "充電ポートに戻る",
            // テレビ・スピーカー (volumeAdd/volumeSub は Parameter/CommandType に関わらず固定テキスト)
            "volumeAdd" => "音量 を上げる",
            "volumeSub" => "音量 を下げる",
            "setMute" => "ミュート",
            // テレビ
            "channelAdd" => "次のチャンネル",
            "channelSub" => "前のチャンネル",
            "SetChannel" => $"チャンネル {Parameter}",
            // スピーカー
            "Play" => "再生",
            "Pause" => "一時停止",
            "Stop" => "停止",
            "FastForward" => "早送り",
            "Rewind" => "巻き戻し",
            "Next" => "次へ",
            "Previous" => "前へ",
            // エアコン
            "setAll" => GetSetAllDisplayName(Parameter),
            // ライト
            "brightnessUp" => "明るく",
            "brightnessDown" => "暗く",
            "colorTemperatureUp" => "寒色へ",
            "colorTemperatureDown" => "暖色へ",
            _ => Command + paramSuffix
        };
    }

    /// <summary>
    /// エアコンのsetAllの表示名を取得
    /// </summary>
    private string GetSetAllDisplayName(string? parameter)
    {
        if (string.IsNullOrEmpty(parameter) || parameter == "default")
            return "設定変更";

        // The parameter is read by position, as "temperature,mode,fanSpeed,power"; parts past the
        // fourth are ignored.
        var parts = parameter.Split(',');
        if (parts.Length >= 4)
        {
            // The temperature is shown as written and is never parsed.
            var temperature = parts[0];
            var modeStr = parts[1];
            var fanSpeedStr = parts[2];
            var onOrOff = parts[3];

            // 共通のヘルパーで表示名を生成
            var mode = int.TryParse(modeStr, out var m) && Enum.IsDefined(typeof(AcMode), m)
                ? (AcMode)m : AcMode.Auto;
            // A mode or fan speed that is not an integer or not a defined enum value falls back to
            // Auto rather than failing.
            var fanSpeed = int.TryParse(fanSpeedStr, out var f) && Enum.IsDefined(typeof(FanSpeed), f)
                ? (FanSpeed)f : FanSpeed.Auto;
            var modeName = Services.AcStatusHelper.ToDisplayName(mode);
            var fanSpeedName = Services.AcStatusHelper.ToDisplayName(fanSpeed);
            // Any value other than "on" in any casing, including an empty one, shows as OFF.
            // "26,x,y,on" gives 電源ON (26℃, …) with mode and fan speed both shown as Auto.
            var powerName = onOrOff.Equals("on", StringComparison.OrdinalIgnoreCase) ? "ON" : "OFF";

            return $"電源{powerName} ({temperature}℃, {modeName}, 風量{fanSpeedName})";
        }

        // With fewer than four parts, such as "26,2", the raw parameter is shown in brackets.
        return $"設定変更 ({parameter})";
    }

    [JsonIgnore]
    public string Icon =>
        Type switch
        {
            MacroStepType.Command => "⚡",
            MacroStepType.Delay => "⏱",
            MacroStepType.Condition => "🔀",
            _ => "❓"
        };
}

/// <summary>
/// 条件の定義
/// </summary>
public class MacroCondition
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("operator")]
    public string Operator { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Evaluate never reads Action, so it plays no part in the result.
    /// </summary>
    [JsonPropertyName("action")]
    public ConditionAction Action { get; set; }

    /// <summary>
    /// 表示用テキスト
    /// </summary>
    [JsonIgnore]
    public string PropertyDisplayName =>
        Property switch
        {
            "temperature" => "温度",
            "humidity" => "湿度",
            "co2" => "CO2",
            "power" => "電源",
            _ => Property
        };

    /// <summary>
    /// Operator and Value are shown exactly as stored, and an empty DeviceName leaves the text
    /// starting with "の".
    /// </summary>
    [JsonIgnore]
    public string DisplayText =>
        $"{DeviceName}の{PropertyDisplayName} {Operator} {Value}";

    /// <summary>
    /// 条件を評価する
    /// </summary>
    public bool Evaluate(DeviceStatusBody status)
    {
        // An unknown property always evaluates to false, so a mistyped or differently cased name
        // makes the condition fail.
        return Property switch
        {
            "temperature" => CompareNumeric(status.Temperature, Value),
            "humidity" => CompareNumeric(status.Humidity, Value),
            "co2" => CompareNumeric(status.CO2, Value),
            "power" => CompareString(status.Power, Value),
            _ => false
        };
    }

    private bool CompareNumeric(double actual, string expected)
    {
        // The value is parsed with the invariant culture, so "25.5" parses the same on every
        // system locale; a value that cannot be parsed makes every operator false.
        if (!double.TryParse(expected, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var exp))
            return false;

        // Equality uses a 0.01 tolerance: with an expected value of 25, an actual 25.004 matches
        // "==", while 25.02 matches "!=".
        return Operator switch
        {
            ">" => actual > exp,
            "<" => actual < exp,
            ">=" => actual >= exp,
            "<=" => actual <= exp,
            "==" => Math.Abs(actual - exp) < 0.01,
            "!=" => Math.Abs(actual - exp) >= 0.01,
            _ => false
        };
    }

    /// <summary>
    /// Only "==" and "!=" work here; any other operator gives false.
    /// </summary>
    private bool CompareString(string? actual, string expected)
    {
        // The comparison ignores case, so "ON" matches "on". A null power value never equals the
        // expected text, so "!=" is true for it.
        return Operator switch
        {
            "==" => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
}

/// <summary>
/// マクロの JSON 保存用ラッパー
/// </summary>
public class MacroStore
{
    [JsonPropertyName("macros")]
    public List<Macro> Macros { get; set; } = new();
}
