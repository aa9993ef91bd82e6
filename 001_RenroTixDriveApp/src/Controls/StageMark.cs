/*
 * Draws a 16-pixel status marker for a stage, chosen by State. The marker is drawn on a 24-unit
 * grid scaled to the actual width, with its colours and shapes fixed in code.
 */
using System.Windows;
using System.Windows.Media;

namespace RenroTix.Drive.App.Controls;

public sealed class StageMark : FrameworkElement
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(int), typeof(StageMark),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0 = upcoming · 1 = running · 2 = done · 3 = stopped.</summary>
    public int State { get => (int)GetValue(StateProperty); set => SetValue(StateProperty, value); }

    /// <summary>
    /// The centre origin makes any render transform set on the marker pivot on its middle.
    /// </summary>
    public StageMark() { Width = Height = 16; FlowDirection = FlowDirection.LeftToRight; RenderTransformOrigin = new(0.5, 0.5); }

    protected override void OnRender(DrawingContext dc)
    {
        // One factor from the width is used on both axes so circles stay round. At the default 16
        // wide it is 16/24 ≈ 0.67.
        double sx = ActualWidth / 24;
        dc.PushTransform(new ScaleTransform(sx, sx));
        var c = new Point(12, 12);
        switch (State)
        {
            case 2: // done — filled ok-mark
                dc.DrawEllipse(Hex.B("#16A36B"), null, c, 10, 10);
                dc.DrawGeometry(null, new Pen(Brushes.White, 2.6)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
                }, Geometry.Parse("M7.5 12.3l3 3 6-6.3"));
                break;
            // The arc runs from the top (12,3) clockwise to the right (21,12), over the same
            // radius-9 ring.
            case 1: // running — a quarter arc over a faint ring
                dc.DrawEllipse(null, new Pen(Hex.B("#D3E1F8"), 3), c, 9, 9);
                dc.DrawGeometry(null, new Pen(Hex.B("#1D6CF0"), 3)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                }, Geometry.Parse("M12 3a9 9 0 0 1 9 9"));
                break;
            case 3: // stopped
                dc.DrawEllipse(Hex.B("#DC2626"), null, c, 10, 10);
                dc.DrawGeometry(null, new Pen(Brushes.White, 2.6)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                }, Geometry.Parse("M8.5 8.5l7 7M15.5 8.5l-7 7"));
                break;
            // Also taken by any State outside 1 to 3.
            default: // upcoming
                dc.DrawEllipse(null, new Pen(Hex.B("#C5D0DF"), 2.5), c, 9, 9);
                break;
        }
        dc.Pop();
    }
}
