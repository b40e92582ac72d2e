/*
 * Holds the editable model of an artwork: a document owns its pages and a document-level list of
 * text styles, and each page owns a flat list of elements. One element class carries both text and
 * image settings side by side, and its Kind tells which apply. A text style repeats the element's
 * typography and padding fields with the same defaults. The positional records at the end are
 * immutable values for templates, frame rectangles and computed image placement.
 */
using System;
using System.Collections.Generic;

namespace RenraVik.Designer;

public sealed class DesignerDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string Title { get; set; } = "Untitled artwork";
    public string Author { get; set; } = "";
    /// <summary>
    /// Both lists start empty, so a new document can be enumerated without null checks.
    /// </summary>
    public List<DesignerPage> Pages { get; set; } = new();
    public List<DesignerTextStyle> TextStyles { get; set; } = new();
}

/// <summary>
/// Because this is a record, a `with` copy keeps the same Id, since initialisers do not rerun, so a
/// duplicated style needs a new Id assigned explicitly.
/// </summary>
public sealed record DesignerTextStyle
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and each construction gets a fresh
    /// value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Text style";
    public string FontFamily { get; set; } = "Noto Sans";
    public double FontSizePt { get; set; } = 12.0;
    public string Color { get; set; } = "#173546";
    public double LineSpacing { get; set; } = 1.35;
    public DesignerTextAlignment Alignment { get; set; } = DesignerTextAlignment.Left;
    public DesignerTextVerticalAlignment VerticalAlignment { get; set; } = DesignerTextVerticalAlignment.Top;
    public double PaddingLeftMm { get; set; } = 0.0;
    public double PaddingRightMm { get; set; } = 0.0;
    public double PaddingTopMm { get; set; } = 0.0;
    public double PaddingBottomMm { get; set; } = 0.0;
    public double ParagraphSpaceAfterMm { get; set; } = 0.0;
}

public sealed class DesignerPage
{
    public string Name { get; set; } = "Page";
    public double WidthMm { get; set; } = 148.0;
    public double HeightMm { get; set; } = 210.0;
    public double BleedMm { get; set; } = 3.0;
    public List<DesignerElement> Elements { get; set; } = new();
}

public sealed class DesignerElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Text";
    /// <summary>
    /// With no initialiser, Kind takes the enum's zero value on a new element.
    /// </summary>
    public DesignerElementKind Kind { get; set; }
    public double XMm { get; set; } = 12.0;
    public double YMm { get; set; } = 12.0;
    public double WidthMm { get; set; } = 124.0;
    public double HeightMm { get; set; } = 30.0;
    public int RotationDegrees { get; set; } = 0;
    /// <summary>
    /// Text fields keep their defaults even on image elements, and image fields stay empty on text
    /// elements.
    /// </summary>
    public string Text { get; set; } = "Edit this text";
    public string FontFamily { get; set; } = "Noto Sans";
    public double FontSizePt { get; set; } = 12.0;
    public double LineSpacing { get; set; } = 1.35;
    public string Color { get; set; } = "#173546";
    public DesignerTextAlignment Alignment { get; set; } = DesignerTextAlignment.Left;
    public DesignerTextVerticalAlignment VerticalAlignment { get; set; } = DesignerTextVerticalAlignment.Top;
    public double PaddingLeftMm { get; set; } = 0.0;
    public double PaddingRightMm { get; set; } = 0.0;
    public double PaddingTopMm { get; set; } = 0.0;
    public double PaddingBottomMm { get; set; } = 0.0;
    public double ParagraphSpaceAfterMm { get; set; } = 0.0;
    public string ImageName { get; set; } = "";
    public byte[]? ImageBytes { get; set; }
    public DesignerImageFit ImageFit { get; set; } = DesignerImageFit.Cover;
    /// <summary>
    /// Both position percentages default to 50.
    /// </summary>
    public double ImagePositionXPercent { get; set; } = 50.0;
    public double ImagePositionYPercent { get; set; } = 50.0;

    public override string ToString() => $"{Name} · {Kind}";
}

public sealed record DesignerTemplate(string Id, string Name, string Description);

public sealed record DesignerFrameRect(double XMm, double YMm, double WidthMm, double HeightMm);

/// <summary>
/// Positional record, so instances are immutable and compare by value.
/// </summary>
public sealed record DesignerImageLayout(
    double LeftMm,
    double TopMm,
    double WidthMm,
    double HeightMm,
    double SourceXPercent,
    double SourceYPercent,
    double VisibleWidthPercent,
    double VisibleHeightPercent,
    double EffectiveDpi);
