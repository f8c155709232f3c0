namespace PelsaTor.Tools.Pdf;

// Build skeleton; issue 6 writes them.
public sealed class PdfSplitControl : UserControl
{
    public PdfSplitControl(PdfMergeHistoryStore history) => ModernUi.ModuleRoot(this);
}

public sealed class PdfCompressControl : UserControl
{
    public PdfCompressControl(PdfMergeHistoryStore history) => ModernUi.ModuleRoot(this);
}
