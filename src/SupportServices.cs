/*
 * Plain data carriers for support tickets: the request the contact form fills, the result
 * CreateTicketAsync returns, and a summary form of a ticket with status and dates.
 */
using System;
using System.Collections.Generic;

namespace PelsaTor;

public sealed class SupportTicketRequest
{
    public string Email { get; set; } = "";
    public string Type { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
    public string ModuleCode { get; set; } = "";
    public List<string> Attachments { get; set; } = [];
}

public sealed class SupportTicketResult
{
    public string Number { get; set; } = "";
    public string PortalUrl { get; set; } = "";
    public bool UserNotificationSent { get; set; }
    public bool SupportNotificationSent { get; set; }
    /// <summary>
    /// The contact form lists each entry to the user as not sent; an empty list adds no warning.
    /// </summary>
    public List<string> AttachmentErrors { get; set; } = [];
}

public sealed class SupportTicketSummary
{
    public string Number { get; set; } = "";
    public string Type { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
