/*
 * Draws one month as a fixed seven-column, six-row grid and turns pointer input into date events.
 * The styled properties feed Render directly: AffectsRender repaints when dates, highlights or
 * busy days change, and AffectsMeasure re-sizes when CellSize or ShowTitle change. Pointer
 * movement stores the date under the cursor in _hover, which Render reads to paint a hover disc.
 * Presses go through DateAt, which uses the same FirstCell and Top as Render, so hit-testing and
 * drawing agree on where each cell sits.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>A month as a strict 7 x 6 grid, drawn directly rather than built
/// from Borders, with rounded selection and today discs, outside days shown
/// muted rather than hidden, busy dots, and a pointer hand cue.</summary>
public sealed class MonthGrid : Control
{
    public static readonly StyledProperty<DateTime> MonthProperty =
        AvaloniaProperty.Register<MonthGrid, DateTime>(nameof(Month), DateTime.Today);

    public static readonly StyledProperty<DateTime> SelectedDateProperty =
        AvaloniaProperty.Register<MonthGrid, DateTime>(nameof(SelectedDate), DateTime.Today);

    public static readonly StyledProperty<DayOfWeek> FirstDayOfWeekProperty =
        AvaloniaProperty.Register<MonthGrid, DayOfWeek>(nameof(FirstDayOfWeek), DayOfWeek.Sunday);

    public static readonly StyledProperty<double> CellSizeProperty =
        AvaloniaProperty.Register<MonthGrid, double>(nameof(CellSize), 28);

    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<MonthGrid, bool>(nameof(ShowTitle));

    public static readonly StyledProperty<bool> ShowOutsideDaysProperty =
        AvaloniaProperty.Register<MonthGrid, bool>(nameof(ShowOutsideDays), true);

    public static readonly StyledProperty<IReadOnlySet<DateTime>?> BusyDaysProperty =
        AvaloniaProperty.Register<MonthGrid, IReadOnlySet<DateTime>?>(nameof(BusyDays), null);

    public static readonly StyledProperty<DateTime?> HighlightStartProperty =
        AvaloniaProperty.Register<MonthGrid, DateTime?>(nameof(HighlightStart), null);

    public static readonly StyledProperty<DateTime?> HighlightEndProperty =
        AvaloniaProperty.Register<MonthGrid, DateTime?>(nameof(HighlightEnd), null);

    static MonthGrid()
    {
        // None of these change the grid's size, so a repaint is enough.
        AffectsRender<MonthGrid>(MonthProperty, SelectedDateProperty, FirstDayOfWeekProperty, BusyDaysProperty, HighlightStartProperty, HighlightEndProperty, ShowOutsideDaysProperty);
        // Cell size and the title band set the desired size, so changing them triggers a new
        // measure as well as a layout pass.
        AffectsMeasure<MonthGrid>(CellSizeProperty, ShowTitleProperty);
    }

    public MonthGrid()
    {
        // Brushes are fetched by name on every Render, so a theme switch only needs a repaint to
        // pick up the new ones.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public DateTime Month
    {
        get => GetValue(MonthProperty);
        set => SetValue(MonthProperty, value);
    }

    public DateTime SelectedDate
    {
        get => GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public DayOfWeek FirstDayOfWeek
    {
        get => GetValue(FirstDayOfWeekProperty);
        set => SetValue(FirstDayOfWeekProperty, value);
    }

    public double CellSize
    {
        get => GetValue(CellSizeProperty);
        set => SetValue(CellSizeProperty, value);
    }

    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public bool ShowOutsideDays
    {
        get => GetValue(ShowOutsideDaysProperty);
        set => SetValue(ShowOutsideDaysProperty, value);
    }

    public IReadOnlySet<DateTime>? BusyDays
    {
        get => GetValue(BusyDaysProperty);
        set => SetValue(BusyDaysProperty, value);
    }

    public DateTime? HighlightStart
    {
        get => GetValue(HighlightStartProperty);
        set => SetValue(HighlightStartProperty, value);
    }

    public DateTime? HighlightEnd
    {
        get => GetValue(HighlightEndProperty);
        set => SetValue(HighlightEndProperty, value);
    }

    public event Action<DateTime>? DateClicked;

    /// <summary>Double-clicked a day.</summary>
    public event Action<DateTime>? DateActivated;

    /// <summary>Clicked the month title.</summary>
    public event Action<DateTime>? TitleClicked;

    private const double TitleHeight = 28;
    private const double WeekdayHeight = 22;

    /// <summary>
    /// Date under the pointer, or null when the pointer is not over a drawable cell.
    /// </summary>
    private DateTime? _hover;

    /// <summary>
    /// Vertical offset where the day rows begin. For example, with the title shown it is 28 + 22 =
    /// 50, and without the title it is 22.
    /// </summary>
    private double Top => (ShowTitle ? TitleHeight : 0) + WeekdayHeight;

    /// <summary>
    /// The size is fixed and ignores the available space. With the default CellSize of 28 and no
    /// title, the result is 196 wide by 22 + 168 = 190 high.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(7 * CellSize, Top + 6 * CellSize);

    /// <summary>
    /// Building the date from year and month drops the day and time of Month, so any date inside
    /// the month gives the same first cell.
    /// </summary>
    private DateTime FirstCell => new DateTime(Month.Year, Month.Month, 1).StartOfWeek(FirstDayOfWeek);

    /// <summary>
    /// Header rows, points left or right of the grid, and points below the sixth row all give null.
    /// For example, with CellSize 28 and Top 50, the point (60, 110) gives row 2 and column 2, so
    /// the date is FirstCell plus 16 days.
    /// </summary>
    private DateTime? DateAt(Point p)
    {
        if (p.Y < Top || p.X < 0 || p.X >= 7 * CellSize) return null;
        var row = (int)((p.Y - Top) / CellSize);
        var col = (int)(p.X / CellSize);
        // The row can only exceed 5 when the control is laid out taller than its measured size.
        if (row < 0 || row > 5) return null;
        var d = FirstCell.AddDays(row * 7 + col);
        // Outside days that are not drawn can't be hovered or clicked either, which keeps input
        // consistent with Render skipping them.
        if (!ShowOutsideDays && d.Month != Month.Month) return null;
        return d;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var d = DateAt(e.GetPosition(this));
        // The hover date is only updated when it changes, so moving within a single cell causes no
        // repaint.
        if (d != _hover) { _hover = d; InvalidateVisual(); }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Clearing the hover date here stops the hover disc from staying on screen after the
        // pointer leaves.
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        // This check uses TitleHeight rather than Top. A press on the weekday header therefore
        // reaches DateAt, which returns null, and the press stays unhandled.
        if (ShowTitle && p.Y < TitleHeight)
        {
            TitleClicked?.Invoke(Month);
            e.Handled = true;
            return;
        }
        if (DateAt(p) is { } d)
        {
            // The first press of a double click has already raised DateClicked, so a double click
            // raises DateClicked and then DateActivated.
            if (e.ClickCount >= 2) DateActivated?.Invoke(d);
            else DateClicked?.Invoke(d);
            e.Handled = true;
        }
    }

    public override void Render(DrawingContext context)
    {
        var cell = CellSize;
        var foreground = CalendarDrawing.Foreground(this);
        var subtle = CalendarDrawing.Brush(this, "SubtleForeground", null);
        var outside = CalendarDrawing.Brush(this, "OutsideForeground", null);
        var brand = CalendarDrawing.Brush(this, "BrandBrush", null);
        var today = DateTime.Today;

        // Filling the whole bounds, even with a transparent brush, makes the empty areas
        // hit-testable, so pointer events arrive over gaps and header space.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));

        if (ShowTitle)
        {
            // The month title uses the brand brush only when the shown month is the current month.
            var isCurrentMonth = Month.Year == today.Year && Month.Month == today.Month;
            var title = CalendarDrawing.Text(Month.MonthName(), 15, isCurrentMonth ? brand : foreground, FontWeight.SemiBold);
            context.DrawText(title, new Point(6, (TitleHeight - title.Height) / 2 - 2));
        }

        var top = ShowTitle ? TitleHeight : 0;
        for (var i = 0; i < 7; i++)
        {
            // Labels rotate starting from FirstDayOfWeek. With Monday (1) as the first day and i =
            // 6, the label is (1 + 6) % 7 = 0, which is Sunday.
            var day = (DayOfWeek)(((int)FirstDayOfWeek + i) % 7);
            var label = CalendarDrawing.Text(day.InitialDay(), 11, subtle, FontWeight.SemiBold);
            context.DrawText(label, new Point(i * cell + (cell - label.Width) / 2, top + (WeekdayHeight - label.Height) / 2));
        }

        var start = FirstCell;
        var highlightBrush = CalendarDrawing.Brush(this, "NavHover", null);
        if (HighlightStart is { } first && HighlightEnd is { } last)
        {
            // Only the overlapping stretch of each of the six week-rows.
            for (var row = 0; row < 6; row++)
            {
                var rowStart = start.AddDays(row * 7);
                // Each row clips the range to its own week, [rowStart, rowStart + 7). The end
                // bound is exclusive: with Start on column 1 and End on column 3, the pill covers
                // columns 1 and 2.
                var segStart = first > rowStart ? first : rowStart;
                var segEnd = last < rowStart.AddDays(7) ? last : rowStart.AddDays(7);
                if (segEnd <= segStart) continue;
                var startCol = (segStart - rowStart).Days;
                var endCol = (segEnd - rowStart).Days;
                // The pill is inset by 1 horizontally and 2 vertically. Its corner radius matches
                // the day discs, so the ends line up with them.
                context.DrawRectangle(highlightBrush, null, new Rect(startCol * cell + 1, Top + row * cell + 2, (endCol - startCol) * cell - 2, cell - 4), cell / 2 - 2, cell / 2 - 2);
            }
        }
        // There are 42 cells, six full weeks, which is enough for any month however its first day
        // falls.
        for (var i = 0; i < 42; i++)
        {
            var d = start.AddDays(i);
            var inMonth = d.Month == Month.Month;
            if (!inMonth && !ShowOutsideDays) continue;
            var col = i % 7;
            var row = i / 7;
            var center = new Point(col * cell + cell / 2, Top + row * cell + cell / 2);
            var radius = cell / 2 - 2;
            var fg = inMonth ? foreground : outside;
            var weight = FontWeight.Normal;

            // Today's disc takes precedence over the selected disc, and the selected disc over the
            // hover disc. The selected date is compared through .Date, so any time of day in
            // SelectedDate is ignored.
            if (d == today)
            {
                context.DrawEllipse(CalendarDrawing.Brush(this, "TodayBackground", null), null, center, radius, radius);
                fg = CalendarDrawing.Brush(this, "TodayForeground", null);
                weight = FontWeight.SemiBold;
            }
            else if (d == SelectedDate.Date)
            {
                context.DrawEllipse(CalendarDrawing.Brush(this, "NavSelected", null), null, center, radius, radius);
                fg = CalendarDrawing.Brush(this, "NavSelectedForeground", null);
                weight = FontWeight.SemiBold;
            }
            else if (d == _hover)
            {
                context.DrawEllipse(CalendarDrawing.Brush(this, "NavHover", null), null, center, radius, radius);
            }

            var text = CalendarDrawing.Text(d.Day.ToString(CultureInfo.CurrentCulture), 12, fg, weight);
            context.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));

            // The busy dot sits just below the number and is skipped for today and for outside
            // days. On the selected day it uses the selected foreground so it stays visible
            // against the disc.
            if (BusyDays?.Contains(d) == true && inMonth && d != today)
                context.DrawEllipse(d == SelectedDate.Date ? fg : brand, null, new Point(center.X, center.Y + radius - 3), 1.6, 1.6);
        }
    }
}
