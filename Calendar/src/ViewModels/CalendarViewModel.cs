/*
 * Wraps one calendar of an account for the views. It exposes the calendar's name, color and
 * editing rules, and the events parsed from its stored resources. Reload rebuilds Events from
 * Info.Resources and reuses an earlier parse when the same resource object still has the same
 * ETag, so Reload has to run after Info or its resources change. _parsed maps each stored
 * resource, by identity, to its parsed event, and Stored uses it to go from an event back to its
 * source. Changing IsVisible runs the callback given by the owner.
 */
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.ViewModels;

public sealed partial class CalendarViewModel : ObservableObject
{
    /// <summary>
    /// Runs with this instance each time IsVisible changes; the constructor sets the backing field
    /// directly, so the starting value doesn't trigger it.
    /// </summary>
    private readonly Action<CalendarViewModel> _visibilityChanged;

    public AccountViewModel Account { get; }
    public CalendarInfo Info { get; set; }
    public IReadOnlyList<EventResource> Events { get; private set; } = Array.Empty<EventResource>();
    /// <summary>
    /// Keyed by object identity rather than value equality, so an event is reused only while Info
    /// still holds the very same StoredResource instance.
    /// </summary>
    private Dictionary<StoredResource, EventResource> _parsed = new(ReferenceEqualityComparer.Instance);

    [ObservableProperty]
    private bool _isVisible;

    /// <summary>Whether new events go here; the main view model marks it, so the row's menu
    /// doesn't offer "Use for New Events" for the calendar that already is.</summary>
    [ObservableProperty]
    private bool _isDefault;

    public CalendarViewModel(AccountViewModel account, CalendarInfo info, bool visible,
        Action<CalendarViewModel> visibilityChanged)
    {
        Account = account;
        Info = info;
        _isVisible = visible;
        _visibilityChanged = visibilityChanged;
    }

    /// <summary>
    /// The account Guid is formatted with "N" (32 hex digits, no hyphens), then a slash and the
    /// calendar id.
    /// </summary>
    public string Key => MakeKey(Account.Settings.Id, Info.Id);
    public static string MakeKey(Guid account, string calendar) => $"{account:N}/{calendar}";

    public string Name => Info.Name;
    /// <summary>
    /// An unparseable color falls back to the shared default color.
    /// </summary>
    public Color Color => Color.TryParse(Info.Color, out var c) ? c : Color.Parse(CalendarColors.Default);
    public IBrush Brush => new SolidColorBrush(Color);

    public bool IsReadOnly => Info.ReadOnly || Account.IsSubscription;
    public bool CanEdit => !IsReadOnly;
    /// <summary>
    /// Deleting is refused for subscriptions, for the account's default calendar and for any
    /// calendar of a Google account.
    /// </summary>
    public bool CanDelete => !Account.IsSubscription && !Info.IsDefault
        && Account.Settings.Kind != AccountKind.Google;
    public string DeleteLabel => Account.IsSubscription ? "Unsubscribe" : "Delete Calendar…";

    public void Reload()
    {
        var parsed = new Dictionary<StoredResource, EventResource>(ReferenceEqualityComparer.Instance);
        foreach (var resource in Info.Resources)
        {
            // A changed ETag forces a fresh parse even for the same resource instance.
            if (_parsed.TryGetValue(resource, out var known) && known.ETag == resource.ETag)
            {
                parsed[resource] = known;
                continue;
            }
            try
            {
                parsed[resource] = EventResource.Parse(resource.Href, resource.ETag, resource.Ics);
            }
            catch (Exception x) when (x is CalendarFormatException or FormatException or ArgumentException)
            {
                Trace.WriteLine($"Skipped {resource.Href}: {x.Message}");
            }
        }
        // Swapping in the new map drops entries for resources no longer in Info.Resources.
        _parsed = parsed;
        Events = parsed.Values.ToList();
        // Info is settable, so name and color are re-announced here in case it was replaced.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(Brush));
    }

    /// <summary>
    /// Linear search by reference on the parsed event; an event from before a reparse no longer
    /// matches, and the default pair's Key gives null.
    /// </summary>
    public StoredResource? Stored(EventResource resource)
        => _parsed.FirstOrDefault(p => ReferenceEquals(p.Value, resource)).Key;

    partial void OnIsVisibleChanged(bool value) => _visibilityChanged(this);

    public override string ToString() => Name;
}
