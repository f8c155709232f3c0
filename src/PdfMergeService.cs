namespace PelsaTor.RenroRelAutomatisation
{

// Build skeleton; issue 6 writes it.
public sealed class PdfDecorationOptions
{
    public bool HeaderEnabled { get; set; }
    public string HeaderText { get; set; } = "";
    public bool FooterEnabled { get; set; }
    public string FooterText { get; set; } = "";
    public bool WatermarkEnabled { get; set; }
    public string WatermarkText { get; set; } = "";
    public int WatermarkOpacity { get; set; }
    public int WatermarkFontSize { get; set; }
    public Color WatermarkColor { get; set; }
}

public static class PdfMergeService
{
    public static void Merge(IReadOnlyList<string> inputPaths, string outputPath, PdfDecorationOptions options) => throw new NotImplementedException();
}

}

namespace PelsaTor
{
public sealed class PdfMergeTemplateRunControl : UserControl
{
    public PdfMergeTemplateRunControl(AppConfig config, ConfigStore store) => ModernUi.ModuleRoot(this);
}

public sealed class PdfMergeTemplateEditForm : Form
{
    public PdfMergeTemplate Template { get; }
    public PdfMergeTemplateEditForm(PdfMergeTemplate? template) { Template = template ?? new PdfMergeTemplate(); Icon = AppIcon.Load(); }
    public static PdfMergeTemplate Clone(PdfMergeTemplate source) => new() { Id = source.Id, Name = source.Name, OutputNamePattern = source.OutputNamePattern, Documents = source.Documents.Select(d => new PdfMergeTemplateDocument { Id = d.Id, Name = d.Name }).ToList() };
}
}
