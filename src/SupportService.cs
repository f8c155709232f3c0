/*
 * Sends support requests and reads back this license's tickets from a support HTTP server, using
 * one shared HttpClient and a base address taken from an environment variable or a default.
 * CreateTicketAsync posts a JSON payload built from the request and the current license, checks
 * the JSON reply, then uploads each existing attachment one at a time against the returned ticket
 * number. GetTicketsAsync posts the license key and turns the reply's tickets array into
 * summaries. Both endpoints go through ParseJson and the same success check, so a rejected reply
 * becomes an InvalidOperationException carrying the server's error text or the HTTP status code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelsaTor;

/// <summary>
/// Client HTTPS des demandes de support.
/// </summary>
public sealed class SupportService
{
    /// <summary>
    /// Static, so assigning it changes the address for every instance. The environment variable is
    /// used only when it is set. Endpoint paths are appended with their own leading slash, so the
    /// value should not end with one.
    /// </summary>
    public static string BaseUrl { get; set; } = Environment.GetEnvironmentVariable("PELSATOR_SUPPORT_URL") ?? "https://support.helpdesk.example";
    /// <summary>
    /// One HttpClient serves all calls. The 45-second timeout applies to each request, attachment
    /// uploads included, and surfaces as a cancellation exception rather than
    /// InvalidOperationException.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(45)
    };

    private readonly LicenseService _licenseService;

    public SupportService(LicenseService licenseService) => _licenseService = licenseService;

    /// <summary>
    /// Returns once the ticket exists on the server, even if attachments fail. Upload errors are
    /// collected as "file name : message" strings and logged. A rejected creation throws before any
    /// upload starts.
    /// </summary>
    public async Task<SupportTicketResult> CreateTicketAsync(SupportTicketRequest request)
    {
        // With no license loaded, the key and client name are sent as empty strings rather than
        // blocking the request.
        var current = _licenseService.Current;
        var payload = new
        {
            app = "beltera_d_automatisations",
            app_version = typeof(SupportService).Assembly.GetName().Version?.ToString(3) ?? "",
            module = request.ModuleCode,
            license_key = current?.LicenseKey ?? "",
            client_nom = current?.ClientName ?? "",
            machine_name = Environment.MachineName,
            email = request.Email,
            type_demande = request.Type,
            sujet = request.Subject,
            message = request.Message
        };

        using var response = await Http.PostAsJsonAsync($"{BaseUrl}/api/tickets/create.php", payload);
        var body = await response.Content.ReadAsStringAsync();
        // The body is parsed before the status check so that a JSON error body can supply its
        // message. A non-JSON body, even on HTTP failure, gives the generic invalid-response error
        // instead of the status message.
        using var document = ParseJson(body);

        // Success needs a 2xx status and a success property that is true. A non-boolean success
        // value makes GetBoolean throw InvalidOperationException.
        if (!response.IsSuccessStatusCode ||
            !document.RootElement.TryGetProperty("success", out var okNode) ||
            !okNode.GetBoolean())
        {
            var message = document.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                ? $"Le serveur de support a répondu HTTP {(int)response.StatusCode}."
                : message);
        }

        // Both ticket and ticket.numero are required, and GetProperty throws KeyNotFoundException
        // when either is absent. A blank number is rejected next, because every attachment upload
        // is keyed by it.
        var ticket = document.RootElement.GetProperty("ticket");
        var number = ticket.GetProperty("numero").GetString() ?? "";
        if (string.IsNullOrWhiteSpace(number))
            throw new InvalidOperationException("Le serveur n'a pas retourné de numéro de ticket.");

        // portal_url is optional and defaults to an empty string.
        var portalUrl = document.RootElement.TryGetProperty("portal_url", out var portalNode)
            ? portalNode.GetString() ?? ""
            : "";

        var userNotification = false;
        var supportNotification = false;
        // Both flags default to false and are read only when they are JSON booleans, so a string
        // "true" or a null leaves them false.
        if (document.RootElement.TryGetProperty("notifications", out var notifications))
        {
            if (notifications.TryGetProperty("utilisateur", out var user) &&
                user.ValueKind is JsonValueKind.True or JsonValueKind.False)
                userNotification = user.GetBoolean();

            if (notifications.TryGetProperty("support", out var support) &&
                support.ValueKind is JsonValueKind.True or JsonValueKind.False)
                supportNotification = support.GetBoolean();
        }

        var attachmentErrors = new List<string>();
        // Paths that no longer exist are skipped without an error. Duplicates that differ only in
        // case are sent once, so C:\A.pdf and c:\a.pdf give one upload.
        foreach (var attachment in request.Attachments.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Uploads run one after another. Catching here stops one failing file from aborting
            // the remaining files or the returned result.
            try { await UploadAttachmentAsync(number, attachment); }
            catch (Exception ex)
            {
                attachmentErrors.Add($"{Path.GetFileName(attachment)} : {ex.Message}");
                AppLogger.Error($"Support {number} : pièce jointe non envoyée '{attachment}' : {ex.Message}");
            }
        }

        return new SupportTicketResult
        {
            Number = number,
            PortalUrl = portalUrl,
            UserNotificationSent = userNotification,
            SupportNotificationSent = supportNotification,
            AttachmentErrors = attachmentErrors
        };
    }

    /// <summary>
    /// Synchronise uniquement les tickets appartenant à la licence actuelle.
    /// </summary>
    public async Task<List<SupportTicketSummary>> GetTicketsAsync()
    {
        var current = _licenseService.Current;
        // Without a non-blank license key the call throws before any network request. The history
        // window reports that as a failed synchronization.
        if (current is null || string.IsNullOrWhiteSpace(current.LicenseKey))
            throw new InvalidOperationException("Aucune licence active n'est disponible pour synchroniser les demandes.");

        var payload = new
        {
            app = "beltera_d_automatisations",
            license_key = current.LicenseKey,
            machine_name = Environment.MachineName
        };

        using var response = await Http.PostAsJsonAsync($"{BaseUrl}/api/tickets/list.php", payload);
        var body = await response.Content.ReadAsStringAsync();
        using var document = ParseJson(body);

        if (!response.IsSuccessStatusCode ||
            !document.RootElement.TryGetProperty("success", out var okNode) ||
            !okNode.GetBoolean())
        {
            var message = document.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                ? $"Le serveur de support a répondu HTTP {(int)response.StatusCode}."
                : message);
        }

        var tickets = new List<SupportTicketSummary>();
        // A missing or non-array tickets property gives an empty list, not an error.
        if (!document.RootElement.TryGetProperty("tickets", out var ticketsNode) ||
            ticketsNode.ValueKind != JsonValueKind.Array)
            return tickets;

        foreach (var item in ticketsNode.EnumerateArray())
        {
            var number = GetJsonString(item, "numero");
            // Entries without a number are dropped, because the number is the key the local
            // history merges and deduplicates on.
            if (string.IsNullOrWhiteSpace(number)) continue;

            tickets.Add(new SupportTicketSummary
            {
                Number = number,
                Type = GetJsonString(item, "type_demande"),
                Subject = GetJsonString(item, "sujet"),
                Status = GetJsonString(item, "statut"),
                CreatedAt = ParseServerDate(GetJsonString(item, "date_creation")),
                ModifiedAt = string.IsNullOrWhiteSpace(GetJsonString(item, "date_modification"))
                    ? null
                    : ParseServerDate(GetJsonString(item, "date_modification"))
            });
        }

        return tickets;
    }

    /// <summary>
    /// Only JsonException is wrapped. An empty body also ends up here, since JsonDocument.Parse
    /// rejects it. The caller owns the returned document and must dispose it.
    /// </summary>
    private static JsonDocument ParseJson(string body)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Le serveur de support a renvoyé une réponse invalide.");
        }
    }

    /// <summary>
    /// A missing property or a JSON null gives an empty string. Any other non-string kind, such as
    /// a number, makes GetString throw InvalidOperationException, which aborts the whole list.
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
            return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Parses with the invariant culture and treats values without a zone as local time. When
    /// parsing fails, for example on an empty string, it returns DateTime.Now instead of throwing.
    /// </summary>
    private static DateTime ParseServerDate(string value)
    {
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed
            : DateTime.Now;
    }

    /// <summary>
    /// Sends one file as multipart form data with the fields numero_ticket and fichier. The file is
    /// opened with FileShare.Read, so a file another process holds open for writing fails here and
    /// is reported by the caller as an attachment error.
    /// </summary>
    private static async Task UploadAttachmentAsync(string ticketNumber, string filePath)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(ticketNumber), "numero_ticket" }
        };

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(GuessMimeType(filePath));
        form.Add(content, "fichier", Path.GetFileName(filePath));

        using var response = await Http.PostAsync($"{BaseUrl}/api/tickets/upload.php", form);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Le ticket a été créé mais la pièce jointe '{Path.GetFileName(filePath)}' n'a pas pu être envoyée. " +
                $"Réponse HTTP {(int)response.StatusCode}.");

        // A reply with no success property counts as accepted; only an explicit false is rejected.
        // The InvalidOperationException thrown inside is not caught by the JsonException handler,
        // so the server's message reaches the caller. A non-JSON or empty body becomes the
        // invalid-response error.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("success", out var ok) && !ok.GetBoolean())
            {
                var message = document.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null;
                throw new InvalidOperationException(
                    $"Le ticket a été créé mais la pièce jointe '{Path.GetFileName(filePath)}' n'a pas pu être envoyée. {message}");
            }
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(
                $"Le ticket a été créé mais la réponse d'upload de '{Path.GetFileName(filePath)}' est invalide.");
        }
    }

    /// <summary>
    /// Matches on the lowercased extension, so report.PDF maps to application/pdf. An unknown or
    /// missing extension falls back to application/octet-stream.
    /// </summary>
    private static string GuessMimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".txt" or ".log" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };
}
