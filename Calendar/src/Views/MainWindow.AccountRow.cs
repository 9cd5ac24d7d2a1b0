/*
 * Builds one account's row entirely in code, with every binding using a relative path that
 * resolves against the row's inherited data context. The header carries the name, sync and error
 * indicators, a tooltip and a context menu whose items route to the window's handlers. The
 * calendars below come from the bound Calendars collection, each rendered by BuildCalendarItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>
/// Each account gets its own stacked row that is a peer of every other account. The row shows the
/// account's name and status on one line, with its calendars listed below.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new control tree on each call, so it can serve as a per-item template body.
    /// </summary>
    private Control BuildAccountRow()
    {
        var row = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 6),
        };
        // Hiding the outer panel hides the header and the calendar list together.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        // The transparent background makes the whole header hit-testable, so hover and right-click
        // work over empty space, not only over the text.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 10, 8, 4),
            Background = Brushes.Transparent,
        };
        header.Bind(ToolTip.TipProperty, new Binding("Error"));

        var menu = new ContextMenu();
        header.ContextMenu = menu;

        var newCalendar = new MenuItem { Header = "New Calendar…" };
        newCalendar.Click += OnAccountNewCalendar;
        newCalendar.Bind(Visual.IsVisibleProperty, new Binding("Account.CanCreateCalendars"));
        menu.Items.Add(newCalendar);

        var accountSettings = new MenuItem { Header = "Account Settings…" };
        accountSettings.Click += OnAccountSettings;
        // The "!" path negates IsLocal, so local accounts never show this item.
        accountSettings.Bind(Visual.IsVisibleProperty, new Binding("!IsLocal"));
        menu.Items.Add(accountSettings);

        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // A resource observable keeps the colour in step with theme changes.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("SubtleForeground"));
        header.Children.Add(name);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        // The status icons take an Auto column, leaving the star column's remaining width to the
        // name, which trims with an ellipsis.
        Grid.SetColumn(status, 1);
        header.Children.Add(status);

        var syncing = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 24,
            MinWidth = 24,
            Height = 3,
            MinHeight = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        syncing.Bind(Visual.IsVisibleProperty, new Binding("IsSyncing"));
        status.Children.Add(syncing);

        var error = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(Icons.Warning),
        };
        error.Classes.Add("icon");
        error.Classes.Add("tiny");
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        error.Bind(Shape.StrokeProperty, error.GetResourceObservable("ErrorForeground"));
        status.Children.Add(error);

        row.Children.Add(header);

        // The template ignores its arguments; each calendar's own view model becomes the data
        // context of the control it builds.
        var calendars = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CalendarViewModel>((calendar, scope) => BuildCalendarItem()),
        };
        calendars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Calendars"));
        row.Children.Add(calendars);

        return row;
    }
}
