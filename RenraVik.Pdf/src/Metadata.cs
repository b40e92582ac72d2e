/*
 * Immutable records carry a metadata check upward: info entries and an XMP summary make up an
 * inspection, and two inspections plus findings and an apply flag make up a preparation, while
 * failures raise a coded layout exception.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public record MetadataInfoProperty(string Name, string Kind, string Value,
    bool Editable, int Characters = 0);

/// <summary>
/// Record equality compares Mirrors and Properties by reference, so two summaries with equal
/// contents are still unequal.
/// </summary>
public record MetadataXmpSummary(bool Present, long Bytes, string Sha256,
    string Status, Dictionary<string, string> Mirrors, string[] Properties);

public record MetadataInspection(MetadataInfoProperty[] Properties,
    MetadataXmpSummary Xmp, MetadataFinding[] Findings);

public record MetadataPreparation(PdfJob Document, MetadataInspection Before,
    MetadataInspection After, MetadataFinding[] Findings, bool CanApply);

public sealed class MetadataException : LayoutException
{
    /// <summary>
    /// The message goes to the LayoutException base, and Code is stored apart from it.
    /// </summary>
    public MetadataException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
