// Stand-ins, for trying and testing, for two services the calendar's accounts talk to: the
// Microsoft Graph calendar API (Graph.cs, under /v1.0/) and an Exchange server's web service
// (Ews.cs, at /EWS/Exchange.asmx). Replacements that keep everything in memory, not the services.
//   dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5077 [--ews-user U --ews-password P]
// then CALENDAR_GRAPH_ROOT=http://127.0.0.1:5077/v1.0/ for Microsoft 365, and
// http://127.0.0.1:5077/EWS/Exchange.asmx as the Exchange server.
namespace Servers;

public static class StandIns
{
    /// <summary>Both stand-ins on one web server. Tests build it in-process, each with its own
    /// port and its own empty mailboxes.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // A line per request would drown a test's output; start-up and errors still show.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        Graph.Map(app);
        Ews.Map(app);
        return app;
    }

    public static Task Main(string[] args) => Build(args).RunAsync();
}
