/*
 * Serves three bundled example receipt PDFs from assembly resources and looks up interface labels
 * in six languages. Both classes read embedded resources. Receipt bytes are copied fresh on each
 * call, while the label table is loaded once when ReceiptLocale is first used.
 */
namespace RenraVik.Pdf;

/// <summary>Synthetic, locally bundled receipt PDFs for demonstrating automatic expense extraction.</summary>
public static class ReceiptExamples
{
    public static readonly string[] Names =
    {
        "Six clear office receipts",
        "Eight mixed-currency purchases",
        "Twelve ambiguous receipt reviews",
    };

    /// <summary>
    /// The accepted indexes 0 to 2 line up with the three entries of Names, and each index selects
    /// the resource named RenraVik.ReceiptExample followed by that index.
    /// </summary>
    public static byte[] Bytes(int index)
    {
        if (index < 0 || index > 2)
            throw new Core.LayoutException("Choose a receipt example from the list.");
        // A missing resource stream comes back as null, which is turned into a LayoutException
        // instead of failing later in CopyTo.
        using var source = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"RenraVik.ReceiptExample{index}")
            ?? throw new Core.LayoutException("Receipt examples are missing from this package.");
        // The resource is copied into memory so the caller gets a standalone array after both
        // streams are disposed.
        using var stream = new MemoryStream();
        source.CopyTo(stream);
        return stream.ToArray();
    }
}

/// <summary>Translations for the six implemented report interface languages.</summary>
public static class ReceiptLocale
{
    /// <summary>Supported code order: en, de, fr, es, it, pt.</summary>
    public static readonly string[] Codes = { "en", "de", "fr", "es", "it", "pt" };
    private static readonly Dictionary<string, string[]> rows = Load();

    /// <summary>
    /// Builds the table in the static initialiser. A missing resource gives an empty table, so T
    /// then returns every key unchanged.
    /// </summary>
    private static Dictionary<string, string[]> Load()
    {
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        using var source = typeof(ReceiptLocale).Assembly.GetManifestResourceStream("RenraVik.ReceiptLanguages");
        if (source is null) return result;
        using var reader = new StreamReader(source);
        // Each line is tab-separated, with the key first. Lines without exactly six fields are
        // skipped, and a repeated key overwrites the earlier row.
        while (reader.ReadLine() is { } line)
        {
            var fields = line.Split('\t');
            if (fields.Length == 6) result[fields[0]] = fields;
        }
        return result;
    }

    /// <summary>Return a translated label, or the exact key when it is not yet translated.</summary>
    public static string T(string key, string language)
    {
        var index = Array.IndexOf(Codes, language);
        if (index < 0)
            throw new Core.LayoutException("Choose a supported report language: en, de, fr, es, it or pt.");
        // Column positions follow Codes, so "en" reads fields[0], which is the key itself. For
        // example, "de" reads fields[1] of the matching row.
        return rows.TryGetValue(key, out var fields) ? fields[index] : key;
    }
}
