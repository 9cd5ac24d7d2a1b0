namespace Calendar.Core.Accounts;

/// <summary>
/// The outcome of writing an event back. The server may have changed its representation
/// (normalized whitespace, folded lines, assigned a UID), in which case the caller needs
/// the new text and tag to avoid a spurious conflict on the next edit.
/// </summary>
public sealed record SavedResource(string Href, string ETag, string? Ics = null);
