/*
 * Positional records that carry font-recovery data between steps, with no logic or validation of
 * their own.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Record equality compares the Pages array by reference, not by its contents.
/// </summary>
public record MissingFont(string Id, string Name, int[] Pages, bool Supported, string Explanation);
public record FontReplacement(string Id, string FontPath);
public record FontRecoveryResult(PdfJob Document, string[] Changes);
