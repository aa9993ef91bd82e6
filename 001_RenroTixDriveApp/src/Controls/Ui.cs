/*
 * Builds WPF elements in code for the app's pages: bilingual text chosen by L.IsRtl, brushes and
 * styles looked up from application resources, icon tiles, button contents and activity rows. The
 * small builders feed the larger ones. Icon feeds Tile and ButtonContent, Nav reuses ButtonContent
 * and then rebinds its colours to the enclosing RadioButton, and ActivityRow combines Tile, Text
 * and the TrayPopupWindow helpers into a three-column grid. Resource lookups go through
 * Application.Current, so these helpers need a running application with the named keys loaded,
 * because FindResource throws when a key is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using Binding = System.Windows.Data.Binding;

namespace RenroTix.Drive.App.Controls;

public static class Ui
{
    public static string T(string en, string ar) => L.IsRtl ? ar : en;
    /// <summary>
    /// In right-to-left mode a non-empty string is wrapped in U+202A and U+202C (left-to-right
    /// embedding and pop), so paths and numbers keep their order inside Arabic text. An empty
    /// string comes back unchanged, with no stray marks.
    /// </summary>
    public static string Ltr(string s) => L.IsRtl && s.Length > 0 ? "\u202A" + s + "\u202C" : s;
    /// <summary>
    /// The cast throws if the resource under this key is not a Brush.
    /// </summary>
    public static Brush Brush(string key) => (Brush)System.Windows.Application.Current.FindResource(key);

    public static LineIcon Icon(string kind, string color = "Primary", double size = 20) => new()
    {
        Kind = kind, Width = size, Height = size, Foreground = Brush(color),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The inner icon is 52% of the tile, so the default 44 gives an icon of 22.88 and a compact 32
    /// gives 16.64.
    /// </summary>
    public static Border Tile(string kind, string color = "Primary", string soft = "PrimarySoft", double size = 44) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(10), Background = Brush(soft),
        VerticalAlignment = VerticalAlignment.Center,
        Child = Icon(kind, color, size * 0.52)
    };

    public static TextBlock Text(string text, string style = "Small") => new() { Text = text, Style = (Style)System.Windows.Application.Current.FindResource(style) };

    public static StackPanel ButtonContent(string kind, string text, string color = "Text", bool after = false)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var icon = Icon(kind, color, 17);
        // The gap always sits on the side that faces the label: 10 on the left when the icon comes
        // after the text, and 9 on the right when it comes before.
        icon.Margin = after ? new Thickness(10, 0, 0, 0) : new Thickness(0, 0, 9, 0);
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(color) };
        if (after) { panel.Children.Add(label); panel.Children.Add(icon); } else { panel.Children.Add(icon); panel.Children.Add(label); }
        return panel;
    }

    /// <summary>Sidebar item content: icon + bilingual label that follows the themed parent
    /// RadioButton's Foreground via a binding, so hover/checked/active states recolour it too.</summary>
    public static StackPanel Nav(string kind, string text)
    {
        // The TextSecondary colour applies only until the bindings below replace each child's
        // Foreground.
        var panel = ButtonContent(kind, text, "TextSecondary");
        foreach (var child in panel.Children)
            if (child is FrameworkElement fe)
                fe.SetBinding(child is LineIcon ? LineIcon.ForegroundProperty : TextBlock.ForegroundProperty,
                    new Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
        return panel;
    }

    /// <summary>Dark-rail nav item: the icon follows the parent RadioButton's BorderBrush and the
    /// label its Foreground, so the item's states recolour both.</summary>
    public static StackPanel NavDark(string kind, string text)
    {
        // This helper binds to property p of the nearest ancestor RadioButton and is shared by the
        // icon and the label.
        static System.Windows.Data.Binding up(string p) => new(p) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var icon = new LineIcon { Kind = kind, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        // The icon tracks BorderBrush rather than Foreground, so the RadioButton template can
        // colour the icon and the label independently.
        icon.SetBinding(LineIcon.ForegroundProperty, up("BorderBrush"));
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        label.SetBinding(TextBlock.ForegroundProperty, up("Foreground"));
        panel.Children.Add(icon);
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>Splits a formatted size ("1.86 TB") into (number, unit) for the hero typography.</summary>
    public static (string Num, string Unit) SizeParts(long b)
    {
        // Any U+200E marks at either end are stripped so the split works on plain text.
        var s = SyncEngine.FormatSize(b).Trim('\u200E');
        // The split uses the last space: "1.86 TB" gives ("1.86", "TB"), and a string with no
        // space comes back whole with an empty unit.
        var i = s.LastIndexOf(' ');
        return i >= 0 ? (s[..i], s[(i + 1)..]) : (s, "");
    }

    /// <summary>Initials from the first two words of a display name.</summary>
    public static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A name with no words returns "HG". Otherwise the first letters of up to two words are
        // upper-cased, so "ada lovelace" gives "AL" and "ada" gives "A".
        return parts.Length == 0 ? "HG" : string.Concat(parts.Take(2).Select(w => w[0])).ToUpperInvariant();
    }

    /// <summary>file vs image for the icon tile by extension.</summary>
    public static string FileKind(string path)
    {
        // GetExtension includes the dot, and lower-casing lets ".PNG" match. A path with no
        // extension yields "" and so gives "file".
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" ? "image" : "file";
    }

    /// <summary>An activity row: icon tile · title + meta · trailing action/time (conflicts get a Review button).</summary>
    public static Border ActivityRow(DateTimeOffset at, string kind, string path, string? detail, SpaceInfo space, bool compact = false)
    {
        // Kinds outside the listed ones, "deleted" among them, get the neutral
        // TextSecondary/Subtle pair.
        var (color, soft) = kind is "conflict" or "error" ? ("Warning", "WarningSoft")
            : kind is "uploaded" or "restored" ? ("Success", "SuccessSoft")
            : kind is "downloaded" ? ("Primary", "PrimarySoft")
            : ("TextSecondary", "Subtle");
        // Unrecognised kinds fall back to an image or file glyph chosen by the path's extension.
        var icon = kind switch { "uploaded" => "check", "downloaded" => "download", "conflict" or "error" => "warning", "deleted" => "trash", "restored" => "history", _ => FileKind(path) };
        var grid = new Grid();
        // The columns are the tile (auto width), the text (takes the remaining width so it can
        // trim) and the trailing element (auto width).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tile = Tile(icon, color, soft, compact ? 32 : 40);
        tile.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(tile);
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // Only the file name is shown, forced left-to-right and left-aligned even in the Arabic
        // layout, with an ellipsis when it is too long.
        col.Children.Add(new TextBlock { Text = System.IO.Path.GetFileName(path), FontSize = compact ? 13 : 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        // A compact row shows the kind and the relative time. A full row shows the kind, the space
        // label and " / detail" when a detail is present.
        var meta = Text(Windows.TrayPopupWindow.KindText(kind) + " · " + (compact ? Windows.TrayPopupWindow.Ago(at) : space.Label + (string.IsNullOrEmpty(detail) ? "" : " / " + detail)), "Small");
        meta.TextWrapping = TextWrapping.NoWrap;
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.Margin = new Thickness(0, 3, 0, 0);
        // For errors, detail replaces the meta text; a null or empty detail keeps the text already
        // built.
        if (kind is "conflict" or "error") { meta.Foreground = Brush("Warning"); meta.Text = kind == "conflict" ? T("Sync conflict · Both versions kept", "تعارض مزامنة · تم الاحتفاظ بالنسختين") : (string.IsNullOrEmpty(detail) ? meta.Text : detail); }
        col.Children.Add(meta);
        Grid.SetColumn(col, 1);
        grid.Children.Add(col);
        FrameworkElement trailing;
        // The checks run in order: conflicts and errors get a Review button that opens the
        // versions window, compact rows in a space that Manages and CanShare get a share button,
        // and every other row shows the relative time.
        if (kind is "conflict" or "error")
        {
            var review = new Button { Content = T("Review", "مراجعة"), Style = (Style)System.Windows.Application.Current.FindResource("BtnGhost"), VerticalAlignment = VerticalAlignment.Center };
            review.Click += (_, _) => new Windows.VersionsWindow(space, path).Show();
            trailing = review;
        }
        else if (compact && space.Manages && space.CanShare)
        {
            var share = new Button { Content = Icon("link", "Primary", 17), Style = (Style)System.Windows.Application.Current.FindResource("BtnIcon"), ToolTip = T("Share link", "مشاركة الرابط"), VerticalAlignment = VerticalAlignment.Center };
            // The owner is the window active at click time, or null when no window is active.
            share.Click += (_, _) => new Windows.ShareWindow(space, path) { Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) }.Show();
            trailing = share;
        }
        else
        {
            trailing = new TextBlock { Text = Windows.TrayPopupWindow.Ago(at), Style = (Style)System.Windows.Application.Current.FindResource("Small"), VerticalAlignment = VerticalAlignment.Center };
        }
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        // A one-pixel bottom border separates stacked rows. Compact rows drop the horizontal
        // padding and use 6 vertical padding instead of 9.
        return new Border { Padding = new Thickness(compact ? 0 : 16, compact ? 6 : 9, compact ? 0 : 16, compact ? 6 : 9), BorderBrush = Brush("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
    }
}
