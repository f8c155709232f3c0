using PDFtoImage;
using SkiaSharp;

namespace PelsaTor;

/// <summary>
/// Small memory-only render helpers for PDF pages.
/// </summary>
public static class PdfPagePreviewService
{
    /// <summary>
    /// Renders one PDF page into a compact, owned GDI bitmap.
    /// </summary>
    public static Bitmap RenderThumbnail(string pdfPath, int pageIndex, int maxWidth = 170, int maxHeight = 220, int rotationDegrees = 0)
    {
        using var stream = File.OpenRead(pdfPath);
        var options = new RenderOptions(Dpi: 96, Width: maxWidth, Height: null, WithAnnotations: false,
            WithFormFill: false, WithAspectRatio: true, Rotation: PdfRotation.Rotate0, AntiAliasing: PdfAntiAliasing.All,
            BackgroundColor: null, Bounds: null, UseTiling: false, DpiRelativeToBounds: false, Grayscale: false);
        using var image = Conversion.ToImage(stream, page: pageIndex, options: options);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // The PNG bytes are copied into a separate stream, and the bitmap is then cloned below
        // so the returned image does not depend on a disposed stream.
        using var pngStream = new MemoryStream(data.ToArray());
        using var loaded = new Bitmap(pngStream);
        var bitmap = new Bitmap(loaded);
        // Apply only supported 90-degree turns.
        switch ((rotationDegrees % 360 + 360) % 360)
        {
            case 90: bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
            case 180: bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 270: bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
        }
        // Rendering fixes only the width, so a tall page or a 90/270 turn can exceed the bounds;
        // such images are scaled down here.
        if (bitmap.Width <= maxWidth && bitmap.Height <= maxHeight) return bitmap;
        double scale = Math.Min((double)maxWidth / bitmap.Width, (double)maxHeight / bitmap.Height);
        // Uniform scale keeps the aspect ratio; e.g. 170x260 gives scale 220/260 ≈ 0.846,
        // producing 143x220. Math.Max keeps each side at least 1 pixel.
        var resized = new Bitmap(bitmap, Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
        bitmap.Dispose();
        return resized;
    }

    /// <summary>
    /// Renders a selected page as JPEG bytes at the given resolution and quality.
    /// </summary>
    public static byte[] RenderJpeg(string pdfPath, int pageIndex, int dpi, int jpegQuality)
    {
        using var stream = File.OpenRead(pdfPath);
        var options = new RenderOptions(Dpi: dpi, Width: null, Height: null, WithAnnotations: true,
            WithFormFill: true, WithAspectRatio: false, Rotation: PdfRotation.Rotate0, AntiAliasing: PdfAntiAliasing.All,
            BackgroundColor: null, Bounds: null, UseTiling: false, DpiRelativeToBounds: false, Grayscale: false);
        using var image = Conversion.ToImage(stream, page: pageIndex, options: options);
        // Quality is clamped to 20–100, so 0 or 150 become 20 and 100.
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(jpegQuality, 20, 100));
        return data.ToArray();
    }
}
