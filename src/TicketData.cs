/*
 * Plain settings classes for ticket printing. A template holds paper width, cut options, a data
 * source and an ordered list of elements, and a printer holds its network address and paper
 * properties. Each object gets a random 32-hex-digit id when it is constructed.
 */
namespace PelsaTor;

public sealed class TicketElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public TicketElementType Type { get; set; }
    /// <summary>
    /// Holds literal content or a column token such as "{col1}". For date and time elements, the
    /// edit form stores a format string or a column token here instead.
    /// </summary>
    public string Value { get; set; } = "Texte";
    /// <summary>
    /// Stored as text; the edit form reads and writes only "left", "center", "right" and "free".
    /// </summary>
    public string Alignment { get; set; } = "left";
    public bool Bold { get; set; }
    public bool ShowBarcodeText { get; set; } = true;
    public int TextScale { get; set; } = 1;
    public int FeedLines { get; set; } = 1;
    public int ImageWidthDots { get; set; } = 420;
}

public sealed class TicketTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Nouveau ticket";
    public int PaperWidthMm { get; set; } = 80;
    public bool CutAfterPrint { get; set; } = true;
    public int CutFeedLines { get; set; } = 5;
    public LabelDataSourceDefinition DataSource { get; set; } = new();
    public List<TicketElement> Elements { get; set; } = [];
}

public sealed class TicketPrinter
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Imprimante tickets";
    public string IpAddress { get; set; } = "";
    public int Port { get; set; } = 9100;
    public int PaperWidthMm { get; set; } = 80;
    public int Dpi { get; set; } = 203;
    public int CutFeedLines { get; set; } = 5;
    public bool IsDefault { get; set; }
}
