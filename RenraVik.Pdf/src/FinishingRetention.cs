/*
 * Builds, reloads and reviews a retained finishing record. Create verifies a reviewed guide,
 * serializes it to hash the plan, renders the printable guide, stamps the basis fingerprint and
 * plan hash into the PDF's document info, then hashes the saved bytes. FromPackage reads the two
 * fixed entries from a package's asset dictionary, checks them against the reference's sizes and
 * checksums, deserializes the plan and confirms its basis fingerprint. Create and FromPackage both
 * end by passing the record through Verify, and Review also runs it before rebuilding the current
 * imposition and collecting every mismatch as a reason. Failures are FinishingException values
 * whose codes start with "finishing-retained-".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace RenraVik.Pdf;

/// <summary>A validated finishing-guide asset retained beside the reviewed production settings. It is kept only in memory behind save or preflight
/// actions; ProductionPackage must not silently save an example or a different layout's generated instructions.</summary>
public sealed record FinishingRecord(int Version, FinishingGuide Guide, string PlanSha256, string GuidePdfSha256, byte[] GuidePdf);

/// <summary>Whether current production inputs still match the reviewed instruction package.</summary>
public sealed record FinishingRetentionReview(bool IsCurrent, string[] Reasons);

/// <summary>Package metadata for the exact structured plan and sized production PDF stored under /finishing/.</summary>
public sealed record FinishingPackageReference(int Version, string PlanEntry, string PlanSha256,
    long PlanBytes, string GuidePdfEntry, string GuidePdfSha256, long GuidePdfBytes, string BasisFingerprint);

/// <summary>Deterministic, repeatable finishing-asset retention and review. Export and preflight pass an explicitly supplied current
/// <see cref="FinishingRecord"/> as both the job and settings assets; ProductionPackage never regenerates or substitutes detached text instructions.
/// A mismatched current file, plan, page order, slots, marks, stock, title, grain claims, or textual preview is rejected rather than shipped as samples.</summary>
public static partial class FinishingRetention
{
    /// <summary>
    /// Byte limits of 4 MiB for the plan and 16 MiB for the PDF, shared by Create, PlanBytes and
    /// FromPackage.
    /// </summary>
    public const int MaximumPlanBytes = 4 * 1024 * 1024;
    public const int MaximumPdfBytes = 16 * 1024 * 1024;
    public const string PlanEntry = "finishing/plan.json";
    public const string PdfEntry = "finishing/guide.pdf";

    /// <summary>
    /// Custom document-info keys that Create writes, so the guide PDF carries its basis fingerprint
    /// and plan hash.
    /// </summary>
    const string BasisKey = "/RenraVikFinishingBasis";
    const string PlanKey = "/RenraVikFinishingPlanSha256";
    /// <summary>
    /// The same options serialize the plan, deserialize it and compare stock, so enums appear as
    /// names and the byte output stays comparable.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static FinishingRecord Create(FinishingGuide reviewedGuide)
    {
        var guide = FinishingRehearsal.Verify(reviewedGuide);
        // Plan byte fingerprint is an integrity detail, not the instruction basis.
        var planHash = ProductionPackage.Hash(PlanBytes(guide));
        var pdf = FinishingRehearsalDocument.Create(guide);
        if (pdf.Length > MaximumPdfBytes)
            throw Error("size", "The printable finishing guide exceeds 16 MiB. Divide the job before retaining its finishing plan.");
        using (var input = new MemoryStream(pdf))
        using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
        {
            document.Info.Elements.SetString(BasisKey, guide.BasisFingerprint);
            document.Info.Elements.SetString(PlanKey, planHash);
            using var output = new MemoryStream();
            document.Save(output);
            var bytes = output.ToArray();
            // The hash is taken over the re-saved bytes, because writing the info keys changes the
            // rendered PDF.
            return Verify(new FinishingRecord(1, guide, planHash, ProductionPackage.Hash(bytes), bytes));
        }
    }

    /// <summary>Compares embedded instructions with current non-sensitive inputs, artwork, layout/form composition, grain/actual-size claims, title, stock, and the
    /// exact streaming drawing plan. Every mismatch is returned rather than producing a bundle with contradictory production assets.</summary>
    public static FinishingRetentionReview Review(FinishingRecord record, PdfJob? current, LayoutSettings layout, StockProfile? stock, string? title)
    {
        var retained = Verify(record);
        var reasons = new List<string>();
        // A missing job throws instead of adding a reason, since there is no artwork hash to
        // compare.
        if (current is null) throw Error("current", "Open the current artwork before reviewing retained finishing instructions.");
        if (!SameHash(retained.Guide.ArtworkSha256, current.Sha256)) reasons.Add("The working artwork differs from the PDF reviewed for these instructions.");
        if (retained.Guide.Title != title) reasons.Add("The job/guide title differs from the retained title.");
        // A missing stock becomes a reason rather than an error, which also keeps the detailed
        // match below from running with a null stock.
        if (stock is null) reasons.Add("No current stock profile is configured; the retained stock assumptions cannot be confirmed.");
        else if (!JsonSerializer.SerializeToUtf8Bytes(stock, Json).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(retained.Guide.Stock, Json)))
            reasons.Add("The configured stock differs from the retained stock assumptions.");
        try
        {
            // Imposer may throw LayoutException, which the catch below turns into a reason.
            var plan = Imposer.Create(current.Pages, layout);
            if (ProductionMath.DescribeForms(plan).PlanFingerprint != retained.Guide.PlanFingerprint) reasons.Add("The output layout or form/page order differs from the retained plan.");
            // The detailed Matches check runs only when nothing else has failed, which is what
            // makes the stock! non-null assertion hold.
            if (reasons.Count == 0 && !FinishingRehearsal.Matches(retained.Guide, plan, stock!, current.Sha256, title))
                reasons.Add("The current layout settings or captured plan details differ from the retained guide.");
        }
        catch (LayoutException ex) { reasons.Add("The current layout cannot be prepared: " + ex.Message); }
        // IsCurrent is true only when no reason was collected.
        return new FinishingRetentionReview(reasons.Count == 0, [.. reasons]);
    }

    internal static byte[] PlanBytes(FinishingGuide guide)
    {
        byte[] bytes;
        // Only JSON and argument errors are wrapped; any other exception propagates unchanged.
        try { bytes = JsonSerializer.SerializeToUtf8Bytes(guide, Json); }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw Error("plan", "The finishing plan cannot be serialized: " + ex.Message); }
        if (bytes.Length > MaximumPlanBytes) throw Error("size", "The retained finishing plan exceeds 4 MiB. Divide the job before saving a complete repeat package.");
        return bytes;
    }

    internal static FinishingRecord FromPackage(FinishingPackageReference? reference, IReadOnlyDictionary<string, byte[]> assets)
    {
        // The reference must be version 1 and name exactly the fixed plan and PDF entries.
        if (reference is null || reference.Version != 1 || reference.PlanEntry != PlanEntry || reference.GuidePdfEntry != PdfEntry)
            throw Error("package", "The finishing package reference is invalid. It must name the fixed structured plan and printable guide assets.");
        if (!assets.TryGetValue(PlanEntry, out var planBytes) || !assets.TryGetValue(PdfEntry, out var pdf))
            throw Error("package", "The repeat package is missing its finishing plan or printable guide. Recover the complete original package.");
        if (planBytes.Length > MaximumPlanBytes || pdf.Length > MaximumPdfBytes)
            throw Error("size", "The finishing package assets exceed the 4 MiB plan or 16 MiB PDF limit.");
        // All four checks must pass: both byte counts and both checksums, with the checksums
        // compared through SameHash.
        if (reference.PlanBytes != planBytes.Length || reference.GuidePdfBytes != pdf.Length
            || !SameHash(reference.PlanSha256, ProductionPackage.Hash(planBytes)) || !SameHash(reference.GuidePdfSha256, ProductionPackage.Hash(pdf)))
            throw Error("package", "The finishing asset references do not match their exact sizes and checksums. No incomplete or mismatched guide was accepted.");
        FinishingGuide guide;
        // A plan that deserializes to null, such as the JSON literal null, is reported as empty;
        // that FinishingException is not caught by the JsonException handler.
        try { guide = JsonSerializer.Deserialize<FinishingGuide>(planBytes, Json) ?? throw Error("plan", "The retained finishing plan is empty."); }
        catch (JsonException ex) { throw Error("plan", "The retained finishing plan cannot be read: " + ex.Message); }
        if (!SameHash(reference.BasisFingerprint, guide.BasisFingerprint))
            throw Error("link", "The package finishing reference belongs to a different structured plan.");
        // The reference's hashes are reused as they were just proven equal to the asset hashes,
        // apart from letter case.
        return Verify(new FinishingRecord(1, guide, reference.PlanSha256, reference.GuidePdfSha256, pdf));
    }

    // Lowercase/uppercase representations of the same digest are equivalent; non-ASCII and non-hex lookalikes are not.
    static bool SameHash(string? left, string? right) => left is { Length: 64 } && right is { Length: 64 }
        && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, Error("size", …) produces the code "finishing-retained-size".
    /// </summary>
    static FinishingException Error(string suffix, string message) => new("finishing-retained-" + suffix, message);
}
