/*
 * Builds modal Avalonia dialogs with two jobs: editing a calendar's name, color and account, and
 * choosing which calendar receives events. Each public dialog gets a window from NewDialog and
 * fills a body panel. Layout then wraps that body under a title heading and above an OK/Cancel
 * button row, and the dialog awaits ShowDialog on the owner. The returned value is a local that
 * only the OK button's Click handler assigns, so any other way of closing yields null. CalendarRow
 * also serves as the item template in ChooseAsync, so each calendar shows its color dot, name and
 * account name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Calendar.Services;
using Calendar.ViewModels;
using RedCedar.UI;

namespace Calendar.Views;

internal static class CalendarInfoDialog
{
    /// <summary>Ask for a calendar's name and color (and, when there are several accounts, its account). Null when the user cancels.</summary>
    public static async Task<CalendarInfoResult?> ShowAsync(Window owner, string title, string name, string? color,
        IReadOnlyList<AccountViewModel>? accounts, AccountViewModel? account)
    {
        // Stays null unless OK succeeds, so Cancel, Escape or closing the window all report
        // cancellation the same way.
        CalendarInfoResult? result = null;
        var dialog = NewDialog(owner, title);

        var nameBox = new TextBox { Text = name, PlaceholderText = "Calendar name", MinWidth = DialogFit.ContentWidth(owner, 320) };
        // A null or unrecognised color falls back to the default, so the dialog starts with a
        // color already chosen.
        var chosen = Core.CalendarColors.Normalize(color) ?? Core.CalendarColors.Default;
        var swatches = new WrapPanel { Margin = new Thickness(-2, 0, 0, 0) };
        // Each swatch is kept with its hex string so UpdateRings can compare against chosen
        // without reading the brush back.
        var rings = new List<(Border Ring, string Hex)>();
        foreach (var (colorName, hex) in Core.CalendarColors.Palette)
        {
            var swatch = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(2),
                Margin = new Thickness(2), Padding = new Thickness(3), Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Ellipse { Fill = new SolidColorBrush(Color.Parse(hex)) },
            };
            ToolTip.SetTip(swatch, colorName);
            AutomationProperties.SetName(swatch, colorName);
            // Changes the captured chosen value, which the OK handler reads later, and then
            // redraws every ring.
            swatch.PointerPressed += delegate { chosen = hex; UpdateRings(); };
            rings.Add((swatch, hex));
            swatches.Children.Add(swatch);
        }

        void UpdateRings()
        {
            // The comparison ignores case, so "#AABBCC" matches "#aabbcc". The selected swatch's
            // border takes its own color, and the 3px padding leaves a gap between that ring and
            // the dot.
            foreach (var (ring, hex) in rings)
                ring.BorderBrush = string.Equals(hex, chosen, StringComparison.OrdinalIgnoreCase) ? new SolidColorBrush(Color.Parse(hex)) : Brushes.Transparent;
        }
        // Marks the starting color before the dialog is first shown.
        UpdateRings();

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Label("Name"));
        body.Children.Add(nameBox);
        body.Children.Add(Label("Color"));
        body.Children.Add(swatches);

        ComboBox? accountBox = null;
        // The picker appears only with two or more accounts. With zero or one account, the
        // result's account comes from the fallback in the OK handler.
        if (accounts != null && accounts.Count > 1)
        {
            accountBox = new ComboBox { ItemsSource = accounts, SelectedItem = account ?? accounts[0], MinWidth = DialogFit.ContentWidth(owner, 320) };
            body.Children.Add(Label("Account"));
            body.Children.Add(accountBox);
        }

        var ok = Button(title == "New Calendar" ? "Create" : "OK", accent: true);
        var cancel = Button("Cancel");
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += delegate
        {
            var trimmed = nameBox.Text?.Trim();
            // A blank or whitespace-only name keeps the dialog open and returns focus to the name
            // box.
            if (string.IsNullOrEmpty(trimmed)) { nameBox.Focus(); return; }
            // The account is taken from the combo selection first, then the passed account, then
            // the first in the list. It is null when none of these exists.
            result = new CalendarInfoResult(trimmed, chosen, accountBox?.SelectedItem as AccountViewModel ?? account ?? accounts?.FirstOrDefault());
            dialog.Close();
        };
        cancel.Click += delegate { dialog.Close(); };
        dialog.Content = Layout(title, body, ok, cancel);
        // Posting at Input priority runs focus and select-all after the window has opened, so
        // typing replaces the existing name.
        dialog.Opened += delegate { Avalonia.Threading.Dispatcher.UIThread.Post(() => { nameBox.Focus(); nameBox.SelectAll(); }, Avalonia.Threading.DispatcherPriority.Input); };

        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Ask the person which calendar an event should go in. Returns the chosen
    /// calendar, or null when they cancel or when there's nowhere to take the event.
    /// </summary>
    public static async Task<CalendarViewModel?> ChooseAsync(Window owner, string title, string message,
        IReadOnlyList<CalendarViewModel> calendars, CalendarViewModel? selected)
    {
        // With no calendars, only a message is shown and no picker dialog is built.
        if (calendars.Count == 0)
        {
            await MessageDialog.ShowAsync(owner, title, "There's no calendar that can take events. Make one first (File → New Calendar).", new[] { "OK" });
            return null;
        }

        CalendarViewModel? result = null;
        var dialog = NewDialog(owner, title);

        var box = new ComboBox
        {
            ItemsSource = calendars,
            SelectedItem = selected ?? calendars[0],
            MinWidth = DialogFit.ContentWidth(owner, 320),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<CalendarViewModel>((cal, _) => CalendarRow(cal!)),
        };

        var ok = Button("Import", accent: true);
        var cancel = Button("Cancel");
        ok.IsDefault = true;
        cancel.IsCancel = true;
        // The result is whatever the combo box holds, which is null only if no item is selected.
        ok.Click += delegate { result = box.SelectedItem as CalendarViewModel; dialog.Close(); };
        cancel.Click += delegate { dialog.Close(); };

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = DialogFit.ContentWidth(owner, 420) });
        body.Children.Add(box);

        dialog.Content = Layout(title, body, ok, cancel);
        // Focus starts on the Import button rather than the combo box.
        dialog.Opened += delegate { Avalonia.Threading.Dispatcher.UIThread.Post(() => ok.Focus(), Avalonia.Threading.DispatcherPriority.Input); };

        await dialog.ShowDialog(owner);
        return result;
    }

    public static Control CalendarRow(CalendarViewModel cal)
    {
        // The item template passes cal with the null-forgiving operator, so this guard gives an
        // empty row when no item is supplied.
        if (cal is null) return new TextBlock();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = cal.Brush, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = cal.Name, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = cal.Account.DisplayName, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Window NewDialog(Window owner, string title)
    {
        var d = new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 380, MaxWidth = 520, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon,
        };
        DialogFit.Apply(d, owner);
        return d;
    }

    /// <summary>
    /// The negative bottom margin pulls the label toward its control. With the body's spacing of
    /// 10, the gap below the label is 6 and the gap above it is 14.
    /// </summary>
    private static TextBlock Label(string text) => new TextBlock { Text = text, Classes = { "h2" }, Margin = new Thickness(0, 4, 0, -4) };

    private static Button Button(string text, bool accent = false)
    {
        var b = new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (accent) b.Classes.Add("accent");
        return b;
    }

    /// <summary>
    /// The buttons sit in a right-aligned WrapPanel, so they drop to a second line instead of
    /// clipping when the dialog is narrow.
    /// </summary>
    private static StackPanel Layout(string title, Control body, Button ok, Button cancel) => new StackPanel
    {
        Margin = new Thickness(24, 20, 24, 18), Spacing = 16,
        Children =
        {
            new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold },
            body,
            new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemSpacing = 8, LineSpacing = 8, Children = { ok, cancel } },
        },
    };
}
