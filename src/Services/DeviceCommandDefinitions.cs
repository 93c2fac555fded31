/*
 * Maps a device type string to the ordered command entries offered for it. Each entry pairs a
 * label and icon with an API command name and, for some entries, a parameter. Matching is exact on
 * the type string, and any type not listed falls back to ON/OFF. Every call builds a new list,
 * while the shared ON and OFF definitions are the same field values reused across types.
 */
using System.Collections.Generic;
using SwitchBotWin.Models;

namespace SwitchBotWin.Services
{
    /// <summary>
    /// デバイス種別ごとのコマンド定義テーブル。
    /// </summary>
    public static class DeviceCommandDefinitions
    {
        /// <summary>
        /// Reused by most device types and by the fallback, so changing this label, icon or command
        /// changes it everywhere it appears.
        /// </summary>
        private static readonly CommandDefinition DefaultOnCommand =
            new CommandDefinition { DisplayName = "ON", Icon = "⚡", Command = "turnOn" };
        private static readonly CommandDefinition DefaultOffCommand =
            new CommandDefinition { DisplayName = "OFF", Icon = "⏻", Command = "turnOff" };

        /// <summary>
        /// 指定された deviceType に対応する CommandDefinition のリストを返す。
        /// 未知の型は Default (ON/OFF) を返す。
        /// </summary>
        public static List<CommandDefinition> GetCommandsForDeviceType(string deviceType)
        {
            // A new list per call, so a caller adding or removing entries does not affect the
            // lists returned by other calls.
            var list = new List<CommandDefinition>();

            // A string switch matches exactly and case-sensitively; "bot" or a null type matches
            // no case and lands in default.
            switch (deviceType)
            {
                case "Bot":
                    list.Add(new CommandDefinition { DisplayName = "押す", Icon = "👆", Command = "press" });
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    break;

                // These device types reuse turnOn/turnOff under open and close labels, so the same
                // command names appear with different wording than on the ON/OFF entries.
                case "Curtain": case "Curtain3": case "Blind Tilt": case "Roller Shade":
                    list.Add(new CommandDefinition { DisplayName = "開く", Icon = "↔", Command = "turnOn" });
                    list.Add(new CommandDefinition { DisplayName = "閉じる", Icon = "→←", Command = "turnOff" });
                    break;

                // Locks get only lock and unlock, with no ON/OFF entries.
                case "Lock Pro": case "Smart Lock": case "Lock Ultra": case "Smart Lock Pro": case "Lock Lite":
                    list.Add(new CommandDefinition { DisplayName = "施錠", Icon = "🔒", Command = "lock" });
                    list.Add(new CommandDefinition { DisplayName = "解錠", Icon = "🔓", Command = "unlock" });
                    break;

                // Plugs and relay switches get the shared ON and OFF entries followed by toggle,
                // in that order.
                case "Plug Mini (US)": case "Plug Mini (JP)": case "Plug Mini (EU)":
                case "Relay Switch 1": case "Plug": case "Relay Switch 1PM": case "Relay Switch 2PM":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    list.Add(new CommandDefinition { DisplayName = "トグル", Icon = "🔄", Command = "toggle" });
                    break;

                // Vacuums get start, stop and dock in place of ON/OFF.
                case "K10+ Pro": case "K10+": case "Robot Vacuum Cleaner S1":
                case "Robot Vacuum Cleaner S1 Plus": case "Robot Vacuum Cleaner S10":
                case "Robot Vacuum Cleaner S20": case "Robot Vacuum Cleaner K10+ Pro Combo":
                case "Robot Vacuum Cleaner K11+": case "Robot Vacuum Cleaner K20 Plus Pro":
                    list.Add(new CommandDefinition { DisplayName = "掃除開始", Icon = "▶", Command = "start" });
                    list.Add(new CommandDefinition { DisplayName = "停止", Icon = "⏹", Command = "stop" });
                    list.Add(new CommandDefinition { DisplayName = "充電に戻る", Icon = "🏠", Command = "dock" });
                    break;

                // A TV list holds seven fixed entries followed by twelve channel entries, 19 in
                // total.
                case "TV":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    list.Add(new CommandDefinition { DisplayName = "音量+", Icon = "🔊", Command = "volumeAdd" });
                    list.Add(new CommandDefinition { DisplayName = "音量-", Icon = "🔉", Command = "volumeSub" });
                    list.Add(new CommandDefinition { DisplayName = "ミュート", Icon = "🔇", Command = "setMute" });
                    list.Add(new CommandDefinition { DisplayName = "チャンネル+", Icon = "ᐱ", Command = "channelAdd" });
                    list.Add(new CommandDefinition { DisplayName = "チャンネル-", Icon = "ᐯ", Command = "channelSub" });
                    // Generates the channel entries for 1 through 12 inclusive.
                    for (int j = 1; j <= 12; j++)
                    {
                        // Channel entries have no Icon, and the parameter equals the label; for
                        // example, j = 3 gives label "3" and parameter "3".
                        list.Add(new CommandDefinition { DisplayName = j.ToString(), Command = "SetChannel", Parameter = j.ToString() });
                    }
                    break;

                // The four presets share the same comma-separated parameter and differ only in the
                // second field, which is the value paired with each label (2 for 冷房, 5 for 暖房, 3
                // for 除湿, 1 for 自動). Plain ON and OFF come after them.
                case "Air Conditioner":
                    list.Add(new CommandDefinition { DisplayName = "冷房", Icon = "❄", Command = "setAll", Parameter = "25,2,1,on" });
                    list.Add(new CommandDefinition { DisplayName = "暖房", Icon = "☀", Command = "setAll", Parameter = "25,5,1,on" });
                    list.Add(new CommandDefinition { DisplayName = "除湿", Icon = "💧", Command = "setAll", Parameter = "25,3,1,on" });
                    list.Add(new CommandDefinition { DisplayName = "自動", Icon = "🅰", Command = "setAll", Parameter = "25,1,1,on" });
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    break;

                // Light types use their own ON entry with a bulb icon but the same turnOn command.
                // It is followed by the shared OFF, then brightness up, brightness down and
                // toggle.
                case "Color Bulb": case "Floor Lamp": case "LED Strip Light":
                case "Light": case "Ceiling Light": case "Strip Light 3":
                case "Ceiling Light Pro": case "Candle Warmer Lamp": case "RGBICWW Floor Lamp":
                case "RGBICWW Strip Light": case "RGBIC Neon Wire Rope Light":
                case "RGBIC Neon Rope Light":
                    list.Add(new CommandDefinition { DisplayName = "ON", Icon = "💡", Command = "turnOn" });
                    list.Add(DefaultOffCommand);
                    list.Add(new CommandDefinition { DisplayName = "明るく", Icon = "🔆", Command = "brightnessUp" });
                    list.Add(new CommandDefinition { DisplayName = "暗く", Icon = "🔅", Command = "brightnessDown" });
                    list.Add(new CommandDefinition { DisplayName = "トグル", Icon = "🔄", Command = "toggle" });
                    break;

                // The fan adds a single highSpeed entry after ON/OFF.
                case "Fan":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    list.Add(new CommandDefinition { DisplayName = "風量UP", Icon = "💨", Command = "highSpeed" });
                    break;

                // The speaker's play/stop entry sends "Play" with no parameter.
                case "Speaker":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    list.Add(new CommandDefinition { DisplayName = "音量+", Icon = "🔊", Command = "volumeAdd" });
                    list.Add(new CommandDefinition { DisplayName = "音量-", Icon = "🔉", Command = "volumeSub" });
                    list.Add(new CommandDefinition { DisplayName = "再生/停止", Icon = "⏯", Command = "Play" });
                    break;

                // Cameras get exactly the ON/OFF pair the default would give; they are listed here
                // explicitly.
                case "Indoor Cam": case "Pan/Tilt Cam": case "Pan/Tilt Cam 2K":
                case "Pan/Tilt Cam Plus 2K": case "Pan/Tilt Cam Plus 3K":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    break;

                // Humidifiers, purifiers and circulator fans also get only the shared ON/OFF pair.
                case "Humidifier": case "Circulator Fan": case "Smart Fan":
                case "Air Purifier VOC": case "Standing Circulator Fan": case "Air Purifier Table PM2.5":
                case "Air Purifier PM2.5": case "Evaporative Humidifier":
                case "Air Purifier Table VOC": case "Battery Circulator Fan":
                case "Evaporative Humidifier (Auto-refill)":
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    break;

                // The garage opener labels turnOn and turnOff as open and close.
                case "Garage Door Opener":
                    list.Add(new CommandDefinition { DisplayName = "開ける", Icon = "⬆", Command = "turnOn" });
                    list.Add(new CommandDefinition { DisplayName = "閉める", Icon = "⬇", Command = "turnOff" });
                    break;

                // Any type not listed above, including an empty string, gets ON/OFF.
                default:
                    list.Add(DefaultOnCommand);
                    list.Add(DefaultOffCommand);
                    break;
            }

            return list;
        }
    }
}
