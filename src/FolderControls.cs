namespace PelsaTor;

// Build skeletons; issue 9 writes them.
public sealed class RenamingControl : UserControl
{
    public RenamingControl(AppConfig config, ConfigStore store) => ModernUi.ModuleRoot(this);
}

public sealed class FolderGenerationControl : UserControl
{
    public FolderGenerationControl() => ModernUi.ModuleRoot(this);
}

public sealed class FolderComparisonControl : UserControl
{
    public FolderComparisonControl() => ModernUi.ModuleRoot(this);
}
