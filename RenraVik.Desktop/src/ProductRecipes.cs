/*
 * Replays a saved recipe on a PDF job only after validation and the edition checks pass, so a
 * refused recipe throws before any step runs.
 */
using RenraVik.Pdf;
using RenraVik.Core;

namespace RenraVik.App;

internal static class ProductRecipes
{
    internal static PdfJob Play(PdfJob input, Recipe recipe)
    {
        RecipeFiles.Validate(recipe);

        // Office refuses recipes that carry renravik artwork edits; other products execute them.
        if (ProductContext.IsOffice &&
            recipe.Layout.SheetEdits is { Length: > 0 })
            throw new LayoutException("This sequence includes renravik artwork edits. Run the " +
                "complete sequence in RenraVik.");

        // Every other step kind must be available in the current product.
        foreach (var t in recipe.Steps)
            if (t.Kind != "sheet-edits-v1") ProductContext.Require(t.Kind);
        // Outside Office the flag is true, so the layout with its sheet edits is checked; inside
        // Office it is false, and any recipe with non-empty sheet edits has already thrown.
        return SavedJob.Play(input, recipe, validateLayout: !ProductContext.IsOffice);
    }
}
