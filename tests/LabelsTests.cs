/*
 * Checks that label templates turn into ZPL, that a template bound to a semicolon-separated data
 * file sends one label per data row to a TCP printer and records the job, that the label and
 * ticket pages list saved templates, and that a malformed formats file raises an error. Templates
 * are built in memory with unique names, and the print tests find their history entry by that
 * name. Tests that touch the application's own stores save the file's bytes first and, in a
 * finally block, put them back or delete the file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace PelsaTor.Tests;

public class LabelsTests
{
    /// <summary>
    /// A GUID in the name keeps each template distinct, so history and library lookups by name find
    /// only the entry this test created.
    /// </summary>
    private static LabelTemplate Template(params LabelElement[] elements)
    {
        var t = new LabelTemplate { Name = "Test " + Guid.NewGuid().ToString("N") };
        t.Elements.AddRange(elements);
        return t;
    }

    /// <summary>
    /// Each row feeds the value A^B, and since ^ starts a ZPL command the field is written with ^FH
    /// and the caret as the hex escape _5E. Sizes scale with dpi: the 16-dot margin at 203 dpi
    /// becomes 24 at 300, and the 240-dot field block becomes 354. A rotation of 90 turns the N
    /// orientation into R, and QR data carries the MA, prefix.
    /// </summary>
    [Theory]
    [InlineData(LabelElementType.Text, 0, 203, "^FO16,16^A0N,28,28^FB240,2,0,L^FH^FDA_5EB^FS")]
    [InlineData(LabelElementType.Text, 90, 300, "^FO24,24^A0R,42,42^FB354,2,0,L^FH^FDA_5EB^FS")]
    [InlineData(LabelElementType.Barcode128, 0, 203, "^FO16,16^BY2,3,48^BCN,48,Y,N,N^FH^FDA_5EB^FS")]
    [InlineData(LabelElementType.QrCode, 0, 203, "^FO16,16^BQN,2,3^FH^FDMA,A_5EB^FS")]
    public void EachElementTypeBecomesItsZplField(LabelElementType type, int rotation, int dpi, string field)
    {
        // The last argument is the copy count, which appears as ^PQ2 at the end of the label.
        var zpl = LabelZpl.Build(Template(new LabelElement { Type = type, Rotation = rotation, Value = "A^B" }), dpi, null, 2);
        // ^CI28 selects UTF-8, and the print width is 456 dots at 203 dpi and 673 at 300, matching
        // a 57 mm label (57 / 25.4 × 203 ≈ 456).
        Assert.StartsWith($"^XA^CI28^PW{(dpi == 203 ? 456 : 673)}^LL", zpl);
        Assert.Contains(field, zpl);
        Assert.EndsWith("^PQ2^XZ", zpl);
    }

    [Fact]
    public void TextOptionsPlaceTheFieldAndStyleIt()
    {
        var e = new LabelElement { Value = "X", Filled = true, WhiteText = true, Bold = true, TextAlignment = "center", HorizontalPosition = "right" };
        var zpl = LabelZpl.Build(Template(e), 203);
        // 57 mm label, 2 mm margin, 30 mm wide: x = 25 mm = 200 dots; white text prints once, reversed on the black box.
        Assert.Contains("^FO200,16^GB240,64,64,B,0^FS^FO200,16^A0N,28,28^FB240,2,0,C^FR^FH^FDX^FS^PQ1", zpl);
        e.WhiteText = false;
        // Splitting on the field text yields one more piece than there are occurrences, so this
        // counts two copies of the text field when it is not printed reversed.
        Assert.Equal(2, LabelZpl.Build(Template(e), 203).Split(["^FDX^FS"], StringSplitOptions.None).Length - 1);
    }

    /// <summary>
    /// Each call writes into its own new temporary folder, so tests never share or overwrite a data
    /// file.
    /// </summary>
    private static string DataFile(string content)
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "donnees.csv");
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Binds text, Code 128 and QR elements to the first three columns, and textValue lets a caller
    /// point the text at a column the file lacks.
    /// </summary>
    private static LabelTemplate BoundTemplate(string path, string textValue = "{col1}")
    {
        var t = Template(new LabelElement { Value = textValue }, new LabelElement { Type = LabelElementType.Barcode128, Value = "{col2}" }, new LabelElement { Type = LabelElementType.QrCode, Value = "{col3}" });
        t.DataSource = LabelDataSourceService.Detect(path);
        return t;
    }

    [Fact]
    public async Task ABoundTemplatePrintsOneLabelPerRowToTheNetworkPrinter()
    {
        AppPaths.Ensure();
        var path = DataFile("Nom;Code;Lien\nDupont;111;https://a.fr\nMartin;222;https://b.fr\nDurand;333;https://c.fr\n");
        var t = BoundTemplate(path);
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint for the
        // printer settings.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // ReadToEndAsync finishes only when the printer connection is closed, so awaiting this
        // task waits for the whole job.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            return await reader.ReadToEndAsync();
        });
        var printer = new LabelPrinter { Name = "Zebra test", IpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        var (ok, message) = await LabelZpl.PrintAsync(t, printer, path, 1, new LabelHistoryStore());
        var zpl = await received;
        listener.Stop();

        Assert.True(ok, message);
        // Each label ends with ^XZ and the header row prints nothing, so three data rows give
        // three labels, each filled from its own row.
        var labels = zpl.Split(["^XZ"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, labels.Length);
        Assert.Contains("^FDDupont^FS", labels[0]);
        Assert.Contains("^FD222^FS", labels[1]);
        Assert.Contains("^FDMA,https://c.fr^FS", labels[2]);
        Assert.DoesNotContain("{col", zpl);
        // With one copy per row, the history entry records three copies for the three rows.
        var entry = new LabelHistoryStore().ReadRecent().First(x => x.TemplateName == t.Name);
        Assert.Equal(("OK", 3), (entry.Result, entry.Copies));
    }

    [Theory]
    [InlineData("missing column", "{col4}")]
    [InlineData("unreachable printer", "injoignable")]
    public async Task PrintErrorsGiveTheirMessageAndAnErrorInTheHistory(string fault, string expected)
    {
        AppPaths.Ensure();
        var path = DataFile("Nom;Code;Lien\nDupont;111;https://a.fr\n");
        // Both cases print to the closed port below; in the column case the message is expected to
        // name {col4}, and in the other to contain injoignable.
        var t = BoundTemplate(path, fault == "missing column" ? "{col4}" : "{col1}");
        // A port that was free a moment ago: nothing listens there any more.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var (ok, message) = await LabelZpl.PrintAsync(t, new LabelPrinter { IpAddress = "127.0.0.1", Port = port }, path, 1, new LabelHistoryStore());

        Assert.False(ok);
        Assert.Contains(expected, message);
        var entry = new LabelHistoryStore().ReadRecent().First(x => x.TemplateName == t.Name);
        Assert.NotEqual("OK", entry.Result);
        // The history keeps the same message the caller received.
        Assert.Equal(message, entry.Message);
    }

    /// <summary>
    /// Lists descendants depth first, each control before its own children, and leaves out the
    /// starting control itself.
    /// </summary>
    internal static IEnumerable<Control> Walk(Control c) => c.Controls.Cast<Control>().SelectMany(x => Walk(x).Prepend(x));

    /// <summary>The program builds its pages into hidden panels and shows them later; a saved template is listed and selected, with its elements.</summary>
    [Theory]
    [InlineData("labels")]
    [InlineData("tickets")]
    public void SavedTemplatesAreListedAndSelectedWhenThePageIsShown(string kind)
    {
        AppPaths.Ensure();
        var path = kind == "labels" ? AppPaths.LabelsPath : AppPaths.TicketsPath;
        // The real store file is saved as bytes so the finally block can restore it exactly, or
        // delete it if it did not exist.
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var faults = new List<Exception>();
        // Exceptions raised in UI event handlers go to ThreadException and not to the test, so
        // they are collected here and must stay empty.
        ThreadExceptionEventHandler onFault = (_, e) => faults.Add(e.Exception);
        Application.ThreadException += onFault;
        try
        {
            var name = "Modèle " + Guid.NewGuid().ToString("N");
            // The one-element template is saved under the unique name before the page is built, so
            // the page has to read it from disk.
            if (kind == "labels") { var t = Template(new LabelElement { Value = "Prix" }); t.Name = name; LabelLibrary.Save([t], []); }
            else new TicketStore { Templates = [new TicketTemplate { Name = name, Elements = [new()] }] }.Save();
            using var form = new Form { Width = 1240, Height = 780 };
            var host = new Panel { Dock = DockStyle.Fill, Visible = false };
            form.Controls.Add(host);
            host.Controls.Add(kind == "labels" ? new LabelsControl() : new TicketsControl());
            form.Show();
            host.Visible = true;
            form.Refresh();
            Application.DoEvents();
            var lists = Walk(host).OfType<ListBox>().ToList();
            Assert.Empty(faults);
            Assert.Equal(2, lists.Count);
            // Both list boxes must hold exactly one item with that item selected, and the first
            // one's item text begins with the template name.
            Assert.All(lists, list => Assert.Equal((1, 0), (list.Items.Count, list.SelectedIndex)));
            Assert.StartsWith(name, (string)lists[0].Items[0]);
        }
        finally
        {
            Application.ThreadException -= onFault;
            if (saved is null) File.Delete(path); else File.WriteAllBytes(path, saved);
        }
    }

    [Fact]
    public void AnUnreadableFormatsFileIsReportedInsteadOfReadAsEmpty()
    {
        AppPaths.Ensure();
        var saved = File.Exists(AppPaths.LabelFormatsPath) ? File.ReadAllBytes(AppPaths.LabelFormatsPath) : null;
        try
        {
            // The second format gives WidthMm as text, so the list cannot be read, and Load must
            // throw with its French message instead of returning an empty or partial list.
            File.WriteAllText(AppPaths.LabelFormatsPath, "[{\"Name\":\"Petit\",\"WidthMm\":50},{\"Name\":\"Grand\",\"WidthMm\":\"cent\"}]");
            var error = Assert.Throws<InvalidOperationException>(() => new LabelFormatStore().Load());
            Assert.StartsWith("Le fichier des formats d'étiquettes est illisible : ", error.Message);
        }
        finally
        {
            if (saved is null) File.Delete(AppPaths.LabelFormatsPath); else File.WriteAllBytes(AppPaths.LabelFormatsPath, saved);
        }
    }
}
