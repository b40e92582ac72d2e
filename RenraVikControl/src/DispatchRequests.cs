// DispatchRequests.cs — the request shapes behind RenraVik's lifecycle
// commands, shared between the host that executes them and the tools (and
// the embedded application surface) that build them.
//
// These are the actual "engine" types: not display-shaped summaries. The
// workflow request carries the envelope (which job, the expected revision,
// an idempotency key) the driving layer needs to apply optimistic
// concurrency and idempotency before anything durable changes.

using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

/// <summary>
/// Names a dispatch every lifecycle request addresses.
/// </summary>
internal record DispatchArgs(string DispatchId);

/// <summary>
/// A human ACCEPT/DECLINE on a branch. <c>Target</c> is mandatory rather than
/// defaulted for the same reason as <see cref="WorkflowArgs.Production"/>:
/// silently defaulting an accept decision would be a placeholder wearing its
/// result.
/// </summary>
internal record AdvanceArgs(
    string DispatchId,
    DispatchState Target,
    string Note = "");

/// <summary>
/// Reconciliation decision over a correction draft — the act of deciding,
/// never the generation of a draft.
/// </summary>
internal record ReconcileArgs(
    string DispatchId,
    ReconciliationDecision Decision,
    string Note);

/// <summary>Stops a dispatch after a rejected decision.</summary>
internal record CancelArgs(
    string DispatchId,
    string Reason);

/// <summary>
/// The arguments for running the workflow.
/// </summary>
/// <param name="JobId">
/// The job the operation targets.
/// </param>
/// <param name="ExpectedRevision">
/// Optimistic concurrency: the latest linked definition must still be at this
/// revision when running commits, or the operation reports a Conflict instead
/// of compiling.
/// </param>
/// <param name="IdempotencyKey">
/// Identifies one logical workflow operation, so a retried automation request
/// (a scheduled job, a dropped connection) cannot submit the same work
/// twice.
/// </param>
/// <param name="Production">
/// Mandatory, never defaulted: the production specification the odd-page
/// decision evaluates against and the handoff manifest travels with. Silently
/// defaulting it would be a placeholder wearing its result, and which page
/// can duplex — odd, even — is a decision with no safe supplier-neutral
/// default.
/// </param>
/// <param name="Policy">
/// The operator profile's auto-decide policy. Null defaults.
/// </param>
/// <param name="Checks">
/// Preflight check options. Null defaults.
/// </param>
internal record WorkflowArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    ProductionDetails Production,
    WorkflowPolicy? Policy = null,
    PrintCheckOptions? Checks = null);

/// <summary>
/// Per-edge inset distances in millimetres.
/// </summary>
internal record PageEdgeInsets(
    double LeftMm = 0,
    double TopMm = 0,
    double RightMm = 0,
    double BottomMm = 0);

/// <summary>
/// Options for resizing pages to a percent of their size; when
/// <see cref="ScaleArtwork"/> is set the content scales to match.
/// </summary>
internal record PageResizeOptions(double Percent, bool ScaleArtwork = true);

/// <summary>
/// Per-page content shift distances in millimetres (positive Right and Down).
/// </summary>
internal record PageShiftOptions(double RightMm = 0, double DownMm = 0);
