/*
 * Declares immutable records: a journal entry for one accepted package transfer's committed
 * result, and typed handler arguments that the args bundle stores as JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.Control;

/// <summary>The committed output of one accepted package transfer.</summary>
internal record PackageTransferJournal(
    string Schema,
    string JobId,
    int InputRevision,
    int Revision,
    string PackageArtifactId,
    RepeatPackageSummary Summary,
    string ReviewFingerprint,
    string SourceArtifactId,
    string ActiveDesignArtifactId,
    string Notice);

// POST argument records. Each is a typed handler argument; the args bundle stores them as JSON.
internal record EmptyArgs();
internal record JobArgs(string JobId);
internal record RevisionArgs(string JobId, int Revision);
/// <summary>
/// Layout and Note are optional; when left out, Layout stays null and Note is an empty string.
/// </summary>
internal record CheckinArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string Name, string PdfBase64,
    RenraVik.Core.LayoutSettings? Layout = null, string Note = "");
/// <summary>
/// Pages defaults to the string "all" when no page selection is given.
/// </summary>
internal record UploadedPdf(string Name, string DataBase64, string Pages = "all");
internal record ImportArgs(string IdempotencyKey, UploadedPdf[] Inputs, string Title = "Assembled document");
