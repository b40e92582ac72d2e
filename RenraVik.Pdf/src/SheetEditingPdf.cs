/*
 * Applies post-imposition whole-sheet steps to an imposed renravik PDF and returns the edited
 * bytes. Apply validates the plan and walks its whole-sheet steps in order. Shift, rotate and
 * scale steps are wrapped into each selected page's content stream by TransformWhole. Every other
 * operation goes to DocumentTools through a request built by ToToolRequest. After each step the
 * side count and trim size must still match the original. The layout information is read before
 * any edit and written back at the end, and a chosen side can be copied out into its own one-page
 * document.
 */
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Applies explicit whole-sheet edits after imposition.
/// </summary>
public static class SheetEditingPdf
{
    public const string Scope = "Artwork and placed-item steps move content inside fixed placement frames; clipping and trim marks stay fixed. Whole-sheet steps transform the already imposed artwork and all marks together on unchanged physical paper. Scale and clockwise rotation use the frame or sheet centre. Positive shifts move right/down. Change press paper in Layout before sheet edits. Source pages and production sheet/slot identities stay unchanged.";

    /// <summary>
    /// Writes matrix operands with up to eight decimals and an invariant '.' separator, so 0.5
    /// becomes "0.5" and 1 becomes "1" in the content stream.
    /// </summary>
    static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    static bool Near(double a, double b) => Math.Abs(a - b) < 0.001;

    /// <summary>
    /// Applies steps after imposition. When <paramref name="onlySide"/> is given, the returned PDF
    /// holds only that edited side.
    /// </summary>
    public static byte[] Apply(byte[] imposed, LayoutPlan plan, int? onlySide = null, string? sourcePath = null)
    {
        SheetEditing.Validate(plan);
        PdfJob source = PdfJob.FromBytes(imposed, sourcePath ?? Path.Combine(Path.GetTempPath(), "RenraVik-imposed.pdf"));
        // Each plan sheet must map to exactly one PDF page, because later steps address pages by
        // the plan's side indices.
        if (source.Pages.Count != plan.Sheets.Count)
            throw new LayoutException("The renravik editing stage requires the complete imposed side sequence.");
        // Read from the unedited source so it can be restored onto whatever the edit steps
        // produce.
        string? layoutInformation = source.LayoutInformation();
        PdfJob current = source;
        foreach (SheetEdit edit in plan.Settings.SheetEdits ?? [])
        {
            if (edit.Target == SheetEditTarget.WholeSheet)
            {
                int[] selected = SheetEditing.SelectedSides(plan, edit);
                if (edit.Operation is "shift" or "rotate" or "scale")
                    current = TransformWhole(current, selected, edit);
                else
                    current = DocumentTools.Apply(current, ToToolRequest(edit, string.Join(",", selected.Select(i => i + 1))));
                // Checks compare against the original source rather than the previous step, so no
                // step may change the side count or trim size even temporarily.
                if (current.Pages.Count != source.Pages.Count) throw new LayoutException("Renravik edits must retain the production output-side count and order.");
                for (int i = 0; i < current.Pages.Count; i++)
                {
                    var oldTrim = source.Pages[i].Size(BoxKind.Trim);
                    var newTrim = current.Pages[i].Size(BoxKind.Trim);
                    if (!Near(oldTrim.Width, newTrim.Width) || !Near(oldTrim.Height, newTrim.Height))
                        throw new LayoutException("This whole-sheet edit changes physical paper dimensions. Change press paper in Layout before sheet edits.");
                }
            }
        }
        // The side index is zero-based and is checked only after every edit has run.
        if (onlySide is { } side)
        {
            if (side < 0 || side >= plan.Sheets.Count)
                throw new LayoutException("Choose an output side present in the renravik plan.");
        }

        byte[] bytes = current.SourceBytes();
        if (onlySide is { } only)
        {
            // Re-save an isolated one-sheet document after all geometry changes.
            using var stream = new MemoryStream(bytes);
            // Import mode is used here so the page can be copied into the new document.
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            using var single = new PdfDocument();
            single.Options.ColorMode = PdfColorMode.Undefined;
            single.Version = document.Version;
            single.Info.Title = document.Info.Title;
            single.Info.Creator = document.Info.Creator;
            DocumentTools.CopyPage(single, document.Pages[only]);
            // The copied page does not bring the source catalog entry with it, so the layout
            // information is written onto the new catalog.
            if (!string.IsNullOrEmpty(layoutInformation))
                single.Internals.Catalog.Elements.SetString("/RenraVikLayout", layoutInformation);
            using var output = new MemoryStream();
            single.Save(output, closeStream: false);
            return output.ToArray();
        }
        // When the layout information is unchanged (including both null), the bytes are returned
        // without a second save.
        if (current.LayoutInformation() == layoutInformation) return bytes;
        using var layoutStream = new MemoryStream(bytes);
        using var layoutDoc = PdfReader.Open(layoutStream, PdfDocumentOpenMode.Modify);
        if (!string.IsNullOrEmpty(layoutInformation))
            layoutDoc.Internals.Catalog.Elements.SetString("/RenraVikLayout", layoutInformation);
        using var layoutOutput = new MemoryStream();
        layoutDoc.Save(layoutOutput, closeStream: false);
        return layoutOutput.ToArray();
    }

    static PdfJob TransformWhole(PdfJob source, IReadOnlyList<int> selected, SheetEdit edit)
    {
        using var stream = new MemoryStream(source.SourceBytes()); using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        foreach (int index in selected)
        {
            PdfPage page = document.Pages[index]; SourcePage sourcePage = source.Pages[index];
            // The centre used below comes from the media box size alone, so the page must be
            // unrotated, use unit scale and start at the origin.
            if (sourcePage.Rotation != 0 || sourcePage.UserUnit != 1 || sourcePage.MediaBox.X != 0 || sourcePage.MediaBox.Y != 0)
                throw new LayoutException("Whole-sheet transforms require the upright physical sheet produced by imposition.");
            double w = sourcePage.MediaBox.Width / 2, h = sourcePage.MediaBox.Height / 2;
            // A is a percentage, so 50 gives 0.5.
            double factor = edit.A / 100;
            // PDF y points upward, so B is negated to make positive shifts move down. The scale
            // translation keeps the centre fixed: with w = 500 and factor 0.5, e = 250, and 0.5 ×
            // 500 + 250 = 500. For 90 degrees, (x, y) maps to (y + w − h, −x + w + h), which also
            // sends (w, h) to itself and turns content clockwise.
            Matrix t = edit.Operation == "shift"
                ? new(1, 0, 0, 1, Units.Pt(edit.A), -Units.Pt(edit.B))
                : edit.Operation == "scale"
                    ? new(factor, 0, 0, factor, w * (1 - factor), h * (1 - factor))
                    : edit.A switch
                    {
                        0 => new(1, 0, 0, 1, 0, 0),
                        90 => new(0, -1, 1, 0, w - h, w + h),
                        180 => new(-1, 0, 0, -1, 2 * w, 2 * h),
                        270 => new(0, 1, -1, 0, w + h, h - w),
                        _ => throw new LayoutException("Unsupported sheet rotation.")
                    };
            // The 'q … cm' placed before the existing content and the 'Q' placed after it make the
            // matrix cover every existing drawing operator. The graphics state is then restored
            // afterwards.
            string before = $"q {N(t.A)} {N(t.B)} {N(t.C)} {N(t.D)} {N(t.E)} {N(t.F)} cm\n";
            page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(before));
            page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("\nQ\n"));
        }
        using var output = new MemoryStream();
        document.Save(output, false);
        return PdfJob.FromBytes(output.ToArray(), source.SourcePath);
    }

    /// <summary>
    /// Builds the DocumentTools request for non-vector whole-sheet steps. Targeted steps and shift,
    /// rotate and scale steps are rejected here, because those go through TransformWhole.
    /// </summary>
    public static ToolRequest ToToolRequest(SheetEdit edit, string selectedPages)
    {
        SheetEditing.ValidateFields(edit);
        string text = edit.Text;
        if (edit.Target != SheetEditTarget.WholeSheet || edit.Operation is "shift" or "rotate" or "scale")
            throw new LayoutException("Use the renravik vector stage for this targeted transform.");
        if (edit.Operation is "draw-page" or "standardise")
        {
            // These geometry drafts use shared page controls for scope. Normalise their selection to the exact side being
            // edited so JSON cannot address source pages independently of the chosen press sheets and slots.
            try
            {
                // A depth limit of 16 bounds how deeply the settings JSON may nest.
                using var draft = System.Text.Json.JsonDocument.Parse(text, new System.Text.Json.JsonDocumentOptions { MaxDepth = 16 });
                if (draft.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) throw new LayoutException("Whole-sheet geometry settings must be an object.");
                var names = new HashSet<string>(StringComparer.Ordinal);
                // Duplicate names are refused so that the Pages check and the rewrite below see a
                // single unambiguous value.
                foreach (var property in draft.RootElement.EnumerateObject()) if (!names.Add(property.Name)) throw new LayoutException("Whole-sheet geometry settings contain duplicate fields.");
                if (!draft.RootElement.TryGetProperty("Pages", out var pages) || pages.ValueKind != System.Text.Json.JsonValueKind.String || !string.Equals(pages.GetString(), "all", StringComparison.OrdinalIgnoreCase))
                    throw new LayoutException("Whole-sheet geometry Pages must be all; use the step's Sides and Range to select output sides.");
                using var stream = new MemoryStream(); using var writer = new System.Text.Json.Utf8JsonWriter(stream);
                writer.WriteStartObject();
                // Copies every field in its original order, but replaces Pages with the selected
                // sides, so "all" becomes for example "1,3".
                foreach (var property in draft.RootElement.EnumerateObject()) if (property.Name == "Pages") writer.WriteString("Pages", selectedPages); else property.WriteTo(writer);
                writer.WriteEndObject(); writer.Flush(); text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            catch (System.Text.Json.JsonException ex) { throw new LayoutException($"Whole-sheet geometry settings are invalid: {ex.Message}"); }
        }
        return new ToolRequest(edit.Operation, selectedPages, edit.A, edit.B, edit.C, edit.D, text, "", edit.Option);
    }
}
