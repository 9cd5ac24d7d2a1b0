using Avalonia.Controls;
using Avalonia.Threading;
using Calendar.ViewModels;
using RedCedar.UI;
namespace Calendar.Views;
public partial class AccountEditorWindow : Window {
  /// <summary>
  /// Kinds and the two focus targets are named elements, so this window must be built from its
  /// markup with those names.
  /// </summary>
  public AccountEditorWindow () {
    InitializeComponent ();
    Narrow.Watch (this, threshold: 520,
                  narrow: narrow => Kinds.Columns = narrow ? 1 : 2);
    // Focus the address box for a subscription and the user name box
    // otherwise once the window has opened.
    Opened += (_, _) => Dispatcher.UIThread.Post (() => {
      // Posted at input priority so focus lands once the opened window can take it.
      if (DataContext is AccountEditorViewModel vm && vm.IsSubscription)
        UrlBox.Focus ();
      else
        UserBox.Focus ();
    }, DispatcherPriority.Input);
    // A window closed while work is under way must end the wait.
    Closing += (_, _) => {
      if (DataContext is AccountEditorViewModel vm && vm.IsWorking)
        vm.StopWaiting ();
    };
  }
}
