/*
 * Supplies the calendar colour palette, a wrap-around pick by index, and a normalizer that turns
 * colour text into upper-case #RRGGBB or null.
 */
namespace Calendar.Core;

/// <summary>
/// Calendar colours. Stored as upper-case #RRGGBB.
/// </summary>
public static class CalendarColors
{
    /// <summary>The named colours on offer.</summary>
    public static IReadOnlyList<(string Name, string Hex)> Palette { get; } =
    [
        ("Blue", "#0F6CBD"),
        ("Teal", "#038387"),
        ("Green", "#107C10"),
        ("Yellow", "#C19C00"),
        ("Orange", "#CA5010"),
        ("Red", "#D13438"),
        ("Pink", "#C239B3"),
        ("Purple", "#8764B8"),
        ("Brown", "#8E562E"),
        ("Graphite", "#69797E")
    ];

    public const string Default = "#0F6CBD";

    /// <summary>
    /// The double modulo keeps negative indexes in range: with 10 colours, i = -1 gives ((-1 % 10)
    /// + 10) % 10 = 9 (Graphite), and i = 12 gives 2 (Green).
    /// </summary>
    public static string ForIndex(int i) => Palette[((i % Palette.Count) + Palette.Count) % Palette.Count].Hex;

    /// <summary>Returns null when the value is not a recognisable colour.</summary>
    public static string? Normalize(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }
        var s = color.Trim();
        if (!s.StartsWith('#'))
        {
            return null;
        }
        var hex = s[1..];
        if (!hex.All(Uri.IsHexDigit))
        {
            return null;
        }
        // Three digits are each doubled, so "#a1f" becomes "#AA11FF", and eight digits keep the
        // first six. Any other length gives null, including a bare "#".
        return hex.Length switch
        {
            3 => "#" + string.Concat(hex.Select(ch => $"{ch}{ch}")).ToUpperInvariant(),
            6 => "#" + hex.ToUpperInvariant(),
            8 => "#" + hex[..6].ToUpperInvariant(), // drop alpha
            _ => null,
        };
    }
}
