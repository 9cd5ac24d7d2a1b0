// Stands in for the maker's shared library (not available): the running copy's side of the
// single-instance hand-off; it listens on the socket SingleInstance connects to.
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RedCedar;

namespace RedCedar.UI;

public sealed class OpenRequests : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly CancellationTokenSource _stop = new();
    private readonly string _path;

    private OpenRequests(string path) => _path = path;

    /// <summary>
    /// Listens for later starts on <paramref name="dataDir"/>: each brings <paramref name="main"/>
    /// to the front and has its items opened. The items of this start are opened once the window
    /// is up.
    /// </summary>
    public static OpenRequests Start(Application app, AppIdentity identity, string dataDir, Window main,
        string[] args, Func<IReadOnlyList<string>, Task> open)
    {
        // The mailbox lives in the data folder, which a first start may not have made yet.
        Directory.CreateDirectory(dataDir);
        var requests = new OpenRequests(SingleInstance.SocketPath(identity, dataDir));
        // SingleInstance found nobody listening, so a file still here is stale and would block Bind.
        File.Delete(requests._path);
        requests._socket.Bind(new UnixDomainSocketEndPoint(requests._path));
        requests._socket.Listen();
        _ = requests.ListenAsync(main, open);

        var items = SingleInstance.Items(args);
        if (items.Count > 0)
        {
            // Background priority lets the handlers that load the window's data on Opened run first.
            main.Opened += (_, _) => Dispatcher.UIThread.Post(async () => await open(items), DispatcherPriority.Background);
        }
        return requests;
    }

    private async Task ListenAsync(Window main, Func<IReadOnlyList<string>, Task> open)
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await _socket.AcceptAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }

            var items = new List<string>();
            try
            {
                using (client)
                using (var reader = new BinaryReader(new NetworkStream(client, ownsSocket: false)))
                {
                    for (var count = reader.ReadInt32(); count > 0; count--) items.Add(reader.ReadString());
                }
            }
            // A start that broke off mid-message still asked for the window; what arrived is opened.
            catch (IOException) { }

            Dispatcher.UIThread.Post(async () =>
            {
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
                if (items.Count > 0) await open(items);
            });
        }
    }

    /// <summary>Stops listening and removes the socket file, so the next start runs on its own.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _socket.Dispose();
        File.Delete(_path);
    }
}
