// Stands in for the maker's shared library (not available): where passwords and tokens are kept.
namespace RedCedar.Secrets;

public interface ISecretStore
{
    string? Get(string key);

    /// <summary>A null value removes the key.</summary>
    void Set(string key, string? value);

    /// <summary>Removes every key that starts with <paramref name="prefix"/>.</summary>
    void RemovePrefix(string prefix);
}
