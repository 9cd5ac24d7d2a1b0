/*
 * Builds one row of the calendar list in code: a bordered checkbox whose checked state, border
 * colour, accessible name and label bind by path to the row's data context, plus a context menu
 * that routes each item's click to the window's calendar handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Calendar.Views;

// Rows of the calendar list, with their row-level operations (toggle
// visibility, set default, open per-calendar editor, delete).
public partial class MainWindow : Window
{
    /// <summary>Builds one calendar row: a checkbox with the calendar name and a context menu.</summary>
    private Control BuildCalendarItem()
    {
        var row = new Border();
        row.Classes.Add("calRow");
        // Bindings name no source, so they resolve against the data context the row inherits once
        // it is placed under an item.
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
        // The leading "!" negates IsDefault, so this item is hidden on the calendar that is
        // already the default.
        useDefault.Bind(Visual.IsVisibleProperty, new Binding("!IsDefault"));
        menu.Items.Add(useDefault);

        menu.Items.Add(new Separator());

        var delete = new MenuItem();
        delete.Bind(MenuItem.HeaderProperty, new Binding("DeleteLabel"));
        delete.Click += OnCalendarDelete;
        menu.Items.Add(delete);

        var check = new CheckBox();
        check.Classes.Add("calendar");
        // IsChecked binds two-way by default, so ticking the box writes back to IsVisible.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsVisible"));
        check.Bind(CheckBox.BorderBrushProperty, new Binding("Brush"));
        check.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var label = new TextBlock
        {
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The name is bound twice, once as the accessible name and once as visible text; long
        // names are cut with an ellipsis.
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        check.Content = label;

        row.Child = check;
        return row;
    }
}
