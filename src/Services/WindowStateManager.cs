/*
 * Persists window geometry, sidebar width and the selected filter as JSON in the app data folder.
 * Save writes atomically and ignores failures. Load returns a default WindowState when the file is
 * missing or anything fails, and otherwise repairs each field it read.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using SwitchBotWin.Models;
using SwitchBotWin.Helpers;

namespace SwitchBotWin.Services;

/// <summary>
/// ウィンドウ位置とサイドバー幅の保存/読み込みサービス
/// </summary>
public class WindowStateManager
{
    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;

    private static string StateFilePath =>
        Path.Combine(AppConstants.AppDataDir, "windowstate.json");

    public void Save(WindowState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state, JsonOptions);
            FileHelper.WriteAtomically(StateFilePath, json);
        }
        catch (Exception)
        {
            // 保存失敗は次回起動時デフォルト復元で自然回復
        }
    }

    public WindowState Load()
    {
        try
        {
            if (!File.Exists(StateFilePath))
                return new WindowState();

            return FileHelper.ExecuteWithFileRetry(() =>
            {
                var json = File.ReadAllText(StateFilePath, Encoding.UTF8);
                var state = JsonSerializer.Deserialize<WindowState>(json, JsonOptions) ?? new();
                var defaults = new WindowState();

                // Non-finite or non-positive sizes fall back to the values of a new WindowState.
                if (!double.IsFinite(state.Width) || state.Width <= 0) state.Width = defaults.Width;
                if (!double.IsFinite(state.Height) || state.Height <= 0) state.Height = defaults.Height;
                // Left/Top は負の値も保持し、マルチモニタ負座標を温存する。
                if (!double.IsFinite(state.Left)) state.Left = defaults.Left;
                if (!double.IsFinite(state.Top)) state.Top = defaults.Top;
                if (!double.IsFinite(state.SidebarWidth) || state.SidebarWidth < 0)
                    state.SidebarWidth = defaults.SidebarWidth;
                // Caps the sidebar at window width minus 200, floored at 0, so width 900 with
                // sidebar 800 becomes 700 and width 150 forces 0. It runs after the width repair,
                // so it uses the corrected width.
                state.SidebarWidth = Math.Min(state.SidebarWidth, Math.Max(0, state.Width - 200));
                if (string.IsNullOrWhiteSpace(state.SelectedFilter))
                    state.SelectedFilter = defaults.SelectedFilter;
                return state;
            });
        }
        catch (Exception)
        {
            return new WindowState();
        }
    }
}
