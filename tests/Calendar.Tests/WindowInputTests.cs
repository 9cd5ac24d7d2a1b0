/*
 * Drives the headless main window with synthetic mouse and key input, then checks drafts, editor
 * fields and tooltips on the view model. StartAsync opens a window on a fresh temporary folder and
 * waits until the local account has its two seeded calendars. At turns a time into a window point
 * over the week grid, so clicks and hovers land on a chosen slot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calendar.Core;
using Calendar.ViewModels;
using Calendar.Views;

namespace Calendar.Tests;

/// <summary>The pointer and the keys in the started window, as a user gives them.</summary>
public class WindowInputTests
{
    static async Task<(MainWindow Window, MainWindowViewModel Vm)> StartAsync()
    {
        var window = WindowStartTests.Start(Path.Combine(Path.GetTempPath(), "cal-input-" + Guid.NewGuid().ToString("N")));
        var vm = (MainWindowViewModel)window.DataContext!;
        await WindowStartTests.Until(() => vm.Accounts.Count == 1 && vm.Accounts[0].Calendars.Count == 2);
        return (window, vm);
    }

    /// <summary>The week grid's scrolled hours.</summary>
    static Control Body(TimeGridView grid) => (Control)grid.GetVisualDescendants().OfType<ScrollViewer>().Single().Content!;

    /// <summary>Where the week grid shows a time, in the window.</summary>
    static Point At(MainWindow window, DateTime time)
    {
        // Runs queued UI work so layout bounds are current before they are measured.
        Dispatcher.UIThread.RunJobs();
        var grid = window.GetVisualDescendants().OfType<TimeGridView>().Single();
        var body = Body(grid);
        // These figures assume a 56-pixel strip on the left and 48 pixels per hour. Traced: with a
        // body 756 wide and seven days, each column is 100. 15:00 on Days[3] then lands at x = 56
        // + 300 + 50 = 406 and y = 720 + 6 = 726. If the grid's layout changes, these figures must
        // change with it.
        var column = (body.Bounds.Width - 56) / grid.Days.Count;
        var p = new Point(56 + (time.Date - grid.Days[0]).Days * column + column / 2, time.TimeOfDay.TotalHours * 48 + 6);
        // The point is computed in the scrolled body's coordinates and then translated into window
        // coordinates.
        return body.TranslatePoint(p, window)!.Value;
    }

    static void Click(MainWindow window, Point p)
    {
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        // Lets the click's handlers finish before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_double_click_with_an_event_open_makes_the_draft_where_it_landed_and_up_nudges_its_start_once()
    {
        var (window, vm) = await StartAsync();
        // Saving leaves the editor open, so the next click first has an inspector to close.
        await vm.BeginNewEventAsync(vm.Days[1].AddHours(10), vm.Days[1].AddHours(11), false);
        vm.Editor!.Title = "Dentist";
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        // The first click closes the inspector and widens the columns under the second.
        var p = At(window, vm.Days[3].AddHours(15));
        Click(window, p);
        Assert.Null(vm.Editor);
        Click(window, p);
        await WindowStartTests.Until(() => vm.Editor is not null);
        // The draft starts exactly at the clicked slot, 15:00 on Days[3].
        Assert.Equal(vm.Days[3].AddHours(15), vm.Occurrences.Single(o => o.IsDraft).Start);

        var box = window.GetVisualDescendants().OfType<TextBox>().Single(b => Equals(b.Tag, "start"));
        // Clicking the start box selects all of its text.
        Click(window, box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window)!.Value);
        Assert.Equal(box.Text, box.SelectedText);
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        // One press of Up moves the start 15 minutes later.
        Assert.Equal(Fmt.Time(vm.Days[3].AddHours(15.25)), vm.Editor!.StartTime);
        // Enter commits and saves; the nudge already moved the end, so it must not move again.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // The wait ends when the editor has closed or the draft has become a saved event.
        await WindowStartTests.Until(() => vm.Editor is null || !vm.Editor.IsNew);
        var saved = vm.Occurrences.Single(o => o.Start == vm.Days[3].AddHours(15.25));
        // The end is 16:15, one hour after the nudged start; a second shift would put it at 16:30.
        Assert.Equal(vm.Days[3].AddHours(16.25), saved.End);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_tooltip_goes_with_its_event_when_it_moves_or_the_view_pages()
    {
        var (window, vm) = await StartAsync();
        var start = vm.Days[2].AddHours(9);
        await vm.BeginNewEventAsync(start, start.AddHours(1), false);
        vm.Editor!.Title = "Dentist visit";
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        vm.CloseEditor();
        var body = Body(window.GetVisualDescendants().OfType<TimeGridView>().Single());
        window.MouseMove(At(window, start));
        // Hovering the event shows that occurrence's tooltip on the grid body.
        Assert.Equal(vm.Occurrences.Single().Tooltip, ToolTip.GetTip(body));
        await vm.MoveOccurrenceAsync(vm.Occurrences.Single(), start.AddHours(3), start.AddHours(4));
        // Moving the event away from the pointer clears the tooltip.
        Assert.Null(ToolTip.GetTip(body));

        vm.ShowViewCommand.Execute(CalendarViewMode.Month);
        Dispatcher.UIThread.RunJobs();
        var month = window.GetVisualDescendants().OfType<MonthView>().Single();
        var cell = month.Days.ToList().IndexOf(start.Date);
        // In the month view, a 24-pixel header sits above equal rows, one row for each seven days
        // shown.
        var row = (month.Bounds.Height - 24) / (month.Days.Count / 7);
        // The cell index gives the column (index mod 7) and the row (index / 7). The point goes 20
        // pixels in and 32 down, onto the event's line.
        window.MouseMove(month.TranslatePoint(new Point(cell % 7 * month.Bounds.Width / 7 + 20, 24 + cell / 7 * row + 32), window)!.Value);
        Assert.Equal(vm.Occurrences.Single().Tooltip, ToolTip.GetTip(month));
        vm.NextCommand.Execute(null);
        // Paging to the next month clears the month view's tooltip.
        Assert.Null(ToolTip.GetTip(month));
        window.Close();
    }
}
