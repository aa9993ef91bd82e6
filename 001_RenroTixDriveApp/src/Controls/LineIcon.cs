using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenroTix.Drive.App.Controls;

/// <summary>
/// A line icon of the app: the 24×24 path of its kind from DesignIcon.Paths, stroked in its
/// Foreground and scaled to its size. A kind that has no path yet draws nothing but keeps its
/// place, so no layout moves when the art arrives.
/// </summary>
public sealed class LineIcon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(LineIcon),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// TextElement's Foreground, inherited as it is: an icon given no colour takes the text colour
    /// around it, as the icons placed in XAML buttons expect.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(LineIcon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>20 units square unless sized, the size Ui.Icon uses by default.</summary>
    protected override Size MeasureOverride(Size s)
        => new(double.IsNaN(Width) ? 20 : Width, double.IsNaN(Height) ? 20 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        if (!DesignIcon.Paths.TryGetValue(Kind ?? "", out var data)) return;
        dc.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        // The same round pen as DesignIcon, so both kinds of icon read as one set.
        dc.DrawGeometry(null, new Pen(Foreground, 1.8)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
        }, Geometry.Parse(data));
        dc.Pop();
    }
}
