/*
 * Walks up from an element, itself included, to the nearest ancestor of the requested type, or
 * returns null when the tree runs out.
 */
using System.Windows;
using System.Windows.Media;

namespace SwitchBotWin.Helpers
{
    /// <summary>
    /// ビジュアルツリーを親方向にたどるヘルパー。
    /// </summary>
    public static class VisualTreeHelperExtensions
    {
        /// <summary>指定要素自身を含め、最初に見つかった T 型の祖先を返す（無ければ null）</summary>
        public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null && current is not T)
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            return current as T;
        }
    }
}
