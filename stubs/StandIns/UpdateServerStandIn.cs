namespace StandIns;

/// <summary>
/// Stand-in for the update server: serves the files of a Velopack feed folder (releases.{channel}.json,
/// published.json, packages) over HTTP on 127.0.0.1; the query string Velopack adds is ignored.
/// </summary>
public sealed class UpdateServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    private UpdateServerStandIn(int port, string folder)
    {
        _folder = folder;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static UpdateServerStandIn Start(int port, string folder) => new(port, folder);

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); } catch { return; }
            // The feed folder is flat, so only the file name of the request path is looked up.
            var path = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath)));
            var found = File.Exists(path);
            var body = found ? File.ReadAllBytes(path) : [];
            context.Response.StatusCode = found ? 200 : 404;
            context.Response.ContentType = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
