/*
 * Code-behind for a dashboard panel that lets the user reorder category sections and the device
 * cards inside each section by drag and drop. Category drags start from an Expander header, draw a
 * horizontal line at the nearest section boundary, and on drop pass the old and new index to the
 * layout's MoveCategory. Card drags start inside a per-category ItemsControl, draw a vertical line
 * beside a card, and pass the category Tag and both indices to MoveDevice. Each kind of drag has
 * its own adorner manager, which is cleared before a drag starts and again when DoDragDrop
 * returns. Handlers filter events by the data format they carry, either "CategoryDragIndex" or
 * "DragIndex".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwitchBotWin.Views;

public partial class DashboardPanel : UserControl
{
    /// <summary>
    /// Set only if the DataContext is a MainViewModel when the control loads, and cleared on
    /// unload. The handlers below read DataContext directly each time.
    /// </summary>
    ViewModels.MainViewModel? _viewModel;

    public DashboardPanel()
    {
        InitializeComponent();

        // Runs once per load, so a DataContext assigned later is not captured until the next
        // Loaded.
        Loaded += (_, _) =>
        {
            if (DataContext is ViewModels.MainViewModel vm)
                _viewModel = vm;
        };

        Unloaded += (_, _) =>
        {
            _viewModel = null;
        };
    }

    // -------------------------------------------------------
    // カテゴリドラッグ＆ドロップ
    // -------------------------------------------------------

    Point _catDragStartPoint;
    /// <summary>
    /// Kept apart from the card manager so the two kinds of drag keep separate adorners.
    /// </summary>
    private readonly DragDropAdornerManager _catAdornerManager = new();

    private void CategoryHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _catDragStartPoint = e.GetPosition(null);
        // In edit mode the press is marked handled, so the header's normal click handling does not
        // run while the user is arranging sections.
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: true })
        {
            e.Handled = true;
        }
    }

    private void CategoryHeader_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Blocks only when a layout exists and edit mode is off. If there is no MainViewModel or
        // no layout, the drag goes ahead.
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: false })
            return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        // Positions are relative to the window root. The drag starts once the move reaches the
        // system minimum drag distance on either axis.
        var diff = e.GetPosition(null) - _catDragStartPoint;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is not FrameworkElement headerElement) return;

        // ヘッダーから親の Expander を取得
        DependencyObject? current = headerElement;
        Expander? expander = null;
        // Walks up from the header to the ancestor that is a direct child of CategoriesPanel, so
        // only top-level sections are dragged.
        while (current != null)
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (parent == CategoriesPanel && current is Expander exp)
            {
                expander = exp;
                break;
            }
            current = parent;
        }

        if (expander == null) return;

        // Index among all panel children, including children that are not visible.
        var idx = CategoriesPanel.Children.IndexOf(expander);
        if (idx < 0) return;

        CleanupCategoryAdorners();

        var brush = FindResource("AccentTextBrush") as Brush ?? Brushes.DodgerBlue;
        _catAdornerManager.Initialize(CategoriesPanel, expander, new Point(0, 0), brush);
        // Passes a point far outside the panel to the drag visual, since category drags never
        // update it again.
        _catAdornerManager.UpdateDragPosition(new Point(-9999, -9999));

        var data = new DataObject("CategoryDragIndex", idx);
        try
        {
            // DoDragDrop blocks until the drop or cancel, so the finally block clears the adorners
            // on every exit path.
            DragDrop.DoDragDrop(expander, data, DragDropEffects.Move);
        }
        finally
        {
            CleanupCategoryAdorners();
        }
    }

    private void CategoryPanel_DragLeave(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("CategoryDragIndex"))
        {
            _catAdornerManager.HideDropIndicator();
        }
    }

    void CleanupCategoryAdorners()
    {
        _catAdornerManager.Cleanup();
    }

    private void CategoryPanel_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("CategoryDragIndex")) return;

        // 編集中以外はドラッグ不可
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: false })
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Snaps the line to a section boundary rather than following the mouse.
        var renderY = GetNearestCategoryBoundaryY(e);

        _catAdornerManager.UpdateDropIndicator(
            new Point(0, renderY),
            new Point(CategoriesPanel.ActualWidth, renderY));

        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void CategoryPanel_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("CategoryDragIndex")) return;

        // 編集中以外はドロップ不可
        if (DataContext is ViewModels.MainViewModel vm && !vm.IsEditMode)
            return;

        // The payload is the boxed int stored when the drag started.
        var oldIndex = (int)e.Data.GetData("CategoryDragIndex")!;

        if (DataContext is ViewModels.MainViewModel viewModel)
        {
            var newIndex = GetCategoryInsertionIndex(e, oldIndex);
            // 境界外のインデックスを排除（最後のカテゴリより大きくならないように）
            newIndex = Math.Clamp(newIndex, 0, viewModel.DashboardLayout.CategoryOrder.Count - 1);
            CleanupCategoryAdorners();

            // Reordering happens only through the layout. The panel's children are not moved here.
            viewModel.DashboardLayout.MoveCategory(oldIndex, newIndex);
        }
    }

    // D&D中のインジケーター描画用にカテゴリ境界Yを返す
    double GetNearestCategoryBoundaryY(DragEventArgs e)
    {
        // Candidates are the top edge of each visible section's header and the bottom edge of the
        // last visible child. The nearest one to the mouse wins, and 0 is returned if there are
        // none.
        var mousePos = e.GetPosition(CategoriesPanel);
        double candidateRenderY = 0;
        double minDist = double.MaxValue;

        for (int i = 0; i < CategoriesPanel.Children.Count; i++)
        {
            if (CategoriesPanel.Children[i] is Expander exp && exp.Visibility == Visibility.Visible)
            {
                var headerBorder = exp.Header as DependencyObject;
                if (headerBorder == null)
                    continue;

                // Uses the first Border under the header with a non-zero top thickness as the
                // section's visual top edge. A header without one is skipped.
                var innerBorder = FindVisualChildren<Border>(headerBorder)
                                 .FirstOrDefault(b => b.BorderThickness.Top > 0);
                if (innerBorder == null)
                    continue;

                var transform = innerBorder.TransformToAncestor(CategoriesPanel);
                var pos = transform.Transform(new Point(0, 0));

                var dist = Math.Abs(mousePos.Y - pos.Y);
                if (dist < minDist)
                {
                    minDist = dist;
                    candidateRenderY = pos.Y;
                }
            }
        }

        // 一番下のカテゴリの下端絶対座標
        for (int i = CategoriesPanel.Children.Count - 1; i >= 0; i--)
        {
            var child = CategoriesPanel.Children[i];
            if (child.Visibility == Visibility.Visible)
            {
                var transform = child.TransformToAncestor(CategoriesPanel);
                var pos = transform.Transform(new Point(0, 0));
                var bottom = pos.Y + child.RenderSize.Height;

                var dist = Math.Abs(mousePos.Y - bottom);
                if (dist < minDist)
                {
                    minDist = dist;
                    candidateRenderY = bottom;
                }
                break;
            }
        }

        return candidateRenderY;
    }

    // DnD確定用の index 計算
    int GetCategoryInsertionIndex(DragEventArgs e, int oldIndex)
    {
        // Counts the visible children whose vertical midpoint is above the mouse. The count stops
        // at the first child the mouse is not below.
        var mousePos = e.GetPosition(CategoriesPanel);
        int index = 0;

        for (int i = 0; i < CategoriesPanel.Children.Count; i++)
        {
            var child = CategoriesPanel.Children[i];
            if (child.Visibility == Visibility.Visible)
            {
                var transform = child.TransformToAncestor(CategoriesPanel);
                var pos = transform.Transform(new Point(0, 0));
                var midPoint = pos.Y + child.RenderSize.Height / 2;

                if (mousePos.Y > midPoint)
                {
                    index++;
                }
                else
                {
                    break;
                }
            }
        }

        // Adjusts for the dragged section leaving its slot. Example: oldIndex 1 with the mouse
        // below three midpoints gives index 3, which becomes 2.
        return index > oldIndex ? index - 1 : index;
    }

    // -------------------------------------------------------
    // デバイスカードドラッグ＆ドロップ
    // -------------------------------------------------------

    private readonly DragDropAdornerManager _deviceAdornerManager = new();

    /// <summary>
    /// Window-relative press position, compared against later moves to detect a drag.
    /// </summary>
    Point _dragStartPoint;
    /// <summary>
    /// True only when the press landed on an item container, so pressing empty list space never
    /// starts a card drag.
    /// </summary>
    bool _canDrag = false;
    /// <summary>
    /// Insertion slot from the most recent DragOver, consumed by Drop. -1 means no slot has been
    /// recorded since the last reset.
    /// </summary>
    private int _lastInsertPos = -1;

    private void DragCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _canDrag = false;
        if (sender is ItemsControl ic)
        {
            var dep = e.OriginalSource as DependencyObject;
            if (dep != null && ic.ContainerFromElement(dep) != null)
                _canDrag = true;
        }
        _dragStartPoint = e.GetPosition(null);
    }

    private void DragCard_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Same guard as for categories: it blocks only when a layout exists with edit mode off.
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: false })
            return;
        if (!_canDrag) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var diff = e.GetPosition(null) - _dragStartPoint;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is not ItemsControl itemsControl)
            return;

        var originalSource = e.OriginalSource as DependencyObject;
        if (originalSource == null)
            return;

        // The container is a ContentPresenter, which is the item container of a plain
        // ItemsControl.
        var container = itemsControl.ContainerFromElement(originalSource) as ContentPresenter;
        if (container == null)
            return;

        var index = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
        if (index < 0)
            return;

        CleanupAdorners();

        // The grab point in list coordinates is handed to the drag visual.
        var offset = e.GetPosition(itemsControl);
        var brush = FindResource("AccentTextBrush") as Brush ?? Brushes.DodgerBlue;
        _deviceAdornerManager.Initialize(itemsControl, container, offset, brush);

        var data = new DataObject("DragIndex", index);
        // Stores the originating list so that drops are accepted only by the same list.
        data.SetData("SourceControl", sender);
        try
        {
            DragDrop.DoDragDrop(itemsControl, data, DragDropEffects.Move);
        }
        finally
        {
            CleanupAdorners();
            _canDrag = false;
            // Resets the slot so a later Drop without a fresh DragOver is ignored.
            _lastInsertPos = -1;
        }
    }

    private void DragCard_DragOver(object sender, DragEventArgs e)
    {
        // Category drags pass through the card lists. The event is left unhandled so other
        // handlers can process it.
        if (e.Data.GetDataPresent("CategoryDragIndex")) return;

        // 編集中以外はドラッグ不可
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: false })
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        if (sender is not ItemsControl itemsControl)
            return;

        var source = e.Data.GetData("SourceControl") as ItemsControl;
        // A card dragged from another category's list is refused here.
        if (source == null || source != itemsControl)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var mousePos = e.GetPosition(itemsControl);
        _deviceAdornerManager.UpdateDragPosition(mousePos);

        // The slot is stored, not only drawn, because Drop uses this last computed value instead
        // of recomputing it.
        _lastInsertPos = ComputeRawInsertPos(itemsControl, e);
        UpdateDropIndicatorFromInsertPos(itemsControl, _lastInsertPos);

        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void DragCard_DragLeave(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("CategoryDragIndex")) return;
        _deviceAdornerManager.HideDropIndicator();
    }

    private void DragCard_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("CategoryDragIndex")) return;

        // 編集中以外はドロップ不可
        if (DataContext is ViewModels.MainViewModel vm && vm.DashboardLayout is { IsEditMode: false })
            return;

        if (sender is not ItemsControl itemsControl)
            return;

        var source = e.Data.GetData("SourceControl") as ItemsControl;
        if (source == null || source != itemsControl)
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        // Tag holds the category name that MoveDevice receives.
        var category = itemsControl.Tag as string;
        if (string.IsNullOrEmpty(category) || !e.Data.GetDataPresent("DragIndex"))
            return;

        var oldIndex = (int)e.Data.GetData("DragIndex")!;
        var rawInsertPos = _lastInsertPos;
        // The slot is consumed so it cannot be reused by a later drop.
        _lastInsertPos = -1;

        if (rawInsertPos < 0)
        {
            e.Handled = true;
            return;
        }

        // Converts the slot to an index after removal. Example: oldIndex 1 and slot 3 give 2,
        // while oldIndex 3 and slot 1 stay 1.
        var insertIndex = oldIndex < rawInsertPos ? rawInsertPos - 1 : rawInsertPos;
        // With 4 cards, slot 4 from index 0 becomes 3, and slot 4 from index 3 becomes 4, which is
        // clamped back to 3 and causes no move.
        insertIndex = Math.Clamp(insertIndex, 0, itemsControl.Items.Count - 1);

        // Dropping onto the card's own position changes nothing and leaves the adorners until the
        // drag ends.
        if (insertIndex != oldIndex)
        {
            CleanupAdorners();

            if (DataContext is ViewModels.MainViewModel viewModel)
                viewModel.MoveDevice(category, oldIndex, insertIndex);
        }

        e.Handled = true;
    }

    void CleanupAdorners()
    {
        _deviceAdornerManager.Cleanup();
    }

    /// <summary>
    /// ドロップ時の挿入位置（挿入前の位置, 0は先頭, N+1はN番目の後）
    /// </summary>
    static int ComputeRawInsertPos(ItemsControl itemsControl, DragEventArgs e)
    {
        // Over a card, the slot depends on which half the mouse is in. In a gap, it comes from the
        // nearest card edge. Example: the right half of card 2 gives slot 3.
        int cardUnderMouse = GetCardUnderMouse(itemsControl, e);
        if (cardUnderMouse >= 0)
        {
            var element = itemsControl.ItemContainerGenerator.ContainerFromIndex(cardUnderMouse) as UIElement;
            // Falls back to slot 0 when the card's container is not realized.
            if (element == null)
                return 0;

            var mousePos = e.GetPosition(element);
            var midX = element.RenderSize.Width / 2.0;

            // 左半分に挿入: その前、右半分に挿入: その後
            return mousePos.X > midX ? cardUnderMouse + 1 : cardUnderMouse;
        }

        // カードがない隙間 → 行方向に最も近い挿入位置を返す
        var mousePosItemsControl = e.GetPosition(itemsControl);
        return GetInsertionPositionInGap(itemsControl, mousePosItemsControl);
    }

    /// <summary>
    /// インジケーターを挿入位置に描画する
    /// </summary>
    private void UpdateDropIndicatorFromInsertPos(ItemsControl itemsControl, int insertPos)
    {
        int itemCount = itemsControl.Items.Count;
        // An empty list has no card to draw beside, so the line is hidden.
        if (itemCount == 0)
        {
            _deviceAdornerManager.HideDropIndicator();
            return;
        }

        // 挿入位置から表示するカードの決定
        int displayCardIndex;
        bool showLeft;

        // Any slot at or past the end is drawn on the right edge of the last card.
        if (insertPos >= itemCount)
        {
            // 末尾: 最後のカードの右端
            displayCardIndex = itemCount - 1;
            showLeft = false;
        }
        else if (insertPos > 0)
        {
            var prevEl = itemsControl.ItemContainerGenerator.ContainerFromIndex(insertPos - 1) as UIElement;
            var nextEl = itemsControl.ItemContainerGenerator.ContainerFromIndex(insertPos) as UIElement;

            if (prevEl != null && nextEl != null)
            {
                var prevPos = prevEl.TransformToAncestor(itemsControl).Transform(new Point(0, 0));
                var nextPos = nextEl.TransformToAncestor(itemsControl).Transform(new Point(0, 0));

                // In a wrapping layout, a next card more than 10 units lower starts a new row. The
                // line then goes after the previous card, not at the start of the next row.
                // Example: with 4 cards per row, slot 4 draws at the right of card 3.
                if (nextPos.Y > prevPos.Y + 10) // 行が違う
                {
                    displayCardIndex = insertPos - 1;
                    showLeft = false;
                }
                else
                {
                    displayCardIndex = insertPos;
                    showLeft = true;
                }
            }
            else
            {
                displayCardIndex = insertPos;
                showLeft = true;
            }
        }
        else
        {
            // insertPos == 0: 先頭
            displayCardIndex = 0;
            showLeft = true;
        }

        var element = itemsControl.ItemContainerGenerator.ContainerFromIndex(displayCardIndex) as UIElement;
        if (element == null)
        {
            _deviceAdornerManager.HideDropIndicator();
            return;
        }

        var pos = element.TransformToAncestor(itemsControl).Transform(new Point(0, 0));

        // The line is vertical and spans the card's height, either on its left edge or on its
        // right edge.
        double indicatorX = showLeft ? pos.X : pos.X + element.RenderSize.Width;
        _deviceAdornerManager.UpdateDropIndicator(
            new Point(indicatorX, pos.Y),
            new Point(indicatorX, pos.Y + element.RenderSize.Height));
    }

    static int GetCardUnderMouse(ItemsControl itemsControl, DragEventArgs e)
    {
        // Hit testing uses the element under the mouse during the drag.
        var hitTest = e.OriginalSource as DependencyObject;
        if (hitTest == null) return -1;

        var container = Helpers.VisualTreeHelperExtensions.FindAncestor<ContentPresenter>(hitTest);
        if (container == null) return -1;

        // IndexFromContainer returns -1 when the ContentPresenter found is not an item container,
        // for example one nested in a card template. That sends the caller to the gap logic.
        return itemsControl.ItemContainerGenerator.IndexFromContainer(container);
    }

    static int GetInsertionPositionInGap(ItemsControl itemsControl, Point mousePos)
    {
        int itemCount = itemsControl.Items.Count;
        // Slot 0 is returned when there are no items. If no container is realized, the result
        // stays at the end slot.
        if (itemCount == 0) return 0;

        double minDist = double.MaxValue;
        int result = itemCount;

        for (int i = 0; i < itemCount; i++)
        {
            var element = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as UIElement;
            if (element == null) continue;

            var pos = element.TransformToAncestor(itemsControl).Transform(new Point(0, 0));
            double elemLeft = pos.X;
            double elemRight = pos.X + element.RenderSize.Width;
            double elemTop = pos.Y;
            double elemBottom = pos.Y + element.RenderSize.Height;

            // The vertical distance is zero while the mouse is within a card's height, so cards in
            // the mouse's row are favoured.
            double yDist = 0;
            if (mousePos.Y < elemTop)
                yDist = elemTop - mousePos.Y;
            else if (mousePos.Y > elemBottom)
                yDist = mousePos.Y - elemBottom;

            // The left edge maps to slot i and the right edge to slot i+1. On ties, the earlier
            // edge is kept.
            double distLeft = Math.Sqrt(Math.Pow(mousePos.X - elemLeft, 2) + Math.Pow(yDist, 2));
            if (distLeft < minDist)
            {
                minDist = distLeft;
                result = i;
            }

            // Example: the mouse just right of card 2's right edge in the same row gives slot 3.
            double distRight = Math.Sqrt(Math.Pow(mousePos.X - elemRight, 2) + Math.Pow(yDist, 2));
            if (distRight < minDist)
            {
                minDist = distRight;
                result = i + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Depth-first, parent before children. A match is yielded and its descendants are still
    /// searched. The sequence is lazy, so FirstOrDefault stops at the first match.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                {
                    yield return t;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}
