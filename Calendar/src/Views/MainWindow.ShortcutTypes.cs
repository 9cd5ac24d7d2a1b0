/*
 * Pairs a menu entry and key gesture with a command, and supplies a command that queues an action
 * on the Avalonia UI thread.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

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
            /// CanExecute is always true, so subscribers are dropped and never notified.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            /// <summary>
            /// Post queues the action and returns at once, so the action runs later.
            /// </summary>
            public void Execute(object parameter) => Dispatcher.UIThread.Post(_action);
        }
    }
}
