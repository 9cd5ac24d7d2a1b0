using Avalonia.LogicalTree;
using Avalonia.Controls;
using RedCedar.UI;
using Avalonia.Input;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>
/// Settings window, opened as a secondary window over the main one.
///
/// In the narrow layout (RedCedar.UI.Narrow) the sidebar collapses into a
/// combo box and the page margin shrinks. Each settings page uses Grid.form
/// two-column tables; when narrow, their second column stretches to the
/// remaining width, and otherwise it sizes to its content again.
///
/// Double-tapping an account row opens it for editing.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Narrow.Watch(this, 600, narrow =>
        {
            // A zero-width first column removes the sidebar's space, not just its visibility.
            Root.ColumnDefinitions = narrow
                ? new ColumnDefinitions("0,*")
                : new ColumnDefinitions("200,*");
            Nav.IsVisible = !narrow;
            PagePicker.IsVisible = narrow;
            Pages.Margin = narrow ? new Avalonia.Thickness(8) : new Avalonia.Thickness(0, 12, 12, 12);
            // Only two-column "form" grids are touched, including those on the hidden page, so
            // both pages match the current layout.
            foreach (var grid in this.GetLogicalDescendants().OfType<Grid>()
                .Where(g => g.Classes.Contains("form") && g.ColumnDefinitions.Count == 2))
            {
                // Form grids are declared "170,Auto". Star lets the second column take the
                // remaining width so stretched combo boxes fill it, and Auto sizes it to content
                // again.
                grid.ColumnDefinitions[1].Width = narrow ? GridLength.Star : GridLength.Auto;
            }
        });
    }

    /// <summary>Double-tap an account row to edit it.</summary>
    private void OnAccountDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // With no account selected, the command may refuse, so a stray double-tap does nothing.
        if (vm.EditAccountCommand.CanExecute(null)) vm.EditAccountCommand.Execute(null);
    }
}
