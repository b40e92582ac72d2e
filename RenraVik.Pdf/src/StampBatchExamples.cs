/*
 * Builds one of three sample stamping batches by index, each holding three generated documents and
 * a matching set of stamp options whose template uses that scenario's placeholders.
 */
namespace RenraVik.Pdf;

/// <summary>Downloadable-verification scenarios for the governed stamp pipeline.</summary>
public static class StampBatchExamples
{
    public static readonly string[] Names =
    [
        "Bates case pack — 30 pages",
        "Exhibit review — 36 pages",
        "Page labels — 48 pages"
    ];

    public static (StampBatch.Input[] Inputs, StampBatch.Options Options) Create(int index, CancellationToken token = default)
    {
        // Valid indexes are 0 to 2, one per entry in Names.
        if (index is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(index));
        var inputs = new List<StampBatch.Input>();
        StampBatch.Options options;
        for (var document = 0; document < 3; document++)
        {
            // Cancellation is checked before each document is generated.
            token.ThrowIfCancellationRequested();
            // Three documents of 10, 12 or 16 pages give the 30, 36 and 48 page totals shown in
            // Names.
            var pageCount = index switch { 0 => 10, 1 => 12, _ => 16 };
            var job = DocumentTools.Sample(pageCount,
                document == 1 ? 240 : 210,
                document == 2 ? 280 : 297,
                $"synthetic-stamp-{index}-{document}.pdf");
            // Documents 0, 1 and 2 get exhibit letters A, B and C; only index 1 selects odd pages
            // and the accented prefix.
            inputs.Add(new StampBatch.Input(new(
                $"document-{document + 1}",
                index == 1 ? "odd" : "all",
                ((char)('A' + document)).ToString() is {} exhibit ? exhibit : "",
                index == 1 ? "Réf-équipe" : "CASE-",
                job.Sha256), job));
        }
        // The default arm serves index 0, since index was already validated.
        options = index switch
        {
            1 => new("{case} / Exhibit {exhibit} / {bates}", 100, 2, 6, 10, 10, 10),
            2 => new("{file} · Page {page} of {pages}", 1, 1, 6, 10, 10, 10),
            _ => new("{case}{bates}", 1, 1, 6, 10, 10, 10)
        };
        return (inputs.ToArray(), options);
    }
}
