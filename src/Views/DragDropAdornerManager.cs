/*
 * Owns the drag preview and the drop insertion line for one drag at a time, both placed on the
 * adorner layer of the adorned element. Initialize always clears the previous pair first. If no
 * adorner layer exists, the fields stay null and every update method becomes a no-op through its
 * null-conditional call. Cleanup removes both adorners and must be called when the drag ends, or
 * they stay on the layer.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SwitchBotWin.Views;

/// <summary>
/// DragAdorner と DropIndicatorAdorner の生成・破棄と座標変更を制御するユーティリティクラス。
/// </summary>
public class DragDropAdornerManager
{
    private AdornerLayer? _adornerLayer;
    private DragAdorner? _dragAdorner;
    private DropIndicatorAdorner? _dropIndicator;

    /// <summary>
    /// ドラッグ操作に使用するアドーナーを初期化します。
    /// </summary>
    public void Initialize(UIElement adornedElement, UIElement draggedElement, Point initialMousePos, Brush? indicatorBrush = null)
    {
        Cleanup();

        _adornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
        if (_adornerLayer == null)
        {
            return;
        }

        _dragAdorner = new DragAdorner(adornedElement, draggedElement, initialMousePos);
        _adornerLayer.Add(_dragAdorner);

        // The indicator falls back to DodgerBlue when the caller passes no brush.
        Brush brush = indicatorBrush ?? Brushes.DodgerBlue;
        _dropIndicator = new DropIndicatorAdorner(adornedElement, brush);
        _adornerLayer.Add(_dropIndicator);
    }

    /// <summary>
    /// ドラッグ用アドーナーの位置を更新します。
    /// </summary>
    public void UpdateDragPosition(Point mousePos)
    {
        _dragAdorner?.UpdatePosition(mousePos);
    }

    /// <summary>
    /// ドロップ予定地を示すインジケーターの位置を更新します。
    /// </summary>
    public void UpdateDropIndicator(Point startPoint, Point endPoint)
    {
        _dropIndicator?.UpdateLine(startPoint, endPoint);
    }

    /// <summary>
    /// ドロップ予定地を非表示にします。
    /// </summary>
    public void HideDropIndicator()
    {
        _dropIndicator?.Hide();
    }

    /// <summary>
    /// 関連するすべてのアドーナーを AdornerLayer から削除し、参照をクリアします。
    /// </summary>
    public void Cleanup()
    {
        // Adorners are only set while a layer is known, so a null layer means there is nothing to
        // remove. Exceptions from Remove are swallowed so that the references are still cleared.
        if (_adornerLayer != null)
        {
            if (_dragAdorner != null)
            {
                try
                {
                    _adornerLayer.Remove(_dragAdorner);
                }
                catch
                {
                    // 既に削除されている場合は無視する
                }
                _dragAdorner = null;
            }

            if (_dropIndicator != null)
            {
                try
                {
                    _adornerLayer.Remove(_dropIndicator);
                }
                catch
                {
                    // 既に削除されている場合は無視する
                }
                _dropIndicator = null;
            }

            _adornerLayer = null;
        }
    }
}
