/*
 * Declares the control service's private data shapes: records for retry intents, publication
 * receipts, attention views and navigation preparations, a holder pairing a queue definition with
 * an optional worker, and a memory stream that refuses writes past a byte limit. Only the stream
 * carries behaviour.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.BundleQueue;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    private sealed partial record CapturedSubmission;

    private sealed record RetryIntent(
        int Version,
        string RequestHash,
        string SubmissionId,
        string RecordId,
        int PriorAttempts,
        string Reason,
        DateTimeOffset AtUtc);

    private sealed record PublishedReceipt(
        int Version,
        string SubmissionId,
        string ManifestSha256,
        string ReadySha256);

    private sealed record AttentionView(
        string Code,
        WorkflowFinding[] Findings,
        bool FindingsTruncated,
        string OriginalAction);

    private sealed class ManagedQueue
    {
        public ManagedQueue(QueueDefinition definition) => Definition = definition;
        public QueueDefinition Definition { get; }
        /// <summary>
        /// Null until a worker is assigned; the definition is set once in the constructor.
        /// </summary>
        public BundleQueue.BundleQueue? Worker { get; set; }
    }

    /// <summary>
    /// Every write overload checks the cap before writing, so an over-limit write throws
    /// ControlException with code ICC_LIMIT and status 413 and leaves the buffer unchanged.
    /// </summary>
    private sealed class IccJsonStream(int limit) : MemoryStream
    {
        private void Guard(int count)
        {
            // Measured from Position, and a write ending exactly at the limit passes: with limit
            // 10 at position 8, a 3-byte write reaches 11 and throws, while a 2-byte write
            // succeeds.
            if (Position + count > limit)
            {
                throw new ControlException("ICC_LIMIT", "The complete ICC request, review or response exceeds its documented bound. Reduce the selection; no partial change was saved.", 413);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Guard(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Guard(buffer.Length);
            base.Write(buffer);
        }

        /// <summary>
        /// Counted as a one-byte write, so this overload cannot go past the cap either.
        /// </summary>
        public override void WriteByte(byte value)
        {
            Guard(1);
            base.WriteByte(value);
        }
    }

    /// <summary>
    /// Holds the job and its navigation inspection both before and after the change, with the
    /// selected indices and a fingerprint; CanApply and Losses are carried alongside.
    /// </summary>
    private sealed record LinkPreparation(
        PdfJob Source,
        PdfJob Result,
        NavigationInspection Before,
        NavigationInspection After,
        int[] Selected,
        string Fingerprint,
        bool CanApply,
        NavigationIssue []Losses);
    /// <summary>
    /// Keeps the source and converted jobs with their before and after inspections, so that Losses
    /// and CanApply always refer to one conversion and its Fingerprint.
    /// </summary>
    private sealed partial record OfficeNavigationPreparation(
        PdfJob Source,
        PdfJob Result,
        NavigationInspection Before,
        NavigationInspection After,
        string Fingerprint,
        bool CanApply,
        NavigationIssue[] Losses);
}
