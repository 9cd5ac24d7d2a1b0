// Stands in for the maker's shared library (not available): how this run of the app was started,
// and the settings baked into its build.
using System.Reflection;
using System.Text.RegularExpressions;

namespace RedCedar;

public static class AppMode
{
    /// <summary>
    /// A developer run: started with <c>--development</c>, or with the environment variable
    /// <c>&lt;NAME&gt;_DEVELOPMENT</c> (CALENDAR_DEVELOPMENT for "Calendar") set to 1 or true.
    /// Off until <see cref="Initialize"/> says otherwise, so code that runs without it (tests) is
    /// in release mode.
    /// </summary>
    public static bool IsDevelopment { get; private set; }

    public static void Initialize(AppIdentity app, string[]? args)
    {
        var flag = Environment.GetEnvironmentVariable(Prefix(app) + "DEVELOPMENT");
        IsDevelopment = (args ?? []).Contains("--development")
            || flag is "1" || string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A build-time setting: the assembly's <see cref="AssemblyMetadataAttribute"/> named
    /// <paramref name="key"/>. The environment variable spelled from the app's name and the key
    /// (GoogleClientId → CALENDAR_GOOGLE_CLIENT_ID) comes first, which is how the app's own help
    /// text tells a developer to supply one without rebuilding. Empty counts as missing.
    /// </summary>
    public static string? Setting(AppIdentity app, Assembly assembly, string key)
    {
        var name = Prefix(app) + Regex.Replace(key, "(?<=[a-z0-9])(?=[A-Z])", "_").ToUpperInvariant();
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrEmpty(value))
            value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    static string Prefix(AppIdentity app) => Regex.Replace(app.Name, "[^A-Za-z0-9]", "_").ToUpperInvariant() + "_";
}
