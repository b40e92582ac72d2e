/*
 * Decides which saved profile a PDF routes to. Inspect hashes and parses the PDF, then rates every
 * enabled rule as Match, NoMatch or Unknown from its filename glob, page-count range and optional
 * per-page box size. The set of outcomes then sets the state: two or more matches hold as
 * ambiguous, any Unknown holds, none holds as unmatched, and exactly one gives Ready. Every exit
 * goes through Evidence, which fingerprints the decision.
 */
using RenraVik.Core;
using System.Text.Json;

namespace RenraVik.Pdf;

public sealed record RoutingRuleResult(string RuleId, string Name, string Outcome, string Message);

public sealed record RoutingDecision(
    string SourceSha256, int? PageCount, string State, string Message,
    string? RuleId, string? ProfileId,
    RoutingRuleResult[] Rules, string Fingerprint);

public static class RoutingRules
{
    public static RoutingDecision Inspect(
        CapturedRoutingProfile captured, byte[] pdf, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(pdf);
        RoutingFiles.Name(sourceName);
        // The size limit is enforced before any hashing or parsing work.
        if (pdf.Length > 256 * 1024 * 1024)
            throw new LayoutException(
                "Routing accepts PDFs up to 256 MiB.");
        string sha = RoutingProfiles.Hash(pdf);
        RoutingDefinition definition = captured.Definition;
        PdfJob source;
        try
        {
            // Only LayoutException and ArgumentException become a HeldUnknown decision with a null
            // page count; any other exception propagates to the caller.
            source = PdfJob.FromBytes(
                pdf, Path.Combine(definition.Input, sourceName));
        }
        catch (Exception error)
            when (error is LayoutException or ArgumentException)
        {
            return Evidence(
                null, "HeldUnknown", "Cannot inspect source: " + error.Message,
                captured, sourceName, sha, null, null);
        }
        List<RoutingRuleResult> evaluations = [];
        foreach (RoutingRule rule in definition.Rules.Where(x => x.Enabled))
        {
            List<string> misses = [];
            List<string> unknowns = [];
            List<string> matches = [];
            string? pattern = rule.FilenamePattern;
            if (pattern is not null)
            {
                if (!Glob(pattern, sourceName))
                    misses.Add($"Filename does not match '{pattern}'.");
                else
                    matches.Add($"Filename matches '{pattern}'.");
            }
            // Every rule has a page range even when neither bound is set (1 to 2000), so a
            // zero-page or 2001-page PDF never matches.
            int minimum = rule.MinimumPages ?? 1;
            int maximum = rule.MaximumPages ?? 2000;
            if (source.Pages.Count < minimum || source.Pages.Count > maximum)
                misses.Add(
                    $"{source.Pages.Count} pages; requires {minimum}–{maximum}.");
            else
                matches.Add(
                    $"{source.Pages.Count} pages within {minimum}–{maximum}.");
            RoutingSizeRule? size = rule.Size;
            if (size is not null)
            {
                foreach (SourcePage page in source.Pages)
                {
                    // Only the explicitly chosen box is used; a missing box, or a BoxKind not
                    // listed here, marks the page Unknown instead of falling back to MediaBox.
                    PdfBox? selected = size.Box switch
                    {
                        BoxKind.Media => page.MediaBox,
                        BoxKind.Crop => page.CropBox,
                        BoxKind.Trim => page.TrimBox,
                        _ => null
                    };
                    if (selected is null)
                    {
                        // Unknown messages are capped at eight, but `continue` still skips every
                        // remaining check for this page.
                        if (unknowns.Count < 8)
                            unknowns.Add(
                                $"Page {page.Index + 1}: explicit {size.Box} is missing; no fallback used.");
                        continue;
                    }
                    PdfBox media = page.MediaBox;
                    // The 1e-6 slack absorbs floating-point noise when a box sits exactly on the
                    // MediaBox edge.
                    if (selected.X < media.X - 1e-6
                        || selected.Y < media.Y - 1e-6
                        || selected.Right > media.Right + 1e-6
                        || selected.Top > media.Top + 1e-6)
                    {
                        if (unknowns.Count < 8)
                            unknowns.Add(
                                $"Page {page.Index + 1}: {size.Box} extends outside MediaBox; routing will not silently clip it.");
                        continue;
                    }
                    // UserUnit scales PDF units before conversion, so a box 100 units wide with
                    // UserUnit 2 is measured as 200 units.
                    double widthMm = Units.Mm(
                        selected.Width * page.UserUnit);
                    double heightMm = Units.Mm(
                        selected.Height * page.UserUnit);
                    // This local function reads widthMm and heightMm when it is called, so it sees
                    // the values after the rotation swap below.
                    bool Dimensions(double width, double height) =>
                        Math.Abs(widthMm - width)
                            <= size.ToleranceMm + 1e-9
                        && Math.Abs(heightMm - height)
                            <= size.ToleranceMm + 1e-9;
                    // A Rotation of 90 or 270 swaps the sides; a 297 × 210 box rotated 90 is
                    // checked as 210 × 297. Negative multiples of 90 behave the same way.
                    if (page.Rotation % 180 != 0)
                        (widthMm, heightMm) = (heightMm, widthMm);
                    // The comparisons are strict, so a square page fails both Portrait and
                    // Landscape and passes only Any.
                    bool orientation = size.Orientation switch
                    {
                        RoutingOrientation.Portrait =>
                            heightMm > widthMm,
                        RoutingOrientation.Landscape =>
                            widthMm > heightMm,
                        _ => true
                    };
                    // With Any, the rule's sides may also match the other way round: a 210 × 297
                    // rule accepts a 297 × 210 ± tolerance page.
                    bool dimensions = Dimensions(
                        size.WidthMm, size.HeightMm)
                        || (size.Orientation == RoutingOrientation.Any
                            && Dimensions(
                                size.HeightMm, size.WidthMm));
                    if (!orientation || !dimensions)
                    {
                        // This cap counts the filename and page-count misses already recorded, so
                        // at most eight messages collect.
                        if (misses.Count < 8)
                            misses.Add(FormattableString.Invariant(
                                $"Page {page.Index + 1}: {widthMm:0.###} × {heightMm:0.###} mm ({size.Box}); requires {size.WidthMm:0.###} × {size.HeightMm:0.###} mm, {size.Orientation}, ±{size.ToleranceMm:0.###} mm."));
                    }
                }
                if (misses.Count == 0 && unknowns.Count == 0)
                    matches.Add(
                        $"All {source.Pages.Count} pages match the explicit {size.Box}, dimensions and orientation. Rotation and UserUnit included.");
            }
            // A miss outranks an unknown, so a rule that fails on one page is NoMatch even if
            // other pages are Unknown. The message lists only the category that set the outcome.
            evaluations.Add(new RoutingRuleResult(
                rule.Id, rule.Name,
                misses.Count > 0 ? "NoMatch"
                : unknowns.Count > 0 ? "Unknown" : "Match",
                string.Join(" ", misses.Count > 0 ? misses
                    : unknowns.Count > 0 ? unknowns : matches)));
        }
        RoutingRuleResult[] matchesList = [.. evaluations.Where(
            x => x.Outcome == "Match")];
        RoutingRuleResult[] unknownRules = [.. evaluations.Where(
            x => x.Outcome == "Unknown")];
        // Ambiguity is tested before unknowns, so two matches plus an Unknown rule still give
        // HeldAmbiguous.
        if (matchesList.Length > 1)
        {
            RoutingDecision result = Evidence(
                source.Pages.Count, "HeldAmbiguous",
                "More than one rule matches: " + string.Join(", ",
                    matchesList.Select(x => x.Name))
                + ". Review a rule version with nonoverlapping conditions.",
                captured, sourceName, sha, null, null,
                [.. evaluations]);
            return result;
        }
        if (unknownRules.Length > 0)
        {
            RoutingDecision result = Evidence(
                source.Pages.Count, "HeldUnknown",
                "A possible rule cannot be evaluated: " + string.Join(", ",
                    unknownRules.Select(x => x.Name))
                + ". Inspect the missing/unsupported page facts; no profile was selected.",
                captured, sourceName, sha, null, null,
                [.. evaluations]);
            return result;
        }
        // This point is reached only when no rule is Unknown and none match.
        if (matchesList.Length == 0)
        {
            RoutingDecision result = Evidence(
                source.Pages.Count, "HeldUnmatched",
                "No enabled rule matches. Inspect the conditions or review a new router version.",
                captured, sourceName, sha, null, null,
                [.. evaluations]);
            return result;
        }
        // The single Match is looked up again to reach its ProfileId. Single throws if the
        // definition holds no rule, or several rules, with that Id.
        RoutingRule matched = definition.Rules.Single(
            x => x.Id == matchesList[0].RuleId);
        RoutingDecision ready = Evidence(
            source.Pages.Count, "Ready",
            $"Matched '{matched.Name}' using captured router revision {
                definition.Revision}. This is a preparation decision, not permission to print.",
            captured, sourceName, sha, matched.Id, matched.ProfileId,
            [.. evaluations]);
        return ready;
    }
    /// <summary>
    /// Builds the decision with an empty fingerprint, then hashes the captured profile's
    /// fingerprint, the source name and that decision together. The fingerprint covers every other
    /// field, and the hashed copy always carries the empty string.
    /// </summary>
    static RoutingDecision Evidence(
        int? pages, string state, string message, CapturedRoutingProfile captured,
        string sourceName, string sha, string? ruleId, string? profileId,
        RoutingRuleResult[]? rules = null)
    {
        RoutingDecision decision = new(
            sha, pages, state, message, ruleId, profileId, rules ?? [], "");
        return decision with
        {
            Fingerprint = RoutingProfiles.Hash(RoutingProfiles.Bytes(
                new { captured.Fingerprint, sourceName, Decision = decision }))
        };
    }

    /// Filename globs: '*' any run, '?' one character (case-insensitive).
    static bool Glob(string pattern, string name)
    {
        // Dynamic programming over one row: row[c] is true when the pattern prefix read so far
        // matches the first c characters of the name. The empty prefix matches only the empty
        // name.
        bool[] row = new bool[name.Length + 1];
        row[0] = true;
        foreach (char token in pattern)
        {
            bool[] next = new bool[name.Length + 1];
            // A star can match nothing, so it keeps the zero-length match.
            if (token == '*') next[0] = row[0];
            // For '*', next[c] either skips the star (row[c]) or extends its run by one character
            // (next[c-1]). Matching "a*" against "ab" gives row [F,T,F] after 'a', then [F,T,T]
            // after '*'.
            for (int c = 1; c <= name.Length; c++)
                next[c] = token == '*'
                    ? row[c] || next[c - 1]
                    : row[c - 1] && (token == '?'
                        || char.ToUpperInvariant(token)
                            == char.ToUpperInvariant(name[c - 1]));
            row = next;
        }
        // The whole pattern must cover the whole name, so an empty pattern matches only an empty
        // name.
        return row[name.Length];
    }
}
