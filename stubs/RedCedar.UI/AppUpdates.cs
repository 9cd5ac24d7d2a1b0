// Stands in for the maker's shared library (not available): the app's side of updates. The update
// check is a stand-in that never finds one (see UpdateService), so nothing is installed and
// nothing restarts; the "check for updates" switch is real and kept in the app's settings.
using System.Reflection;
using System.Windows.Input;
using Avalonia.Controls;
using RedCedar.Updates;

namespace RedCedar.UI;

public sealed class AppUpdates
{
    private readonly UpdateService _service;
    private readonly UpdateProduct _product;
    private readonly Func<bool> _isEnabled;
    private readonly Action<bool> _setEnabled;

    /// <summary>
    /// <paramref name="isEnabled"/> and <paramref name="setEnabled"/> read and write the app's
    /// "check for updates" setting. Asking, the status line and quitting serve installing an
    /// update, which this stand-in never has, so they are not kept.
    /// </summary>
    public AppUpdates(UpdateService service, UpdateProduct product, Func<bool> isEnabled, Action<bool> setEnabled,
        Func<string, string, string[], Task<string>> ask, Action<string> status, Action quit)
    {
        _service = service;
        _product = product;
        _isEnabled = isEnabled;
        _setEnabled = setEnabled;
    }

    /// <summary>Whether a newer version is ready to install; the app offers it in its menu.</summary>
    public bool HasUpdate { get; private set; }

    /// <summary>The menu label for installing the update found.</summary>
    public string UpdateLabel { get; private set; } = "";

    /// <summary>Installs the update; with none ever found here it has nothing to do.</summary>
    public ICommand InstallCommand { get; } = new Nothing();

    /// <summary>
    /// The update check for the running build. Its version is the assembly's informational
    /// version; build settings (<paramref name="setting"/>) would name a feed, which the stand-in has none of.
    /// </summary>
    public static UpdateService Service(UpdateProduct product, Assembly assembly, Func<string, string?> setting) =>
        new(product, Version(assembly));

    /// <summary>Restarts into an update installed while the app ran; none is, so it returns.</summary>
    public static void RestartIfUpdated(string[] args)
    {
    }

    /// <summary>The about box's "check for updates" switch, or null when the app has no updates.</summary>
    public static Control? AboutControls(AppUpdates? updates)
    {
        if (updates is null) return null;
        var box = new CheckBox { Content = "Check for updates automatically", IsChecked = updates._isEnabled() };
        box.IsCheckedChanged += (_, _) => updates._setEnabled(box.IsChecked == true);
        return box;
    }

    /// <summary>Checks once, if the person allows it.</summary>
    public async void Start()
    {
        if (!_isEnabled() || await _service.CheckAsync() is not { } version) return;
        HasUpdate = true;
        UpdateLabel = $"Install {_product.ShortName} {version}…";
    }

    /// <summary>
    /// The informational version without the "+commit" the SDK appends to it, else the assembly
    /// version.
    /// </summary>
    internal static string Version(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private sealed class Nothing : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => false;

        public void Execute(object? parameter)
        {
        }
    }
}
