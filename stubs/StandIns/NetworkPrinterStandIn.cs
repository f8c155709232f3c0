using System.Net.Sockets;

namespace StandIns;

/// <summary>
/// Stand-in for a network (thermal / Zebra) printer on raw TCP port 9100: listens on 127.0.0.1:port, accepts
/// connections and keeps what each one sends, until it closes, as a new file in the folder (job-NNNN.prn).
/// Port 0 picks a free port, given by Port.
/// </summary>
public sealed class NetworkPrinterStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _folder;
    private int _count;

    public int Port { get; }
    public string Folder => _folder;

    private NetworkPrinterStandIn(int port, string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "printer stand-in" }.Start();
    }

    public static NetworkPrinterStandIn Start(int port, string folder) => new(port, folder);

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); } catch { return; }
            Task.Run(() => Receive(client));
        }
    }

    private void Receive(TcpClient client)
    {
        using (client)
        {
            var data = new MemoryStream();
            try { client.GetStream().CopyTo(data); } catch (IOException) { }
            // Written under a temporary name first, so a reader never sees half a job.
            var name = Path.Combine(_folder, $"job-{Interlocked.Increment(ref _count):0000}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.prn");
            File.WriteAllBytes(name + ".part", data.ToArray());
            File.Move(name + ".part", name);
        }
    }

    public void Dispose() => _listener.Stop();
}
