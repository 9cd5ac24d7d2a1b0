// Stands in for the maker's shared library (not available): one running copy per data folder. A
// second start hands its items over a Unix domain socket in that folder (OpenRequests listens).
using System.Net.Sockets;
using RedCedar;

namespace RedCedar.UI;

public static class SingleInstance
{
    /// <summary>
    /// True when a copy already runs on <paramref name="dataDir"/>; the items among
    /// <paramref name="args"/> have then been sent to it and this start should end.
    /// </summary>
    public static bool HandedOff(AppIdentity identity, string dataDir, string[] args)
    {
        var path = SocketPath(identity, dataDir);
        // No socket file: no copy has started on this folder.
        if (!File.Exists(path)) return false;
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { socket.Connect(new UnixDomainSocketEndPoint(path)); }
        // A file nobody listens on is left over from a copy that did not end cleanly; this start
        // takes over and OpenRequests replaces the file.
        catch (SocketException) { return false; }
        using var writer = new BinaryWriter(new NetworkStream(socket, ownsSocket: false));
        var items = Items(args);
        writer.Write(items.Count);
        foreach (var item in items) writer.Write(item);
        return true;
    }

    /// <summary>The item itself when it is a link (an absolute address that is not a file), else null.</summary>
    public static string? Link(string item) =>
        Uri.TryCreate(item, UriKind.Absolute, out var uri) && !uri.IsFile ? item : null;

    /// <summary>
    /// The socket's file. Kept short because a socket path may hold only about a hundred bytes.
    /// </summary>
    internal static string SocketPath(AppIdentity identity, string dataDir) =>
        Path.Combine(dataDir, identity.Id + ".sock");

    /// <summary>
    /// The things to open among the arguments: options and the --data-dir folder are left out,
    /// and files are made full paths, since the copy that opens them may run in another folder.
    /// </summary>
    internal static List<string> Items(string[] args)
    {
        var items = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data-dir") i++;
            else if (!args[i].StartsWith('-'))
                items.Add(Link(args[i]) ?? (Uri.TryCreate(args[i], UriKind.Absolute, out var file)
                    ? file.LocalPath : Path.GetFullPath(args[i])));
        }
        return items;
    }
}
