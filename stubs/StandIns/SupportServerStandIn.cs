using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

/// <summary>
/// Stand-in for the support server's ticket API on 127.0.0.1: create.php stores the ticket as FOLDER/NUMBER/ticket.json
/// and answers its number, list.php returns the tickets of a licence key, upload.php keeps the file in FOLDER/NUMBER/.
/// Sends no e-mail and has no tracking portal.
/// </summary>
public sealed class SupportServerStandIn : IDisposable
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    private SupportServerStandIn(int port, string folder)
    {
        _folder = Directory.CreateDirectory(folder).FullName;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static SupportServerStandIn Start(int port, string folder) => new(port, folder);

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); } catch { return; }
            (int Status, object Reply) result;
            try
            {
                result = context.Request.Url!.AbsolutePath switch
                {
                    "/api/tickets/create.php" => Create(JsonNode.Parse(context.Request.InputStream)!.AsObject()),
                    "/api/tickets/list.php" => List(JsonNode.Parse(context.Request.InputStream)!.AsObject()),
                    "/api/tickets/upload.php" => Upload(ReadForm(context.Request)),
                    _ => (404, new { success = false, error = "Adresse inconnue." })
                };
            }
            catch (Exception ex) { result = (500, new { success = false, error = ex.Message }); }
            var (status, reply) = result;
            var body = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private (int, object) Create(JsonObject ticket)
    {
        var missing = new[] { "email", "sujet", "message" }.FirstOrDefault(key => string.IsNullOrWhiteSpace((string?)ticket[key]));
        if (missing is not null) return (400, new { success = false, error = $"Champ obligatoire manquant : {missing}." });
        var number = $"SUP-{Directory.GetDirectories(_folder).Length + 1:D5}";
        ticket["numero"] = number;
        ticket["statut"] = "nouveau";
        ticket["date_creation"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, number)).FullName, "ticket.json"), ticket.ToJsonString());
        return (200, new { success = true, ticket = new { numero = number }, portal_url = "", notifications = new { utilisateur = false, support = false } });
    }

    private (int, object) List(JsonObject query)
    {
        var key = (string?)query["license_key"];
        if (string.IsNullOrWhiteSpace(key)) return (400, new { success = false, error = "Clé de licence manquante." });
        var tickets = Directory.GetDirectories(_folder).OrderBy(dir => dir, StringComparer.Ordinal)
            .Select(dir => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "ticket.json")))!)
            .Where(ticket => (string?)ticket["license_key"] == key)
            .Select(ticket => new { numero = (string?)ticket["numero"], type_demande = (string?)ticket["type_demande"], sujet = (string?)ticket["sujet"], statut = (string?)ticket["statut"], date_creation = (string?)ticket["date_creation"] })
            .ToList();
        return (200, new { success = true, tickets });
    }

    private (int, object) Upload(Dictionary<string, (string FileName, byte[] Data)> form)
    {
        var number = form.TryGetValue("numero_ticket", out var field) ? Encoding.UTF8.GetString(field.Data) : "";
        var folder = Path.Combine(_folder, Path.GetFileName(number));
        if (number.Length == 0 || !Directory.Exists(folder)) return (404, new { success = false, error = $"Ticket inconnu : {number}." });
        if (!form.TryGetValue("fichier", out var file) || file.FileName.Length == 0) return (400, new { success = false, error = "Aucun fichier reçu." });
        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file.FileName)), file.Data);
        return (200, new { success = true });
    }

    /// <summary>multipart/form-data read as Latin-1, which maps each byte to one character and back.</summary>
    private static Dictionary<string, (string FileName, byte[] Data)> ReadForm(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        var boundary = "--" + Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
        var form = new Dictionary<string, (string, byte[])>();
        foreach (var part in Latin1.GetString(buffer.ToArray()).Split([boundary], StringSplitOptions.None))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0 || part.Length < split + 6) continue;
            var headers = part.Substring(0, split);
            // filename* (RFC 5987, percent-encoded UTF-8) comes first; filename is the fallback.
            var encoded = Regex.Match(headers, "filename\\*=[^']*'[^']*'([^;\r\n]+)", RegexOptions.IgnoreCase);
            var fileName = encoded.Success ? Uri.UnescapeDataString(encoded.Groups[1].Value) : Encoding.UTF8.GetString(Latin1.GetBytes(Regex.Match(headers, "filename=\"?([^\";\r\n]+)").Groups[1].Value));
            // The part ends with the CRLF that precedes the next boundary.
            form[Regex.Match(headers, "\\bname=\"?([^\";\r\n]+)").Groups[1].Value] = (fileName, Latin1.GetBytes(part.Substring(split + 4, part.Length - split - 6)));
        }
        return form;
    }

    public void Dispose() => _listener.Close();
}
