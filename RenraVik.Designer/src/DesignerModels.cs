namespace RenraVik.Designer;

/// <summary>The editable element family.</summary>
public enum DesignerElementKind
{
    /// <summary>Text run.</summary>
    Text,
    /// <summary>Imported image.</summary>
    Image,
    /// <summary>Rectangle.</summary>
    Rectangle
}

/// <summary>Horizontal text alignment.</summary>
public enum DesignerTextAlignment
{
    /// <summary>Left aligned.</summary>
    Left,
    /// <summary>Centred.</summary>
    Center,
    /// <summary>Right aligned.</summary>
    Right
}

/// <summary>Vertical text alignment.</summary>
public enum DesignerTextVerticalAlignment
{
    /// <summary>Top aligned.</summary>
    Top,
    /// <summary>Middle aligned.</summary>
    Middle,
    /// <summary>Bottom aligned.</summary>
    Bottom
}

/// <summary>Image fitting mode.</summary>
public enum DesignerImageFit
{
    /// <summary>Fit entirely inside the element (letterbox).</summary>
    Contain,
    /// <summary>Cover the element, cropping as needed.</summary>
    Cover
}

/// <summary>Directions for changing z-order.</summary>
public enum DesignerLayerMove
{
    /// <summary>Move one step towards the top.</summary>
    Forward,
    /// <summary>Move one step towards the bottom.</summary>
    Backward,
    /// <summary>Move to the very top.</summary>
    Front,
    /// <summary>Move to the very bottom.</summary>
    Back
}

/// <summary>Result of fitting text into an element.</summary>
public sealed record DesignerTextFitResult(
    bool Success,
    bool Changed,
    double OriginalFontSizePt,
    double MinimumFontSizePt,
    double? FontSizePt,
    string Code,
    string Explanation,
    DesignerTextLayout BeforeLayout,
    DesignerTextLayout ProposedLayout);

/// <summary>Result of duplicating only a selected set.</summary>
public sealed record DesignerDuplicateResult(
    string[] CopiedIds,
    double OffsetXMm,
    double OffsetYMm);
