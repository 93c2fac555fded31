/*
 * Lets the user reorder macro steps by dragging them within the steps list. A press on an item
 * arms a drag, and the mouse move handler starts it once the system drag distance is passed,
 * showing a preview and an insertion line through the adorner manager. DragOver and Drop share
 * GetClosestItemIndex and the same midpoint rule, so the step lands where the line was drawn. Drag
 * start, drag over and drop are refused while the view model's CanEdit is false, and only data
 * from this same control is accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin.Views;

/// <summary>
/// マクロエディタパネルの UI 操作処理 (ドラッグ＆ドロップ並べ替え等) を担当するコードビハインド。
/// </summary>
public partial class MacroEditorPanel : UserControl
{
    /// <summary>
    /// Position of the last left-button press relative to the root element. The move handler
    /// compares against it to apply the drag threshold.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Set only by a press on an item that is not directly a button, and cleared when a drag
    /// finishes or fails.
    /// </summary>
    private bool _canDrag;
    private readonly DragDropAdornerManager _adornerManager = new();

    /// <summary>
    /// MacroEditorPanel のインスタンスを初期化します。
    /// </summary>
    public MacroEditorPanel()
    {
        InitializeComponent();
    }

    private void StepsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press, so only a press that passes the checks below can arm a drag.
        _canDrag = false;

        if (sender is ItemsControl itemsControl)
        {
            // マウスクリック位置にある要素を取得し、クリック位置がアイテムの上にあるか検証
            // 「削除」ボタンやトグルボタンなどのクリックでドラッグが始まらないよう除外
            if (e.OriginalSource is DependencyObject original &&
                itemsControl.ContainerFromElement(original) != null &&
                e.OriginalSource is not Button &&
                e.OriginalSource is not ToggleButton)
            {
                _canDrag = true;
            }
        }

        // ドラッグ開始座標を記録
        _dragStartPoint = e.GetPosition(null);
    }

    private void StepsList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext is not MacroEditorViewModel vm || !vm.CanEdit)
        {
            return;
        }
        if (!_canDrag || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // 2px 〜 5px などのわずかな揺れでドラッグ扱いにならないよう、システム定義の最小距離を使用
        Vector diff = e.GetPosition(null) - _dragStartPoint;
        // A drag starts as soon as either axis reaches its minimum. With minimums of 4, a move of
        // (3,5) starts one and a move of (3,3) does not.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        if (sender is not ItemsControl itemsControl)
        {
            return;
        }
        if (e.OriginalSource is not DependencyObject original)
        {
            return;
        }

        DependencyObject? container = itemsControl.ContainerFromElement(original);
        if (container == null)
        {
            return;
        }

        // The index is taken from the element under the cursor now, not from the press point, and
        // Drop later reads it back under "StepIndex".
        int index = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
        if (index < 0)
        {
            return;
        }

        try
        {
            // 前回のプレビューが残っていたらクリア
            CleanupAdorners();

            // アドーナーの初期化
            if (container is UIElement draggedElement && draggedElement.RenderSize.Width > 0 && draggedElement.RenderSize.Height > 0)
            {
                Point initialMousePos = e.GetPosition(itemsControl);
                Brush indicatorBrush = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
                _adornerManager.Initialize(itemsControl, draggedElement, initialMousePos, indicatorBrush);
            }

            // ドラッグ＆ドロップ開始（データ交換用のキー "StepIndex" を使用）
            DataObject dragData = new DataObject("StepIndex", index);
            // The source control is stored so that DragEnter, DragOver and Drop can reject data
            // coming from any other list.
            dragData.SetData("SourceControl", itemsControl);

            try
            {
                // DoDragDrop blocks until the drop completes or is cancelled, so the finally block
                // runs only after the whole drag operation has ended.
                DragDrop.DoDragDrop(itemsControl, dragData, DragDropEffects.Move);
            }
            finally
            {
                // ドラッグ終了後のアドーナークリア
                CleanupAdorners();
                _canDrag = false;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("ドラッグ開始時にエラーが発生しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            CleanupAdorners();
            _canDrag = false;
        }
    }

    private void StepsList_DragEnter(object sender, DragEventArgs e)
    {
        if (DataContext is not MacroEditorViewModel vm || !vm.CanEdit)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // データが含まれていない、または同一コントロール内ではない場合はドラッグ不可能アイコンを表示
        if (!e.Data.GetDataPresent("StepIndex") || e.Data.GetData("SourceControl") != sender)
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void StepsList_DragOver(object sender, DragEventArgs e)
    {
        if (DataContext is not MacroEditorViewModel vm || !vm.CanEdit)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        if (sender is not ItemsControl itemsControl || e.Data.GetData("SourceControl") != itemsControl)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // ドラッグ用アドーナーの座標を追従
        Point mousePos = e.GetPosition(itemsControl);
        _adornerManager.UpdateDragPosition(mousePos);

        // ドロップ位置を計算し、挿入線で可視化
        int insertIndex = GetClosestItemIndex(itemsControl, mousePos);
        // A negative index means no realized item was found, so the insertion line is hidden.
        if (insertIndex >= 0)
        {
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(insertIndex) is UIElement element)
            {
                // ItemsControl に対する相対座標
                Point pos = element.TransformToAncestor(itemsControl).Transform(new Point(0, 0));

                double centerY = pos.Y + element.RenderSize.Height / 2;
                // The line snaps to the nearer edge of the closest item. For an item at y=40 with
                // height 30, the center is 55, so a mouse at 60 puts the line at 70 and a mouse at
                // 50 puts it at 40.
                double lineY = mousePos.Y > centerY ? (pos.Y + element.RenderSize.Height) : pos.Y;

                Point start = new Point(0, lineY);
                Point end = new Point(itemsControl.ActualWidth, lineY);

                _adornerManager.UpdateDropIndicator(start, end);
            }
        }
        else
        {
            _adornerManager.HideDropIndicator();
        }

        e.Handled = true;
    }

    private void StepsList_DragLeave(object sender, DragEventArgs e)
    {
        // ドラッグ領域から外れた際にインジケーターを隠す
        _adornerManager.HideDropIndicator();
    }

    private void StepsList_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not MacroEditorViewModel vm || !vm.CanEdit)
        {
            return;
        }
        if (sender is not ItemsControl itemsControl || e.Data.GetData("SourceControl") != itemsControl)
        {
            return;
        }

        if (!e.Data.GetDataPresent("StepIndex"))
        {
            return;
        }

        int oldIndex = (int)e.Data.GetData("StepIndex")!;
        int insertIndex = GetClosestItemIndex(itemsControl, e.GetPosition(itemsControl));

        if (insertIndex >= 0)
        {
            // プレビュー位置（挿入線の位置）と一致させて、ドロップ座標から適切な挿入位置を決定
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(insertIndex) is UIElement element)
            {
                Point pos = element.TransformToAncestor(itemsControl).Transform(new Point(0, 0));
                Point mousePosInList = e.GetPosition(itemsControl);
                double centerY = pos.Y + element.RenderSize.Height / 2;
                if (mousePosInList.Y > centerY)
                {
                    // Dropping below the nearest item's center inserts after it, which matches the
                    // lower-edge line shown during DragOver.
                    insertIndex++;
                }
            }
        }
        else
        {
            // リストの末尾にドロップした場合
            insertIndex = itemsControl.Items.Count;
        }

        // 移動ロジック: oldIndex より後にある要素の場合、消去後にインデックスを補正する
        if (oldIndex < insertIndex)
        {
            // insertIndex counts positions in the list before the step is removed, and taking the
            // step out shifts later positions up by one. With five steps, dragging index 1 below
            // item 3 gives 4, then 3, so MoveStep(1, 3) is called.
            insertIndex--;
        }

        // Dropping a step next to itself does nothing. Dragging index 2 above item 3 gives 3,
        // which is corrected to 2 and equals oldIndex.
        if (oldIndex != insertIndex && oldIndex >= 0 && insertIndex >= 0 && insertIndex < vm.Steps.Count)
        {
            vm.MoveStep(oldIndex, insertIndex);
        }
    }

    /// <summary>
    /// Returns the index of the realized container whose vertical center is nearest the point, or
    /// -1 when the list is empty or no container is realized. Only Y is compared. Ties keep the
    /// earlier index because the comparison is strict, and items without a generated container are
    /// skipped.
    /// </summary>
    private int GetClosestItemIndex(ItemsControl itemsControl, Point mousePos)
    {
        if (itemsControl.Items.Count == 0)
        {
            return -1;
        }

        int closestIndex = -1;
        double minDistance = double.MaxValue;

        for (int i = 0; i < itemsControl.Items.Count; i++)
        {
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(i) is UIElement element)
            {
                // ItemsControl のローカル座標での位置を取得
                Point pos = element.TransformToAncestor(itemsControl).Transform(new Point(0, 0));
                double centerY = pos.Y + element.RenderSize.Height / 2;

                double dist = Math.Abs(mousePos.Y - centerY);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestIndex = i;
                }
            }
        }

        return closestIndex;
    }

    /// <summary>
    /// アドーナーを AdornerLayer から削除し、参照をクリアします。
    /// </summary>
    private void CleanupAdorners()
    {
        _adornerManager.Cleanup();
    }
}
