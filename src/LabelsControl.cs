namespace PelsaTor;

// Build skeleton; issue 7 writes it.
public enum LabelElementType { Text, Barcode128, QrCode }

public sealed class LabelsControl : UserControl
{
    public LabelsControl() => ModernUi.ModuleRoot(this);
    public bool ConfirmPendingChanges() => true;
}
