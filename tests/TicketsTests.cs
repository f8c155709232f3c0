/*
 * Checks the ticket printing path end to end. TicketEscPos.Build turns a template, a printer, an
 * optional data row and a fixed print time into ESC/POS bytes, which the tests compare as hex
 * text. Print sends one ticket per data row to a TCP printer and records a history entry. Preview
 * lays the ticket out as plain text, and the element editor form writes a column token back into
 * its element. Template names carry a GUID, so history lookups match only the entry the current
 * test produced.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelsaTor.Tests;

public class TicketsTests
{
    /// <summary>
    /// Gives uppercase byte pairs separated by single spaces, the format the expected strings use.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", " ");
    private static string TempFolder() { var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
    /// <summary>
    /// Takes the first entry ReadRecent returns with this template's name; the GUID in the name
    /// keeps entries from earlier runs out.
    /// </summary>
    private static TicketHistoryItem LastEntry(TicketTemplate t) => new TicketHistoryStore().ReadRecent().First(x => x.TemplateName == t.Name);

    /// <summary>A 16 × 2 image whose left half is black.</summary>
    private static string HalfBlackImage()
    {
        var path = Path.Combine(TempFolder(), "logo.png");
        using var bitmap = new Bitmap(16, 2);
        // Each row is eight black pixels followed by eight white ones, so at 16 dots wide each row
        // packs into two bytes.
        for (int x = 0; x < 16; x++) for (int y = 0; y < 2; y++) bitmap.SetPixel(x, y, x < 8 ? Color.Black : Color.White);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    [Theory]
    // Text: alignment, bold, TextScale 2 (GS ! 0x11), {colN} from the row, PC858 accents (é 82, ë 89), style reset.
    [InlineData(TicketElementType.Text, "Café {col1}", "center", true, 2, 80, "1B 61 01 1B 45 01 1D 21 11 43 61 66 82 20 4E 6F 89 6C 0A 1B 45 00 1D 21 00")]
    // Date and date-time are formatted in French at print time; a column token takes the row's value instead.
    [InlineData(TicketElementType.Date, "dd/MM/yyyy", "right", false, 1, 80, "1B 61 02 1B 45 00 1D 21 00 30 35 2F 30 33 2F 32 30 32 34 0A 1B 45 00 1D 21 00")]
    [InlineData(TicketElementType.DateTime, "dddd d MMMM 'à' HH:mm", "free", false, 1, 80, "1B 61 00 1B 45 00 1D 21 00 6D 61 72 64 69 20 35 20 6D 61 72 73 20 85 20 31 34 3A 30 37 0A 1B 45 00 1D 21 00")]
    [InlineData(TicketElementType.Time, "{col2}", "left", false, 1, 80, "1B 61 00 1B 45 00 1D 21 00 31 32 68 33 30 0A 1B 45 00 1D 21 00")]
    // Code 128 set B with the readable text below; a literal '{' is doubled.
    [InlineData(TicketElementType.Barcode128, "A{1", "center", false, 1, 80, "1B 61 01 1D 68 50 1D 77 02 1D 48 02 1D 6B 49 06 7B 42 41 7B 7B 31")]
    // QR code: model 2, size 6, correction M, store the UTF-8 data, print.
    [InlineData(TicketElementType.QrCode, "é", "center", false, 1, 80, "1B 61 01 1D 28 6B 04 00 31 41 32 00 1D 28 6B 03 00 31 43 06 1D 28 6B 03 00 31 45 31 1D 28 6B 05 00 31 50 30 C3 A9 1D 28 6B 03 00 31 51 30")]
    // Feed: ESC d n.
    [InlineData(TicketElementType.Feed, "", "left", false, 1, 80, "1B 61 00 1B 64 03")]
    // Image: GS v 0 raster, 2 bytes × 2 dots, dark pixels set.
    [InlineData(TicketElementType.Image, "IMAGE", "center", false, 1, 80, "1B 61 01 1D 76 30 00 02 00 02 00 FF 00 FF 00")]
    public void EachElementTypeGivesItsEscPosCommands(TicketElementType type, string value, string alignment, bool bold, int scale, int paperMm, string expected)
    {
        // The marker value "IMAGE" is replaced by the generated file path; FeedLines and
        // ImageWidthDots are set in every case but only affect Feed and Image elements.
        var element = new TicketElement { Type = type, Value = value == "IMAGE" ? HalfBlackImage() : value, Alignment = alignment, Bold = bold, TextScale = scale, FeedLines = 3, ImageWidthDots = 16 };
        // With CutAfterPrint off, no cut bytes follow; two columns let {col1} and {col2} take
        // values from the row passed below.
        var template = new TicketTemplate { PaperWidthMm = paperMm, CutAfterPrint = false, Elements = [element], DataSource = new() { Enabled = true, ColumnCount = 2 } };
        // A fixed print time makes the date and time outputs the same on every run.
        var bytes = TicketEscPos.Build(template, new TicketPrinter(), ["Noël", "12h30"], new DateTime(2024, 3, 5, 14, 7, 9));
        // Every build is wrapped in the same leading and trailing bytes, so each case only states
        // what its single element produces.
        Assert.Equal("1B 40 1B 74 13 " + expected + " 1B 61 00", Hex(bytes));
    }

    [Theory]
    // The separator fills font A's line: 48 characters on 80 mm paper, 32 on 58 mm (203 dpi); the cut feeds CutFeedLines then cuts.
    [InlineData(80, 48)]
    [InlineData(58, 32)]
    public void SeparatorSpansThePaperAndTheCutComesLast(int paperMm, int dashes)
    {
        // CutAfterPrint keeps its default here, and the expected output shows that the default
        // ends the ticket with the feed and the cut.
        var template = new TicketTemplate { PaperWidthMm = paperMm, CutFeedLines = 4, Elements = [new() { Type = TicketElementType.Separator }] };
        var hex = Hex(TicketEscPos.Build(template, new TicketPrinter(), null, DateTime.Now));
        Assert.Equal("1B 40 1B 74 13 1B 61 00 " + string.Join(" ", Enumerable.Repeat("2D", dashes)) + " 0A 1B 61 00 1B 64 04 1D 56 01", hex);
    }

    [Fact]
    public async Task PrintsOneTicketPerDataRowToTheNetworkPrinterAndRecordsIt()
    {
        var csv = Path.Combine(TempFolder(), "clients.csv");
        // Semicolon-separated file with one header row and two data rows; Detect derives the data
        // source from it, so two tickets are expected.
        File.WriteAllText(csv, "Nom;Code\nRenée;QR-A1\nPaul;QR-B2\n");
        var template = new TicketTemplate
        {
            Name = "Ticket " + Guid.NewGuid().ToString("N"), DataSource = LabelDataSourceService.Detect(csv),
            Elements = [new() { Value = "Client {col1}" }, new() { Type = TicketElementType.Date, Value = "dd/MM/yyyy" }, new() { Type = TicketElementType.QrCode, Value = "{col2}" }, new() { Type = TicketElementType.Separator }, new() { Type = TicketElementType.Feed, FeedLines = 2 }]
        };
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        try
        {
            // Reads until the client closes the connection, so awaiting the task yields every byte
            // sent; a single accept means both tickets must travel over one connection.
            var received = Task.Run(() => { using var client = listener.AcceptTcpClient(); var data = new MemoryStream(); client.GetStream().CopyTo(data); return data.ToArray(); });
            var printer = new TicketPrinter { Name = "Comptoir", IpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            var (ok, message) = TicketEscPos.Print(template, printer, csv, 1, new TicketHistoryStore());
            Assert.True(ok, message);
            // Decoded with code page 858, the same page the element tests show being used for
            // accented characters.
            var text = Encoding.GetEncoding(858).GetString(await received);
            Assert.Contains("Client Renée\n", text); Assert.Contains("Client Paul\n", text); Assert.Contains("QR-A1", text); Assert.Contains("QR-B2", text);
            // The date line appears once per ticket, formatted from the print time.
            Assert.Equal(2, Regex.Matches(text, Regex.Escape(DateTime.Today.ToString("dd/MM/yyyy") + "\n")).Count);
            // The sequence that opens each ticket and the cut sequence each occur twice, once for
            // each data row.
            Assert.Equal(2, Regex.Matches(text, "\x1B@").Count); Assert.Equal(2, Regex.Matches(text, "\x1DV\x01").Count);
            var entry = LastEntry(template);
            // The history records two copies, the number of rows printed, even though 1 was passed
            // to Print.
            Assert.Equal(("OK", 2, "Comptoir"), (entry.Result, entry.Copies, entry.PrinterName));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void UnreachablePrinterGivesItsMessageAndAnErrorInTheHistory()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        // Stopping the listener right after it binds leaves a known port with nothing listening,
        // so the connection fails.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var template = new TicketTemplate { Name = "Ticket " + Guid.NewGuid().ToString("N"), Elements = [new()] };
        var (ok, message) = TicketEscPos.Print(template, new TicketPrinter { IpAddress = "127.0.0.1", Port = port }, null, 1, new TicketHistoryStore());
        Assert.False(ok);
        Assert.StartsWith($"Imprimante injoignable (127.0.0.1:{port})", message);
        var entry = LastEntry(template);
        // A failure stores the same message that Print returned, with the result marked as an
        // error and zero copies.
        Assert.Equal(("Erreur", message, 0), (entry.Result, entry.Message, entry.Copies));
    }

    [Fact]
    public void PreviewPlacesTextAcrossTheLine()
    {
        var template = new TicketTemplate { PaperWidthMm = 58, CutAfterPrint = false, Elements = [new() { Value = "AB", Alignment = "center" }, new() { Value = "CD", Alignment = "right" }, new() { Type = TicketElementType.Feed }] };
        // On 58 mm paper a line holds 32 characters: "AB" centred gets (32 − 2) / 2 = 15 leading
        // spaces, "CD" right-aligned gets 32 − 2 = 30, and the Feed element adds no line.
        Assert.Equal(new string(' ', 15) + "AB" + Environment.NewLine + new string(' ', 30) + "CD" + Environment.NewLine, TicketEscPos.Preview(template, null, null, DateTime.Now));
    }

    [Fact]
    public void DateElementSwitchedToFileContentSavesOnlyTheInsertedColumn()
    {
        static IEnumerable<Control> Walk(Control c) => LabelsTests.Walk(c);
        var element = new TicketElement { Type = TicketElementType.Date, Value = "dd/MM/yyyy" };
        using var form = new TicketElementEditForm(element, new LabelDataSourceDefinition { Enabled = true, ColumnCount = 2 });
        // The form is shown so that its controls are created before they are located and clicked.
        form.Show();
        // The combo box is found by its Tag, and index 1 switches the date element from a date
        // format to file content.
        Walk(form).OfType<ComboBox>().Single(c => Equals(c.Tag, "date-source")).SelectedIndex = 1;
        Walk(form).OfType<Button>().Single(b => b.Text == "Insérer").PerformClick();
        Walk(form).OfType<Button>().Single(b => b.Text == "Enregistrer").PerformClick();
        // After saving, only the inserted column token remains, and the former date format is
        // gone.
        Assert.Equal("{col1}", element.Value);
    }
}
