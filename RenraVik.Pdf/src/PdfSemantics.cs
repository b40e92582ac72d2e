/*
 * Immutable positional records carry an inspection's blocks, per-block role assignments, a titled
 * draft and the prepared document with its before and after inspections.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace RenraVik.Pdf;

public sealed record SemanticInspection(string SourceSha256, string Fingerprint, SemanticBlock[] Blocks, string[] Holds, int PageCount);
/// <summary>
/// Alt, Table, Row and Column default to an empty string and zero when omitted.
/// </summary>
public sealed record SemanticAssignment(string BlockId, SemanticRole Role, string Alt = "", int Table = 0, int Row = 0, int Column = 0);
public sealed record SemanticDraft(string ExpectedFingerprint, string Title, string Language, SemanticAssignment[] Assignments, bool DecorativeRemainder = false);
public sealed record SemanticPreparation(PdfJob Document, SemanticInspection Before, AccessibilityInspection After, string Journal);
