using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Snippets.Font;

namespace PelsaTor.RenroRelAutomatisation;

/// <summary>Header, footer and watermark drawn on every page of a merged PDF.</summary>
public sealed class PdfDecorationOptions
{
    public bool HeaderEnabled { get; set; }
    public string HeaderText { get; set; } = "";
    public bool FooterEnabled { get; set; }
    public string FooterText { get; set; } = "";
    public bool WatermarkEnabled { get; set; }
    public string WatermarkText { get; set; } = "";
    /// <summary>Percent, 5..90 from the merge screen.</summary>
    public int WatermarkOpacity { get; set; } = 18;
    public int WatermarkFontSize { get; set; } = 44;
    public Color WatermarkColor { get; set; } = Color.Gray;
}

public static class PdfMergeService
{
    private const string FontFamily = "Arial";
    // Where no platform font answers (Linux has no Arial), PDFsharp's own fallback resolver supplies an embedded font.
    static PdfMergeService() => GlobalFontSettings.FallbackFontResolver ??= new FailsafeFontResolver();

    /// <summary>Copies every page of the inputs in order, then draws the decorations on each page.</summary>
    public static void Merge(IReadOnlyList<string> inputPaths, string outputPath, PdfDecorationOptions options)
    {
        using var output = new PdfDocument();
        var sources = new List<string>();
        foreach (var path in inputPaths)
        {
            using var input = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            foreach (PdfPage page in input.Pages) { output.AddPage(page); sources.Add(Path.GetFileNameWithoutExtension(path)); }
        }
        bool header = options.HeaderEnabled && !string.IsNullOrWhiteSpace(options.HeaderText), footer = options.FooterEnabled && !string.IsNullOrWhiteSpace(options.FooterText), watermark = options.WatermarkEnabled && !string.IsNullOrWhiteSpace(options.WatermarkText);
        if (header || footer || watermark)
        {
            var small = new XFont(FontFamily, 9); var now = DateTime.Now;
            var mark = new XFont(FontFamily, options.WatermarkFontSize, XFontStyleEx.Bold);
            var markBrush = new XSolidBrush(XColor.FromArgb((int)Math.Round(options.WatermarkOpacity * 2.55), options.WatermarkColor.R, options.WatermarkColor.G, options.WatermarkColor.B));
            for (int i = 0; i < output.PageCount; i++)
            {
                var page = output.Pages[i]; double width = page.Width.Point, height = page.Height.Point; int rotate = (page.Rotate % 360 + 360) % 360;
                double w = rotate is 90 or 270 ? height : width, h = rotate is 90 or 270 ? width : height;
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                // A page turned by /Rotate is decorated as it is shown: the drawing turns with it.
                if (rotate == 90) { gfx.TranslateTransform(0, height); gfx.RotateTransform(-90); } else if (rotate == 180) { gfx.TranslateTransform(width, height); gfx.RotateTransform(180); } else if (rotate == 270) { gfx.TranslateTransform(width, 0); gfx.RotateTransform(90); }
                if (watermark)
                {
                    // Centred, along the page diagonal from bottom left to top right.
                    var state = gfx.Save(); gfx.TranslateTransform(w / 2, h / 2); gfx.RotateTransform(-Math.Atan2(h, w) * 180 / Math.PI);
                    gfx.DrawString(options.WatermarkText, mark, markBrush, new XPoint(0, 0), XStringFormats.Center); gfx.Restore(state);
                }
                if (header) gfx.DrawString(Expand(options.HeaderText, i + 1, output.PageCount, sources[i], now), small, XBrushes.Black, new XRect(20, 8, w - 40, 20), XStringFormats.Center);
                if (footer) gfx.DrawString(Expand(options.FooterText, i + 1, output.PageCount, sources[i], now), small, XBrushes.Black, new XRect(20, h - 28, w - 40, 20), XStringFormats.Center);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        output.Save(outputPath);
    }

    /// <summary>The template's output name: {date} becomes yyyy-MM-dd, an empty pattern gives the template name, ".pdf" is added.</summary>
    public static string TemplateOutputName(PdfMergeTemplate template, DateTime date)
    {
        var name = (string.IsNullOrWhiteSpace(template.OutputNamePattern) ? template.Name : template.OutputNamePattern).Replace("{date}", date.ToString("yyyy-MM-dd")).Trim();
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("Le nom du fichier du modèle contient un caractère interdit.");
        return name;
    }

    /// <summary>Merges the files given for each expected document, in the template's order; every document needs at least one file.</summary>
    public static void MergeTemplate(PdfMergeTemplate template, IReadOnlyDictionary<string, List<string>> files, string outputPath)
    {
        var missing = template.Documents.FirstOrDefault(d => !files.TryGetValue(d.Id, out var list) || list.Count == 0);
        if (missing is not null) throw new InvalidOperationException($"Ajoutez le ou les fichiers du document « {missing.Name} ».");
        Merge(template.Documents.SelectMany(d => files[d.Id]).ToList(), outputPath, new PdfDecorationOptions());
    }

    /// <summary>{page} and {pages} count pages of the merged document; {nom_fichier} is the name of the PDF the page comes from.</summary>
    private static string Expand(string text, int page, int pages, string fileName, DateTime date) => text
        .Replace("{date}", date.ToString("dd/MM/yyyy")).Replace("{pages}", pages.ToString()).Replace("{page}", page.ToString()).Replace("{nom_fichier}", fileName);
}
