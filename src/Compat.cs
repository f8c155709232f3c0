namespace PelsaTor;

// What Polyfill does not supply on net48: the class the .NET Windows Forms generator would make,
// TextBox.PlaceholderText (no cue banner on net48, so the text is kept and not drawn),
// FolderBrowserDialog.UseDescriptionForTitle and string.Replace with a comparison.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class TextBoxCompat
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }

    // net48's folder dialog always shows its Description above the tree.
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

internal static class StringCompat
{
    /// <summary>string.Replace with a comparison, which net48 lacks.</summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        int start = 0, index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}
