/*
 * Keeps a mutable, case-insensitive table of named colours for the WPF UI and hands out frozen
 * brushes built from it.
 */
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace WorkstationAccessClient;

/// <summary>
/// Named colour palette for the UI. Unknown names fall back to "primary";
/// entries can be overridden at runtime with <see cref="SetColor"/>.
/// </summary>
public static class UiColor
{
    /// <summary>
    /// Built once with FromHex, so an unparsable literal would become transparent instead of
    /// throwing.
    /// </summary>
    private static readonly Dictionary<string, Color> Palette =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["primary"] = FromHex("#2563EB"),
            ["secondary"] = FromHex("#64748B"),
            ["accent"] = FromHex("#38BDF8"),
            ["success"] = FromHex("#34D399"),
            ["successdeep"] = FromHex("#047857"),
            ["warning"] = FromHex("#FBBF24"),
            ["danger"] = FromHex("#FB7185"),
            ["bg"] = FromHex("#080E1B"),
            ["surface"] = FromHex("#142239"),
            ["surfacealt"] = FromHex("#1B2B46"),
            ["border"] = FromHex("#263A58"),
            ["inset"] = FromHex("#0D1829"),
            ["ink"] = FromHex("#081221"),
            ["text"] = FromHex("#F1F5FF"),
            ["muted"] = FromHex("#91A4C2"),
        };

    public static Color Get(string name)
    {
        // Any unknown name, such as "Primary2", returns the "primary" colour.
        return Palette.TryGetValue(name, out Color value) ? value : Palette["primary"];
    }

    public static SolidColorBrush Brush(string name)
    {
        var brush = new SolidColorBrush(Get(name));
        // Frozen brushes cannot be changed and can be used from any thread, so a later SetColor
        // does not affect brushes already handed out.
        brush.Freeze();
        return brush;
    }

    public static SolidColorBrush Tint(string name, byte alpha)
    {
        Color c = Get(name);
        // Keeps the colour's RGB and replaces its alpha: Tint("danger", 64) gives the same red at
        // about 25% opacity.
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    public static void SetColor(string name, string hexOrName)
    {
        // An unparsable value keeps the current entry; for a new name, Get falls back, so
        // "primary" is stored under that name.
        Palette[name] = TryParse(hexOrName) ?? Get(name);
    }

    private static Color FromHex(string hex)
    {
        return TryParse(hex) ?? Colors.Transparent;
    }

    private static Color? TryParse(string value)
    {
        try
        {
            // ColorConverter accepts "#RRGGBB", "#AARRGGBB" and WPF colour names; anything else
            // throws and becomes null.
            return (Color?)System.Windows.Media.ColorConverter.ConvertFromString(value);
        }
        catch
        {
            return null;
        }
    }
}
