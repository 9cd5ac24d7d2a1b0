/*
 * Builds the window's keyboard shortcuts, menus and tooltips from one table of shortcuts bound to
 * view-model commands. The primary modifier is Command on macOS and Control elsewhere. On macOS
 * the table becomes a native menu bar with one submenu per menu name. On other platforms each
 * entry becomes a window key binding instead. A find shortcut that focuses the search box is bound
 * on every platform, and toolbar tooltips show each button's shortcut text through TipText.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Calendar.Core;
using Calendar.ViewModels;

namespace Calendar.Views;

public partial class MainWindow : Window
{
    void SetUpShortcuts(MainWindowViewModel vm)
    {
        var primary = OperatingSystem.IsMacOS()
            ? KeyModifiers.Meta : KeyModifiers.Control;

        // This one table feeds both the macOS menu and the key bindings used elsewhere. GroupBy
        // keeps the order in which menu names first appear, so "File" comes before "View".
        Shortcut[] shortcuts = new[]
        {
            new Shortcut("File", "New Event",
                Key.N, primary, vm.NewEventCommand),
            new Shortcut("File", "New Calendar…",
                Key.N, primary | KeyModifiers.Shift, vm.NewCalendarCommand),
            new Shortcut("File", "New Calendar Subscription…",
                Key.L, primary | KeyModifiers.Shift, vm.AddSubscriptionCommand),
            new Shortcut("File", "Import…",
                Key.I, primary | KeyModifiers.Alt, vm.ImportCommand),
            new Shortcut("View", "Day", Key.D1, primary,
                new RelayAction(() => vm.ViewMode = CalendarViewMode.Day)),
            new Shortcut("View", "Week", Key.D2, primary,
                new RelayAction(() => vm.ViewMode = CalendarViewMode.Week)),
            new Shortcut("View", "Month", Key.D3, primary,
                new RelayAction(() => vm.ViewMode = CalendarViewMode.Month)),
            new Shortcut("View", "Year", Key.D4, primary,
                new RelayAction(() => vm.ViewMode = CalendarViewMode.Year)),
            new Shortcut("View", "Go to Today",
                Key.T, primary, vm.TodayCommand),
            new Shortcut("View", "Previous",
                Key.Left, primary, vm.PreviousCommand),
            new Shortcut("View", "Next",
                Key.Right, primary, vm.NextCommand),
            new Shortcut("View", "Refresh Calendars",
                Key.R, primary, vm.RefreshCommand),
            new Shortcut("View", "Show or Hide Calendar List",
                Key.B, primary | KeyModifiers.Shift, vm.ToggleNavCommand),
        };

        // Clearing first means a second call replaces the bindings instead of adding duplicates.
        KeyBindings.Clear();
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.F, primary),
            Command = new RelayAction(() =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }),
        });

        // On macOS the table's gestures are set only on menu items and are never added to
        // KeyBindings, so only the find binding is a window key binding there.
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the menu belongs in the native (Cocoa) menu bar.
            var bar = new NativeMenu();
            foreach (var group in shortcuts.GroupBy(s => s.Menu))
            {
                var sub = new NativeMenu();
                foreach (var s in group)
                {
                    sub.Add(new NativeMenuItem(s.Header)
                    {
                        Gesture = new KeyGesture(s.Key, s.Modifiers),
                        Command = s.Command,
                    });
                    // Separators are matched by exact header text, so renaming one of these
                    // headers silently drops its separator.
                    if (s.Header == "Import…" || s.Header == "Year" || s.Header == "Next")
                        sub.Add(new NativeMenuItemSeparator());
                }
                // "Add Account…" goes at the end of the File menu and has no gesture.
                if (group.Key == "File")
                    sub.Add(new NativeMenuItem("Add Account…")
                    {
                        Command = vm.AddAccountCommand,
                    });
                bar.Add(new NativeMenuItem(group.Key) { Menu = sub });
            }
            NativeMenu.SetMenu(this, bar);
        }
        else
            foreach (var s in shortcuts)
                KeyBindings.Add(new KeyBinding
                {
                    Gesture = new KeyGesture(s.Key, s.Modifiers),
                    Command = s.Command,
                });

        // Tooltips name the same shortcut.
        ToolTip.SetTip(NewEventButton, TipText("New event", Key.N, primary));
        // These keys repeat the table's values as literals, so a changed shortcut must be updated
        // here too.
        ToolTip.SetTip(RefreshButton, TipText("Refresh calendars", Key.R, primary));
        ToolTip.SetTip(TodayButton, TipText("Go to today", Key.T, primary));
        ToolTip.SetTip(PreviousButton, TipText("Previous", Key.Left, primary));
        ToolTip.SetTip(NextButton, TipText("Next", Key.Right, primary));
        ToolTip.SetTip(DayButton, TipText("Day", Key.D1, primary));
        ToolTip.SetTip(WeekButton, TipText("Week", Key.D2, primary));
        ToolTip.SetTip(MonthButton, TipText("Month", Key.D3, primary));
        ToolTip.SetTip(YearButton, TipText("Year", Key.D4, primary));
    }

    /// <summary>
    /// Appends the gesture, formatted with the "p" format, in parentheses after the header. For
    /// example, "Day" with D1 gives "Day (" plus that gesture text plus ")".
    /// </summary>
    internal static string TipText(string header, Key key, KeyModifiers mods) =>
        header + " (" + new KeyGesture(key, mods).ToString("p", null) + ")";
}
