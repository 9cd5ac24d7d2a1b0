// Stands in for the maker's shared library (not available): a small modal question with a row of
// buttons.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RedCedar.UI;

public static class MessageDialog
{
    /// <summary>
    /// Shows <paramref name="message"/> over <paramref name="owner"/> and returns the label of the
    /// button clicked. The first button is the default (Enter); the last is the cancel answer, so
    /// Escape or closing the window returns it ("" when there are no buttons).
    /// </summary>
    public static async Task<string> ShowAsync(Window owner, string title, string message, params string[] buttons)
    {
        var answer = buttons.Length > 0 ? buttons[^1] : "";
        var dialog = new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 320, MaxWidth = 480, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon,
        };
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemSpacing = 8, LineSpacing = 8 };
        for (var i = 0; i < buttons.Length; i++)
        {
            var label = buttons[i];
            var button = new Button { Content = label, MinWidth = 80, IsDefault = i == 0, IsCancel = i == buttons.Length - 1 };
            if (i == 0) button.Classes.Add("accent");
            button.Click += (_, _) => { answer = label; dialog.Close(); };
            row.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18), Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                row,
            },
        };
        DialogFit.Apply(dialog, owner);
        await dialog.ShowDialog(owner);
        return answer;
    }
}
