using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RenroTix.Drive.App.Controls;

/// <summary>One of the three features the installer's brand panel shows: icon kind, colour, label.</summary>
public sealed record BrandFeature(string Kind, string Color, string Label);

/// <summary>
/// The installer's left-hand panel: a two-line message, the picture of the step, three features
/// and a caption. No picture is drawn yet: the scene's place is kept blank.
/// </summary>
public sealed class BrandPanel : Border
{
    private readonly TextBlock _line1 = Line("#0B1220"), _line2 = Line("#1D6CF0");
    private readonly Border _scene = new() { Height = 220, Margin = new Thickness(0, 28, 0, 28) };
    private readonly UniformGrid _features = new() { Columns = 3 };
    private readonly TextBlock _caption = new()
    {
        FontSize = 12.5, Foreground = Hex.B("#475569"), TextWrapping = TextWrapping.Wrap,
    };

    public BrandPanel()
    {
        Background = Hex.B("#F3F7FF");
        Padding = new Thickness(36, 48, 36, 32);
        var body = new DockPanel();
        DockPanel.SetDock(_caption, Dock.Bottom);
        body.Children.Add(_caption);
        var top = new StackPanel();
        top.Children.Add(_line1);
        top.Children.Add(_line2);
        top.Children.Add(_scene);
        top.Children.Add(_features);
        body.Children.Add(top);
        Child = body;
    }

    public void Show(string line1, string line2, string scene, BrandFeature a, BrandFeature b, BrandFeature c, string caption)
    {
        _line1.Text = line1;
        _line2.Text = line2;
        // The scene names the step's picture; until there is art for it, its place stays empty.
        _scene.Tag = scene;
        _caption.Text = caption;
        _features.Children.Clear();
        foreach (var f in new[] { a, b, c }) _features.Children.Add(Feature(f));
    }

    private static TextBlock Line(string color) => new()
    {
        FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Hex.B(color), TextWrapping = TextWrapping.Wrap,
    };

    private static StackPanel Feature(BrandFeature f)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = Brushes.White,
            BorderBrush = Hex.B("#E3EAF6"), BorderThickness = new Thickness(1),
            Child = new DesignIcon { Kind = f.Kind, Width = 22, Height = 22, Stroke = Hex.B(f.Color), Thickness = 2 },
        });
        panel.Children.Add(new TextBlock
        {
            Text = f.Label, FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0), Foreground = Hex.B("#0B1220"),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        });
        return panel;
    }
}
