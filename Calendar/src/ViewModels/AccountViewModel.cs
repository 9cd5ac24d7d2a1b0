/*
 * Presents one calendar account to the UI: labels, detail text and icon come from the account kind
 * in Settings. Reload rebuilds Calendars from Data.Calendars in stored order. It reuses existing
 * CalendarViewModel instances by calendar id and creates the rest, with visibility taken from a
 * set of hidden keys. Gate is a one-slot semaphore on the account, and the generated Error and
 * IsSyncing properties raise change notifications, with HasError re-announced whenever Error
 * changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Calendar.Core;
using Calendar.Core.Accounts;

namespace Calendar.ViewModels;

public sealed partial class AccountViewModel : ObservableObject
{
    public AccountSettings Settings { get; }
    public ICalendarAccount Account { get; set; }
    public AccountData Data { get; set; }
    /// <summary>
    /// Holds a single slot, so at most one holder at a time.
    /// </summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);
    public ObservableCollection<CalendarViewModel> Calendars { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty]
    private bool _isSyncing;

    public AccountViewModel(AccountSettings settings, ICalendarAccount account, AccountData data)
    {
        Settings = settings;
        Account = account;
        Data = data;
    }

    public string DisplayName => Settings.DisplayName;
    /// <summary>
    /// DisplayName reads Settings directly, so nothing announces a rename; this raises the change
    /// by hand.
    /// </summary>
    public void NotifyNameChanged() => OnPropertyChanged(nameof(DisplayName));

    public bool IsLocal => Settings.Kind == AccountKind.Local;
    public bool IsSubscription => Settings.Kind == AccountKind.Subscription;
    public bool HasCalendars => Calendars.Count > 0;

    public string KindLabel => Settings.Kind switch
    {
        AccountKind.Local => "On this computer",
        AccountKind.CalDav => ProviderLabel(),
        AccountKind.Subscription => "Subscribed calendar",
        AccountKind.Google => "Google",
        AccountKind.Microsoft => "Microsoft 365",
        AccountKind.Exchange => "Exchange",
        _ => "CalDAV",
    };

    private string ProviderLabel()
    {
        // A provider whose name equals that of CalDavProvider.Other is shown with the generic
        // "CalDAV" label.
        var provider = CalDavProvider.ById(Settings.Provider).Name;
        return provider == CalDavProvider.Other.Name ? "CalDAV" : provider;
    }

    public string Detail => Settings.Kind switch
    {
        AccountKind.Local => "Calendars kept only on this computer",
        AccountKind.Subscription => Settings.SubscriptionUrl,
        _ => Settings.UserName,
    };

    public string Icon => Settings.Kind switch
    {
        AccountKind.Local => Icons.Computer,
        AccountKind.Subscription => Icons.Subscribe,
        _ => Icons.Cloud,
    };

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// Existing calendar view models are kept by calendar id, so their visibility and cached parses
    /// survive a reload. Only new calendars read their visibility from the hidden set.
    /// </summary>
    public void Reload(ISet<string> hidden, Action<CalendarViewModel> visibilityChanged)
    {
        // Example: if the collection holds ids a and b and the data holds b and c, b is reused, c
        // is created and a is dropped.
        var existing = Calendars.ToDictionary(c => c.Info.Id);
        var updated = new List<CalendarViewModel>();
        foreach (var info in Data.Calendars.OrderBy(c => c.Order))
        {
            if (!existing.TryGetValue(info.Id, out var calendar))
            {
                // A new calendar starts visible unless its key, the account id in "N" format plus
                // "/" plus the calendar id, is in the hidden set.
                calendar = new CalendarViewModel(this, info,
                    !hidden.Contains(CalendarViewModel.MakeKey(Settings.Id, info.Id)), visibilityChanged);
            }
            // Info is assigned even on reused instances, so the reparse below sees the latest
            // resources, name and colour.
            calendar.Info = info;
            calendar.Reload();
            updated.Add(calendar);
        }
        // The collection is rebuilt in the stored order, which also drops calendars that no longer
        // exist.
        Calendars.Clear();
        foreach (var c in updated)
            Calendars.Add(c);
        // HasCalendars is computed from the collection, so its change is raised by hand.
        OnPropertyChanged(nameof(HasCalendars));
    }

    public override string ToString() => DisplayName;
}
