using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Metadata finding identified by a language independent code; blocking findings are marked by
/// <see cref="MetadataFinding.Blocking" />.
/// </summary>
public record MetadataFinding(
    string Code, string Detail, bool Blocking = false, string? Property = null);

/// <summary>
/// Metadata changes to apply: document information fields, custom entries and entries to remove.
/// </summary>
public record MetadataPatch(
    string? Title = null, string? Author = null, string? Subject = null, string? Keywords = null,
    Dictionary<string, string>? Custom = null, string[]? Remove = null);
