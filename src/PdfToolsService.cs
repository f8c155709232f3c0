/*
 * Static PdfSharp helpers that count pages, read page geometry and write new PDFs by copying pages
 * from a source opened in import mode. They extract pages, split a document in two, per page or by
 * ranges, reorder, delete and rotate pages, and compress. Each method opens its input from a path
 * itself. Page indexes are zero-based, while messages and output file names use one-based numbers.
 * Compression either re-saves with strong Flate settings, or renders each page to JPEG through
 * PdfPagePreviewService and redraws it; RasterCompressToTarget tries profiles in a temp folder and
 * copies the chosen file out.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PelsaTor;

public static class PdfToolsService
{
    public static int GetPageCount(string path)
    {
        // Import mode is what allows pages to be copied into other documents.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>
    /// One entry per page in document order: unrotated width and height in points, plus the page's
    /// Rotate value.
    /// </summary>
    public static List<(double Width, double Height, int Rotation)> GetPageInfos(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var infos = new List<(double, double, int)>();
        foreach (PdfPage page in doc.Pages)
            infos.Add((page.Width.Point, page.Height.Point, page.Rotate));
        return infos;
    }

    public static void ExtractPages(string inputPath, IEnumerable<int> pageIndexes, string outputPath)
    {
        // Duplicates are removed and the indexes sorted, so the output follows document order
        // regardless of selection order; for example [4, 1, 4] yields pages 2 and 5.
        var pages = pageIndexes.Distinct().OrderBy(x => x).ToList();
        if (pages.Count == 0) throw new InvalidOperationException("Sélectionnez au moins une page.");
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        foreach (int index in pages)
        {
            // Any out-of-range index aborts before anything is saved; the message shows the
            // one-based number.
            if (index < 0 || index >= input.PageCount) throw new InvalidOperationException($"La page {index + 1} n'existe pas.");
            output.AddPage(input.Pages[index]);
        }
        EnsureOutputFolder(outputPath); output.Save(outputPath);
    }

    public static void SplitInTwo(string inputPath, IEnumerable<int> selectedIndexes, string selectedOutput, string remainingOutput)
    {
        var selected = selectedIndexes.Distinct().ToHashSet();
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        // At least one page must be selected and at least one must remain; for a 3-page file,
        // selecting 3 pages throws.
        if (selected.Count == 0 || selected.Count >= input.PageCount) throw new InvalidOperationException("Pour séparer en deux documents, sélectionnez au moins une page et laissez au moins une page dans le document restant.");
        using var selectedDoc = new PdfDocument(); using var remainingDoc = new PdfDocument();
        // Both outputs keep the original page order.
        for (int i = 0; i < input.PageCount; i++) (selected.Contains(i) ? selectedDoc : remainingDoc).AddPage(input.Pages[i]);
        // Both folders are created before either file is written.
        EnsureOutputFolder(selectedOutput); EnsureOutputFolder(remainingOutput); selectedDoc.Save(selectedOutput); remainingDoc.Save(remainingOutput);
    }

    public static List<string> SplitEachPage(string inputPath, IEnumerable<int> pageIndexes, string outputFolder, string baseName)
    {
        var pages = pageIndexes.Distinct().OrderBy(x => x).ToList();
        if (pages.Count == 0) throw new InvalidOperationException("Sélectionnez au moins une page.");
        Directory.CreateDirectory(outputFolder);
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        var files = new List<string>();
        foreach (int index in pages)
        {
            // Unlike ExtractPages, out-of-range indexes are skipped silently, so the returned list
            // may be shorter than the request, or empty.
            if (index < 0 || index >= input.PageCount) continue;
            string path = Path.Combine(outputFolder, $"{baseName}_page_{index + 1}.pdf");
            using var doc = new PdfDocument(); doc.AddPage(input.Pages[index]); doc.Save(path); files.Add(path);
        }
        return files;
    }

    public static List<string> SplitRanges(string inputPath, string ranges, string outputFolder, string baseName)
    {
        var groups = ParseRanges(ranges);
        if (groups.Count == 0) throw new InvalidOperationException("Aucune plage valide n'a été indiquée.");
        Directory.CreateDirectory(outputFolder);
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        var files = new List<string>();
        foreach (var group in groups)
        {
            // Each group is clipped to the document. For example, "3-7" on a 5-page file keeps
            // indexes 2–4, and the file gets the label "3-5".
            var indexes = group.Where(i => i >= 0 && i < input.PageCount).Distinct().OrderBy(i => i).ToList();
            if (indexes.Count == 0) continue;
            // A single page gives a label such as "5"; a multi-page group gives "first-last" in
            // one-based numbers.
            string label = indexes.Count == 1 ? $"{indexes[0] + 1}" : $"{indexes.First() + 1}-{indexes.Last() + 1}";
            string path = Path.Combine(outputFolder, baseName + "_" + label + ".pdf");
            using var doc = new PdfDocument();
            foreach (int index in indexes) doc.AddPage(input.Pages[index]);
            doc.Save(path); files.Add(path);
        }
        return files;
    }

    public static void EditPages(string inputPath, IReadOnlyList<int> orderedPageIndexes, ISet<int> deletedIndexes, IReadOnlyDictionary<int, int> rotations, string outputPath)
    {
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        foreach (int index in orderedPageIndexes)
        {
            // Indexes that are deleted or out of range are dropped. A repeated index in the
            // ordered list adds that page again.
            if (index < 0 || index >= input.PageCount || deletedIndexes.Contains(index)) continue;
            var page = output.AddPage(input.Pages[index]);
            // Normalizes the sum to 0–359. For example, 90 + (−180) = −90, and (−90 % 360 + 360) %
            // 360 = 270.
            if (rotations.TryGetValue(index, out int extra)) page.Rotate = ((page.Rotate + extra) % 360 + 360) % 360;
        }
        // Checked after the loop, so a result left empty by deletions throws before any file is
        // written.
        if (output.PageCount == 0) throw new InvalidOperationException("Le document résultat doit contenir au moins une page.");
        EnsureOutputFolder(outputPath); output.Save(outputPath);
    }

    public static long Optimize(string inputPath, string outputPath)
    {
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        // Re-saves every page unchanged apart from these encoder options, then returns the new
        // file size in bytes.
        output.Options.EnableCcittCompressionForBilevelImages = false;
        output.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        output.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Automatic;
        for (int i = 0; i < input.PageCount; i++) output.AddPage(input.Pages[i]);
        EnsureOutputFolder(outputPath); output.Save(outputPath);
        return new FileInfo(outputPath).Length;
    }

    public static long RasterCompress(string inputPath, string outputPath, int dpi, int jpegQuality)
    {
        using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        for (int i = 0; i < input.PageCount; i++)
        {
            var src = input.Pages[i];
            // Each page is rendered separately from the input path by its index.
            byte[] image = PdfPagePreviewService.RenderJpeg(inputPath, i, dpi, jpegQuality);
            using var ms = new MemoryStream(image);
            using var xImage = XImage.FromStream(ms);
            var dst = output.AddPage();
            // The new page has no rotation, so for 90 or 270 its size is swapped; a 612×792 page
            // with Rotate 90 becomes 792×612. The image is then stretched to cover the whole page.
            int rotate = ((src.Rotate % 360) + 360) % 360;
            if (rotate == 90 || rotate == 270) { dst.Width = src.Height; dst.Height = src.Width; }
            else { dst.Width = src.Width; dst.Height = src.Height; }
            using var gfx = XGraphics.FromPdfPage(dst);
            gfx.DrawImage(xImage, 0, 0, dst.Width.Point, dst.Height.Point);
        }
        EnsureOutputFolder(outputPath); output.Save(outputPath);
        return new FileInfo(outputPath).Length;
    }

    public static long RasterCompressToTarget(string inputPath, string outputPath, long targetBytes)
    {
        // Pairs of (dpi, JPEG quality), ordered from highest to lowest.
        var profiles = new[] { (170, 78), (150, 72), (130, 65), (110, 58), (96, 50), (84, 42) };
        // Each call gets its own temp folder, so concurrent runs do not collide on candidate
        // names.
        string temp = Path.Combine(Path.GetTempPath(), "AltaTro_PdfCompress_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // The finally block deletes the temp folder whether or not compression succeeds, and any
        // error during that deletion is ignored.
        try
        {
            string? best = null;
            long bestSize = long.MaxValue;
            foreach (var (dpi, quality) in profiles)
            {
                string candidate = Path.Combine(temp, $"compressed_{dpi}_{quality}.pdf");
                long size = RasterCompress(inputPath, candidate, dpi, quality);
                // Keeps the smallest candidate so far. If targetBytes is 0 or less, all six
                // profiles run and the smallest file wins.
                if (size < bestSize) { best = candidate; bestSize = size; }
                // Stops at the first profile that meets the target, so the highest-quality profile
                // that fits is chosen.
                if (targetBytes > 0 && size <= targetBytes) { best = candidate; bestSize = size; break; }
            }
            if (best is null) throw new InvalidOperationException("La compression n'a produit aucun fichier.");
            // Overwrites any existing file at outputPath.
            EnsureOutputFolder(outputPath); File.Copy(best, outputPath, true); return bestSize;
        }
        finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>
    /// Parses comma-separated "N" or "A-B" entries (one-based) into zero-based index groups.
    /// Reversed ranges are swapped, and non-numeric or non-positive entries are skipped. For
    /// example, "1-3, 5, 9-7" gives [[0,1,2],[4],[6,7,8]], while "1-2-3" is dropped because "2-3"
    /// does not parse.
    /// </summary>
    private static List<List<int>> ParseRanges(string text)
    {
        var result = new List<List<int>>();
        foreach (string value in (text ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            if (value.Contains('-'))
            {
                var parts = value.Split('-', 2);
                if (int.TryParse(parts[0], out int start) && int.TryParse(parts[1], out int end) && start > 0 && end > 0)
                { if (start > end) (start, end) = (end, start); result.Add(Enumerable.Range(start - 1, end - start + 1).ToList()); }
            }
            else if (int.TryParse(value, out int page) && page > 0) result.Add([page - 1]);
        }
        return result;
    }

    private static void EnsureOutputFolder(string path)
    {
        // A bare file name such as "out.pdf" has an empty directory part, so it throws here.
        string folder = Path.GetDirectoryName(path) ?? "";
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("Le dossier de destination est invalide.");
        Directory.CreateDirectory(folder);
    }
}
