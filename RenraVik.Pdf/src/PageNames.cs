/*
 * Reads and writes a page-label tree in one narrow form, with one entry per page holding only a /P
 * string. TryRead accepts exactly what Write produces, and Read turns a missing tree into blank
 * names and any other form into an error.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using System.Collections.Concurrent;

namespace RenraVik.Pdf;

public static class PageNames
{
    public static string[] Read(PdfJob source)
    {
        using MemoryStream stream = new(source.SourceBytes());
        using PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        // A missing tree gives one empty name per page; a tree in any other shape throws rather
        // than being reinterpreted.
        return TryRead(document, out string[]? labels) ? labels ?? [.. Enumerable.Repeat("", document.PageCount)]
            : throw new LayoutException("This PDF uses a different page-numbering scheme. Open Bookmarks & page labels to review and explicitly replace its labels before using page names.");
    }

    internal static bool TryRead(PdfDocument doc, out string[]? labels)
    {
        labels = null;
        if (!doc.Internals.Catalog.Elements.ContainsKey("/PageLabels")) return true;
        PdfDictionary? tree = doc.Internals.Catalog.Elements.GetDictionary("/PageLabels");
        PdfArray? nums = tree?.Elements.GetArray("/Nums");
        // Extra keys such as /Kids, or a /Nums length other than twice the page count, reject the
        // whole tree.
        if (tree is null || tree.Elements.Keys.Any(k => k is not "/Nums") || nums is null || nums.Elements.Count != doc.PageCount * 2) return false;
        string[] result = new string[doc.PageCount];
        for (int i = 0; i < result.Length; i++)
        {
            PdfDictionary? label = nums.Elements.GetDictionary(i * 2 + 1);
            // Entry i must key page i with a dictionary whose only key is /P, so a /S style, more
            // than 100 characters or a control character rejects it; three pages read as [0
            // <</P(a)>> 1 <</P(b)>> 2 <</P(c)>>].
            if (nums.Elements[i * 2] is not PdfInteger index || index.Value != i || label is null ||
                label.Elements.Keys.Any(k => k is not "/P") || label.Elements["/P"] is not PdfString text || text.Value.Length > 100 ||
                text.Value.Any(char.IsControl)) return false;
            result[i] = text.Value;
        }
        labels = result;
        return true;
    }

    internal static void Write(PdfDocument doc, IReadOnlyList<string> labels)
    {
        if (labels.Count != doc.PageCount) throw new LayoutException("Page names do not match the output page count.");
        // Replaces any existing tree wholesale; names are not checked here for length or control
        // characters.
        PdfDictionary tree = new(doc);
        PdfArray nums = new(doc);
        for (int i = 0; i < labels.Count; i++)
        {
            nums.Elements.Add(new PdfInteger(i));
            PdfDictionary label = new(doc);
            label.Elements.SetString("/P", labels[i]);
            nums.Elements.Add(label);
        }
        tree.Elements["/Nums"] = nums;
        doc.Internals.Catalog.Elements["/PageLabels"] = tree;
    }
}
