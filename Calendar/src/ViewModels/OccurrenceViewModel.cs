/*
 * Shows one occurrence, or an unsaved draft when Occurrence is null, as drawn in the calendar
 * views. Its times, title and location are fixed when it is built; only the title and selection
 * can change. The brushes come from the calendar color, with the palette picked by the static
 * DarkTheme flag. Each brush is built fresh on every read. Changing IsSelected announces Fill,
 * TextBrush and SubtleBrush.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Calendar.Core;

namespace Calendar.ViewModels;

public sealed partial class OccurrenceViewModel : ObservableObject
{
    public Occurrence? Occurrence { get; }
    public CalendarViewModel Calendar { get; }
    public DateTime Start { get; }
    public DateTime End { get; }
    public bool IsAllDay { get; }
    public string Location { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Fill), nameof(TextBrush), nameof(SubtleBrush))]
    private bool _isSelected;

    /// <summary>
    /// One flag is shared by every instance, and setting it announces nothing.
    /// </summary>
    public static bool DarkTheme { get; set; }

    public OccurrenceViewModel(Occurrence? occurrence, CalendarViewModel calendar,
        DateTime start, DateTime end, bool allDay, string title, string location)
    {
        Occurrence = occurrence;
        Calendar = calendar;
        Start = start;
        End = end;
        IsAllDay = allDay;
        _title = title;
        Location = location;
    }

    /// <summary>
    /// A blank summary is shown as "New Event".
    /// </summary>
    public static OccurrenceViewModel From(Occurrence o, CalendarViewModel calendar)
        => new(o, calendar, o.Start, o.End, o.IsAllDay,
            string.IsNullOrWhiteSpace(o.Event.Summary) ? "New Event" : o.Event.Summary,
            o.Event.Location);

    public bool IsDraft => Occurrence == null;
    public bool IsReadOnly => Calendar.IsReadOnly;
    public bool IsRecurring => Occurrence?.IsRecurring ?? false;
    public bool IsFree => Occurrence?.Event.IsFree ?? false;
    /// <summary>
    /// Every draft shares the key "draft".
    /// </summary>
    public string Key => Occurrence?.Key ?? "draft";
    /// <summary>
    /// A timed event of exactly 24 hours, such as 10:00 to 10:00 the next day, counts as long.
    /// </summary>
    public bool IsLong => IsAllDay || End - Start >= TimeSpan.FromHours(24);

    public string TimeText => IsAllDay ? "All day" : Fmt.Time(Start) + " – " + Fmt.Time(End);

    public string Tooltip
    {
        get
        {
            var lines = new List<string> { Title, Fmt.Span(Start, End, IsAllDay) };
            if (!string.IsNullOrWhiteSpace(Location))
                lines.Add(Location);
            lines.Add(Calendar.Name);
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// In the dark theme the bar is moved 12% toward white.
    /// </summary>
    public IBrush Bar => new SolidColorBrush(DarkTheme ? Mix(Calendar.Color, Colors.White, 0.12) : Calendar.Color);

    public IBrush Fill
    {
        get
        {
            var color = Calendar.Color;
            // Selected items and drafts get a solid fill, darkened 10% in the dark theme.
            if (IsSelected || IsDraft)
                return new SolidColorBrush(DarkTheme ? Mix(color, Colors.Black, 0.10) : color);
            // Other items get a tint over the pane color: 8% for free events in either theme, and
            // 16% light or 34% dark for busy ones. A busy pure red over white in the light theme
            // gives G = B = round(255 - 255 × 0.16) = 214.
            var opacity = IsFree ? 0.08 : (DarkTheme ? 0.34 : 0.16);
            var backdrop = DarkTheme ? PaneDark : PaneLight;
            return new SolidColorBrush(Mix(backdrop, color, opacity));
        }
    }

    private static readonly Color PaneLight = Colors.White;
    private static readonly Color PaneDark = Color.Parse("#292929");

    /// <summary>
    /// White text on solid fills; otherwise the calendar color is moved 68% toward white in the
    /// dark theme, or halfway to black in the light theme.
    /// </summary>
    public IBrush TextBrush => IsSelected || IsDraft
        ? Brushes.White
        : new SolidColorBrush(DarkTheme ? Mix(Calendar.Color, Colors.White, 0.68)
            : Mix(Calendar.Color, Colors.Black, 0.5));

    public IBrush SubtleBrush => IsSelected || IsDraft
        ? new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF))
        : new SolidColorBrush(DarkTheme ? Mix(Calendar.Color, Colors.White, 0.50)
            : Mix(Calendar.Color, Colors.Black, 0.3));

    public IBrush Dot => new SolidColorBrush(Calendar.Color);

    /// <summary>
    /// Linear blend per channel: t = 0 gives a, and t = 1 gives b. Alpha is dropped, so the result
    /// is always opaque.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    public override string ToString() => Title + ", " + Fmt.Span(Start, End, IsAllDay);
}
