/*
 * Builds in code one search result entry for MainWindow, with every text, colour and visibility
 * bound to properties of the entry's data context, so one control tree serves both heading entries
 * and hit entries. Taps on a hit row are routed to OnSearchResultTapped, and the finished Panel is
 * returned without being attached to anything.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Calendar.Views;

public partial class MainWindow : Window
{
    // ---- Search result row ------------------------------------------------
    // A row shows either a group header or a hit: calendar color stripe,
    // title and detail line, then date and calendar name right-aligned.
    private Control BuildSearchResultItem()
    {
        // Both children overlap in one Panel; the IsHeading and IsItem bindings keep only one
        // visible per item.
        var root = new Panel();

        var header = new TextBlock();
        root.Children.Add(header);
        header.Bind(IsVisibleProperty, new Binding("IsHeading"));
        header.Bind(TextBlock.TextProperty, new Binding("Heading"));
        header.Classes.Add("h2");
        header.FontSize = 12;
        header.Margin = new Thickness(2, 8, 0, 2);
        // Bound through a resource observable rather than read once, so the colour follows later
        // changes to the SubtleForeground resource, such as a theme switch.
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("SubtleForeground"));

        var row = new Grid();
        root.Children.Add(row);
        row.Bind(IsVisibleProperty, new Binding("IsItem"));
        // Column widths: a fixed 4-pixel stripe, the text stack taking whatever width remains, and
        // the date/calendar column sized to its content.
        row.ColumnDefinitions = new ColumnDefinitions("4,*,Auto");
        row.Height = 36;
        // A transparent brush, unlike a null background, makes the empty parts of the row
        // hit-testable, so a tap anywhere on the row is caught.
        row.Background = Brushes.Transparent;
        // Direct plus Bubble lets the handler receive taps raised on the row itself and taps that
        // bubble up from its child text blocks.
        row.AddHandler(TappedEvent, OnSearchResultTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var stripe = new Border();
        row.Children.Add(stripe);
        Grid.SetColumn(stripe, 0);
        stripe.CornerRadius = new CornerRadius(2);
        // FallbackValue covers entries where the Item path cannot be resolved, for example heading
        // entries, so the bindings yield an empty value instead of a binding error.
        stripe.Bind(Border.BackgroundProperty, new Binding("Item.Calendar.Brush") { FallbackValue = null });
        stripe.Margin = new Thickness(0, 4, 0, 4);

        var textStack = new StackPanel();
        row.Children.Add(textStack);
        Grid.SetColumn(textStack, 1);
        textStack.Margin = new Thickness(12, 0, 0, 0);
        textStack.VerticalAlignment = VerticalAlignment.Center;
        textStack.Spacing = 1;

        var title = new TextBlock();
        textStack.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Item.Title") { FallbackValue = "" });
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var detail = new TextBlock();
        textStack.Children.Add(detail);
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Item.Location") { FallbackValue = "" });
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        var infoStack = new StackPanel();
        row.Children.Add(infoStack);
        Grid.SetColumn(infoStack, 2);
        infoStack.VerticalAlignment = VerticalAlignment.Center;
        infoStack.Margin = new Thickness(12, 0, 4, 0);
        infoStack.Spacing = 1;

        var date = new TextBlock();
        infoStack.Children.Add(date);
        date.Classes.Add("muted");
        // The "d" format renders Start as the current culture's short date.
        date.Bind(TextBlock.TextProperty, new Binding("Item.Start") { StringFormat = "d", FallbackValue = "" });
        date.HorizontalAlignment = HorizontalAlignment.Right;

        var calendarName = new TextBlock();
        infoStack.Children.Add(calendarName);
        calendarName.Classes.Add("muted");
        calendarName.FontSize = 11;
        calendarName.Bind(TextBlock.TextProperty, new Binding("Item.Calendar.Name") { FallbackValue = "" });
        calendarName.HorizontalAlignment = HorizontalAlignment.Right;
        calendarName.Opacity = 0.8;

        return root;
    }
}
