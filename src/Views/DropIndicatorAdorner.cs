using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SwitchBotWin.Views;

/// <summary>
/// ドラッグ操作中のドロップ予定地に、視認しやすい直線（挿入線）を表示するアドーナー。
/// </summary>
public class DropIndicatorAdorner : Adorner
{
    private readonly Pen _pen;
    /// <summary>
    /// Both ends start at (-100,-100), above and to the left of the adorned area, so the line lies
    /// outside the visible region until UpdateLine is first called.
    /// </summary>
    private Point _startPoint = new Point(-100, -100);
    private Point _endPoint = new Point(-100, -100);

    /// <summary>
    /// DropIndicatorAdorner のインスタンスを初期化します。
    /// </summary>
    public DropIndicatorAdorner(UIElement adornedElement, Brush indicatorBrush)
        : base(adornedElement)
    {
        _pen = new Pen(indicatorBrush, 3.0);
        IsHitTestVisible = false;
    }

    /// <summary>
    /// 直線の座標を更新し、再描画をトリガーします。
    /// </summary>
    public void UpdateLine(Point start, Point end)
    {
        _startPoint = start;
        _endPoint = end;
        InvalidateVisual();
    }

    /// <summary>
    /// 直線を非表示にし、再描画をトリガーします。
    /// </summary>
    public void Hide()
    {
        _startPoint = new Point(-100, -100);
        _endPoint = new Point(-100, -100);
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        // 指定された座標に直線を描画
        drawingContext.DrawLine(_pen, _startPoint, _endPoint);
    }
}
