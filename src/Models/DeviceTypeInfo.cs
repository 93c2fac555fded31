/*
 * Immutable bundle of a device type's display name, icon and capability flags. Every flag is
 * read-only and set once through the constructor, where each defaults to false.
 */
namespace SwitchBotWin.Models;

/// <summary>
/// デバイスタイプ別の表示・機能情報
/// </summary>
public class DeviceTypeInfo
{
    public string DisplayName { get; }
    public string Icon { get; }
    public bool IsDataDevice { get; }       // ステータスのみ（Meter/Hub等）
    public bool HasBattery { get; }         // バッテリー表示
    public bool IsMeter { get; }            // MeterProなど温湿度計
    public bool HasOptionalMeter { get; }   // 温湿度計内蔵型 Bot/Device
    public bool IsCurtain { get; }          // SwitchBot Curtain Slide関連
    public bool IsSmartLock { get; }        // SwitchBot Smart Lock Pro関連
    public bool IsPlug { get; }             // SwitchBot Plug関連
    public bool IsHub { get; }              // SwitchBot Hub関連
    public bool IsRobotVacuum { get; }      // SwitchBot Robot Vacuum Cleaner S10
    public bool IsCamera { get; }           // SwitchBot Cam 3 / Pan/Tilt / Ultra
    public bool IsSmartLight { get; }       // SwitchBot リングライト Pro
    public bool IsMotionSensor { get; }     // 人感・照明センサー（モーション検知）

    /// <summary>
    /// hasOptionalMeter is the last parameter, although its property sits fourth among the flags.
    /// Positional callers must therefore supply every flag before it, which named arguments avoid.
    /// Flags left out stay false, so a type given only a name and icon has no capabilities.
    /// </summary>
    public DeviceTypeInfo(string displayName, string icon,
                          bool isDataDevice = false, bool hasBattery = false, bool isMeter = false,
                          bool isCurtain = false, bool isSmartLock = false, bool isPlug = false,
                          bool isHub = false, bool isRobotVacuum = false, bool isCamera = false,
                          bool isSmartLight = false, bool isMotionSensor = false,
                          bool hasOptionalMeter = false)
    {
        DisplayName = displayName;
        Icon = icon;
        IsDataDevice = isDataDevice;
        HasBattery = hasBattery;
        IsMeter = isMeter;
        HasOptionalMeter = hasOptionalMeter;
        IsCurtain = isCurtain;
        IsSmartLock = isSmartLock;
        IsPlug = isPlug;
        IsHub = isHub;
        IsRobotVacuum = isRobotVacuum;
        IsCamera = isCamera;
        IsSmartLight = isSmartLight;
        IsMotionSensor = isMotionSensor;
    }
}
