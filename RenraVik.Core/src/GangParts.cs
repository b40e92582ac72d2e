/*
 * Holds the settings for a numbered NCR gang run as two records whose properties are set only at
 * initialisation. GangNumbering turns a book's sequential index into its serial, Start plus
 * Increment times the index. Text pads that serial with zeros to Digits and wraps it in Prefix and
 * Suffix, so Start 1, Increment 1, index 4, Digits 6 and prefix "No. " print "No. 000005". GangNcr
 * keeps Colours, Labels, PartArtwork and FeedOrder as per-part arrays indexed in printing order,
 * and their defaults all have three entries to match the three default colours. Parts is always
 * Colours.Length and is left out of JSON serialization. PartName checks index 0 before the last
 * index, so a single-part form is "Top", three parts give Top, Middle, Bottom and four give Top,
 * Middle 1, Middle 2, Bottom.
 */
namespace RenraVik.Core;

/// <summary>Incremental running numbers for overlapping gang sections.</summary>
public record GangNumbering
{
    /// <summary>When false, no running numbers are printed and none of the other fields
    /// matter. Default false.</summary>
    public bool Enabled { get; init; }

    /// <summary>Numbering sequence name (a plugin may provide its own styles).</summary>
    public string Sequence { get; init; } = "";

    /// <summary>First number of the run.</summary>
    public long Start { get; init; } = 1;

    /// <summary>Step between consecutive serials. Default 1.</summary>
    public int Increment { get; init; } = 1;

    /// <summary>Zero-pad to this many digits (omitted when 0; default 6).</summary>
    public int Digits { get; init; } = 6;

    /// <summary>Text before each number.</summary>
    public string Prefix { get; init; } = "";

    /// <summary>Text after each number.</summary>
    public string Suffix { get; init; } = "";

    /// <summary>Number position within a card.</summary>
    public double X { get; init; } = 8;
    /// <summary>
    /// Y pairs with X above it, and both default to 8, so the running number sits at the same
    /// offset on every card unless changed.
    /// </summary>
    public double Y { get; init; } = 8;

    /// <summary>Stub counter position within a card.</summary>
    public double StubX { get; init; } = -1;
    /// <summary>
    /// StubY defaults to 8 like Y, while StubX has its own default of -1.
    /// </summary>
    public double StubY { get; init; } = 8;

    /// <summary>Printed number point size (default 10).</summary>
    public int FontSize { get; init; } = 10;

    /// <summary>Default false.</summary>
    public bool Offline { get; init; }

    /// <summary>Sequential serial for the book with sequential index `logical`.</summary>
    public long Value(int logical)
    {
        // Increment is widened to long before multiplying, so the product is computed in 64 bits.
        // Checked makes an overflow throw OverflowException instead of wrapping to a wrong serial.
        // With Start 100 and Increment 5, index 3 gives 115.
        checked { return Start + (long)Increment * logical; }
    }

    /// <summary>Text printed for the book with sequential index `logical`.</summary>
    public string Text(int logical)
        => Prefix + Value(logical).ToString("D" + Digits, System.Globalization.CultureInfo.InvariantCulture) + Suffix;
}

/// <summary>Run options for the generic numbered gang (NCR) imposition.</summary>
public record GangNcr
{
    /// <summary>Repeating part description, e.g. "Sets" (defaults Sets/50).</summary>
    public string Format { get; init; } = "Sets";

    /// <summary>Sets per book — the static book count.</summary>
    public int SetsPerBook { get; init; } = 50;

    /// <summary>One stock colour per body part, in printing order (index 0 = top, last =
    /// bottom).</summary>
    public string[] Colours { get; init; } = { "White", "Yellow", "Pink" };

    /// <summary>Visible label per body part, in parts lockstep (label i labels Colours[i]).</summary>
    public string[] Labels { get; init; } = { "Customer copy", "Office copy", "Book copy" };

    /// <summary>Optional per-part artwork, one entry per part in parts lockstep, or null
    /// for no artwork.</summary>
    public GangAsset?[]? PartArtwork { get; init; } = new GangAsset?[3];

    /// <summary>Feed order as printing-order indices (0 = top); the first entry is fed
    /// first. Default top-down.</summary>
    public int[] FeedOrder { get; init; } = { 0, 1, 2 };

    /// <summary>When true, the last-printed part must end up on top of the finished stack.</summary>
    public bool LastPrintedOnTop { get; init; }

    /// <summary>Whether the digital stock preparation has been confirmed by the operator.</summary>
    public bool DigitalStockConfirmed { get; init; }

    /// <summary>Clamp setup text.</summary>
    public string ClampSetup { get; init; } = "";

    /// <summary>Cover stock. null = none.</summary>
    public GangAsset? Cover { get; init; }

    /// <summary>Backing. null = none.</summary>
    public GangAsset? Backing { get; init; }

    /// <summary>Card stock thickness label (e.g. "16pt").</summary>
    public string CardStock { get; init; } = "";

    /// <summary>Cross-card label position within each card (defaults X=8, Y=15).</summary>
    public double LabelX { get; init; } = 8;

    /// <summary>
    /// LabelY pairs with LabelX, so the default cross-card label sits at (8, 15), which is 7
    /// greater in Y than the default running number at (8, 8).
    /// </summary>
    public double LabelY { get; init; } = 15;

    /// <summary>Number of body parts (one per colour).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Parts => Colours.Length;

    /// <summary>Display name for a printing-order part index.</summary>
    public string PartName(int index)
        => index == 0 ? "Top" : index == Parts - 1 ? "Bottom" : Parts == 3 ? "Middle" : "Middle " + index;
}
