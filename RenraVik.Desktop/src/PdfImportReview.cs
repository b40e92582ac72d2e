/*
 * Holds evidence from a PDF import review. ImportCandidate keeps the original bytes and the parsed
 * working job and builds a plain-text report from them. ImportReceipt records an operator's
 * acceptance, including both hashes and a UTC time. ReviewedImport pairs a candidate with its
 * receipt, and ImportReviewManifest carries the candidate facts without bytes or operator details.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>Deterministic professional import evidence; proof approval is a separate human audit fact.</summary>
internal sealed record ImportCandidate(byte[] Original, string? SourcePath, PdfJob Document, string Method, string[] Findings, bool CustomerProofRequired) {
  /// <summary>
  /// Computed on every access by hashing the whole byte array, giving 64 uppercase hex characters.
  /// </summary>
  internal string OriginalSha => Convert.ToHexString(SHA256.HashData(Original));
  /// <summary>
  /// Each read rehashes the original through OriginalSha. At most 50 pages are listed, so a
  /// 120-page job shows 50 page lines plus the preview note.
  /// </summary>
  internal string Report => $"IMPORT REVIEW - {Path.GetFileName(SourcePath)}\nMethod: {Method}\nOriginal SHA-256: {OriginalSha}\nWorking PDF SHA-256: {Document.Sha256}\n{Document.Pages.Count} pages; {Document.FontResources} font resources; {Document.ImageResources} image resources.\n" +
    string.Join("\n", Document.Pages.Take(50).Select(p => {
      var media = p.Size(BoxKind.Media);
      var trim = p.Size(BoxKind.Trim);
      // Index is zero-based, hence the +1. The "0.###" format drops trailing zeros, so 210.0
      // prints as "210".
      return $"Page {p.Index + 1}: media {media.width:0.###} x {media.height:0.###} mm; trim {trim.width:0.###} x {trim.height:0.###} mm; rotation {p.Rotation}.";
    })) + (Document.Pages.Count > 50 ? "\nFurther page sizes are shown in the preview." : "") + "\n\n" + string.Join("\n\n", Findings) + "\n\nWarnings are advisory. You can open this document without a proof, reviewer name or customer approval.\nThis is an import report, not a complete print preflight or a press-colour proof.";
}

/// <summary>Operator acceptance binds an exact original PDF and its deterministic working copy to the review findings shown to that operator.</summary>
internal sealed record ImportReceipt(string SourceName, string OriginalSha256, string CandidateSha256, string Method, string[] Findings, string Operator, string Customer, string ApprovalReference, string ProofSha256, DateTimeOffset AcceptedUtc);

internal sealed record ReviewedImport(ImportCandidate Candidate, ImportReceipt Receipt);
internal sealed record ImportReviewManifest(int Version, string SourceName, string OriginalSha256, string CandidateSha256, string Method, string[] Findings, bool CustomerProofRequired);
