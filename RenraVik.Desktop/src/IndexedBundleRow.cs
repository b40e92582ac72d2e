/*
 * Takes one bundle's identifier, title and document from an IndexedBundle.Input; only the title
 * can change afterwards, and the page count is recomputed from the document on every read.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>One bundle's intake state, and what the per-bundle grid rows bind to.</summary>
internal sealed class IndexedBundleRow {
    public IndexedBundleRow(IndexedBundle.Input input) {
        Id = input.Id;
        Title = input.Title;
        Document = input.Document;
    }

    /// <summary>The bundle's fixed identifier.</summary>
    public string Id { get; }

    /// <summary>Editable in the per-bundle grid.</summary>
    public string Title { get; set; }

    /// <summary>Read-only page count of the bundle's document, for the per-bundle grid.</summary>
    public int Pages => Document.Pages.Count;

    /// <summary>
    /// Set only in the constructor, so Pages always counts this same document.
    /// </summary>
    public PdfJob Document { get; }
}
