/*
 * Gates and records the release of a prepared PDF to manual production. Record checks the operator
 * name, reference and acknowledgement first, then passes everything to Review and turns any
 * blocking findings into one refusal. Only a releasable review yields an immutable record, stamped
 * in UTC and carrying the fixed attestation text. CheckReportBytes validates both check reports of
 * a prepared delivery and serialises them as versioned JSON evidence. The small validators enforce
 * the text, hash and PDF-header rules.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace RenraVik.Pdf;

/// <summary>Explicit gate and immutable custody record for handing a prepared PDF to manual production.</summary>
public static partial class ProductionRelease
{
    public const string Attestation =
        "The named operator records that they reviewed this release and the stated approval evidence. Customer approval is operator-attested, not independently authenticated. Checks describe the prepared PDF before any later document-property or security changes. The actual output SHA-256 identifies the exact released bytes; it does not certify their print quality or equivalence to the prepared PDF.";

    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes, the limit quoted as 256 MB in the snapshot error.
    /// </summary>
    const int MaximumPdfBytes = 256 * 1024 * 1024;

    /// <summary>Record the exact actual PDF after the customer delivers it for manual preflight and printing.</summary>
    public static ProductionReleaseRecord Record(PdfJob job, RenraVik.Core.LayoutSettings layout,
        ProductionDetails details, byte[] proofBytes, PrinterDelivery prepared, byte[] actualOutputBytes,
        ProductionReleaseMode mode, string operatorName, string reference, bool reviewAcknowledged,
        ReleaseDecisions? decisions = null)
    {
        // These input checks run before Review, so a missing name or an unchecked acknowledgement
        // fails without any document work.
        if (!ValidText(operatorName, 200))
            throw new RenraVik.Core.LayoutException("Enter an operator name of 1–200 characters for the release record.");
        if (!ValidText(reference, 2000))
            throw new RenraVik.Core.LayoutException("Enter a release reference of 1–2,000 characters, such as the order or approval correspondence reference.");
        if (!reviewAcknowledged)
            throw new RenraVik.Core.LayoutException("Explicitly acknowledge that you reviewed this exact release and its findings before recording it.");

        var review = Review(job, layout, details, proofBytes, prepared, actualOutputBytes, mode, decisions);
        if (!review.CanRelease)
        {
            // Only blocking findings are reported; with blocking messages "A." and "B." the
            // exception reads "Release is blocked. A. B."
            var blockedFindingMessages = string.Join(" ",
                review.Findings.Where(f => f.Blocks).Select(f => f.Message));

            throw new RenraVik.Core.LayoutException(
                "Release is blocked. " + blockedFindingMessages);
        }

        // Values are stored trimmed, but length was validated before trimming, so surrounding
        // spaces count toward the 200 and 2,000 limits.
        return new ProductionReleaseRecord(
            1, DateTime.UtcNow, operatorName.Trim(), reference.Trim(), true,
            review, Attestation);
    }

    public static byte[] CheckReportBytes(PrinterDelivery prepared)
    {
        if (prepared == null)
            throw new RenraVik.Core.LayoutException("A prepared delivery is required for check evidence.");
        // Both reports are validated before serialising, so malformed evidence is refused rather
        // than saved.
        ValidateReport(prepared.SourceChecks, "source");
        ValidateReport(prepared.OutputChecks, "prepared output");
        try { return JsonSerializer.SerializeToUtf8Bytes(new ReportEvidence(
                1, prepared.SourceChecks, prepared.OutputChecks)); }
        catch (Exception ex) when (ex is ArgumentException or JsonException or NotSupportedException)
        { throw new RenraVik.Core.LayoutException("Check evidence cannot be recorded: " + ex.Message); }
    }
    sealed record ReportEvidence(int Version, PrintCheckReport SourceChecks, PrintCheckReport OutputChecks);

    /// <summary>
    /// Requires at least 8 bytes and returns a copy, so later changes to the caller's array cannot
    /// alter the snapshot.
    /// </summary>
    static byte[] SnapshotPdf(byte[]? bytes, string name)
    {
        if (bytes == null || bytes.Length < 8 ||
            bytes.Length > MaximumPdfBytes)
            throw new RenraVik.Core.LayoutException("The " + name +
                " must be a nonempty PDF no larger than 256 MB.");
        var snapshot = (byte[])bytes.Clone();
        // Accept valid PDFs with a binary comment or preamble, but reject
        // arbitrary transformed bytes before they become release custody.
        if (snapshot.AsSpan(0, Math.Min(snapshot.Length, 1024)).IndexOf("%PDF-"u8) < 0)
            throw new RenraVik.Core.LayoutException("The " + name + " has no PDF header. Prepare a valid PDF before release.");
        return snapshot;
    }

    static void ValidateReport(PrintCheckReport? report, string label)
    {
        // A report passes only with 1 to 100,000 items, a 64-digit hex source hash and a
        // non-default timestamp whose Kind is Utc; a local or unspecified timestamp, or an outcome
        // outside the enum, is rejected.
        if (report == null || report.Options == null || report.Items == null ||
            report.Items.Length > 100_000 || report.Items.Length == 0 ||
            !IsHash(report.SourceSha256) || report.CheckedUtc == default ||
            report.CheckedUtc.Kind != DateTimeKind.Utc ||
            report.Items.Any(c => c == null || !Enum.IsDefined(c.Outcome) ||
                c.Title == null || c.Detail == null))
            throw new RenraVik.Core.LayoutException("The " + label + " check report is missing or malformed. Run preparation/checks again before release.");
    }

    /// <summary>
    /// Rejects null, empty or all-whitespace text and any control character such as a tab or
    /// newline; length is counted in UTF-16 chars.
    /// </summary>
    static bool ValidText(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximum &&
        !value.Any(char.IsControl);

    static bool IsHash(string? value) =>
        value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Both values must be well-formed hashes; letter case is ignored, so upper- and lower-case hex
    /// of the same digest match.
    /// </summary>
    static bool SameHash(string? a, string? b) =>
        IsHash(a) && IsHash(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
