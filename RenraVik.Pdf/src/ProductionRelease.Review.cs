/*
 * Review: everything a release decision rests on, gathered without side effects. It snapshots the
 * prepared and actual PDFs, hashes the artwork, layout, details, proof and check evidence, and
 * lists each finding with whether it blocks release.
 */
using System.Linq;
using System.Text.Json;

namespace RenraVik.Pdf;

public static partial class ProductionRelease
{
    /// <summary>
    /// Blocks on: an unprepared or mismatched delivery, prepared errors, warnings or unperformed
    /// checks the decisions do not accept, an approval that no longer matches the artwork, layout
    /// or proof, and a missing approval when the release policy requires one. Warnings and
    /// not-checked findings are listed either way.
    /// </summary>
    public static ProductionReleaseReview Review(PdfJob job, RenraVik.Core.LayoutSettings layout,
        ProductionDetails details, byte[]? proofBytes, PrinterDelivery prepared, byte[] actualOutputBytes,
        ProductionReleaseMode mode, ReleaseDecisions? decisions = null)
    {
        if (job == null || layout == null || details == null)
            throw new RenraVik.Core.LayoutException("A job, its layout and production details are required for release review.");
        if (!Enum.IsDefined(mode)) throw new RenraVik.Core.LayoutException("Choose printer output or source artwork release.");
        decisions ??= new ReleaseDecisions();
        var findings = new List<ProductionReleaseFinding>();
        void Add(string code, string message, bool blocks) => findings.Add(new(code, message, blocks));
        var actual = SnapshotPdf(actualOutputBytes, "released PDF");
        var workingSha = job.Sha256; var layoutSha = ProductionPackage.LayoutHash(layout);
        var detailsSha = ProductionPackage.Hash(JsonSerializer.SerializeToUtf8Bytes(details));
        string? preparedSha = null, reportSha = null; bool warnings = false, notChecked = false;
        if (prepared == null) Add("not-prepared", "No prepared delivery with checks exists for this release.", true);
        else
        {
            preparedSha = ProductionPackage.Hash(SnapshotPdf(prepared.Pdf, "prepared PDF"));
            reportSha = ProductionPackage.Hash(CheckReportBytes(prepared));
            if (!SameHash(prepared.SourceChecks.SourceSha256, workingSha))
                Add("source-changed", "The prepared checks belong to a different artwork revision. Prepare the delivery again.", true);
            // Printer output is the imposed sheet set, so its plan must come from these settings.
            if (mode == ProductionReleaseMode.PrinterOutput && ProductionPackage.LayoutHash(prepared.Plan.Settings) != layoutSha)
                Add("layout-changed", "The prepared printer PDF was imposed with different layout settings. Prepare it again.", true);
            if (prepared.HasErrors) Add("check-errors", "Prepared checks report problems: " + string.Join("; ", prepared.Issues.Where(i => i.Outcome == CheckOutcome.Error).Select(i => i.Title).Distinct()) + ".", true);
            warnings = prepared.Issues.Any(i => i.Outcome == CheckOutcome.Warning);
            notChecked = prepared.Issues.Any(i => i.Outcome == CheckOutcome.NotChecked);
            if (warnings) Add("check-warnings", "Prepared checks report warnings" + (decisions.AllowWarnings ? "; the operator accepted them." : ". Review and explicitly accept them before release."), !decisions.AllowWarnings);
            if (notChecked) Add("checks-not-performed", "Some checks were not performed" + (decisions.AllowNotChecked ? "; the operator accepted this." : ". Review and explicitly accept them before release."), !decisions.AllowNotChecked);
        }
        string? proofSha = proofBytes == null ? null : ProductionPackage.Hash(SnapshotPdf(proofBytes, "approval proof"));
        if (details.Approval is { } approval)
        {
            if (!approval.Matches(job, layout)) Add("approval-obsolete", "The recorded approval was given for different artwork or layout. Export a new proof and record approval again.", true);
            if (proofSha == null || !SameHash(approval.ProofSha, proofSha)) Add("approval-proof", "The approval proof is missing or is not the proof that was approved.", true);
        }
        else if (details.ReleasePolicy?.RequireRecordedProofApproval == true)
            Add("approval-required", "This job requires a recorded customer approval of a matching proof before release.", true);
        else Add("no-approval", "No customer approval is recorded; the operator releases on their own review.", false);
        return new(!findings.Any(f => f.Blocks), workingSha, layoutSha, detailsSha, proofSha, preparedSha,
            ProductionPackage.Hash(actual), reportSha, mode, decisions, [.. findings], warnings, notChecked, details.Approval);
    }
}
