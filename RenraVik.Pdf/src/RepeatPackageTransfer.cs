/*
 * Verifies a complete repeat package received as bytes (a shared or downloaded copy). The bytes
 * go through ProductionPackage.Open, which checks every entry, size and checksum, and the opened
 * package is summarised with the hashes a later check-in or inspection compares.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Turns a received package copy into an opened package plus the hashes and counts later checks
/// compare.
/// </summary>
public static class RepeatPackageTransfer
{
    public static VerifiedRepeatPackage Inspect(byte[] bytes)
    {
        // Open reads a zip file by path, so the bytes are written to a private temporary copy first.
        var path = Path.Combine(Path.GetTempPath(), "RenraVik-package-" + Guid.NewGuid().ToString("N") + ".renravikpack");
        // Declared outside the try so both stay assigned after the finally has deleted the
        // temporary file; any failure still deletes it and the exception propagates.
        OpenPackage package; byte[] manifestBytes;
        try
        {
            File.WriteAllBytes(path, bytes);
            package = ProductionPackage.Open(path);
            // The manifest entry is read again as stored, so its hash covers the exact bytes in
            // the package rather than a re-serialisation. The using declarations end with the try
            // block, so the zip is closed before the finally deletes the file.
            using var zip = ZipFile.OpenRead(path); using var manifest = zip.GetEntry("manifest.json")!.Open(); using var copy = new MemoryStream();
            manifest.CopyTo(copy); manifestBytes = copy.ToArray();
        }
        finally { File.Delete(path); }
        var (job, details, approval) = (package.Manifest.Job, package.Manifest.Details, package.Manifest.Details.Approval);
        // Details and commands are hashed through their JSON serialisation, so these hashes follow
        // the serialized form of each value.
        string Hash(object value) => ProductionPackage.Hash(JsonSerializer.SerializeToUtf8Bytes(value));
        // File and manifest hashes are lowercase hex SHA-256 of the raw bytes; the sheet count
        // comes from imposing the working pages with the job's own layout, and original and proof
        // hashes are null when absent.
        var summary = new RepeatPackageSummary(
            Convert.ToHexStringLower(SHA256.HashData(bytes)), Convert.ToHexStringLower(SHA256.HashData(manifestBytes)), bytes.Length,
            package.Manifest.Assets.Sum(a => a.Bytes), package.Working.Sha256, ProductionPackage.LayoutHash(job.Layout), Hash(details), Hash(job.Commands),
            package.Original?.Sha256!, package.ApprovedProof is { } proof ? ProductionPackage.Hash(proof) : null!,
            package.Working.Pages.Count, Imposer.Create(package.Working.Pages, job.Layout).Sheets.Count, package.Manifest.Assets.Length, job.Commands.Length,
            details.JobNumber, details.Customer, approval is not null,
            approval is null ? "No approval recorded." : $"Recorded by {approval.ApprovedBy} on {approval.ApprovedUtc:yyyy-MM-dd HH:mm} UTC, reference {approval.Reference}, for this exact artwork, layout and proof. Operator-supplied; not authenticated customer identity.",
            [
                "PRIVATE complete repeat package: working and original artwork, production records, proof, approval and recipe assets travel with it.",
                "Recorded recipe steps are retained, not executed; repeat output needs a fresh review of the opened job.",
            ])
        {
            // Sizes print with up to two decimals; quantity appears only when costs exist, and the
            // delivery and operator lines only when they are non-empty.
            ProductionDescription = $"{job.Layout.Mode} layout · {job.Layout.SheetWidth:0.##} × {job.Layout.SheetHeight:0.##} mm sheet · {job.Layout.Columns} × {job.Layout.Rows}"
                + (details.Costs is { } costs ? $" · quantity {costs.Quantity}" : "")
                + (!string.IsNullOrEmpty(details.DeliveryInstructions) ? "\nDelivery: " + details.DeliveryInstructions : "")
                + (!string.IsNullOrEmpty(details.OperatorInstructions) ? "\nOperator: " + details.OperatorInstructions : ""),
        };
        return new(package, summary);
    }
}
