/*
 * Immutable records describe the fold geometry of a sheet: panel regions belong to fold units, and
 * fold units make up the whole geometry. FoldTemplate bundles settings, definition, both panel
 * faces and one list of fold lines. Its size comes from the settings' flat width and height. Its
 * convention and instructions are forwarded from the definition. The outside face has no stored
 * lines of its own; they are derived from the inside lines on each access.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenraVik.Core
{
    /// <summary>
    /// One panel region of a fold unit: the placement slot it seats, its bounds
    /// in sheet inches, and which bleed edges (if any) the panel must reach.
    /// </summary>
    public sealed record FoldPanelRegion(int PlacementSlot, FoldRectangle Bounds, bool BleedLeft, bool BleedTop, bool BleedRight, bool BleedBottom);

    /// <summary>
    /// One fold unit of a form: the product it belongs to, the face it sits on,
    /// its trim rectangle, its fold lines and its panel regions.
    /// </summary>
    public sealed record FoldUnit(
        int FormNumber,
        int UnitNumber,
        int ProductNumber,
        string Face,
        FoldRectangle Trim,
        System.Collections.Generic.IReadOnlyList<FoldLine> Lines,
        System.Collections.Generic.IReadOnlyList<FoldPanelRegion> Panels);

    /// <summary>The complete fold geometry: every fold unit on the sheet.</summary>
    public sealed record FoldGeometry(System.Collections.Generic.IReadOnlyList<FoldUnit> Units);

    /// <summary>
    /// Resolves one sheet-panel's row of a FoldReader template into the physical
    /// fold template that imposition consumes.  Every value is in inches and laid
    /// on the un-rotated sheet (bottom-left origin, +Y up).
    /// </summary>
    public sealed record FoldTemplate(
        FoldSettings Settings,
        FoldDefinition Definition,
        System.Collections.Generic.IReadOnlyList<FoldPanel> Outside,
        System.Collections.Generic.IReadOnlyList<FoldPanel> Inside,
        System.Collections.Generic.IReadOnlyList<FoldLine> Lines)
    {
        /// <summary>Sheet width in inches.</summary>
        public double Width => Settings.FlatWidth;
        /// <summary>Sheet height in inches.</summary>
        public double Height => Settings.FlatHeight;

        /// <summary>
        /// Forwarded on every read, so this always matches the definition the template was built
        /// with.
        /// </summary>
        public string Convention => Definition.Convention;
        public System.Collections.Generic.IReadOnlyList<string> Instructions => Definition.Instructions;

        /// <summary>
        /// Returns the stored list unchanged. OutsideLines builds a new mirrored array from this
        /// same list on every access, replacing each X with Width minus X and leaving Y values
        /// alone. For example, with Width 11 an inside line at X 3.5 becomes X 7.5 on the outside.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FoldLine> InsideLines => Lines;

        /// <summary>Outside-face fold lines: the fold lines mirrored horizontally
        /// across the sheet width.</summary>
        public System.Collections.Generic.IReadOnlyList<FoldLine> OutsideLines
            => System.Array.AsReadOnly(Lines.Select(l => l with
            {
                X1 = Width - l.X1,
                X2 = Width - l.X2
            }).ToArray());
    }
}
