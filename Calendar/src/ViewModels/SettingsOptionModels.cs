/*
 * Small records that pair a settings value with its display label, each overriding ToString to
 * return only the label instead of the record's generated member listing.
 */
using Calendar.Core;

namespace Calendar.ViewModels;

public sealed record IntervalOption(int Minutes, string Label)
{
    public override string ToString() => Label;
}

public sealed record WeekStartOption(WeekStartSetting Value, string Label)
{
    public override string ToString() => Label;
}

public sealed record HourOption(int Hour, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Minutes is nullable, so an option can carry no minute value at all.
/// </summary>
public sealed record AlertDefaultOption(int? Minutes, string Label)
{
    public override string ToString() => Label;
}
