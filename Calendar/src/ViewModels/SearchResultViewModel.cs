namespace Calendar.ViewModels;

// A row in the search results: either a heading or a single occurrence.
public sealed class SearchResultViewModel
{
    public string? Heading { get; init; }
    public OccurrenceViewModel Item { get; init; }
    public bool IsHeading => Heading != null;
    public bool IsItem => Item != null;
}
