using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Calendar.Core.Devices;
using Calendar.IO;
using Calendar.ViewModels;

namespace Calendar.Views;

public partial class MainWindow : Window
{
    private void OnNotificationsHidden(object? sender, EventArgs e) => this.Activate();

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribed before state is persisted so the save raises no state-change handling.
        _store.StateChanged -= OnStateChanged;
        Notifications.Hidden -= OnNotificationsHidden;
        ViewModel.PersistState();
        base.OnClosed(e);
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Reloading State.json takes a moment; keep a loader over the app until it has loaded and
        // this window has been brought in front of the other windows.
        IOPerformance.BeginLoading();
        try
        {
            await ViewModel.LoadAsync();
            // Subscribed only after loading completes, so the load itself raises no state-change
            // handling.
            _store.StateChanged += OnStateChanged;
            this.Activate();
        }
        finally
        {
            IOPerformance.EndLoading();
        }
    }

    private void OnTimeGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Selection is posted at Background priority so it runs after the focus change finishes,
        // which would otherwise clear the selection.
        if (sender is TextBox box)
            Dispatcher.UIThread.Post(() => box.SelectAll(), DispatcherPriority.Background);
    }

    private void OnInspectorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseInspector();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter in the start time box moves focus to the end time box and is handled there; Enter in
    /// the end box, or in any box without EndTimeBox, closes the inspector.
    /// </summary>
    private void OnTimeKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || e.Key != Key.Enter)
            return;
        if (box.Tag is "start" && this.FindControl<TextBox>("EndTimeBox") is { } endBox)
            endBox.Focus();
        else
            CloseInspector();
        e.Handled = true;
    }

    /// <summary>
    /// Start is committed first so the end check compares against the new start time.
    /// </summary>
    private void OnStartTimeLostFocus(object? sender, RoutedEventArgs e)
    {
        ViewModel.CommitStartTime();
        ViewModel.MoveEndAfterStart();
    }

    private void OnEndTimeLostFocus(object? sender, RoutedEventArgs e) => ViewModel.CommitEndTime();
}
