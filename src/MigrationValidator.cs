namespace PelsaTor;

// Build skeleton; the printing issue writes it.
public static class MigrationValidator
{
    public static List<MigrationCheck> Check(AppConfig config) => [];
}
