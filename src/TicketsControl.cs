namespace PelsaTor;

// Build skeleton; issue 8 writes it.
public enum TicketElementType { Text, Date, Time, DateTime, Image, Barcode128, QrCode, Separator, Feed }

public static class DynamicTextFormatter
{
    public static string[] DateFormats() => ["dd/MM/yyyy"];
    public static string[] TimeFormats() => ["HH:mm"];
    public static string[] DateTimeFormats() => ["dd/MM/yyyy HH:mm"];
    public static string Example(string format) => DateTime.Now.ToString(format);
}

public sealed class TicketsControl : UserControl
{
    public TicketsControl() => ModernUi.ModuleRoot(this);
}
