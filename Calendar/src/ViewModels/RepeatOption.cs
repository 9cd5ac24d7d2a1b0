namespace Calendar.ViewModels;

/// <summary>An entry in the "Repeat" dropdown.</summary>
/// <param name="Kind">
/// The repeat frequency.
/// </param>
/// <param name="Label">
/// The display text for the dropdown entry.
/// </param>
public sealed record RepeatOption(RepeatKind Kind, string Label)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would list every property, so a dropdown
    /// without an item template shows only the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>An entry in the repeat "end" dropdown.</summary>
/// <param name="Kind">How the repetition ends.</param>
/// <param name="Label">The display text for the dropdown entry.</param>
public sealed record RepeatEndOption(RepeatEndKind Kind, string Label)
{
    /// <summary>
    /// Returns only the label so the dropdown shows display text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>An entry in the "Alert" dropdown.</summary>
/// <param name="Offset">
/// How long before the event the alert fires; <see langword="null"/> for no alert.
/// </param>
/// <param name="Label">The display text for the dropdown entry.</param>
public sealed record AlertOption(TimeSpan? Offset, string Label)
{
    /// <summary>
    /// The label is shown even when Offset is null.
    /// </summary>
    public override string ToString() => Label;
}
