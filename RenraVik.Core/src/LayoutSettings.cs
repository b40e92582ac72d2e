/*
 * An immutable record of renravik layout options that System.Text.Json reads and writes. Every
 * non-nullable property has an initializer default, so a record built with only some properties
 * set, or read from JSON that lacks some properties, keeps those defaults. The optional groups
 * stay null unless given, and `with` expressions produce changed copies.
 */
using System.Text.Json.Serialization;
using SharedPrinting;

namespace RenraVik.Core;

public record LayoutSettings
{
    /// <summary>
    /// Null groups are skipped when writing, so an absent property and a null one read back the
    /// same way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NamedSheetSet? SheetNames { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SheetEdit[]? SheetEdits { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FoldSettings? Fold { get; init; }

    /// <summary>
    /// Each new instance builds its own calibration object unless one is supplied.
    /// </summary>
    public PrinterCalibration Calibration { get; init; } =
        new PrinterCalibration("No correction", "", "", "", null, null, null, false);

    /// <summary>
    /// Properties without an initializer, such as this one, start at their type's default value.
    /// </summary>
    public PressWorkStyle WorkStyle { get; init; }

    public GripperEdge Gripper { get; init; }

    public double GripperMargin { get; init; } = 10;

    public double TurnGap { get; init; } = 8;

    public int BookletAcross { get; init; } = 1;
    public int BookletDown { get; init; } = 1;
    public double BookletGap { get; init; } = 8;

    public SharedPrinting.PrinterImprint Imprint { get; init; } = new() { Placement = "Every page" };

    public double SheetWidth { get; init; } = 420;
    public double SheetHeight { get; init; } = 297;
    public double Left { get; init; } = 10;
    public double Right { get; init; } = 10;
    public double Top { get; init; } = 10;
    public double Bottom { get; init; } = 10;
    public double GutterX { get; init; } = 4;
    public double GutterY { get; init; } = 4;

    public int Rows { get; init; } = 2;
    public int Columns { get; init; } = 2;

    /// <summary>
    /// Without an initializer this starts at 0.
    /// </summary>
    public int Rotation { get; init; }

    public LayoutMode Mode { get; init; }

    public BoxKind Box { get; init; }

    public Scaling Scaling { get; init; }

    public int SelectedPage { get; init; }

    public bool CropMarks { get; init; } = true;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoxMarkSettings? BoxMarks { get; init; }

    public bool RegistrationMarks { get; init; }
    public bool ColourControlBar { get; init; }

    public bool StarTargets { get; init; }

    public bool SheetLabel { get; init; } = true;

    public DuplexMode Duplex { get; init; }

    public bool RepeatAll { get; init; }

    public int SignaturePages { get; init; }

    public double Creep { get; init; }

    public double Bleed { get; init; }

    public bool RightBinding { get; init; }

    public bool IncludeLayoutInfo { get; init; } = true;

    public int AlignX { get; init; } = 1;
    public int AlignY { get; init; } = 1;

    /// <summary>
    /// Starts as an empty array so callers can enumerate it without a null check, unless JSON sets
    /// it to null explicitly.
    /// </summary>
    public ManualItem[] ManualItems { get; init; } = [];
}
