using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Calendar.Services;
using Calendar.Validation;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>
/// The calendar-list window, including row-level operations (toggle
/// visibility, set default, open per-calendar editor, delete).
/// </summary>
public partial class MainWindow : Window
{
    private MainWindowModel? Vm => DataContext as MainWindowModel;
    /// <summary>
    /// Reads the entry from the sender's DataContext, so handlers work for whichever row raised the
    /// event without keeping per-row state.
    /// </summary>
    private CalendarEntry? RowEntry(object? sender) =>
        (sender as Avalonia.Controls.Control)?.DataContext as CalendarEntry;

    /// <summary>Builds one calendar row: a checkbox with the calendar name and a context menu.</summary>
    private Control BuildCalendarRow()
    {
        var row = new Border();
        row.Classes.Add("calRow");
        // The tooltip names the owning account, telling apart calendars with the same name.
        row.Bind(ToolTip.TipProperty, new Binding("Account.DisplayName"));

        var menu = new ContextMenu();
        row.ContextMenu = menu;

        var info = new MenuItem { Header = "Get Info…" };
        info.Click += OnCalendarInfo;
        menu.Items.Add(info);

        var showOnly = new MenuItem { Header = "Show Only This Calendar" };
        showOnly.Click += OnCalendarShowOnly;
        menu.Items.Add(showOnly);

        var useDefault = new MenuItem { Header = "Use for New Events" };
        useDefault.Click += OnCalendarDefault;
        // Hidden while the row is already the default, so the menu never offers a no-op.
        useDefault.Bind(Visual.IsVisibleProperty, new Binding("IsNotDefault"));
        menu.Items.Add(useDefault);

        menu.Items.Add(new Separator());

        var delete = new MenuItem();
        // Bound rather than fixed so the label can vary per calendar.
        delete.Bind(MenuItem.HeaderProperty, new Binding("DeleteLabel"));
        delete.Click += OnCalendarDelete;
        menu.Items.Add(delete);

        var check = new CheckBox();
        check.Classes.Add("calendar");
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsShown"));
        check.Bind(CheckBox.BorderBrushProperty, new Binding("ColorBrush"));
        // The checkbox content is a TextBlock, so the accessible name is bound separately to the
        // same Name.
        check.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var label = new TextBlock
        {
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        check.Content = label;

        row.Child = check;
        return row;
    }

    private void OnToggleVisibility(object? sender, RoutedEventArgs e)
    {
        // Both the view model and the row's CalendarEntry are required; a click arriving before
        // DataContext is set, or from a control without an entry, is ignored.
        if (Vm is null || RowEntry(sender) is not { } entry) return;
        if (entry.IsDefault) return; // cannot hide the default calendar
        Vm.SetShown(entry.CalendarId, !entry.IsShown);
    }

    private void OnSetDefault(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || RowEntry(sender) is not { } entry) return;
        Vm.SetDefault(entry.CalendarId);
    }

    private void OnOpenCalendarEditor(object? sender, RoutedEventArgs e)
    {
        if (Vm?.App is not { } app || RowEntry(sender) is not { } entry) return;
        // Without a factory the editor cannot be built, so the click does nothing.
        if (VmFactory(Vm) is not { } factory) return;
        var host = new CalendarEditorHost(factory, app, entry.CalendarId);
        app.Navigator.Open(host);
    }

    /// <summary>Row context menu → Get Info… (calendar properties).</summary>
    private void OnCalendarInfo(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || RowEntry(sender) is not { } entry) return;
        OpenCalendarEditor(entry);
    }

    /// <summary>Row context menu → Show Only This Calendar (hides all other calendars).</summary>
    private void OnCalendarShowOnly(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || RowEntry(sender) is not { } entry) return;
        foreach (var calendar in Vm.Calendars)
        {
            // Only calendars whose state actually changes are updated, so calling this again on an
            // already isolated calendar makes no SetShown calls.
            bool show = calendar.CalendarId == entry.CalendarId;
            if (calendar.IsShown != show) Vm.SetShown(calendar.CalendarId, show);
        }
    }

    /// <summary>Row context menu → Use for New Events (marks this calendar as the default).</summary>
    private void OnCalendarDefault(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || RowEntry(sender) is not { } entry) return;
        Vm.SetDefault(entry.CalendarId);
    }
}
