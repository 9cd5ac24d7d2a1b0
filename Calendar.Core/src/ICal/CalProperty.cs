namespace Calendar.Core.ICal;

/// <summary>An iCalendar property line: name, optional parameters, and the raw value text.</summary>
public sealed class CalProperty
{
    public CalProperty(string name, string value, Dictionary<string, string>? parameters = null)
    {
        // Names are stored upper-case, so lookups by name must also use upper case.
        Name = name.ToUpperInvariant();
        Value = value;
        // A dictionary passed in by the caller is used as-is and keeps its own comparer, which may
        // not ignore case.
        Parameters = parameters ?? new(StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; }

    /// <summary>The raw, still-escaped value exactly as it appeared on the line.</summary>
    public string Value { get; set; }

    public Dictionary<string, string> Parameters { get; }

    public string? Param(string name) => Parameters.GetValueOrDefault(name);

    /// <summary>
    /// Value stays escaped so it is written back verbatim; Text is decoded on every read.
    /// </summary>
    public string Text => CalText.Unescape(Value);

    /// <summary>
    /// Copies the parameter dictionary so changes to the clone do not reach the original.
    /// </summary>
    public CalProperty Clone() => new(Name, Value, new(Parameters, StringComparer.OrdinalIgnoreCase));
}
