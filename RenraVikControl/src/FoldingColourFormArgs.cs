/*
 * Positional records bundling each command's arguments; every form step after the state lookup
 * carries the job identifier and a long database revision, and review and commit share a draft
 * identifier.
 */
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Workflow;
using RenraVik.Intake;
using RenraVik.Designer;
using RenraVik.Pdf;

namespace RenraVik.Control;
record FoldingTemplateArgs(FoldSettings Settings);
record ColourInspectArgs(string JobId, bool OutputForms = false);
record FormStateArgs(string JobId);
record FormTemplateArgs(string JobId, long DatabaseRevision, CaptureTemplate Template);
record FormManualArgs(string JobId, long DatabaseRevision, string TemplateHash, string Reference);
/// <summary>
/// Carries an int expected revision beside the long database revision; language defaults to
/// "en-US".
/// </summary>
record FormOcrArgs(string JobId, int ExpectedRevision, long DatabaseRevision, string TemplateHash, string Language = "en-US");
record FormReviewArgs(string JobId, long DatabaseRevision, string DraftId, Dictionary<string, string> Values, bool Reviewed);
record FormCommitArgs(string JobId, long DatabaseRevision, string DraftId);
