/*
 * Turns a source job into press-ready bytes under a hot-folder profile. It checks the input, plays
 * the saved recipe, checks the result against the layout, imposes and exports the sheets, and
 * verifies the output's page count and sheet size. It can then re-inspect the final file before
 * applying delivery or document properties. Any hold or failed verification throws a
 * LayoutException, and no bytes are returned.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

internal static class CapturedHotExecutor
{
    internal static byte[] Prepare(PdfJob input, Recipe recipe, HotFolderProfile profile, IQueueDelivery? delivery, Action<string, object> report, bool? holdWarnings = null, bool holdNotChecked = false)
    {
        // An explicit holdWarnings argument overrides the profile. Errors always hold; NotChecked
        // items hold only when holdNotChecked is set.
        var settingHoldWarnings = holdWarnings ?? profile.HoldWarnings;
        bool Held(PrintCheckReport value) => value.Items.Any(i => i.Outcome == CheckOutcome.Error ||
            (settingHoldWarnings && i.Outcome == CheckOutcome.Warning) ||
            (holdNotChecked && i.Outcome == CheckOutcome.NotChecked));
        var preRecipe = PrintInspection.Check(input, profile.Checks);
        var filtered = SavedJob.Play(input, recipe, true);
        var preparedChecks = PrintInspection.Check(filtered, profile.Checks, recipe.Layout);
        // Reported before the hold decision, so checks.json exists even for a held job; the
        // pre-recipe result is only reported and never holds the job.
        report("checks.json", new { Input = preRecipe, Prepared = preparedChecks, Recipe = recipe, Version = "0.4.0" });
        if (Held(preparedChecks)) throw new LayoutException("Held by print-check policy: " + preparedChecks.Summary + ". Read checks.json, correct the source or review the tested workflow. NotChecked is not a pass.");
        var plan = Imposer.Create(filtered.Pages, recipe.Layout);
        var bytes = filtered.Export(plan, null, recipe.Steps);
        var outputJob = PdfJob.FromBytes(bytes, input.SourcePath);
        // Each sheet must become exactly one output page whose media box is within 0.02 of the
        // layout's sheet width and height.
        if (outputJob.Pages.Count != plan.Sheets.Count || outputJob.Pages.Any(p => Math.Abs(p.Size(BoxKind.Media).Width - recipe.Layout.SheetWidth) > .02 || Math.Abs(p.Size(BoxKind.Media).Height - recipe.Layout.SheetHeight) > .02)) throw new LayoutException("Output page count or dimensions failed verification.");
        if (profile.InspectFinalOutput)
        {
            // Final checks skip bleed and first-trim matching and expect one page per sheet. They
            // run only those of the five listed checks that the profile enables.
            var options = profile.Checks with
            {
                Bleed = 0,
                ExpectedPages = plan.Sheets.Count,
                MatchFirstTrim = false,
                Selected = new[] { "Fonts", "Images / DPI", "Lines", "Overprint", "Colour / standards" }
                    .Where(profile.Checks.Enabled).ToArray()
            };
            var final = PrintInspection.Check(outputJob, options);
            report("final-checks.json", final);
            if (Held(final)) throw new LayoutException("Final prepared output held by policy: " + final.Summary + ". Inspect final-checks.json. Properties/security may be applied afterward.");
        }
        var route = profile.Delivery;
        if (route is not null)
        {
            if ((route.ScreenProof is not null || route.CredentialId is not null) && delivery is null)
                throw new LayoutException("This route needs the Windows proof/security delivery component. No weaker fallback was delivered.");
            // Without a delivery component, the profile's properties are used; if it has none,
            // properties read back from the exported bytes are reapplied.
            bytes = delivery?.Prepare(filtered, plan, bytes, profile.OutputProperties, route)
                ?? DocumentDelivery.Apply(bytes, profile.OutputProperties ?? DocumentDelivery.ReadProperties(bytes));
        }
        else if (profile.OutputProperties is not null) bytes = DocumentDelivery.Apply(bytes, profile.OutputProperties);
        return bytes;
    }
}
