namespace PelsaTor;

// Build skeleton; issue 10 writes it.
public sealed class BackupRestoreOptions { }

public static class BackupService
{
    public static void CreateBackup(string backupPath, AppConfig config, bool includeHistory) => throw new NotImplementedException();
    public static AppConfig RestoreBackup(string backupPath, ConfigStore store, AppConfig currentConfig, BackupRestoreOptions options) => throw new NotImplementedException();
}

public sealed class BackupRestoreSelectionForm : Form
{
    public BackupRestoreOptions Options { get; } = new();
}
