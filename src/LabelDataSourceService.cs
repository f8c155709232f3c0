/*
 * Reads delimited text files that feed label fields and substitutes their values into {colN}
 * placeholders. Detect guesses the separator and column count from a sample, then checks the whole
 * file through Validate. Load reuses Validate to collect rows and drops the header. Parsing and
 * writing share one quoting rule: a field may be wrapped in double quotes, and a doubled quote
 * stands for a literal one. A '\0' separator, stored as an empty string in the definition, means
 * each line is a single column.
 */
using System.Text;

namespace PelsaTor;

public sealed class LabelDataFile
{
    public string Path { get; init; } = "";
    public List<string[]> Rows { get; init; } = [];
}

public static class LabelDataSourceService
{
    private static readonly char[] CandidateSeparators = [';', '\t', ',', '|'];

    /// <summary>
    /// Looks only at the first 30 non-blank lines. For each candidate separator, it finds the most
    /// common field count among them, preferring the larger count on a tie.
    /// </summary>
    public static LabelDataSourceDefinition Detect(string path)
    {
        var sample = File.ReadLines(path)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(30)
            .ToList();
        // Reached only when the file is empty or every line is blank.
        if (sample.Count == 0)
        {
            throw new InvalidOperationException("Le fichier ne contient aucune ligne de données.");
        }

        // These defaults survive when no candidate splits the sample into more than one field,
        // giving a single-column definition.
        var separator = '\0';
        var columns = 1;
        var best = -1;
        foreach (var candidate in CandidateSeparators)
        {
            var group = sample
                .Select(x => ParseLine(x, candidate).Length)
                .GroupBy(x => x)
                .OrderByDescending(x => x.Count())
                .ThenByDescending(x => x.Key)
                .First();
            // Frequency dominates while counts stay under 100. If all 30 lines split into 4 fields
            // with ';', the score is 3004; if only 20 split into 6 fields with ',', it is 2006, so
            // ';' wins.
            var score = group.Count() * 100 + group.Key;
            // The strict comparison means that on equal scores the earlier candidate in
            // CandidateSeparators is kept.
            if (group.Key <= 1 || score <= best) continue;
            best = score;
            separator = candidate;
            columns = group.Key;
        }

        // Any extension other than .txt is typed csv here, but Validate then throws unless the
        // extension is .csv.
        var fileType = Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "txt" : "csv";
        var result = new LabelDataSourceDefinition
        {
            Enabled = true,
            FileType = fileType,
            Separator = separator == '\0' ? "" : separator.ToString(),
            ColumnCount = columns,
            HasHeader = true
        };
        EnsureColumnNames(result);
        // Checks every non-blank line against the guessed count, so a single line with a different
        // count makes Detect throw instead of returning a definition.
        Validate(path, result, false);
        return result;
    }

    public static LabelDataFile Load(string path, LabelDataSourceDefinition definition)
    {
        // The rows still include the header line at this point; it is removed below when HasHeader
        // is set.
        var rows = Validate(path, definition, true);
        if (definition.HasHeader && rows.Count > 0) rows.RemoveAt(0);
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("Le fichier ne contient aucune ligne à imprimer.");
        }

        return new LabelDataFile { Path = path, Rows = rows };
    }

    public static List<string[]> Validate(string path, LabelDataSourceDefinition definition, bool includeRows)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Le fichier de données est introuvable.", path);
        }

        if (definition.ColumnCount <= 0)
        {
            throw new InvalidOperationException("La structure du modèle ne définit aucun nombre de colonnes.");
        }

        var extension = Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "txt" :
            Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "csv" : "";
        if (extension == "" || !string.Equals(extension, definition.FileType, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Type de fichier incompatible : le modèle attend un fichier .{definition.FileType}.");
        }

        var separator = SeparatorChar(definition.Separator);
        var rows = new List<string[]>();
        var lineNumber = 0;
        foreach (var rawLine in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(rawLine)) continue;
            lineNumber++;
            var fields = ParseLine(rawLine, separator);
            if (fields.Length != definition.ColumnCount)
            {
                throw new InvalidOperationException(
                    $"Ligne {lineNumber} incompatible : {fields.Length} colonne(s) trouvée(s), {definition.ColumnCount} attendue(s).");
            }

            if (includeRows) rows.Add(fields);
        }

        if (lineNumber == 0)
        {
            throw new InvalidOperationException("Le fichier ne contient aucune ligne exploitable.");
        }

        return rows;
    }

    /// <summary>
    /// The closing brace keeps {col1} from matching inside {col10}. Placeholders beyond a short row
    /// become empty, and those above ColumnCount are left as written.
    /// </summary>
    public static string Resolve(string value, LabelDataSourceDefinition definition, string[]? row)
    {
        if (!definition.Enabled || row == null || string.IsNullOrEmpty(value)) return value;

        var result = value;
        for (var i = 0; i < definition.ColumnCount; i++)
        {
            var placeholder = $"{{col{i + 1}}}";
            result = result.Replace(placeholder, i < row.Length ? row[i] : "", StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    public static int HighestReferencedColumn(LabelTemplate template)
    {
        var highest = 0;
        foreach (var element in template.Elements)
        {
            if (element.Type is not (LabelElementType.Text or LabelElementType.Barcode128 or LabelElementType.QrCode)) continue;
            // Only {col1} through {col999} are looked for in Text, Barcode128 and QrCode elements.
            // The result is 0 when no element references a column.
            for (var i = 1; i <= 999; i++)
            {
                if (element.Value.Contains($"{{col{i}}}", StringComparison.OrdinalIgnoreCase)) highest = Math.Max(highest, i);
            }
        }

        return highest;
    }

    /// <summary>
    /// Pads or trims the names to ColumnCount. For example, ColumnCount 3 with ["Nom"] gives
    /// ["Nom", "Colonne 2", "Colonne 3"].
    /// </summary>
    public static void EnsureColumnNames(LabelDataSourceDefinition definition)
    {
        definition.ColumnNames ??= [];
        while (definition.ColumnNames.Count < definition.ColumnCount)
        {
            definition.ColumnNames.Add($"Colonne {definition.ColumnNames.Count + 1}");
        }

        if (definition.ColumnNames.Count > definition.ColumnCount)
        {
            definition.ColumnNames = definition.ColumnNames.Take(definition.ColumnCount).ToList();
        }
    }

    /// <summary>
    /// Overwrites path with one header line in UTF-8 without a byte order mark. Without a header,
    /// the names are VALEUR_1, VALEUR_2 and so on; with no separator, only the first name is
    /// written.
    /// </summary>
    public static void CreateTemplateFile(string path, LabelDataSourceDefinition definition)
    {
        EnsureColumnNames(definition);
        var separator = SeparatorChar(definition.Separator);
        var header = definition.HasHeader ? definition.ColumnNames :
            Enumerable.Range(1, definition.ColumnCount).Select(i => $"VALEUR_{i}").ToList();
        var line = separator == '\0' ? header.FirstOrDefault() ?? "" :
            string.Join(separator, header.Select(x => EscapeField(x, separator)));
        File.WriteAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
    }

    public static string SeparatorDisplay(string separator) => separator switch
    {
        "\t" => "Tabulation",
        "" => "Aucun (1 colonne)",
        _ => separator
    };

    /// <summary>
    /// A multi-character separator contributes only its first character.
    /// </summary>
    private static char SeparatorChar(string separator)
    {
        if (string.Equals(separator, "\t", StringComparison.Ordinal)) return '\t';
        return string.IsNullOrEmpty(separator) ? '\0' : separator[0];
    }

    /// <summary>
    /// Quote characters themselves are dropped, and a separator inside quotes is kept as text.
    /// a;"b;c";"d""e" gives a, b;c and d"e, and a trailing separator adds a final empty field.
    /// </summary>
    private static string[] ParseLine(string line, char separator)
    {
        if (separator == '\0') return [line];

        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else inQuotes = !inQuotes;
            }
            else if (ch == separator && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else current.Append(ch);
        }

        fields.Add(current.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Quotes a field only when it holds the separator, a quote or a line break, so ParseLine reads
    /// it back as one field.
    /// </summary>
    private static string EscapeField(string value, char separator)
    {
        if (!value.Contains(separator) && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r')) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
