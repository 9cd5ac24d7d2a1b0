// Stands in for the maker's shared library (not available): the about box.
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RedCedar.Updates;

namespace RedCedar.UI;

public static class AboutDialog
{
    /// <summary>
    /// Shows the product's name, the running version (the entry assembly's) and its page over
    /// <paramref name="owner"/>, with the app's own <paramref name="controls"/> below.
    /// </summary>
    public static async Task ShowAsync(Window owner, UpdateProduct about, Control? controls)
    {
        var dialog = new Window
        {
            Title = $"About {about.Name}", SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 320, MaxWidth = 480,
            CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon,
        };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => dialog.Close();
        var version = Assembly.GetEntryAssembly() is { } entry ? AppUpdates.Version(entry) : "";
        var body = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18), Spacing = 8,
            Children =
            {
                new TextBlock { Text = about.Name, FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = $"Version {version}" },
                // The page is written without a scheme; the link needs one to open.
                new HyperlinkButton
                {
                    Content = about.Page, Padding = new Thickness(0),
                    NavigateUri = new Uri(about.Page.Contains("://") ? about.Page : "https://" + about.Page),
                },
            },
        };
        if (controls is not null) body.Children.Add(controls);
        body.Children.Add(ok);
        dialog.Content = body;
        DialogFit.Apply(dialog, owner);
        await dialog.ShowDialog(owner);
    }
}
