using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>
/// The inspector's form for one event, bound to its <see cref="EventEditorViewModel"/>.
/// </summary>
public partial class EventEditorView : UserControl
{
    public EventEditorView()
    {
        InitializeComponent();
        // The box's own key handling would take the first ↑/↓ (to clear the selection the focus
        // made), so the time boxes see keys on their way down, before the box does.
        StartTimeBox.AddHandler(KeyDownEvent, OnTimeKeyDown, RoutingStrategies.Tunnel);
        EndTimeBox.AddHandler(KeyDownEvent, OnTimeKeyDown, RoutingStrategies.Tunnel);
    }

    private EventEditorViewModel? Editor => DataContext as EventEditorViewModel;

    /// Return saves, Escape cancels.
    private void OnInspectorKeyDown(object? sender, KeyEventArgs e)
    {
        if (Editor is not { } ed) return;
        // Modified Enter is left for the text box; a read-only event is never saved.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && ed.CanEdit)
        {
            e.Handled = true;
            ed.SaveCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ed.CancelCommand.Execute(null);
        }
    }

    /// The text a time box held when it was focused, so a changed one can be committed on the way
    /// out without re-testing what the view model already knew.
    private string? _timeBefore;

    private void OnTimeGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        _timeBefore = box.Text;
        // Selection is posted at Background priority so it runs after the focus change finishes,
        // which would otherwise clear the selection.
        Dispatcher.UIThread.Post(() => box.SelectAll(), DispatcherPriority.Background);
    }

    private void OnStartTimeLostFocus(object? sender, RoutedEventArgs e)
        => Editor?.CommitStartTime(_timeBefore);

    private void OnEndTimeLostFocus(object? sender, RoutedEventArgs e)
        => Editor?.CommitEndTime(_timeBefore);

    private void OnTimeKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || Editor is not { } ed) return;
        // The box's Tag tells start from end, so one handler serves both boxes.
        var start = Equals(box.Tag, "start");

        // Up and down nudge by a quarter hour.
        if (e.Key is Key.Up or Key.Down && Fmt.TryParseTime(box.Text, out var span))
        {
            var mins = (int)span.TotalMinutes;
            // Up goes to the next quarter hour strictly above, and Down to the one strictly below.
            // For example, 9:07 (547) goes up to 555 (9:15) and down to 540 (9:00). From 9:15
            // (555), Up gives 570 and Down gives 540.
            mins = e.Key == Key.Up ? (mins / 15 + 1) * 15 : ((mins + 14) / 15 - 1) * 15;
            // Wraps around midnight within one day. Down from 0:00 gives -15, which becomes 1425
            // (23:45). Up from 23:50 gives 1440, which becomes 0.
            mins = (mins + 1440) % 1440;
            // The text from before the nudge is kept so the commit can compare the new time with
            // the one it replaced.
            var was = box.Text;
            box.Text = Fmt.Time(DateTime.Today.AddMinutes(mins));
            if (start) ed.CommitStartTime(was);
            else ed.CommitEndTime(was);
            _timeBefore = box.Text;
            box.CaretIndex = box.Text?.Length ?? 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            if (start) ed.CommitStartTime(_timeBefore);
            else ed.CommitEndTime(_timeBefore);
            // After Enter commits, the committed text becomes the new baseline. The lost-focus
            // commit that follows then sees no change.
            _timeBefore = box.Text;
            e.Handled = true;
            if (e.KeyModifiers == KeyModifiers.None && ed.CanEdit) ed.SaveCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ed.CancelCommand.Execute(null);
        }
    }
}
