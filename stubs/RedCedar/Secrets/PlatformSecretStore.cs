// Stands in for the maker's shared library (not available). The original keeps secrets in the
// operating system's keychain, which is a host service; this replacement keeps them in one file
// under the app's data folder, readable only by its owner where the OS has Unix permissions.
using System.Text.Json;

namespace RedCedar.Secrets;

public sealed class PlatformSecretStore : ISecretStore
{
    readonly string _path;
    readonly Dictionary<string, string> _secrets;
    readonly object _gate = new();

    public PlatformSecretStore(string directory, AppIdentity app)
    {
        _path = Path.Combine(directory, "secrets.json");
        // Read once: this process is the only writer (the app runs as a single instance).
        _secrets = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
            : [];
    }

    public string? Get(string key)
    {
        lock (_gate) return _secrets.GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null) _secrets.Remove(key);
            else _secrets[key] = value;
            Save();
        }
    }

    public void RemovePrefix(string prefix)
    {
        lock (_gate)
        {
            foreach (var key in _secrets.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _secrets.Remove(key);
            Save();
        }
    }

    /// <summary>
    /// Written to a sibling file that is closed to others before anything goes in, then moved
    /// over the old one, so a crash never leaves half a file and no secret is ever readable by
    /// another user.
    /// </summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options))
            JsonSerializer.Serialize(stream, _secrets);
        File.Move(temp, _path, overwrite: true);
    }
}
