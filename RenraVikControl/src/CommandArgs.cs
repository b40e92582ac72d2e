/*
 * Immutable positional records holding command arguments for page edits and automation queues;
 * they compare by value.
 */
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.Control;

/// <summary>
/// Unlike PageApplyArgs, the revision is optional and no idempotency key is taken.
/// </summary>
internal record PagePreviewArgs(string JobId, PageOperation[] Operations, int? ExpectedRevision = null, PrintCheckOptions Checks = null);
internal record PageApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, PageOperation[] Operations, PrintCheckOptions Checks = null);
/// <summary>
/// PollSeconds defaults to 2 when omitted.
/// </summary>
internal record AutomationCreateArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string Name, ProductionDetails Production, PrintCheckOptions Checks, WorkflowPolicy Policy, int PollSeconds = 2);
internal record AutomationQueueArgs(string QueueId);
internal record AutomationSubmissionArgs(string QueueId, string SubmissionId);
internal record AutomationSubmitArgs(string QueueId, string JobId, int ExpectedRevision, string IdempotencyKey);
