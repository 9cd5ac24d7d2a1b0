using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>An event's alert: its title and time, with Open and Dismiss. It is not modal, so
/// several can be up at once and the main window stays usable.</summary>
public sealed class ReminderWindow : Window
{
    public static void Show(Window owner, OccurrenceViewModel occurrence, MainWindowViewModel main)
    {
        var window = new ReminderWindow
        {
            Title = "Reminder", SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 320, MaxWidth = 480,
            CanResize = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon,
        };
        var open = new Button { Content = "Open", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, Classes = { "accent" } };
        var dismiss = new Button { Content = "Dismiss", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        open.Click += async delegate
        {
            window.Close();
            owner.Activate();
            await main.ShowOccurrenceAsync(occurrence);
        };
        dismiss.Click += delegate { window.Close(); };

        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = occurrence.Title, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = Fmt.Span(occurrence.Start, occurrence.End, occurrence.IsAllDay), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(occurrence.Location))
            text.Children.Add(new TextBlock { Text = occurrence.Location, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18), Spacing = 16,
            Children =
            {
                text,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { open, dismiss } },
            },
        };
        window.Show(owner);
    }
}
