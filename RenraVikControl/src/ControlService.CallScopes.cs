/*
 * Prepares the stored results of a two-job PDF comparison, checks page-tool requests and
 * repeat-package matches, and packs a completed automated production run into one ZIP job file.
 * Comparison preparation reads both sources and builds a review. It then writes each report, image
 * and temporary export as a job file through one shared helper, and finally records an index
 * pointing at those files. Collection first confirms that the queue record is completed and that
 * the manifest, profile and intake PDF still match the submission. It then copies every output
 * file, the ready marker and the captured sources into an in-memory ZIP, with a running total
 * enforcing the size limit. The ZIP becomes a job file only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using DesktopInterchange;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Carries one pdf.comparison.prepare call's service, arguments, token and committed job into
    /// the store's edit callback and the review lookup.
    /// </summary>
    private sealed partial class ComparisonPrepareScope
    {
        public ControlService service;
        public ComparisonPrepareArgs a;
        public CancellationToken token;
        public SuiteJob job;

        /// <summary>
        /// Compares the edited job's source with the right-hand job's source, checking the right
        /// job's expected revision before its source is read. When no explicit pairs are given,
        /// pairs come from DocumentComparison.IndexPairs. The asynchronous Prepare call is waited
        /// on synchronously, so this method blocks until the review is built.
        /// </summary>
        internal void PrepareComparison(JobEdit edit)
        {
            PdfJob left = service.Source(edit.Job);
            SuiteJob rightJob = service.store.Get(a.RightJobId);
            ControlService.Expected(rightJob, a.RightExpectedRevision);
            PdfJob right = service.Source(rightJob);
            DocumentComparison.Pair[] pairs = a.Pairs ?? DocumentComparison.IndexPairs(left, right);
            DocumentComparison.Review review = DocumentComparisonWorker.Prepare(left, right, a.Settings, pairs, token, null).GetAwaiter().GetResult();
            var files = new List<ComparisonArtifact>();
            AddComparisonFile(edit, files, "comparison-report.html", "text/html", Encoding.UTF8.GetBytes(DocumentComparisonReports.Html(review)));
            AddComparisonFile(edit, files, "comparison-summary.json", "application/json", JsonSerializer.SerializeToUtf8Bytes(DocumentComparisonReports.Describe(review), ControlJson.Options));
            foreach (DocumentComparison.PageResult page in review.Pages)
            {
                // Only pages with a visual difference get a PNG, and D2 pads the order, so page 3
                // becomes difference-03.png.
                if (page.Visual is { } visual)
                {
                    AddComparisonFile(edit, files, $"difference-{page.Order:D2}.png", "image/png", DocumentComparisonReports.Png(visual));
                }
            }
            // The save and table writers take file paths, so exports go to a fresh GUID-named temp
            // folder and are then read back as bytes.
            string directory = Path.Combine(Path.GetTempPath(), "RenraVik-Comparison-" + Guid.NewGuid().ToString("N"));
            string[] exports = ["editable.pdfcomparison", "page-pairs.csv", "page-pairs.xlsx", "comparison-summary.csv", "comparison-summary.xlsx"];
            Directory.CreateDirectory(directory);
            try
            {
                DocumentComparison.Save(Path.Combine(directory, "editable.pdfcomparison"), left, right, a.Settings, pairs, token);
                Tabular.WriteCsv(Path.Combine(directory, "page-pairs.csv"), DocumentComparison.PairTable(pairs), false, token, null);
                Tabular.WriteXlsx(Path.Combine(directory, "page-pairs.xlsx"), DocumentComparison.PairTable(pairs), token, null);
                DocumentComparisonReports.Export(Path.Combine(directory, "comparison-summary.csv"), review, token);
                DocumentComparisonReports.Export(Path.Combine(directory, "comparison-summary.xlsx"), review, token);
                // The media type comes from the name suffix: .csv gives text/csv and .xlsx gives
                // the spreadsheet type. Anything else, here only editable.pdfcomparison, is stored
                // as application/zip.
                foreach (string name in exports)
                {
                    AddComparisonFile(edit, files, name, name.EndsWith("csv") ? "text/csv" : name.EndsWith("xlsx") ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/zip", File.ReadAllBytes(Path.Combine(directory, name)));
                }
            }
            finally
            {
                // Cleanup runs even when an export or a cancellation throws, and it deletes only
                // the listed export names. The folder itself is removed only when nothing else is
                // left in it.
                foreach (string name in exports)
                {
                    string path = Path.Combine(directory, name);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            // The stored review ties the summary to both jobs' source artifact ids and PDF SHA-256
            // values, and to every file added above in the order it was added.
            var stored = new ComparisonStored(1, edit.Job.Id, DocumentComparisonReports.Describe(review), [new ComparisonSource(edit.Job.Id, edit.Job.SourceArtifactId, left.Sha256), new ComparisonSource(rightJob.Id, rightJob.SourceArtifactId, right.Sha256)], files.ToArray());
            edit.Add("comparison-review.json", "comparison-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(stored, ControlJson.Options));
            edit.Explain("Text and sampled pixel results retained separately. Red marks changed raster pixels; thresholds and extraction gaps remain visible. Original PDFs unchanged; no automatic external action.");
        }

        /// <summary>
        /// Cancellation is checked before each add, so a cancelled run stops between files. Each
        /// file gets the role comparison-file, and its id, name, hash and size are copied into the
        /// list for the review index.
        /// </summary>
        internal void AddComparisonFile(JobEdit edit, List<ComparisonArtifact> files, string name, string media, byte[] bytes)
        {
            token.ThrowIfCancellationRequested();
            SuiteArtifact artifact = edit.Add(name, "comparison-file", media, bytes);
            files.Add(new ComparisonArtifact(artifact.Id, artifact.Name, artifact.Sha256, artifact.Bytes));
        }

        /// <summary>
        /// True only for a comparison-review index created in the job's current revision; reviews
        /// from older revisions and the individual comparison files do not match.
        /// </summary>
        internal bool IsComparisonReview(SuiteArtifact artifact)
        {
            return artifact.CreatedInRevision == job.Revision && artifact.Role == "comparison-review";
        }
    }

    /// <summary>
    /// Builds a warning for one page operation, titled with the operation kind plus "needs review",
    /// grouped under Page operations, with no page number and an empty last field.
    /// </summary>
    private sealed class PageOperationFindingScope
    {
        public PageOperation op;

        internal PageToolFinding NeedsReview(string warning)
        {
            return new PageToolFinding("Warning", op.Kind.ToString() + " needs review", warning, "Page operations", default(int?), "");
        }
    }

    private sealed class PageOperationParameterScope
    {
        public string[] allowed;

        public PageOperation op;

        /// <summary>
        /// A parameter is unexposed only when it is set to true and its key is missing from
        /// allowed; false values pass even when the key is unlisted.
        /// </summary>
        internal bool IsUnexposed(KeyValuePair<string, bool> parameter)
        {
            return parameter.Value && !allowed.Contains(parameter.Key);
        }

        /// <summary>
        /// Accepts a pages value of "all" in any case and with surrounding spaces, such as " ALL ".
        /// Any other range throws ArgumentException naming the operation kind.
        /// </summary>
        internal void RequireWholeDocument()
        {
            if (!string.Equals(op.Pages.Trim(), "all", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(op.Kind.ToString() + " uses the whole document; set pages to all and use its dedicated order/position field.");
            }
        }
    }

    /// <summary>
    /// Holds the shared inputs for the predicates used while inspecting a repeat-package artifact.
    /// </summary>
    private sealed class PackageInspectScope
    {
        public PackageInspectArgs args;
        public SuiteArtifact artifact;
        public ControlService service;
        public VerifiedRepeatPackage verified;

        internal bool IsRequestedArtifact(SuiteArtifact candidate)
        {
            return candidate.Id == args.ArtifactId;
        }

        /// <summary>
        /// A transfer journal belongs to the package only when it was created in the same revision
        /// as the package artifact.
        /// </summary>
        internal bool IsTransferJournal(SuiteArtifact candidate)
        {
            return candidate.Role == "package-transfer-journal" && candidate.CreatedInRevision == artifact.CreatedInRevision;
        }

        /// <summary>
        /// A job matches only when its source PDF hash equals the package's working hash and it has
        /// a layout whose hash equals the package's layout hash. A job without a layout never
        /// matches.
        /// </summary>
        internal bool MatchesVerifiedPackage(SuiteJob value)
        {
            return service.Source(value).Sha256 == verified.Summary.WorkingSha256 && value.Layout != null && ProductionPackage.LayoutHash(value.Layout) == verified.Summary.LayoutSha256;
        }
    }

    private sealed class AutomationCollectScope
    {
        public ControlService service;
        public ManagedQueue queue;
        public CapturedSubmission submission;
        public AutomationCollectArgs args;
        public CancellationToken token;

        internal void CollectBundle(JobEdit edit)
        {
            // Only the first record returned for the submission is checked, and it must be
            // Completed; otherwise a 409 is thrown.
            BundleQueueRecord record = service.Records(queue, submission.Id).FirstOrDefault();
            if (record is null || record.State != BundleQueueState.Completed)
            {
                throw new ControlException("OUTPUT_NOT_READY", "No completed output is ready. Inspect automation.submission; start pending work or review attention findings before retrying.", 409, null);
            }
            service.VerifyReady(queue, submission);
            // The output is looked up under the queue's output folder as "bundle-" plus the record
            // id. A missing result is reported and never regenerated.
            WorkflowResult result = new ProductionWorkflow(service.QueuePath(args.QueueId, ["output"])).Inspect("bundle-" + record.Id) ?? throw new ControlException("OUTPUT_MISSING", "The completed bundle is missing. Restore it before collection; no replacement has been produced.", 409, null);
            // The manifest read is capped at 16 × 1024 × 1024 = 16,777,216 bytes, and its profile
            // fingerprint must equal the one captured at submission.
            byte[] manifestBytes = AutomationRead(Path.Combine(result.OutputDirectory, "manifest.json"), 16L * 1024 * 1024);
            WorkflowManifest manifest = JsonSerializer.Deserialize<WorkflowManifest>(manifestBytes, ProductionWorkflow.JsonOptions)!;
            if (JobStore.Fingerprint("automation.profile", manifest.Profile) != submission.ProfileSha256)
            {
                throw new ControlException("OUTPUT_PROFILE_CHANGED", "The completed output does not match this immutable queue profile.", 409, null);
            }
            // Exactly one PDF under intake/ must exist, matched with ordinal comparison, and its
            // hash must equal the submitted source hash; zero or two such files both fail.
            WorkflowFile[] intake = result.Files.Where(file => file.Path.StartsWith("intake/", StringComparison.Ordinal) && file.Path.EndsWith(".pdf", StringComparison.Ordinal)).ToArray();
            if (intake.Length != 1 || intake[0].Sha256 != submission.SourceSha256)
            {
                throw new ControlException("OUTPUT_SOURCE_CHANGED", "The completed bundle does not retain the exact submitted artwork.", 409, null);
            }
            // The ZIP is built in memory, and leaveOpen keeps the stream usable so its length can
            // be checked after disposing the archive finalizes it.
            using var stream = new MemoryStream();
            long expanded = 0L;
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (WorkflowFile file in result.Files)
                {
                    // Each listed file is reread through SafeOutputPath, and its length and hash
                    // are compared with the result listing. Any file changed since completion
                    // aborts the whole collection.
                    byte[] content = AutomationRead(SafeOutputPath(result.OutputDirectory, file.Path), AutomationByteLimit);
                    if (content.Length != file.Bytes || JobStore.Hash(content) != file.Sha256)
                    {
                        throw new ControlException("BUNDLE_CHANGED", "A completed output file changed during collection. Restore the verified output.", 409, null);
                    }
                    AddEntry(zip, ref expanded, "production/" + file.Path, content);
                }
                AddEntry(zip, ref expanded, "production/manifest.json", manifestBytes);
                // The READY marker is read with a 128-byte cap and must hold the manifest hash,
                // which ties it to the exact manifest bytes already added.
                byte[] ready = AutomationRead(Path.Combine(result.OutputDirectory, "READY"), 128L);
                if (Encoding.ASCII.GetString(ready).Trim() != JobStore.Hash(manifestBytes))
                {
                    throw new ControlException("BUNDLE_CHANGED", "The completed bundle marker changed during collection.", 409, null);
                }
                AddEntry(zip, ref expanded, "production/READY", ready);
                foreach (SuiteArtifact captured in submission.CapturedArtifacts)
                {
                    // The captured source artifact becomes submitted/artwork.pdf. Every other
                    // capture goes under captured/ by id and then name, so equal names from
                    // different artifacts do not collide.
                    AddEntry(zip, ref expanded, captured.Id == submission.Job.SourceArtifactId ? "submitted/artwork.pdf" : "captured/" + captured.Id + "/" + captured.Name, service.CapturedBytes(submission, captured));
                }
                AddEntry(zip, ref expanded, "submitted/job-revision.json", JsonSerializer.SerializeToUtf8Bytes(submission.Job, ControlJson.Options));
                AddEntry(zip, ref expanded, "submitted/capture.json", JsonSerializer.SerializeToUtf8Bytes(submission, ControlJson.Options));
                AddEntry(zip, ref expanded, "submitted/queue-profile.json", JsonSerializer.SerializeToUtf8Bytes(queue.Definition, ControlJson.Options));
                AddEntry(zip, ref expanded, "READ-ME.txt", Encoding.UTF8.GetBytes("RenraVik managed production bundle\nproduction/ contains checked printer PDF, cost assumptions, operator ticket, reports and repeat package.\nsubmitted/artwork.pdf is the exact current artwork captured at submission; production/intake/0001.pdf retains that same PDF. It may already contain page edits or assembled inputs.\ncaptured/ separately retains uploaded originals, editable Designer revisions, page-tool journals and earlier intake provenance. submitted/capture.json maps each retained file to its source job revision and checksum. Other artifact references in job-revision.json are history, not files included in this bundle.\nThe repeat package reopens the submitted production artwork; the suite ZIP retains its editable/original history.\nCompleted means files prepared. No real printing, authenticated customer approval or final production release is asserted.\n"));
            }
            // This checks the finished compressed archive, while AddEntry's running total checks
            // the uncompressed content.
            if (stream.Length > AutomationByteLimit)
            {
                throw new ControlException("BUNDLE_LIMIT", "The ZIP exceeds the 256 MiB artifact limit; the completed local output is retained.", 413, null);
            }
            // The name uses the first eight characters of the submission id, and the file is added
            // only after all checks pass, so a failed collection leaves no partial bundle.
            edit.Add("automated-production-" + submission.Id.Substring(0, 8) + ".zip", "automated-production-bundle", "application/zip", stream.ToArray());
        }

        /// <summary>
        /// Each content length is added to the shared running total before anything is written. The
        /// entry that would push the uncompressed total past AutomationByteLimit therefore throws
        /// instead of being written, and cancellation is checked before each entry.
        /// </summary>
        internal void AddEntry(ZipArchive zip, ref long expanded, string name, byte[] content)
        {
            expanded += content.Length;
            if (expanded > AutomationByteLimit)
            {
                throw new ControlException("BUNDLE_LIMIT", "The completed bundle plus retained sources exceeds the 256 MiB download limit. The local production output is retained; no partial artifact was committed.", 413, null);
            }
            token.ThrowIfCancellationRequested();
            using Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            entry.Write(content);
        }
    }
}

/// <summary>
/// Argument shapes for book-cover inspect, prepare and apply. Each carries the job's expected
/// revision, and the last two add an idempotency key and a review fingerprint. Apply also names the
/// review artifact and carries an acknowledgement flag.
/// </summary>
internal record CoverInspectArgs(string JobId, int ExpectedRevision, BookCoverOptions Options);
internal record CoverPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, BookCoverOptions Options, string ReviewFingerprint);
internal record CoverApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string ReviewFingerprint, bool ReviewAcknowledged);
