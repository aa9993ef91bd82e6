/*
 * Draws line icons scaled from a 24-unit design grid, plus a helper that turns hex colour strings
 * into frozen brushes. Each icon's outline is SVG-style path text held in Paths, partly assembled
 * from the circle and rounded-rectangle builders C and R. On render, DesignIcon parses the text
 * for its Kind once, caches the frozen geometry in a static map shared by all instances, and
 * strokes it through a transform that scales it to the element's size and optionally flips it.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace RenroTix.Drive.App.Controls;

public static class Hex
{
    /// <summary>
    /// Parses any colour text ColorConverter accepts; freezing makes the brush read-only, so it can
    /// be shared.
    /// </summary>
    public static SolidColorBrush B(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}

public sealed class DesignIcon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(DesignIcon),
        new FrameworkPropertyMetadata("folder", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(DesignIcon),
        new FrameworkPropertyMetadata(Brushes.SlateGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(DesignIcon),
        new FrameworkPropertyMetadata(1.8, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    // ── The One Visual Language, as 24×24 path data ──
    public static readonly Dictionary<string, string> Paths = new()
    {
        ["folder"] = Folder,
        ["cloud"] = "M7 18.5h10.2a4.3 4.3 0 0 0 .6-8.56A6 6 0 0 0 6.3 9.2 4.7 4.7 0 0 0 7 18.5z",
        ["share"] = C(18, 5.5, 2.6) + C(6, 12, 2.6) + C(18, 18.5, 2.6) + "M8.3 10.8l7.4-4M8.3 13.2l7.4 4",
        ["close"] = "M6 6l12 12M18 6L6 18",
        ["info"] = C(12, 12, 9) + "M12 11v5.5 M12 7.8 v0.05",
        ["next"] = "M5 12h14M13 6l6 6-6 6",
        ["back"] = "M19 12H5M11 6l-6 6 6 6",
        ["lock"] = R(5, 10.5, 14, 10, 2.5) + "M8 10.5V8a4 4 0 0 1 8 0v2.5",
        ["ban"] = C(12, 12, 8.5) + "M6 6l12 12",
        ["sliders"] = "M4 7h10M18 7h2M4 17h2M10 17h10" + C(16, 7, 2.2) + C(8, 17, 2.2),
        ["tick"] = "M5 12.5l4.5 4.5L19 7.5",
        ["sync"] = "M20 11a8 8 0 0 0-14.3-4.9L4 8 M4 4v4h4 M4 13a8 8 0 0 0 14.3 4.9L20 16 M20 20v-4h-4",
        ["power"] = "M12 3.5v8 M7.1 6.6a7.5 7.5 0 1 0 9.8 0",
        ["folder-open"] = Folder + "M3.5 11h17",
        ["download"] = "M12 4v11M7 10.5l5 5 5-5M5 20h14",
        ["user"] = C(12, 8, 3.6) + "M5 20a7 7 0 0 1 14 0",
        ["check-circle"] = C(12, 12, 8.5) + "M8 12.3l2.8 2.8L16.2 9.5",
        ["folder-check"] = Folder + "M9 13.6l2.2 2.2 4-4",
        ["sign-in"] = "M14 4h3.5A2.5 2.5 0 0 1 20 6.5v11a2.5 2.5 0 0 1-2.5 2.5H14 M4 12h11M11 8l4 4-4 4",
        ["image"] = R(3.5, 4.5, 17, 15, 3) + C(15.5, 9.5, 1.8) + "M4 17l5-5.5 4 4 2.5-2.5L20 17.5",
        ["globe"] = C(12, 12, 9) + "M3 12h18M12 3c2.6 2.8 3.9 5.8 3.9 9s-1.3 6.2-3.9 9M12 3C9.4 5.8 8.1 8.8 8.1 12s1.3 6.2 3.9 9",
        ["mail"] = R(3, 5, 18, 14, 2.5) + "M4 7l8 6 8-6",
        ["eye"] = "M2.5 12S6 5.5 12 5.5 21.5 12 21.5 12 18 18.5 12 18.5 2.5 12 2.5 12z" + C(12, 12, 3),
        ["eye-off"] = "M3 3l18 18 M10.6 5.6A9.6 9.6 0 0 1 12 5.5c6 0 9.5 6.5 9.5 6.5a16 16 0 0 1-3 3.8"
            + "M6.5 6.9C3.9 8.6 2.5 12 2.5 12s3.5 6.5 9.5 6.5a9 9 0 0 0 4.2-1 M9.9 9.9a3 3 0 0 0 4.2 4.2",
        ["shield-check"] = "M12 3l7.5 3v5.6c0 4.6-3.2 8.2-7.5 9.4-4.3-1.2-7.5-4.8-7.5-9.4V6z M8.8 12.2l2.2 2.2 4.2-4.4",
        ["key"] = C(8, 15, 4.5) + "M11.2 11.8L20 3M16.5 6.5l2.5 2.5M14 9l2 2",
        ["person"] = C(12, 8, 4) + "M4.5 20.5c1.2-4 4-5.8 7.5-5.8s6.3 1.8 7.5 5.8",
    };

    /// <summary>
    /// The trailing space keeps the next token apart when more path text is appended, as in
    /// folder-open.
    /// </summary>
    private const string Folder = "M3 7.5A2.5 2.5 0 0 1 5.5 5h3.6l2 2.2h7.4A2.5 2.5 0 0 1 21 9.7v7.8a2.5 2.5 0 0 1-2.5 2.5h-13A2.5 2.5 0 0 1 3 17.5z ";

    /// <summary>
    /// Builds a full circle from two half-circle arcs: move to the left point, arc 2r right, then
    /// arc back. C(12,12,9) gives "M3,12 a9,9 0 1 0 18,0 a9,9 0 1 0 -18,0". Invariant formatting
    /// keeps '.' as the decimal mark, so Geometry.Parse reads it under any culture.
    /// </summary>
    private static string C(double cx, double cy, double r) => FormattableString.Invariant(
        $"M{cx - r},{cy} a{r},{r} 0 1 0 {2 * r},0 a{r},{r} 0 1 0 {-2 * r},0 ");

    /// <summary>
    /// Traces a rounded rectangle clockwise from the end of the top-left corner, using relative
    /// moves. R(5,10.5,14,10,2.5) starts at 7.5,10.5, runs h9, arcs, v5, arcs, h-9 and so on back
    /// to the start.
    /// </summary>
    private static string R(double x, double y, double w, double h, double rx) => FormattableString.Invariant(
        $"M{x + rx},{y} h{w - 2 * rx} a{rx},{rx} 0 0 1 {rx},{rx} v{h - 2 * rx} a{rx},{rx} 0 0 1 {-rx},{rx} h{-(w - 2 * rx)} a{rx},{rx} 0 0 1 {-rx},{-rx} v{-(h - 2 * rx)} a{rx},{rx} 0 0 1 {rx},{-rx} z ");

    /// <summary>
    /// Keyed by Kind text. An unknown Kind is stored with the folder geometry, so later lookups
    /// skip parsing.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Cache = new();

    /// <summary>
    /// With a fixed left-to-right flow, flipping comes only from Mirror in OnRender.
    /// </summary>
    public DesignIcon() { FlowDirection = FlowDirection.LeftToRight; SnapsToDevicePixels = false; }

    /// <summary>
    /// Ignores the space offered: an explicit Width or Height wins, otherwise each side is 24.
    /// </summary>
    protected override Size MeasureOverride(Size s)
        => new(double.IsNaN(Width) ? 24 : Width, double.IsNaN(Height) ? 24 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        if (!Cache.TryGetValue(Kind, out var g))
        {
            g = Geometry.Parse(Paths.GetValueOrDefault(Kind, Paths["folder"]));
            g.Freeze();
            Cache[Kind] = g;
        }
        // Scale factors that fit the 24-unit grid to the arranged size; a 48×48 icon gets 2 on
        // each axis.
        double sx = ActualWidth / 24, sy = ActualHeight / 24;
        bool flip = Mirror && L.IsRtl;
        // When flipped, x maps to ActualWidth - sx·x. At width 48, design x = 5 lands at 38.
        dc.PushTransform(new MatrixTransform(flip ? -sx : sx, 0, 0, sy, flip ? ActualWidth : 0, 0));
        var pen = new Pen(Stroke, Thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // A null brush means the outline is only stroked, never filled.
        dc.DrawGeometry(null, pen, g);
        dc.Pop();
    }

    /// <summary>
    /// Being a plain property, not a dependency property, a change shows only at the next render.
    /// </summary>
    public bool Mirror { get; set; }
}
