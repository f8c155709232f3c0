/*
 * Tests the PDF merge, split, edit and compress services using PdfSharp files whose page widths
 * encode their source index, so each output's width list shows which pages landed where and in
 * what order. Decorations (footer, header, watermark) are checked by reading raw page content
 * streams and graphics-state resources. Merge templates, their output names and their copying are
 * covered, and two WinForms pages are built in a form and driven through reflection to check the
 * visible status and the disposal of replaced page cards. Every file goes under one GUID-named
 * temporary folder per test instance.
 */
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PelsaTor.RenroRelAutomatisation;

namespace PelsaTor.Tests;

public class PdfToolsTests
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>Page i of the file is (width + i) points wide, so every page can be told apart after a tool ran.</summary>
    private string MakePdf(string name, int pages, int width = 300)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++) doc.AddPage().Width = XUnit.FromPoint(width + i);
        doc.Save(path);
        return path;
    }

    /// <summary>
    /// Import mode is enough to read page sizes, and widths are rounded to whole points so they
    /// compare with MakePdf's values.
    /// </summary>
    private static List<int> Widths(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToList();
    }

    /// <summary>
    /// Decoding as ISO-8859-1 maps each byte to one character, so PDF operators and literal strings
    /// such as (CONFIDENTIEL) can be searched as text.
    /// </summary>
    private static string PageText(PdfPage page) => Encoding.GetEncoding("iso-8859-1").GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);

    [Fact]
    public void MergeKeepsInputOrderAndDecoratesEveryPage()
    {
        // Pages 300 and 301 come from a and page 400 from b, so the width list shows input order.
        var a = MakePdf("a.pdf", 2, 300); var b = MakePdf("b.pdf", 1, 400); var output = Path.Combine(_dir, "out", "fusion.pdf");
        PdfMergeService.Merge([a, b], output, new PdfDecorationOptions
        {
            HeaderEnabled = false, HeaderText = "EN-TETE",
            FooterEnabled = true, FooterText = "{nom_fichier} Page {page}/{pages} {date}",
            WatermarkEnabled = true, WatermarkText = "CONFIDENTIEL", WatermarkOpacity = 18, WatermarkFontSize = 44, WatermarkColor = Color.Red
        });
        Assert.Equal([300, 301, 400], Widths(output));
        using var doc = PdfReader.Open(output, PdfDocumentOpenMode.Modify);
        var today = DateTime.Now.ToString("dd/MM/yyyy");
        // {nom_fichier} becomes the source file name without extension, {page} counts across the
        // merged output and {pages} is the total of three, so b's only page is 3/3.
        string[] expected = [$"(a Page 1/3 {today})", $"(a Page 2/3 {today})", $"(b Page 3/3 {today})"];
        for (int i = 0; i < 3; i++)
        {
            var text = PageText(doc.Pages[i]);
            Assert.Contains(expected[i], text);
            Assert.Contains("(CONFIDENTIEL)", text);
            // 1 0 0 rg is the PDF operator that sets the fill colour to red, taken from
            // WatermarkColor.
            Assert.Contains("1 0 0 rg", text);
            // The header text is set but disabled, so it must not be drawn.
            Assert.DoesNotContain("EN-TETE", text);
        }
        // The watermark's opacity lands in a graphics state: 18 % of 255 = 46, 46/255 = 0.18.
        var states = doc.Pages[0].Resources.Elements.GetDictionary("/ExtGState")!;
        // ExtGState entries are references, and resolving them finds a state whose /ca (fill
        // opacity) is close to 0.18.
        Assert.Contains(states.Elements.Values.OfType<PdfReference>().Select(r => (PdfDictionary)r.Value), s => s.Elements.ContainsKey("/ca") && Math.Abs(s.Elements.GetReal("/ca") - 0.18) < 0.01);
    }

    [Fact]
    public void MergeWithoutDecorationsDrawsNothing()
    {
        var a = MakePdf("a.pdf", 1); var output = Path.Combine(_dir, "plain.pdf");
        // The header is enabled but blank, and the footer and watermark have text but are not
        // enabled here, so the page gets no text-show operator (Tj).
        PdfMergeService.Merge([a], output, new PdfDecorationOptions { HeaderEnabled = true, HeaderText = " ", FooterText = "Page {page}", WatermarkText = "X" });
        using var doc = PdfReader.Open(output, PdfDocumentOpenMode.Modify);
        Assert.DoesNotContain("Tj", PageText(doc.Pages[0]));
    }

    [Theory]
    [InlineData("1-2,4", "_1-2:300,301|_4:303")]
    [InlineData(" 5-2 , 9 ", "_2-5:301,302,303,304")]
    [InlineData("4-8,3", "_4-5:303,304|_3:302")]
    [InlineData("0,-1,abc", null)]
    public void SplitRangesFollowTheRangeRules(string ranges, string? expected)
    {
        var source = MakePdf("doc.pdf", 5); var folder = Path.Combine(_dir, "split");
        if (expected is null) { Assert.Throws<InvalidOperationException>(() => PdfToolsService.SplitRanges(source, ranges, folder, "doc")); return; }
        var files = PdfToolsService.SplitRanges(source, ranges, folder, "doc");
        Assert.Equal(expected, string.Join("|", files.Select(f => Path.GetFileNameWithoutExtension(f).Substring(3) + ":" + string.Join(",", Widths(f)))));
    }

    [Fact]
    public void SplitBySelectionInTwoAndPerPage()
    {
        var source = MakePdf("doc.pdf", 5); string extract = Path.Combine(_dir, "x", "extrait.pdf"), one = Path.Combine(_dir, "sel.pdf"), two = Path.Combine(_dir, "reste.pdf");
        // Indices are zero-based, and the duplicate 3 is dropped with pages coming out in document
        // order, giving widths 300 and 303.
        PdfToolsService.ExtractPages(source, [3, 0, 3], extract);
        Assert.Equal([300, 303], Widths(extract));
        PdfToolsService.SplitInTwo(source, [1, 3], one, two);
        Assert.Equal([301, 303], Widths(one)); Assert.Equal([300, 302, 304], Widths(two));
        // With every page selected nothing would remain for the second file, and the call throws.
        Assert.Throws<InvalidOperationException>(() => PdfToolsService.SplitInTwo(source, [0, 1, 2, 3, 4], one, two));
        // Index 9 is ignored. Files are written in page order and named with one-based numbers, so
        // indices 1 and 4 give page_2 and page_5.
        var pages = PdfToolsService.SplitEachPage(source, [4, 1, 9], Path.Combine(_dir, "each"), "doc");
        Assert.Equal(["doc_page_2.pdf", "doc_page_5.pdf"], pages.Select(Path.GetFileName));
        Assert.Equal([304], Widths(pages[1]));
    }

    [Fact]
    public void EditReordersRotatesAndDeletesPages()
    {
        var source = MakePdf("doc.pdf", 3); var output = Path.Combine(_dir, "edit", "doc_modifie.pdf");
        // Order and rotations use original indices. Page 2 then page 0 are kept, page 1 is
        // deleted, and -90 is stored as 270, so both kept pages report Rotate 270.
        PdfToolsService.EditPages(source, [2, 0, 1], new HashSet<int> { 1 }, new Dictionary<int, int> { [2] = 270, [0] = -90 }, output);
        using (var doc = PdfReader.Open(output, PdfDocumentOpenMode.Import))
        {
            Assert.Equal([302, 300], doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)));
            Assert.Equal([270, 270], doc.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        }
        // Deleting every page throws before any output file is written.
        Assert.Throws<InvalidOperationException>(() => PdfToolsService.EditPages(source, [0, 1, 2], new HashSet<int> { 0, 1, 2 }, new Dictionary<int, int>(), Path.Combine(_dir, "none.pdf")));
        Assert.False(File.Exists(Path.Combine(_dir, "none.pdf")));
    }

    [Fact]
    public void CompressWithoutLossAndByRasterising()
    {
        var source = Path.Combine(_dir, "in.pdf");
        // The source is produced by Merge with a watermark so it contains text that rasterising
        // must remove.
        PdfMergeService.Merge([MakePdf("a.pdf", 2)], source, new PdfDecorationOptions { WatermarkEnabled = true, WatermarkText = "TEXTE", WatermarkFontSize = 30 });
        string lossless = Path.Combine(_dir, "c", "opt.pdf"), raster = Path.Combine(_dir, "c", "raster.pdf"), target = Path.Combine(_dir, "c", "target.pdf");
        // Optimize returns the byte size of the file it wrote, and page sizes stay unchanged.
        var size = PdfToolsService.Optimize(source, lossless);
        Assert.Equal(new FileInfo(lossless).Length, size);
        Assert.Equal([300, 301], Widths(lossless));
        PdfToolsService.RasterCompress(source, raster, 72, 40);
        Assert.Equal(2, Widths(raster).Count);
        using (var doc = PdfReader.Open(raster, PdfDocumentOpenMode.Modify))
            Assert.DoesNotContain("TEXTE", PageText(doc.Pages[0]));
        // RasterCompressToTarget likewise returns the length of the file it wrote.
        size = PdfToolsService.RasterCompressToTarget(source, target, 1);
        Assert.Equal(new FileInfo(target).Length, size);
    }

    [Fact]
    public void TemplateMergesItsDocumentsInOrderUnderItsOutputName()
    {
        var template = new PdfMergeTemplate { Name = "Dossier", OutputNamePattern = "Dossier_{date}", Documents = [new() { Name = "Contrat" }, new() { Name = "Annexe", ValidityMode = "required" }] };
        // Files are keyed by document Id and inserted with Annexe first, yet the output follows
        // the template's document order: Contrat's two files (400, 450) then Annexe (500).
        var files = new Dictionary<string, List<string>> { [template.Documents[1].Id] = [MakePdf("annexe.pdf", 1, 500)], [template.Documents[0].Id] = [MakePdf("c1.pdf", 1, 400), MakePdf("c2.pdf", 1, 450)] };
        // {date} is replaced by the given day in year-month-day form and .pdf is appended; without
        // a pattern, the template name is used.
        var name = PdfMergeService.TemplateOutputName(template, new DateTime(2025, 3, 9));
        Assert.Equal("Dossier_2025-03-09.pdf", name);
        PdfMergeService.MergeTemplate(template, files, Path.Combine(_dir, name));
        Assert.Equal([400, 450, 500], Widths(Path.Combine(_dir, name)));
        files.Remove(template.Documents[1].Id);
        // With the required Annexe document missing, merging throws and the message names it.
        Assert.Contains("Annexe", Assert.Throws<InvalidOperationException>(() => PdfMergeService.MergeTemplate(template, files, Path.Combine(_dir, "x.pdf"))).Message);
        Assert.Equal("Dossier.pdf", PdfMergeService.TemplateOutputName(new PdfMergeTemplate { Name = "Dossier" }, DateTime.Now));
    }

    [Fact]
    public void CloneCopiesTheDocumentsToo()
    {
        var source = new PdfMergeTemplate { Name = "A", OutputNamePattern = "A_{date}", Documents = [new() { Name = "Pièce", ValidityMode = "optional" }] };
        // Changing the copy's document id, name and list must leave the source's list and document
        // untouched, so Clone copies the documents rather than sharing them.
        var copy = PdfMergeTemplateEditForm.Clone(source);
        copy.Documents[0].Id = "new"; copy.Documents[0].Name = "Autre"; copy.Documents.Add(new());
        Assert.Single(source.Documents); Assert.NotEqual("new", source.Documents[0].Id); Assert.Equal("Pièce", source.Documents[0].Name);
        Assert.Equal(("A", "A_{date}", "optional"), (copy.Name, copy.OutputNamePattern, copy.Documents[0].ValidityMode));
    }

    private static IEnumerable<Control> Walk(Control c) => LabelsTests.Walk(c);

    [Fact]
    public void MergePageShowsItsStatusAndEditPageDisposesTheCardsItReplaces()
    {
        using var form = new Form();
        var merge = new PdfMergeControl(new AppConfig(), new ConfigStore(Path.Combine(_dir, "config.json")));
        form.Controls.Add(merge);
        form.Show();
        // Tout retirer empties the selection, after which the status label reads zero PDFs and is
        // visible.
        Walk(merge).OfType<Button>().Single(b => b.Text == "Tout retirer").PerformClick();
        Assert.Contains(Walk(form).OfType<Label>(), l => l.Text == "0 PDF sélectionné(s)." && l.Visible);

        var edit = new PdfEditControl(new PdfMergeHistoryStore(Path.Combine(_dir, "historique.jsonl")));
        form.Controls.Add(edit);
        Walk(edit).OfType<TextBox>().First().Text = MakePdf("cartes.pdf", 2);
        // LoadPages is private, so it is called by reflection after the path is typed into the
        // first text box.
        typeof(PdfEditControl).GetMethod("LoadPages", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(edit, null);
        var picture = Walk(edit).OfType<PictureBox>().First();
        // OnClick is protected on Control, so the click is raised by reflection. The clicked card
        // is then disposed while two undisposed pictures remain, matching the file's two pages.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(picture, [EventArgs.Empty]);
        Assert.True(picture.IsDisposed);
        Assert.Equal(2, Walk(edit).OfType<PictureBox>().Count(p => !p.IsDisposed));
    }
}
