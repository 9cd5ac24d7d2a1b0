using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calendar.Core;

/// <summary>
///   Persists <see cref="AppState">application settings</see> as JSON under the roaming per-user
///   Application Data folder. Writes go through a sibling temp file then a move, so a crash never
///   leaves a half-written file.
/// </summary>
public sealed class AppDataStore
{
    /// <summary>
    /// Enums are stored by member name, not number, so reordering enum members keeps old files
    /// readable, but renaming a member leaves old files unreadable by Read, which then returns
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // Account databases are stored compact.
    private static readonly JsonSerializerOptions CompactOptions = new()
        { Converters = { new JsonStringEnumConverter() } };

    public AppDataStore(string? directory = null)
    {
        // SpecialFolderOption.Create makes the Application Data folder if it is missing. Passing a
        // directory replaces this default location entirely.
        Directory = directory ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Calendar");
    }

    public string Directory { get; }

    public string FilePath => System.IO.Path.Combine(Directory, "state.json");

    /// <summary>Where one account's event database lives.</summary>
    public string AccountFile(Guid accountId) =>
        System.IO.Path.Combine(Directory, "accounts", accountId.ToString("N") + ".json");

    /// <summary>
    ///   Loads settings, creating defaults on first run. The local account is always present,
    ///   regardless of what the file contained.
    /// </summary>
    public AppState Load()
    {
        var state = Read<AppState>(FilePath) ?? new AppState();
        // Insert at index 0 so a restored local account comes first in the list.
        if (!state.Accounts.Any(a => a.Kind == AccountKind.Local))
            state.Accounts.Insert(0, new AccountSettings { Kind = AccountKind.Local });
        return state;
    }

    public void Save(AppState state) => Write(FilePath, state, JsonOptions);

    /// <summary>Loads an account's event database; an account with no database yet is empty.</summary>
    public AccountData LoadAccount(Guid accountId) => Read<AccountData>(AccountFile(accountId), CompactOptions) ?? new AccountData();

    /// <summary>Saves an account's event database.</summary>
    public void SaveAccount(Guid accountId, AccountData data) => Write(AccountFile(accountId), data, CompactOptions);

    /// <summary>Removes an account's database.</summary>
    public void DeleteAccountData(Guid accountId)
    {
        // File.Delete does nothing when the file is absent. An IOException, such as the file being
        // in use, is ignored and leaves the file in place.
        try { File.Delete(AccountFile(accountId)); }
        catch (IOException) { }
    }

    private static T? Read<T>(string path, JsonSerializerOptions? options = null)
        where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, options ?? JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The caller falls back to defaults, and the next save replaces this file. The .bak
            // copy keeps the unreadable content and overwrites any earlier backup; a file that
            // can't be read can't be copied either, and then there is no backup.
            try { File.Copy(path, path + ".bak", overwrite: true); } catch (Exception copy) when (copy is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    private static void Write<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        // This also creates the "accounts" subfolder on an account's first save. It does nothing
        // if the folder already exists.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // A .tmp file left by an interrupted write is simply overwritten.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, options ?? JsonOptions));
        // The target is replaced only after the full text is in the temp file, so an interrupted
        // write leaves the previous file intact.
        File.Move(tmp, path, overwrite: true);
    }
}
