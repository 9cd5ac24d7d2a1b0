using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Calendar.Views;

/// <summary>The few helpers the drawn calendar controls share: theme brushes and text.</summary>
public static class CalendarDrawing
{
    /// <summary>
    /// The text colour the control inherits from its window, so drawn text matches the rest of
    /// the window in either theme.
    /// </summary>
    public static IBrush Foreground(Control control) => TextElement.GetForeground(control) ?? Brushes.Black;

    /// <summary>
    /// A theme brush looked up for the control's own theme variant, since drawn controls read
    /// their brushes on each render rather than through bindings. A missing key gives the
    /// fallback, and with no fallback the foreground, so nothing is drawn invisible.
    /// </summary>
    public static IBrush Brush(Control control, string key, IBrush? fallback)
    {
        if (control.TryFindResource(key, control.ActualThemeVariant, out var value))
        {
            if (value is IBrush brush) return brush;
            if (value is Color color) return new SolidColorBrush(color);
        }
        return fallback ?? Foreground(control);
    }

    public static FormattedText Text(string text, double size, IBrush? brush, FontWeight weight) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight), size, brush);
}
