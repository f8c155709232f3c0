namespace PelsaTor;

/// <summary>
/// Makes a file name from a FileNameTemplate pattern. Placeholders (listed in FileNameTemplateManagerForm):
/// {nom_fichier} = the source file's name without its extension, {date} = today in the template's date format.
/// The source extension is kept: "{nom_fichier}_{date}" on "Devis.pdf" gives "Devis_2026-05-04.pdf".
/// </summary>
public static class NameTemplateEngine
{
    public const string DefaultDateFormat = "yyyy-MM-dd";
    public const string Placeholders = "{nom_fichier} = nom du fichier source sans extension ; {date} = date du jour au format choisi. L'extension du fichier source est conservée.";

    /// <summary>sourceFileName may be a name or a full path; sourcePath is the file's full path (the PDF merge passes
    /// the same value twice), so the name parts come from sourceFileName.</summary>
    public static string Render(string pattern, string dateFormat, string sourceFileName, string sourcePath)
    {
        var name = (string.IsNullOrWhiteSpace(pattern) ? "{nom_fichier}" : pattern.Trim())
            .Replace("{nom_fichier}", Path.GetFileNameWithoutExtension(sourceFileName))
            .Replace("{date}", DateTime.Now.ToString(string.IsNullOrWhiteSpace(dateFormat) ? DefaultDateFormat : dateFormat));
        return name + Path.GetExtension(sourceFileName);
    }
}
