/*
 * Computes the main window's rectangle from saved geometry. Sizes are first raised to the
 * minimums. The saved rectangle is kept if it lies wholly inside the desktop bounds; otherwise it
 * is shrunk to fit the work area and centred there.
 */
using SwitchBotWin.Models;

namespace SwitchBotWin.Services;

/// <summary>
/// ディスプレイ構成が変わった後の MainWindow 配置計算。
/// 保存位置がモニタ上に見えない場合は現在の作業領域の中央へ戻す。
/// </summary>
internal static class WindowPlacement
{
    internal static System.Windows.Rect Restore(
        WindowState state,
        System.Windows.Rect desktop,
        System.Windows.Rect workArea,
        double minWidth,
        double minHeight)
    {
        var width = Math.Max(state.Width, minWidth);
        var height = Math.Max(state.Height, minHeight);
        var saved = new System.Windows.Rect(state.Left, state.Top, width, height);
        if (desktop.Contains(saved)) return saved;

        width = Math.Max(minWidth, Math.Min(width, workArea.Width));
        height = Math.Max(minHeight, Math.Min(height, workArea.Height));
        // Example: a 0,0 1920×1040 work area and a 1000×700 window give left 460, top 170; a size
        // larger than the work area gets offset 0.
        var left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
        var top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        return new System.Windows.Rect(left, top, width, height);
    }
}
