using System.Windows;
using System.Windows.Media;

namespace RenroTix.Drive.App.Controls;

/// <summary>
/// Brand font stacks, listed in fallback order. Text with no glyph in the first font falls through
/// to the next.
/// </summary>
public static class BrandFonts
{
    /// <summary>
    /// Pack URI into the RenveDex assembly. The relative font paths below are resolved against it.
    /// </summary>
    private static readonly Uri Base = new("pack://application:,,,/RenveDex;component/");

    public static readonly FontFamily Body =
        new(Base, "./Assets/Fonts/#Inter, ./Assets/Fonts/#Noto Sans Arabic, Segoe UI");

    public static readonly FontFamily Display =
        new(Base, "./Assets/Fonts/#Inter Display, ./Assets/Fonts/#Inter, ./Assets/Fonts/#Noto Sans Arabic, Segoe UI");

    /// <summary>
    /// Puts both font stacks into the given dictionary under fixed keys, so styles can look them up
    /// by name.
    /// </summary>
    public static void Register(ResourceDictionary r)
    {
        r["BrandFont"] = Body;
        r["DisplayFont"] = Display;
    }
}
