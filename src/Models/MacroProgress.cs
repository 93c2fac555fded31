/*
 * Mutable snapshot of a macro run's step position, completion and error, where WasSkipped
 * separates a false condition from a successful step.
 */
namespace SwitchBotWin.Models;

/// <summary>マクロ実行進捗（UI 表示用）</summary>
public class MacroProgress
{
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    public string StepDescription { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// 現在の条件ステップが評価 false でスキップされたかどうか。
    /// フロント側で成功/スキップを弁別するためのフィールド。
    /// </summary>
    public bool WasSkipped { get; set; }
}
