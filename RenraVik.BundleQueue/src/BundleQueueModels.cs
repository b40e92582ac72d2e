/*
 * Declares immutable records for a polled intake queue's folders and workflow, and for each
 * bundle's tracked status.
 */
namespace RenraVik.BundleQueue;

public sealed record BundleQueueProfile(
    string Name,
    string Input,
    string Output,
    string Attention,
    RenraVik.Workflow.WorkflowProfile Workflow,
    int PollSeconds = 2);

/// <summary>
/// Positional record properties are init-only, so changing a bundle's status means creating a new
/// instance; Attempts starts at zero when omitted.
/// </summary>
public sealed record BundleQueueRecord(
    string Id,
    string BundleName,
    BundleQueueState State,
    string Message,
    string OutputDirectory,
    DateTimeOffset UpdatedUtc,
    string ProfileSha256 = "",
    string ReadySha256 = "",
    int Attempts = 0);
