using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Control;

/// <param name="Checks">Declare checks for the job: required fonts and/or expected physical trim. Persisted as the job's declared expectation.</param>
internal record InspectArgs(string JobId, PrintCheckOptions? Checks = null);

/// <param name="Layout">Press geometry: sheet, trim, margins (top/bottom/left/right), gap, count, grid, offset, rotation, bleed. Schemas may leave fields blank when the reference sign is unambiguous; omit the field for the default. Arguments only - nothing is saved.</param>
/// <param name="Paper">Stock size: paper name (e.g. "a3") or dims like "297x420mm". Requires Layout; fit must contain sheet+gap+2*margin per axis. Arguments only - nothing is saved.</param>
/// <param name="Mode">fit = one piece per sheet (transform), tile = repeat on sheet (normalise, then impose).</param>
internal record PlanArgs(string JobId, LayoutSettings? Layout = null, string? Paper = null,
    LayoutMode? Mode = null, bool Marks = true);

/// <param name="JobId">Job folder id.</param>
/// <param name="ExpectedRevision">Revision you last saw. Rejected if the job advanced since.</param>
internal record ConfigureArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
    LayoutSettings Layout);

/// <param name="JobId">Job folder id.</param>
/// <param name="ExpectedRevision">Revision you last saw. Rejected if the job advanced since.</param>
internal record RestoreArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
    int TargetRevision);

/// <param name="ExpectedRevision">Revision you last saw. Rejected if the job advanced since.</param>
/// <param name="Kind">Output kind the inspection targets: "printer" (default; point-prepress blockers for sending to a print shop) or "display" (devices with blockers warned, for phones/web).</param>
/// <param name="Checks">Declare checks at export time: required fonts and/or expected physical trim, merged with the job's declared expectation (an argument with values wins per axis).</param>
/// <param name="AcceptWarnings">When the outcome is warn/strict_warn, export with a durable warning acceptance record.</param>
/// <param name="AcceptNotChecked">When the outcome is not_checked (a required font unresolved/missing, or no sheet box in the file), export after an explicit operator accept-with-reason; the reason is recorded.</param>
/// <param name="AcceptanceReason">Required with accept_not_checked: why the unchecked file is acceptable.</param>
internal record ExportArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
    string Kind = "printer",
    PrintCheckOptions? Checks = null,
    bool AcceptWarnings = false,
    bool AcceptNotChecked = false,
    string AcceptanceReason = "");

/// <param name="JobId">Job folder id.</param>
/// <param name="Stock">Stock profile: sheet form (plate length x web width), net/gross use of width, waste %, price per kg, and grammage (manual or stock catalogue). Carried as sign - nothing is saved.</param>
/// <param name="Costs">Run costs: make-ready plus paper, ink, and machine charges with rates. Carried as sign - nothing is saved.</param>
/// <param name="Equipment">Equipment profile: speed band and maximum coverage. Carried as sign - nothing is saved.</param>
internal record EstimateArgs(string JobId, StockProfile? Stock, RunCosts? Costs,
    EquipmentProfile? Equipment);
