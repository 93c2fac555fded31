/*
 * Serializable snapshot of the main window's position, size and UI layout, read from and written
 * to JSON under fixed camel-case keys. Every value has a default, so a missing key or a fresh
 * instance gives a 1000×650 window at (100,100), not maximized, with every section expanded and no
 * saved selection.
 */
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models
{
    /// <summary>
    /// ウィンドウの位置・サイズ・UI状態を保持するモデル。
    /// </summary>
    public class WindowState
    {
        /// <summary>
        /// The JsonPropertyName strings are the keys in saved data; changing one makes previously
        /// saved values for it be ignored and fall back to the default.
        /// </summary>
        [JsonPropertyName("left")]
        public double Left { get; set; } = 100d;

        [JsonPropertyName("top")]
        public double Top { get; set; } = 100d;

        [JsonPropertyName("width")]
        public double Width { get; set; } = 1000d;

        [JsonPropertyName("height")]
        public double Height { get; set; } = 650d;

        [JsonPropertyName("isMaximized")]
        public bool IsMaximized { get; set; } = false;

        [JsonPropertyName("sidebarWidth")]
        public double SidebarWidth { get; set; } = 260d;

        [JsonPropertyName("selectedFilter")]
        public string SelectedFilter { get; set; } = "全て";

        [JsonPropertyName("isRemoteExpanded")]
        public bool IsRemoteExpanded { get; set; } = true;

        [JsonPropertyName("isSensorExpanded")]
        public bool IsSensorExpanded { get; set; } = true;

        [JsonPropertyName("isPhysicalExpanded")]
        public bool IsPhysicalExpanded { get; set; } = true;

        [JsonPropertyName("isMacroExpanded")]
        public bool IsMacroExpanded { get; set; } = true;

        /// <summary>
        /// The Dash-prefixed flags are stored independently of the same-named flags without that
        /// prefix, so the two can differ.
        /// </summary>
        [JsonPropertyName("isDashRemoteExpanded")]
        public bool IsDashRemoteExpanded { get; set; } = true;

        [JsonPropertyName("isDashSensorExpanded")]
        public bool IsDashSensorExpanded { get; set; } = true;

        [JsonPropertyName("isDashPhysicalExpanded")]
        public bool IsDashPhysicalExpanded { get; set; } = true;

        [JsonPropertyName("isDashMacroExpanded")]
        public bool IsDashMacroExpanded { get; set; } = true;

        [JsonPropertyName("isDashSystemExpanded")]
        public bool IsDashSystemExpanded { get; set; } = true;

        /// <summary>
        /// The three selection IDs have no default and stay null when no value was saved.
        /// </summary>
        [JsonPropertyName("selectedDeviceId")]
        public string? SelectedDeviceId { get; set; }

        [JsonPropertyName("selectedPhysicalDeviceId")]
        public string? SelectedPhysicalDeviceId { get; set; }

        [JsonPropertyName("selectedMacroId")]
        public string? SelectedMacroId { get; set; }
    }
}
