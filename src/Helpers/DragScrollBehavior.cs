/*
 * Adds click-and-drag panning to a ScrollViewer through an IsEnabled attached property. A left
 * press records the start point and scroll offsets in per-viewer state held in a weak table; a
 * move beyond 10 units on either axis turns this into a drag, captures the mouse and scrolls by
 * the distance moved; releasing clears the state. Presses are ignored while the window's data
 * context reports edit mode, and on TextBox, PasswordBox, Thumb or borders tagged as drag handles,
 * so those controls keep their own mouse handling.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin.Helpers
{
    public static class DragScrollBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(DragScrollBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        // ScrollViewer ごとのドラッグ状態を保持する ConditionalWeakTable
        // 自作 attached property ではなく外部テーブルで状態管理することで
        // GC 連動のメモリリークを防止し、型安全性も担保
        private static readonly ConditionalWeakTable<ScrollViewer, DragScrollState> ScrollStates = new();

        /// <summary>
        /// IsPotentialDrag is set on press and means a drag may start; IsDragging becomes true only
        /// once the threshold is crossed.
        /// </summary>
        private class DragScrollState
        {
            public Point ScrollStartPoint { get; set; }
            public Point ScrollStartOffset { get; set; }
            public bool IsPotentialDrag { get; set; }
            public bool IsDragging { get; set; }
        }

        private static DragScrollState GetOrCreateState(ScrollViewer scrollViewer)
        {
            // State is created lazily and goes away together with its ScrollViewer when that
            // viewer is collected.
            return ScrollStates.GetValue(scrollViewer, _ => new DragScrollState());
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer scrollViewer)
            {
                // The handlers are static methods, so the -= in the false branch removes exactly
                // the subscriptions the true branch added.
                if ((bool)e.NewValue)
                {
                    scrollViewer.PreviewMouseLeftButtonDown += ScrollViewer_PreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove += ScrollViewer_PreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp += ScrollViewer_PreviewMouseLeftButtonUp;
                }
                else
                {
                    scrollViewer.PreviewMouseLeftButtonDown -= ScrollViewer_PreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove -= ScrollViewer_PreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp -= ScrollViewer_PreviewMouseLeftButtonUp;
                }
            }
        }

        /// <summary>
        /// Distance in device-independent units, checked separately per axis, that a press must
        /// move before it counts as a drag.
        /// </summary>
        private const double DragThreshold = 10.0;

        private static void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer) return;

            // 編集モード中はドラッグスクロールを無効（アイテムの並び替えを優先する）
            // DataContext が IEditModeAware を実装している VM に統一（型依存を解消）
            var vm = Window.GetWindow(scrollViewer)?.DataContext as IEditModeAware;
            // Comparing with true lets a missing window, a data context without the interface, and
            // edit mode off all allow dragging.
            if (vm?.IsEditMode == true) return;

            // インタラクティブ要素（テキスト入力やスライダーなど）上でのマウス操作時は、クリック処理を優先してドラッグ開始を抑制する
            if (IsStrictlyInteractiveElement(e.OriginalSource as DependencyObject))
                return;

            var state = GetOrCreateState(scrollViewer);
            state.ScrollStartPoint = e.GetPosition(scrollViewer);
            // These press-time offsets are the base for every later scroll, so scrolling is
            // absolute from the start rather than summed across move events.
            state.ScrollStartOffset = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            state.IsPotentialDrag = true;
            state.IsDragging = false;
            // 注意: 意図的に CaptureMouse を呼ばずに、オリジナルの要素が PreviewMouseLeftButtonUp を受け取れるようにしています
            // （背景の空白部分でもクリックイベントを受け取ってしまわないよう、上記ヘルパーメソッドによる事前ガードが必須）
        }
        
        private static void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer) return;

            var state = GetOrCreateState(scrollViewer);

            // A move with the button already up ends any pending or active drag, covering a
            // release this viewer's up handler did not see.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                state.IsPotentialDrag = false;
                state.IsDragging = false;
                return;
            }

            // Moves without a prior accepted press on this viewer do nothing.
            if (!state.IsPotentialDrag) return;

            var currentPoint = e.GetPosition(scrollViewer);
            // Delta is start minus current, so moving the pointer up scrolls down like pulling the
            // page. Example: press at (50,200) with vertical offset 300, move to (50,150): delta.Y
            // is 50, above 10, so dragging starts and the offset becomes 350.
            var delta = state.ScrollStartPoint - currentPoint;

            if (!state.IsDragging)
            {
                if (Math.Abs(delta.X) > DragThreshold || Math.Abs(delta.Y) > DragThreshold)
                {
                    state.IsDragging = true;
                    scrollViewer.CaptureMouse(); // ここで初めてキャプチャ
                }
                else
                {
                    // Below the threshold the mouse is not captured, so a short press still
                    // reaches the child as a normal click.
                    return;
                }
            }

            scrollViewer.ScrollToHorizontalOffset(state.ScrollStartOffset.X + delta.X);
            scrollViewer.ScrollToVerticalOffset(state.ScrollStartOffset.Y + delta.Y);
        }

        private static void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Capture exists only after the threshold was crossed, so plain clicks release
                // nothing.
                if (scrollViewer.IsMouseCaptured)
                {
                    scrollViewer.ReleaseMouseCapture();
                }
                var state = GetOrCreateState(scrollViewer);
                state.IsPotentialDrag = false;
                state.IsDragging = false;
            }
        }

        /// <summary>
        /// 指定された要素自身が、または親要素を含む再帰的な探索において、明確にインタラクティブな要素（テキスト入力フィールド、パスワード入力、スライダーのつまみ、ドラッグハンドル）であるかを判定します。
        /// </summary>
        private static bool IsStrictlyInteractiveElement(DependencyObject? originalSource)
        {
            if (originalSource is null) return false;

            // Visual ツリー上のビジュアル要素を再帰的に上位（親）へ辿る
            DependencyObject? current = originalSource;
            // Walks up through visual parents, so an element nested inside one of these controls
            // also counts.
            while (current != null)
            {
                // クリックを許容すべきインタラクティブ要素かチェック
                if (current is TextBox or PasswordBox or Thumb)
                {
                    return true;
                }

                // Borders mark drag handles by a Tag whose text is "DragHandle", so presses on
                // them never start a scroll.
                if (current is Border b && b.Tag?.ToString() == "DragHandle")
                {
                    return true;
                }

                // 一つ親へ移動
                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }
    }
}
