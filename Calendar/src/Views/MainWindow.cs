/*
 * Connects a MainWindowViewModel to the window's child controls and back again. Control events
 * from the time grid, month, year and mini-month views call the view model, usually awaiting a
 * selection or a new draft before showing the event page. View-model requests come back as focus
 * or scroll actions posted at Loaded priority. Resizing switches the body grid between three
 * columns and one. Bare-key shortcuts, the rebuilt-per-open ⋯ menu, search and the sidebar
 * handlers all resolve their target from the current DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Calendar.Core;
using Calendar.ViewModels;

namespace Calendar.Views;

/// <summary>
/// One window, routed by the view model: calendars panel on the left, the calendar in the middle
/// and the inspector on the right. Below the compact width the three share a single column.
/// Width bindings say *when*, code moves the grid columns to say *where*.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The view model whose events are already subscribed; it is compared by reference, so
    /// assigning the same instance again does not subscribe twice.
    /// </summary>
    private MainWindowViewModel _wired;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Only a new MainWindowViewModel instance is wired; a null DataContext or one of
            // another type does nothing.
            if (Vm is { } vm && !ReferenceEquals(vm, _wired))
            {
                _wired = vm;
                Wire(vm);
                SetUpShortcuts(vm);
            }
        };
        // The view reports its theme to the view model.
        ActualThemeVariantChanged += (_, _) =>
            Vm?.ThemeChanged(ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);
        // Pending state is saved as the window starts closing; with no view model nothing is
        // saved.
        Closing += (_, _) => Vm?.SaveNow();
        // Registered for the bubbling phase, so the key reaches this handler only after the
        // focused control has had it.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Bubble);

        // Every resize re-checks the compact threshold; ApplyLayout returns early when nothing
        // would change.
        SizeChanged += (_, _) => ApplyLayout();
    }

    private MainWindowViewModel Vm => DataContext as MainWindowViewModel;

    private void Wire(MainWindowViewModel vm)
    {
        // A resize before the view model existed returned early, so the layout is applied once
        // here.
        ApplyLayout();

        // --- TimeGrid (day and week) -----------------------------------------------------------

        TimeGrid.OccurrencePressed += async o =>
        {
            await vm.SelectOccurrenceAsync(o);
            vm.ShowEventPage();
        };
        TimeGrid.CreateRequested += async (s, e, allDay) =>
        {
            // The draft is created before the page switch, so the inspector shows the new event.
            await vm.BeginNewEventAsync(s, e, allDay);
            vm.ShowEventPage();
        };
        TimeGrid.MoveRequested += (o, s, e) => vm.MoveOccurrenceAsync(o, s, e);
        TimeGrid.DateClicked += vm.ShowDay;
        TimeGrid.BackgroundClicked += () => vm.DeselectAsync();

        // --- MonthView -------------------------------------------------------------------------

        Month.OccurrencePressed += async o =>
        {
            await vm.SelectOccurrenceAsync(o);
            vm.ShowEventPage();
        };
        Month.CreateRequested += async (s, e, allDay) =>
        {
            await vm.BeginNewEventAsync(s, e, allDay);
            vm.ShowEventPage();
        };
        Month.MoveRequested += (o, s, e) => vm.MoveOccurrenceAsync(o, s, e);
        // Unlike the time grid, a date click here stays in Month view: it selects the day and
        // clears any selected occurrence.
        Month.DateClicked += async d =>
        {
            vm.SelectDate(d);
            await vm.DeselectAsync();
        };
        Month.DayOpenRequested += vm.ShowDay;   // its number: into Day view
        // Passes the scroll value straight to Step, the same method the Left and Right keys call
        // with -1 and 1.
        Month.ScrollRequested += vm.Step;

        // --- YearView and the sidebar picker ---------------------------------------------------

        Year.DateClicked += vm.SelectDate;
        Year.DateActivated += vm.ShowDay;
        Year.MonthClicked += vm.ShowMonth;
        // Picking a date in the sidebar also returns to the calendar page.
        MiniMonth.DateClicked += d =>
        {
            vm.SelectDate(d);
            vm.ShowViewPage();
        };
        MiniMonth.DateActivated += vm.ShowDay;

        // --- the new event path ----------------------------------------------------------------

        NewEventButton.Click += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // Posting defers this until the click has been processed; the command's
                // ExecutionTask, if present, is awaited so the page opens on the finished draft.
                if (vm.NewEventCommand.ExecutionTask is { } created) await created;
                vm.ShowEventPage();
            });

        // --- the view model asking the view for something --------------------------------------

        vm.FocusTitleRequested += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The title box is found by name among the inspector's visual descendants; Loaded
                // priority lets the inspector build it first, and if it is still absent nothing is
                // focused.
                var title = Inspector.GetVisualDescendants().OfType<TextBox>()
                    .FirstOrDefault(t => t.Name == "TitleBox");
                if (title is not null)
                {
                    title.Focus();
                    title.SelectAll();
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);

        // Loaded priority delays the scroll until pending layout has run.
        vm.ScrollToNowRequested += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(
                TimeGrid.ScrollToNow,
                Avalonia.Threading.DispatcherPriority.Loaded);

        vm.ScrollToOccurrenceRequested += o =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => TimeGrid.BringIntoView(o),
                Avalonia.Threading.DispatcherPriority.Loaded);

        vm.NowTicked += TimeGrid.NowChanged;
    }

    // ---- responsive layout ----------------------------------------------------------------------

    private void ApplyLayout()
    {
        if (Vm is not { } vm) return;
        // A width of 0, before the window is measured, counts as not compact.
        var compact = Bounds.Width > 0 && Bounds.Width < MainWindowViewModel.CompactWidth;
        // Both checks are needed: a matching IsCompact alone does not prove the grid columns were
        // ever built.
        if (compact == vm.IsCompact
            && Body.ColumnDefinitions.Count == (compact ? 1 : 3)) return;

        vm.IsCompact = compact;

        // In compact mode all three panes share column 0, and the visibility bindings decide which
        // one shows.
        Body.ColumnDefinitions = compact
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("Auto,*,Auto");
        Grid.SetColumn(NavPane, 0);
        Grid.SetColumn(CalendarPane, compact ? 0 : 1);
        Grid.SetColumn(Inspector, compact ? 0 : 2);

        // Cells grow from 32 to 46 in compact mode, and the picker is centred in the single
        // column.
        MiniMonth.CellSize = compact ? 46 : 32;
        MiniMonth.HorizontalAlignment = compact
            ? Avalonia.Layout.HorizontalAlignment.Center
            : Avalonia.Layout.HorizontalAlignment.Left;
    }

    // ---- the ⋯ menu ------------------------------------------------------------------------------

    private ContextMenu _moreMenu;

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not Control target) return;
        // The modifier shown in the menu's gestures: Meta on macOS, Control elsewhere.
        var cmd = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        // Any menu still open is closed before the new one opens.
        _moreMenu?.Close();

        // The menu is rebuilt on every open, so the update item follows the current HasUpdate
        // value.
        var menu = _moreMenu = new ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = "New Event",
            Command = new RelayAction(() =>
            {
                // The item starts the new event itself, then opens the event page once that task
                // has finished.
                vm.NewEventCommand.Execute(null);
                // ExecutionTask is read straight after Execute, so it belongs to this run; if
                // there is none, the event page is not opened.
                if (vm.NewEventCommand.ExecutionTask is { } created)
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        await created;
                        vm.ShowEventPage();
                    });
            }),
            InputGesture = new KeyGesture(Key.N, cmd),
        });
        menu.Items.Add(Item("New Calendar…", vm.NewCalendarCommand, Key.N, cmd | KeyModifiers.Shift));
        menu.Items.Add(Item("New Calendar Subscription…", vm.AddSubscriptionCommand, Key.L, cmd | KeyModifiers.Shift));
        menu.Items.Add(Item("Import…", vm.ImportCommand, Key.I, cmd | KeyModifiers.Alt));
        menu.Items.Add(new Separator());
        menu.Items.Add(Mode("Day", CalendarViewMode.Day, Key.D1));
        menu.Items.Add(Mode("Week", CalendarViewMode.Week, Key.D2));
        menu.Items.Add(Mode("Month", CalendarViewMode.Month, Key.D3));
        menu.Items.Add(Mode("Year", CalendarViewMode.Year, Key.D4));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Go to Today", vm.TodayCommand, Key.T, cmd));
        menu.Items.Add(Item("Refresh Calendars", vm.RefreshCommand, Key.R, cmd));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Add Account…", vm.AddAccountCommand));
        menu.Items.Add(Item("Settings…", vm.OpenSettingsCommand));
        if (vm.Updates.HasUpdate)
            menu.Items.Add(Item(vm.Updates.UpdateLabel, vm.Updates.InstallCommand));
        menu.Items.Add(Item("About Norridor Calendar", new RelayAction(ShowAbout)));

        menu.Open(target);
    }

    /// <summary>
    /// False when there is no focus manager or the focused element is not a TextBox.
    /// </summary>
    private bool TextHasFocus => FocusManager?.GetFocusedElement() is TextBox;

    /// <summary>
    /// Handled is set before each await, because routing continues once the handler yields at its
    /// first await.
    /// </summary>
    private async void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm || e.Handled) return;
        // A bare key while the pointer or focus is elsewhere; never while typing.
        if (e.KeyModifiers != KeyModifiers.None || TextHasFocus) return;

        switch (e.Key)
        {
            case Key.Escape:
                // In compact mode with a back target, Escape goes back one page; otherwise it
                // clears the selection.
                if (vm is { IsCompact: true, ShowsBack: true }) { e.Handled = true; await vm.BackCommand.ExecuteAsync(null); }
                else { e.Handled = true; await vm.DeselectAsync(); }
                break;
            case Key.Delete or Key.Back:
                // Draft occurrences are skipped, so Delete or Backspace on an unsaved draft is
                // left unhandled.
                if (vm.SelectedOccurrence is { IsDraft: false })
                { e.Handled = true; await vm.DeleteSelectedCommand.ExecuteAsync(null); }
                break;
            case Key.Left: e.Handled = true; vm.Step(-1); break;
            case Key.Right: e.Handled = true; vm.Step(1); break;
        }
    }

    // ---- search ----------------------------------------------------------------------------------

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        if (e.Key == Key.Escape)                          // clear, and back to the calendar
        {
            // Focus moves to the time grid so that later bare keys are no longer blocked by
            // TextHasFocus.
            vm.ClearSearchCommand.Execute(null);
            TimeGrid.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)                      // into the first match
        {
            // Only the first result whose IsItem is true is opened; with none, Enter stays
            // unhandled.
            if (vm.SearchResults.FirstOrDefault(r => r.IsItem)?.Item is { } first)
            {
                // The task is discarded so the key handler returns at once; the page change
                // happens when it completes.
                _ = OpenSearchResultAsync(vm, first);
                e.Handled = true;
            }
        }
    }

    private void OnSearchResultTapped(object sender, TappedEventArgs e)
    {
        // Acts only when the tapped control's DataContext is a SearchResultViewModel with a
        // non-null Item.
        if (Vm is { } vm && (sender as Control)?.DataContext is SearchResultViewModel { Item: { } item })
            _ = OpenSearchResultAsync(vm, item);
    }

    /// The event page opens once the search result has been opened.
    private static async Task OpenSearchResultAsync(MainWindowViewModel vm, OccurrenceViewModel item)
    {
        // The event page is shown only after the result has been opened, so it displays that
        // occurrence.
        await vm.OpenSearchResultAsync(item);
        vm.ShowEventPage();
    }

    /// <summary>
    /// Returns null when the sender is not a Control or its DataContext is not a T.
    /// </summary>
    private static T ContextOf<T>(object sender) where T : class
        => (sender as Control)?.DataContext as T;

    /// <summary>
    /// These sidebar handlers each do nothing when there is no view model or the sender's context
    /// is of another type.
    /// </summary>
    private async void OnCalendarInfo(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<CalendarViewModel>(sender) is { } c) await vm.EditCalendarAsync(c); }

    private void OnCalendarShowOnly(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<CalendarViewModel>(sender) is { } c) vm.ShowOnly(c); }

    private void OnCalendarDefault(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<CalendarViewModel>(sender) is { } c) vm.SetDefaultCalendar(c); }

    private async void OnCalendarDelete(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<CalendarViewModel>(sender) is { } c) await vm.DeleteCalendarAsync(c); }

    private async void OnAccountNewCalendar(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<AccountViewModel>(sender) is { } a) await vm.NewCalendarInAsync(a); }

    private async void OnAccountSettings(object sender, RoutedEventArgs e)
    { if (Vm is { } vm && ContextOf<AccountViewModel>(sender) is { } a) await vm.EditAccountAsync(a); }

    private void OnAboutClick(object sender, RoutedEventArgs e) => ShowAbout();

    /// <summary>
    /// The dialog's task is not awaited, so ShowAbout returns at once; Vm?.Updates passes null when
    /// no view model is set.
    /// </summary>
    public void ShowAbout() => RedCedar.UI.AboutDialog.ShowAsync(this, Calendar.Core.Accounts.CalendarApp.Updates,
        RedCedar.UI.AppUpdates.AboutControls(Vm?.Updates));
}
