using System.Text;

namespace Calendar.Core.ICal;

/// <summary>
/// Writes components as iCalendar text (RFC 5545): CRLF line ends, lines folded at 75 octets.
/// </summary>
public static class CalWriter
{
    public static string Write(CalComponent component)
    {
        var sb = new StringBuilder();
        Write(sb, component);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, CalComponent component)
    {
        Line(sb, "BEGIN:" + component.Name);
        foreach (var property in component.Properties)
        {
            var line = new StringBuilder(property.Name);
            foreach (var (name, value) in property.Parameters)
            {
                line.Append(';').Append(name).Append('=').Append(Quote(value ?? ""));
            }
            // The value is already escaped: it is written exactly as it was read or set.
            Line(sb, line.Append(':').Append(property.Value).ToString());
        }
        foreach (var child in component.Children)
        {
            Write(sb, child);
        }
        Line(sb, "END:" + component.Name);
    }

    /// <summary>
    /// A parameter value holding a separator must be quoted. One that already has quotes is a list
    /// of quoted values as it was read, so it goes out unchanged.
    /// </summary>
    private static string Quote(string value)
        => value.IndexOfAny([':', ';', ',']) >= 0 && !value.Contains('"') ? '"' + value + '"' : value;

    /// <summary>
    /// Folds at 75 octets, counting the leading space of each continuation, and never inside a
    /// UTF-8 sequence or a surrogate pair, which readers would otherwise receive broken.
    /// </summary>
    private static void Line(StringBuilder sb, string line)
    {
        var octets = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var width = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            var size = Encoding.UTF8.GetByteCount(line.AsSpan(i, width));
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(line, i, width);
            octets += size;
            i += width - 1;
        }
        sb.Append("\r\n");
    }
}
