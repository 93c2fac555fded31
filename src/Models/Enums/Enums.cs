/*
 * Defines enums for AC mode, fan speed, macro step type and what to do when a condition fails,
 * plus the remote-type strings that the icon converter matches.
 */
namespace SwitchBotWin.Models.Enums;

/// <summary>
/// エアコン動作モード
/// </summary>
public enum AcMode
{
    /// <summary>
    /// Numbering starts at 1, so casting gives Auto=1 through Heat=5, and default(AcMode), which is
    /// 0, is not a named member.
    /// </summary>
    Auto = 1,
    Cool = 2,
    Dry = 3,
    Fan = 4,
    Heat = 5
}

/// <summary>
/// 風速
/// </summary>
public enum FanSpeed
{
    /// <summary>
    /// Uses the same 1-based scheme as AcMode, so default(FanSpeed) is 0 and names no member.
    /// </summary>
    Auto = 1,
    Low = 2,
    Medium = 3,
    High = 4
}

/// <summary>
/// マクロステップの種類
/// </summary>
public enum MacroStepType
{
    /// <summary>赤外線コマンド送信</summary>
    Command = 0,

    /// <summary>待機時間</summary>
    Delay = 1,

    /// <summary>条件分岐</summary>
    Condition = 2
}

/// <summary>
/// 条件不一致時の動作
/// </summary>
public enum ConditionAction
{
    /// <summary>次のステップへ進む</summary>
    Skip = 0,

    /// <summary>マクロを中止</summary>
    Abort = 1
}

/// <summary>
/// リモコン（家電）の種類
/// </summary>
public static class RemoteType
{
    /// <summary>
    /// These strings must match the icon converter's cases exactly; Others has no case there and
    /// shows the fallback icon.
    /// </summary>
    public const string AirConditioner = "Air Conditioner";
    public const string TV = "TV";
    public const string Light = "Light";
    public const string Fan = "Fan";
    public const string DVD = "DVD";
    public const string SetTopBox = "Set Top Box";
    public const string Streamer = "Streamer";
    public const string Speaker = "Speaker";
    public const string Projector = "Projector";
    public const string Camera = "Camera";
    public const string AirPurifier = "Air Purifier";
    public const string WaterHeater = "Water Heater";
    public const string Others = "Others";
}
