/*
 * Draws a semi-transparent bitmap copy of a dragged element on another element's adorner layer and
 * keeps it centered on the cursor. The constructor renders the snapshot once. UpdatePosition only
 * moves a shared translate transform, and OnRender redraws the same frozen image at its logical
 * size.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SwitchBotWin.Views;

/// <summary>
/// ドラッグ中にマウスカーソルの位置に追従する半透明のプレビュー要素（アドーナー）を表示します。
/// </summary>
public class DragAdorner : Adorner
{
    /// <summary>
    /// Rendered once in the constructor and frozen, so later changes to the dragged element do not
    /// show in the preview.
    /// </summary>
    private readonly ImageSource _snapshot;
    private readonly Size _renderSize;
    private readonly TranslateTransform _transform;

    /// <summary>
    /// DragAdorner のインスタンスを初期化します。
    /// </summary>
    public DragAdorner(UIElement adornedElement, UIElement draggedElement, Point position)
        : base(adornedElement)
    {
        _renderSize = draggedElement.RenderSize;
        IsHitTestVisible = false;

        // 要素のビジュアルスナップショットを取得
        DpiScale dpi = VisualTreeHelper.GetDpi(draggedElement);
        // The pixel size scales with DPI and is truncated to whole pixels. A 200x40 element at
        // 150% scaling gives a 300x60 bitmap, which OnRender draws back into a 200x40 rect.
        int width = (int)(_renderSize.Width * dpi.DpiScaleX);
        int height = (int)(_renderSize.Height * dpi.DpiScaleY);

        RenderTargetBitmap bitmap = new RenderTargetBitmap(
            width,
            height,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(draggedElement);
        bitmap.Freeze();
        _snapshot = bitmap;

        // 初期座標をマウスの位置に中心寄せして設定
        _transform = new TranslateTransform(position.X - _renderSize.Width / 2, position.Y - _renderSize.Height / 2);
        RenderTransform = _transform;
        Opacity = 0.65;
    }

    /// <summary>
    /// アドーナーの位置を変更します。
    /// </summary>
    public void UpdatePosition(Point position)
    {
        _transform.X = position.X - _renderSize.Width / 2;
        _transform.Y = position.Y - _renderSize.Height / 2;
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        // 保存しておいたスナップショットを描画する
        Rect rect = new Rect(0, 0, _renderSize.Width, _renderSize.Height);
        drawingContext.DrawImage(_snapshot, rect);
    }
}
