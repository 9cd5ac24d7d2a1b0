using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Calendar.Views;

public partial class MainWindow : Window
{
    private static class ItemTemplates
    {
        public static Control BuildCategoryRow()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            panel.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                [!Shape.FillProperty] = new Binding("Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(new TextBlock
            {
                Classes = { "muted" },
                [!TextBlock.TextProperty] = new Binding("Account.DisplayName"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            return panel;
        }

        /// <summary>
        /// Binds to the data item itself, so it is meant for items that are already text.
        /// </summary>
        public static Control BuildTitleText() => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 2),
            FontSize = 13,
        };
    }
}
