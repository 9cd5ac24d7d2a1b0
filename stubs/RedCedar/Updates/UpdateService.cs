// Stands in for the maker's shared library (not available): the update check. There is no update
// server to ask here, so this stand-in reaches no network and always reports no update.
namespace RedCedar.Updates;

public sealed class UpdateService
{
    /// <summary>
    /// The product and the running version are what a real check would compare a feed against;
    /// with no feed there is nothing to compare, so they are not kept.
    /// </summary>
    public UpdateService(UpdateProduct product, string currentVersion)
    {
    }

    /// <summary>The newer version on offer, or null when there is none (always, here).</summary>
    public Task<string?> CheckAsync() => Task.FromResult<string?>(null);
}
