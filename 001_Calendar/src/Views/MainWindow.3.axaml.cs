using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calendar.Core;
using Calendar.ViewModels;
using RedCedar.UI;

namespace Calendar.Views
{
    public partial class MainWindow : Window
    {
        private sealed record Shortcut(string Menu, string Header, Key Key, KeyModifiers Modifiers, ICommand Command);

        private sealed class RelayAction : ICommand
        {
            private readonly Action _action;

            public RelayAction(Action action)
            {
                _action = action;
            }

            /// <summary>
            /// CanExecute is constant, so there is never a change to raise; subscriptions are
            /// ignored.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            /// <summary>
            /// Execute defers the action to a later UI dispatcher pass instead of running it
            /// inline, so a command invoked from a menu or key handler runs after that input
            /// handling returns.
            /// </summary>
            public void Execute(object parameter) => Dispatcher.UIThread.Post(_action);
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            if (DataContext is MainWindowViewModel vm)
            {
                vm.CalendarView.OccurrenceActivated += async o => { await vm.SelectOccurrenceAsync(o); vm.ShowEventPage(); };
                vm.CalendarView.TimedSelectionMade += async (s, en, a) => { await vm.BeginNewEventAsync(s, en, a); vm.ShowEventPage(); };
                vm.CalendarView.OccurrenceMoved += (o, s, en) => vm.MoveOccurrenceAsync(o, s, en);
                vm.CalendarView.SelectionCleared += () => vm.DeselectAsync();
                vm.SearchView.OccurrenceActivated += async o => { await vm.SelectOccurrenceAsync(o); vm.ShowEventPage(); };
                vm.SearchView.TimedSelectionMade += async (s, en, a) => { await vm.BeginNewEventAsync(s, en, a); vm.ShowEventPage(); };
                vm.SearchView.OccurrenceMoved += (o, s, en) => vm.MoveOccurrenceAsync(o, s, en);
                // The date is selected before deselecting, so the selection is cleared against the
                // newly chosen day.
                Sidebar.MonthCalendar.DateActivated += async d => { vm.SelectDate(d); await vm.DeselectAsync(); };
                Sidebar.MonthCalendar.DateDoubleTapped += d => { vm.SelectDate(d); vm.ShowViewPage(); };

                // Posting defers the work past the routed event; if NewEventCommand is still
                // running, its task is awaited first so the event page shows only after the new
                // event exists.
                AddHandler(EventCreatedNotificationService.EventCreatedEvent, (_, _) => Dispatcher.UIThread.Post(async () =>
                {
                    if (vm.NewEventCommand.ExecutionTask is { } task)
                    {
                        await task;
                    }
                    vm.ShowEventPage();
                }));

                // Loaded priority waits until layout has run, so the TitleBox inside the
                // Inspector's template exists before it is searched for; if it is not found,
                // nothing is focused.
                vm.TitleFocusRequested += () => Dispatcher.UIThread.Post(() =>
                {
                    var box = Inspector.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Name == "TitleBox");
                    if (box is not null)
                    {
                        box.Focus();
                        box.SelectAll();
                    }
                }, DispatcherPriority.Loaded);

                // Scrolling is deferred to Loaded priority so the time grid has been measured
                // first.
                vm.ScrollToNowRequested += () => Dispatcher.UIThread.Post(TimeGrid.ScrollToNow, DispatcherPriority.Loaded);
                vm.BringIntoViewRequested += o => Dispatcher.UIThread.Post(() => TimeGrid.BringIntoView(o), DispatcherPriority.Loaded);
            }
        }
    }
}
