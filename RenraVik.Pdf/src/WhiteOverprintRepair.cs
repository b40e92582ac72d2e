/*
 * Records with no behavior: a result holds before and after reviews of one shape, each embedding
 * its request.
 */
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace RenraVik.Pdf;

/// <summary>
/// Record equality compares Pages by reference, so equal page lists in separate arrays are unequal.
/// </summary>
public sealed record WhiteOverprintRepairRequest(int[] Pages);

public sealed record WhiteOverprintRepairFinding(
    int Page,
    string Location,
    string Code,
    string Message,
    bool Fixable,
    bool BlocksPage = false);

/// <summary>
/// HeldPages and Findings are likewise compared by reference.
/// </summary>
public sealed record WhiteOverprintRepairReview(
    string SourceSha256,
    WhiteOverprintRepairRequest Request,
    string ReviewFingerprint,
    int EligiblePaints,
    int[] HeldPages,
    WhiteOverprintRepairFinding[] Findings,
    string Scope);

public sealed record WhiteOverprintRepairResult(
    PdfJob Job,
    WhiteOverprintRepairReview Before,
    WhiteOverprintRepairReview After,
    int ChangedPaints,
    string Journal);
