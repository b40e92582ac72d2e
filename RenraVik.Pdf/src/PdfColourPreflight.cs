/*
 * Result types for a per-page colour check: each page carries a verdict, paint and operator
 * counts, and evidence items with a code, location, detail and occurrence count. The report adds
 * the source's SHA-256, byte length, scope and cost policy.
 */
using RenraVik.Core;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RenraVik.Pdf;

public enum PdfColourVerdict { MonochromeSafe, ColourPresent, RequiresReview, Encrypted, ObjectStreams, MonoCandidate = MonochromeSafe, MonochromeCandidate = MonochromeSafe, ColourDetected = ColourPresent, NeedsReview = RequiresReview, ManualReviewRequired = RequiresReview }

public sealed record PdfColourEvidence(string Code, string Location, string Detail, int Occurrences);

public sealed record PdfPageColour(
    int Page,
    PdfColourVerdict Verdict,
    bool HasColourEvidence,
    bool SuggestColourCharge,
    int MonoPaints,
    int ColourPaints,
    int NeutralRgbPaints,
    int UnresolvedPaints,
    int ImagePaints,
    int Operators,
    PdfColourEvidence[] Evidence);

public sealed record PdfColourReport(
    string SourceSha256,
    long SourceBytes,
    PdfPageColour[] Pages,
    string Scope,
    string CostPolicy);
