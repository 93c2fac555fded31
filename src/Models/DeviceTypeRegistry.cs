/*
 * Maps each exact device-type string to a DeviceTypeInfo that holds a Japanese display name, an
 * emoji icon and twelve capability flags passed by position, and returns a neutral fallback for
 * any type it does not know. The table is built once by the static initializer and is only read
 * afterwards, through Get. SwitchBotDevice calls Get on every capability, icon and label property,
 * so each such read costs one dictionary lookup keyed by its DeviceType. Rows of one family mostly
 * repeat the same flag pattern. The exceptions are "Hub Mini2" and "Hub Mini Matter Enabled",
 * which alone set the twelfth flag, and "Hub 2" and "Hub 3", which alone among hubs set the first
 * and third flags and use the thermometer icon.
 */
namespace SwitchBotWin.Models;

/// <summary>
/// Holds no instance state: the private table and Get are its only members, and nothing adds or
/// removes rows after static initialization, so the set of recognized types is fixed when the
/// program is built.
/// </summary>
public static class DeviceTypeRegistry
{
    /// <summary>
    /// Keys use the default case-sensitive ordinal comparer, so a reported type must match a key
    /// exactly, including spaces, slashes, parentheses and plus signs such as "Pan/Tilt Cam 2K",
    /// "K10+ Pro" or "MeterPro(CO2)". Each value passes a display name, an icon and then exactly
    /// twelve booleans by position. A new row must therefore keep the argument order of the
    /// DeviceTypeInfo constructor, or its flags land on the wrong capability. Several keys share
    /// one display name and flag set; for example, "Curtain" and "Curtain3" both yield "カーテン", so
    /// both models render alike.
    /// </summary>
    private static readonly Dictionary<string, DeviceTypeInfo> Registry = new()
    {
        // ========== カーテン ==========
        ["Bot"] = new("ボット", "🤖", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Curtain"] = new("カーテン", "🪟", false, true, false, true, false, false,
            false, false, false, false, false, false),
        ["Curtain3"] = new("カーテン", "🪟", false, true, false, true, false, false,
            false, false, false, false, false, false),
        ["Blind Tilt"] = new("ブラインド", "🪟", false, true, false, true, false, false,
            false, false, false, false, false, false),
        ["Roller Shade"] = new("ローラーシェード", "🪟", false, true, false, true, false, false,
            false, false, false, false, false, false),

        // ========== スマートロック ==========
        ["Smart Lock"] = new("スマートロック", "🔒", false, true, false, false, true, false,
            false, false, false, false, false, false),
        ["Smart Lock Pro"] = new("スマートロックPro", "🔒", false, true, false, false, true, false,
            false, false, false, false, false, false),
        ["Lock Pro"] = new("スマートロックPro", "🔒", false, true, false, false, true, false,
            false, false, false, false, false, false),
        ["Lock Lite"] = new("スマートロックLite", "🔒", false, true, false, false, true, false,
            false, false, false, false, false, false),
        ["Lock Ultra"] = new("スマートロックUltra", "🔒", false, true, false, false, true, false,
            false, false, false, false, false, false),

        // ========== 温湿度計 ==========
        ["Meter"] = new("温湿度計", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["MeterPlus"] = new("温湿度計", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["WoIOSensor"] = new("温湿度センサー", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["MeterPro"] = new("温湿度計Pro", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["MeterPro(CO2)"] = new("温湿度計Pro(CO2)", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["Outdoor Meter"] = new("屋外温湿度計", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),

        // ========== プラグ ==========
        ["Plug Mini (US)"] = new("プラグ", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),
        ["Plug Mini (JP)"] = new("プラグ", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),
        ["Plug Mini (EU)"] = new("プラグ", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),
        ["Plug"] = new("プラグ", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),

        // ========== リレースイッチ ==========
        ["Relay Switch 1"] = new("リレースイッチ", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),
        ["Relay Switch 1PM"] = new("リレースイッチ 1PM", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),
        ["Relay Switch 2PM"] = new("リレースイッチ 2PM", "🔌", false, false, false, false, false, true,
            false, false, false, false, false, false),

        // ========== ロボット掃除機 ==========
        ["Robot Vacuum Cleaner S1"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner S1 Plus"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner S10"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner S20"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["K10+"] = new("ミニロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["K10+ Pro"] = new("ミニロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner K10+ Pro Combo"] = new("ミニロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner K11+"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),
        ["Robot Vacuum Cleaner K20 Plus Pro"] = new("ロボット掃除機", "🧹", false, true, false, false, false, false,
            false, true, false, false, false, false),

        // ========== ハブ ==========
        ["Hub Mini"] = new("Hub Mini", "📡", false, false, false, false, false, false,
            true, false, false, false, false, false),
        ["Hub Mini2"] = new("ハブミニ（Matter対応）", "📡", false, false, false, false, false, false,
            true, false, false, false, false, true),
        ["Hub Mini Matter Enabled"] = new("ハブミニ（Matter対応）", "📡", false, false, false, false, false, false,
            true, false, false, false, false, true),
        ["Hub Plus"] = new("Hub Plus", "📡", false, false, false, false, false, false,
            true, false, false, false, false, false),
        ["AI Hub"] = new("AI Hub", "📡", false, false, false, false, false, false,
            true, false, false, false, false, false),
        ["Hub 2"] = new("Hub 2", "🌡", true, false, true, false, false, false,
            true, false, false, false, false, false),
        ["Hub 3"] = new("Hub 3", "🌡", true, false, true, false, false, false,
            true, false, false, false, false, false),

        // ========== カメラ ==========
        ["Indoor Cam"] = new("カメラ", "📷", false, false, false, false, false, false,
            false, false, true, false, false, false),
        ["Pan/Tilt Cam"] = new("カメラ", "📷", false, false, false, false, false, false,
            false, false, true, false, false, false),
        ["Pan/Tilt Cam 2K"] = new("カメラ", "📷", false, false, false, false, false, false,
            false, false, true, false, false, false),
        ["Pan/Tilt Cam Plus 2K"] = new("首振りカメラ 2K", "📷", false, false, false, false, false, false,
            false, false, true, false, false, false),
        ["Pan/Tilt Cam Plus 3K"] = new("首振りカメラ 3K", "📷", false, false, false, false, false, false,
            false, false, true, false, false, false),
        ["Video Doorbell"] = new("ビデオドアベル", "🚪", false, true, false, false, false, false,
            false, false, false, false, false, false),

        // ========== スマート照明 ==========
        ["Color Bulb"] = new("スマート電球", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["LED Strip Light"] = new("テープライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["Strip Light 3"] = new("テープライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["Floor Lamp"] = new("フロアランプ", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["Ceiling Light"] = new("シーリングライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["Ceiling Light Pro"] = new("シーリングライトPro", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["RGBICWW Strip Light"] = new("RGBICWWテープライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["RGBICWW Floor Lamp"] = new("RGBICWWフロアランプ", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["RGBIC Neon Wire Rope Light"] = new("ネオンライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["RGBIC Neon Rope Light"] = new("ネオンライト", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),
        ["Candle Warmer Lamp"] = new("キャンドルウォーマー", "💡", false, false, false, false, false, false,
            false, false, false, true, false, false),

        // ========== センサー ==========
        ["Motion Sensor"] = new("モーションセンサー", "📟", true, true, false, false, false, false,
            false, false, false, false, true, false),
        ["Contact Sensor"] = new("開閉センサー", "📟", true, true, false, false, false, false,
            false, false, false, false, true, false),
        ["Presence Sensor"] = new("存在センサー", "📟", true, true, false, false, false, false,
            false, false, false, false, true, false),
        ["Water Detector"] = new("水漏れセンサー", "💧", true, true, false, false, false, false,
            false, false, false, false, true, false),

        // ========== キーパッド ==========
        ["Keypad"] = new("キーパッド", "🔢", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Keypad Touch"] = new("キーパッド", "🔢", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Keypad Vision"] = new("キーパッドVision", "🔢", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Keypad Vision Pro"] = new("キーパッドVision", "🔢", false, true, false, false, false, false,
            false, false, false, false, false, false),

        // ========== 加湿器 ==========
        ["Humidifier"] = new("加湿器", "💧", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Evaporative Humidifier"] = new("気化式加湿器", "💧", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Evaporative Humidifier (Auto-refill)"] = new("気化式加湿器", "💧", false, false, false, false, false, false,
            false, false, false, false, false, false),

        // ========== 空気清浄機 ==========
        ["Air Purifier VOC"] = new("空気清浄機", "🌬", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Air Purifier Table VOC"] = new("空気清浄機", "🌬", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Air Purifier PM2.5"] = new("空気清浄機", "🌬", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Air Purifier Table PM2.5"] = new("空気清浄機", "🌬", false, false, false, false, false, false,
            false, false, false, false, false, false),

        // ========== ファン ==========
        ["Battery Circulator Fan"] = new("サーキュレーター", "🌀", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Circulator Fan"] = new("サーキュレーター", "🌀", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Standing Circulator Fan"] = new("スタンディングサーキュレーター", "🌀", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Smart Fan"] = new("スマートファン", "🌀", false, false, false, false, false, false,
            false, false, false, false, false, false),

        // ========== その他 ==========
        ["Smart Radiator Thermostat"] = new("スマートラジエーター", "🌡", false, true, false, false, false, false,
            false, false, false, false, false, false),
        ["Garage Door Opener"] = new("ガレージドアオープナー", "🚗", false, false, false, false, false, false,
            false, false, false, false, false, false),
        ["Home Climate Panel"] = new("気候パネル", "🌡", true, true, true, false, false, false,
            false, false, false, false, false, false),
        ["AI Art Frame"] = new("AIアートフレーム", "🖼", false, true, false, false, false, false,
            false, false, false, false, false, false),
    };

    /// <summary>
    /// Lookup is by exact key. Get("Meter") returns the row whose display name is "温湿度計", while
    /// Get("meter") misses and produces the fallback, whose display name is the raw string "meter".
    /// A null deviceType makes Dictionary.TryGetValue throw ArgumentNullException, so callers must
    /// pass a non-null type. An empty string is a valid key that simply misses and yields a
    /// fallback with an empty display name, which is what a SwitchBotDevice with its initial
    /// DeviceType of string.Empty gets.
    /// </summary>
    public static DeviceTypeInfo Get(string deviceType)
    {
        // A hit returns the stored table value as is. A miss builds a new fallback on every call,
        // with the box icon and all twelve flags false. As a result, every SwitchBotDevice
        // capability property that reads these flags returns false for an unrecognized type,
        // including IsMeter (unless an optional meter has been confirmed, which also needs a flag)
        // and CanQuerySensorStatus.
        if (Registry.TryGetValue(deviceType, out var info))
            return info;

        // 未知のデバイスタイプ
        return new DeviceTypeInfo(deviceType, "📦", false, false, false, false, false, false,
            false, false, false, false, false, false);
    }
}
