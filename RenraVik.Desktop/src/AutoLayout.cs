/*
 * Auto Fix / Auto Size: complete layouts that impose the pages at 100%. For folded work the
 * unfolded face is first worked out from the source panel size; the paper proposals are those of
 * LayoutDiagnostics, kept only where every placement stays at actual size.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal static class AutoLayout
{
    /// <summary>Builds the layout and, for folded work, refuses a face that does not match the panels at 100%.</summary>
    internal static void Validate(IReadOnlyList<SourcePage> pages, LayoutSettings settings)
    {
        if (settings.Mode == LayoutMode.Folded && InferFold(pages, settings).Fold is { } fold
            && (Math.Abs(fold.FlatWidth - settings.Fold!.FlatWidth) > .01 || Math.Abs(fold.FlatHeight - settings.Fold.FlatHeight) > .01))
            throw new LayoutException("The unfolded face does not match the source panels at 100%.");
        Imposer.Create(pages, settings);
    }

    /// <summary>The settings with the unfolded face scaled so each panel is exactly one source page.</summary>
    internal static LayoutSettings InferFold(IReadOnlyList<SourcePage> pages, LayoutSettings settings)
    {
        if (pages.Count == 0) throw new LayoutException("Open a PDF first.");
        var sizes = pages.Select(p => p.Size(settings.Box)).ToArray();
        var (width, height) = (sizes[0].Width, sizes[0].Height);
        if (sizes.Any(s => Math.Abs(s.Width - width) > .01 || Math.Abs(s.Height - height) > .01))
            throw new LayoutException("The source panels are not all the same size, so no single unfolded face fits them at 100%.");
        var template = Folding.Template(settings.Fold);
        if (pages.Count % template.Definition.InputPageCount != 0)
            throw new LayoutException($"{template.Definition.Name} needs {template.Definition.InputPageCount} panels per product; the PDF has {pages.Count}.");
        var panel = template.Outside[0];
        var fold = settings.Fold with { FlatWidth = settings.Fold.FlatWidth * width / panel.Width, FlatHeight = settings.Fold.FlatHeight * height / panel.Height };
        return settings with { Fold = fold };
    }

    internal static IReadOnlyList<LayoutFix> Propose(IReadOnlyList<SourcePage> pages, LayoutSettings settings)
    {
        LayoutSettings basis;
        try { basis = settings.Mode == LayoutMode.Folded ? InferFold(pages, settings) : settings; }
        catch (LayoutException) { return []; }
        var fixes = new List<LayoutFix>();
        if (basis != settings && ActualSize(pages, basis))
            fixes.Add(new("Unfolded face from the source panels", "Sets the unfolded face to the panel size of the source pages; paper, marks and bleed stay as set.", basis));
        fixes.AddRange(LayoutDiagnostics.Explain(pages, basis, "").Fixes.Where(f => ActualSize(pages, f.Settings)));
        return fixes;
    }

    static bool ActualSize(IReadOnlyList<SourcePage> pages, LayoutSettings settings)
    {
        try { return Imposer.Create(pages, settings).Sheets.SelectMany(s => s.Placements).All(p => Math.Abs(p.Scale - 1) < 1e-9); }
        catch (LayoutException) { return false; }
    }
}
