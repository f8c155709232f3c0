using System.Text;

namespace StandIns;

// Stand-in for the licence server (PelsaTor.LicenseService.BaseUrl, POST /api/licences/activate.php and
// validate.php). An HttpListener on http://127.0.0.1:PORT/ that refuses every request: HTTP 403 with
// {"success": false, "error": "<French message>"}. It never grants a licence.
public sealed class LicenseServerStandIn : IDisposable
{
    private const string Refusal = "{\"success\":false,\"error\":\"Licence refusée : cette clé n'est pas reconnue par le serveur de licences.\"}";
    private readonly HttpListener _listener = new();

    private LicenseServerStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static LicenseServerStandIn Start(int port) => new(port);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener closed
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream)) await reader.ReadToEndAsync();
                var body = Encoding.UTF8.GetBytes(Refusal);
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex) { Console.Error.WriteLine("licence stand-in: " + ex.Message); }
        }
    }

    public void Dispose() => _listener.Close();
}
