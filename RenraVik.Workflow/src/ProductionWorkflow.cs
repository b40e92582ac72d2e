/*
 * The production workflow engine. Review plays a profile's recipe on a PDF, imposes and checks the
 * printer PDF, checks the plan against the stock and equipment and prices it, and names every
 * finding by scope ("source/", "output/", "equipment/", "intake/"). Produce runs the same analysis,
 * holds the job unless every finding passes or is accepted by the profile's policy, then writes a
 * complete output folder (printer PDF, operator ticket, costs, findings, checks, repeat package and
 * the captured inputs) under a staging name, seals it with manifest.json and a READY marker naming
 * the manifest's SHA-256, and renames it to "job-" plus the lower-case SHA-256 of its key. A retry
 * with the same key verifies and reuses that output; Inspect re-verifies every recorded hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;

namespace RenraVik.Workflow;

public sealed partial class ProductionWorkflow
{
    /// <summary>Options for every workflow JSON file; enums are written by name.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, MaxDepth = 64, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Upper bound on manifest.json when Inspect reads it: 16 × 1024 × 1024 = 16,777,216 bytes. A
    /// larger manifest is refused as output-integrity before any of it is read.
    /// </summary>
    private const long MaxManifestBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Analyse adds a NotChecked finding under this code on every run, and Hold holds NotChecked
    /// findings unless they are accepted. Produce therefore succeeds only when the policy lists
    /// this code or sets AllowAllNotChecked, with a reason.
    /// </summary>
    private const string MarksCode = "equipment/Marks and physical qualification";
    /// <summary>
    /// Full output root without a trailing separator. Destination and the staging folders are both
    /// combined directly under it, so a staging folder and its final folder share one parent.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Optional. When it is null, Produce still applies printer document properties through
    /// DocumentDelivery, but refuses a policy that asks for a customer proof or either credential
    /// id.
    /// </summary>
    private readonly IQueueDelivery? delivery;

    /// <summary>
    /// What Analyse returns to Review and Produce. It holds the working PDF after the recipe, the
    /// imposed printer delivery, and the findings in the order source, output, equipment, marks,
    /// intake. Cost is null when the profile has no cost assumptions.
    /// </summary>
    private sealed record Analysis(PdfJob Working, PrinterDelivery Printer, WorkflowFinding[] Findings, WorkflowCost? Cost);

    public ProductionWorkflow(string outputRoot) : this(outputRoot, null) { }

    public ProductionWorkflow(string outputRoot, IQueueDelivery? delivery)
    {
        // The root is resolved against the current directory once, at construction. A later change
        // of the current directory therefore does not move where outputs are read or written.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputRoot));
        this.delivery = delivery;
    }

    /// <summary>Checks and prices a PDF with a workflow profile without writing anything.</summary>
    public static WorkflowReview Review(WorkflowProfile profile, PdfJob source)
    {
        // Review passes no intake notes, so it never reports intake/ findings. It also skips Hold
        // and the stock, equipment and approval requirements, so held findings come back instead
        // of being thrown. The estimate is null when the profile has no costs.
        var analysis = Analyse(profile, source, []);
        return new WorkflowReview(source.Sha256, analysis.Working.Sha256, analysis.Findings, analysis.Cost?.Estimate);
    }

    /// <summary>Writes a delivery backup made by CaptureDeliveryBackup to a file, replacing it whole.</summary>
    public static void SaveDeliveryBackup(string path, byte[] archive)
    {
        // The archive is written to a uniquely named sibling first and then moved over the target
        // with overwrite. This way the target holds either its previous contents or the whole new
        // archive, not a partial write.
        ArgumentNullException.ThrowIfNull(archive);
        var full = Path.GetFullPath(path);
        var temp = full + ".writing-" + Guid.NewGuid().ToString("N");
        // The finally block finds the temp file only when the write or the move failed. After a
        // successful move the temp name no longer exists.
        try { File.WriteAllBytes(temp, archive); File.Move(temp, full, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// No inputs and no intake result. The source fingerprint is therefore the PDF's own SHA-256,
    /// and the PDF is kept as source.pdf.
    /// </summary>
    public WorkflowResult Produce(WorkflowRequest request, PdfJob source) => Produce(request, source, null, null);

    /// <summary>Merges an ordered input bundle and produces it; the original inputs are retained under intake/.</summary>
    public WorkflowResult Produce(WorkflowRequest request, IReadOnlyList<CapturedPdf> inputs)
    {
        // The inputs are merged in list order under the request title. The intake result carries
        // the merged document and also the sources, per-page provenance and warnings that Produce
        // writes and checks later.
        var intake = OrderedIntake.Merge(inputs, request.Title);
        return Produce(request, intake.Document, inputs, intake);
    }

    private WorkflowResult Produce(WorkflowRequest request, PdfJob source, IReadOnlyList<CapturedPdf>? inputs, IntakeResult? intake)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The key is only hashed into the folder name, so its characters never reach a path.
        // Whitespace-only keys, keys longer than 200 characters and keys containing any control
        // character are refused, and so is a blank job id or title.
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length > 200 || request.IdempotencyKey.Any(char.IsControl) || string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Title))
            throw new WorkflowException("request", "A production request needs a 1–200 character key, a job id and a title.");
        var profile = request.Profile;
        // A null profile gets past this line and past the fingerprints. It is refused later by
        // Analyse's "profile" check, or by Inspect's fingerprint comparison when the key already
        // has an output.
        profile?.Delivery?.Validate();
        // The SHA-256 covers the profile's whole JSON under JsonOptions, so a change to any
        // serialized profile field gives a different fingerprint.
        var profileFingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(profile, JsonOptions));
        // For a bundle, the fingerprint covers each input's id, name, pages and content hash, in
        // list order. Swapping two inputs therefore changes it even when the merged pages would
        // look alike.
        var sourceFingerprint = inputs is null ? source.Sha256 : Hash(JsonSerializer.SerializeToUtf8Bytes(inputs.Select(i => new { i.Id, i.Name, i.Pages, Sha256 = Hash(i.Bytes) }), JsonOptions));
        // The fingerprint combines key, job id, title, profile, source and the approved proof's
        // hash (null when there is none). A retry is reused only when every part matches.
        var requestFingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(new { request.IdempotencyKey, request.JobId, request.Title, Profile = profileFingerprint, Source = sourceFingerprint, Proof = request.ApprovedProof is null ? null : Hash(request.ApprovedProof) }, JsonOptions));
        var directory = Destination(request.IdempotencyKey);
        // A committed output is verified and reused; the same key never produces twice.
        if (Inspect(request.IdempotencyKey) is { } existing)
            return existing.RequestFingerprint == requestFingerprint ? existing : throw new WorkflowException("key-reused", "This key already produced a different request. Its output is unchanged; use a new key for changed work.");
        // Reached only when Inspect found no READY file. Produce writes READY before its rename,
        // so a folder at this name without READY is left untouched rather than replaced.
        if (Directory.Exists(directory)) throw new WorkflowException("output-held", "An incomplete or retired output already uses this key. Restore it from its backup; no replacement was produced.");

        // Only intake warnings containing "contains links" (ordinal and case-sensitive) become
        // findings. Other warnings appear only in intake/provenance.json.
        var analysis = Analyse(profile!, source, intake?.Warnings.Where(w => w.Contains("contains links", StringComparison.Ordinal)) ?? []);
        var details = profile!.Production;
        // Analyse fills in default stock and equipment so that Review can still run. Produce
        // refuses those defaults here, and also refuses a missing cost estimate.
        if (analysis.Cost is null || details.Stock is null || details.Equipment is null)
            throw new WorkflowException("production-details", "Select named stock and equipment and enter cost assumptions before producing.", analysis.Findings);
        // Hold runs before the staging folder exists, so a held or failed check leaves nothing on
        // disk.
        Hold(profile.Policy, analysis.Findings);
        // An approval can be recorded only with the proof bytes it refers to. The packaged proof's
        // hash is then part of the request fingerprint.
        if (details.Approval is not null && request.ApprovedProof is null) throw new WorkflowException("approval-proof", "A recorded approval needs the exact approved proof. Supply it or remove the approval.", analysis.Findings);
        if (details.ReleasePolicy?.RequireRecordedProofApproval == true && details.Approval is null) throw new WorkflowException("approval-required", "This job's release policy requires a recorded customer proof approval.", analysis.Findings);

        // The staging name combines the final folder name with a fresh GUID. Two concurrent
        // attempts for one key therefore write to different staging folders.
        var staging = Path.Combine(root, ".writing-" + Path.GetFileName(directory) + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var files = new List<WorkflowFile>();
            // Each file is written under staging and recorded with the SHA-256 and length of the
            // in-memory bytes. Inspect later compares these against the files on disk.
            void Add(string path, byte[] bytes, string purpose)
            {
                var full = Path.Combine(staging, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(full, bytes);
                files.Add(new WorkflowFile(path, Hash(bytes), bytes.LongLength, purpose));
            }
            var plan = analysis.Printer.Plan;
            var prepared = analysis.Printer.Pdf;
            // This holds the checked PDF unchanged unless a delivery policy applies properties or
            // security below.
            var printer = prepared;
            WorkflowDeliveryReceipt? receipt = null;
            if (profile.Delivery is { } policy)
            {
                // A customer proof or a credential id can only be produced by the delivery
                // component, so such a policy without one stops before any file is written.
                if ((policy.CustomerProof is not null || policy.PrinterCredentialId is not null || policy.ProofCredentialId is not null) && delivery is null)
                    throw new WorkflowException("delivery-unavailable", "This workflow's delivery policy needs the proof/security delivery component. No weaker output was delivered.");
                // When the delivery component returns null, or is absent, document properties are
                // applied directly. The properties come from the policy's printer properties when
                // set, otherwise they are read back from the prepared PDF itself.
                printer = delivery?.Prepare(analysis.Working, plan, prepared, policy.PrinterProperties, new QueueDeliveryOptions(null, policy.PrinterCredentialId))
                    ?? DocumentDelivery.Apply(prepared, policy.PrinterProperties ?? DocumentDelivery.ReadProperties(prepared));
                // The component is present here because the check above throws when a customer
                // proof is asked for without it.
                var proof = policy.CustomerProof is null ? null : delivery!.Prepare(analysis.Working, plan, prepared, policy.ProofProperties, new QueueDeliveryOptions(policy.CustomerProof, policy.ProofCredentialId));
                // The check report describes analysis.Printer, the prepared PDF, not the printer
                // bytes produced above.
                var report = ProductionRelease.CheckReportBytes(analysis.Printer);
                Add("output-check-report.json", report, "Checks of the prepared printer PDF before properties or security");
                if (proof is not null) Add("customer-proof.pdf", proof, "Customer screen proof; not production artwork or approval");
                // The receipt ties the delivered files to their source through hashes of the
                // policy JSON, the prepared PDF and the check report. It records the delivered
                // hash and length of each PDF, and whether a credential id was configured for it.
                receipt = new WorkflowDeliveryReceipt(1, Hash(JsonSerializer.SerializeToUtf8Bytes(policy, JsonOptions)), Hash(prepared), Hash(report),
                    new WorkflowDeliveredPdf("printer.pdf", Hash(printer), printer.LongLength, policy.PrinterCredentialId is not null),
                    proof is null ? null : new WorkflowDeliveredPdf("customer-proof.pdf", Hash(proof), proof.LongLength, policy.ProofCredentialId is not null),
                    policy.CustomerProof ?? new ProofOptions(), "Checks describe the prepared printer PDF before document properties or security were applied.");
            }
            // When a delivery policy is present this may differ from the checked PDF. The receipt
            // then records both hashes.
            Add("printer.pdf", printer, "Checked imposed printer PDF");
            Add("working.pdf", analysis.Working.SourceBytes(), "Working artwork after the recipe");
            // source.pdf is written only for a single PDF. Bundle inputs keep their list order as
            // 1-based, four-digit names, so the third input becomes intake/0003.pdf.
            if (inputs is null) Add("source.pdf", source.SourceBytes(), "Captured source PDF");
            else
            {
                for (var i = 0; i < inputs.Count; i++) Add($"intake/{i + 1:0000}.pdf", inputs[i].Bytes, $"Original input '{inputs[i].Id}' ({inputs[i].Name}), pages {inputs[i].Pages}");
                Add("intake/provenance.json", JsonSerializer.SerializeToUtf8Bytes(new { intake!.Sources, intake.Pages, intake.Warnings }, JsonOptions), "Source and per-page provenance of the combined document");
            }
            Add("checks.json", JsonSerializer.SerializeToUtf8Bytes(new { Source = analysis.Printer.SourceChecks, Output = analysis.Printer.OutputChecks }, JsonOptions), "Source and printer PDF check reports");
            // Every finding is written here, including passed and accepted ones, in Analyse's
            // order.
            Add("findings.json", JsonSerializer.SerializeToUtf8Bytes(analysis.Findings, JsonOptions), "Every finding with its policy code");
            Add("cost-estimate.json", JsonSerializer.SerializeToUtf8Bytes(analysis.Cost, JsonOptions), "Cost estimate and the assumptions it used");
            Add("operator-ticket.pdf", ProductionDocuments.Ticket(analysis.Working, plan, details), "Operator job ticket");
            var package = Path.Combine(staging, "repeat.renravikpack");
            // ProductionPackage.Save writes its own file, so Add is not used. The bytes are read
            // back to record the hash and length that Inspect checks.
            ProductionPackage.Save(package, analysis.Working, source, profile.Recipe.Layout, profile.Recipe.Steps, details, request.ApprovedProof);
            var packageBytes = File.ReadAllBytes(package);
            files.Add(new WorkflowFile("repeat.renravikpack", Hash(packageBytes), packageBytes.LongLength, "Repeat package with original and working artwork"));
            var statement = details.Approval is { } approval
                ? $"Approval recorded by {approval.ApprovedBy} ({approval.Reference}) matches the packaged proof. It is operator-attested, not authenticated."
                : "No customer approval recorded. This output is prepared files, not printing, approval or release.";
            // Version 1 is the only version Inspect accepts. The files list covers every output
            // except manifest.json and READY, which are sealed separately by READY's hash.
            var manifest = new WorkflowManifest(1, request.IdempotencyKey, request.JobId, request.Title, requestFingerprint, sourceFingerprint, profileFingerprint, analysis.Working.Sha256,
                DateTimeOffset.UtcNow, [.. files], analysis.Findings, analysis.Cost, profile, statement) { Delivery = receipt };
            var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            File.WriteAllBytes(Path.Combine(staging, "manifest.json"), manifestBytes);
            // READY is written last, holding the manifest's uppercase hex SHA-256 in ASCII. A
            // folder only moves to its final name after this line succeeds.
            File.WriteAllText(Path.Combine(staging, "READY"), Hash(manifestBytes), Encoding.ASCII);
            // The complete folder appears under its final name in one rename.
            Directory.Move(staging, directory);
            // The new output is reported with reused set to false. Inspect reports a committed
            // output with true.
            return Result(directory, manifest, false);
        }
        finally
        {
            // After the move the staging path no longer exists, so this only removes a failed
            // attempt's partial folder. The original exception still propagates.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Returns the committed output for a key after verifying READY, the manifest and every file
    /// hash, or null when no sealed output exists. A changed output throws WorkflowException.
    /// </summary>
    public WorkflowResult? Inspect(string key)
    {
        var directory = Destination(key);
        // A missing folder and a folder without READY are both reported as "no sealed output".
        if (!File.Exists(Path.Combine(directory, "READY"))) return null;
        var manifestBytes = ReadLimited(Path.Combine(directory, "manifest.json"), MaxManifestBytes);
        // READY is read up to 128 bytes and trimmed, then compared ordinally with the manifest's
        // uppercase hex SHA-256. A hash written in lower case would therefore not match.
        if (Encoding.ASCII.GetString(ReadLimited(Path.Combine(directory, "READY"), 128)).Trim() != Hash(manifestBytes))
            throw new WorkflowException("output-integrity", "READY does not match the output manifest. The output was not overwritten.");
        var manifest = JsonSerializer.Deserialize<WorkflowManifest>(manifestBytes, JsonOptions);
        // The key comparison refuses a sealed manifest copied in from another key's folder.
        if (manifest?.Files is null || manifest.Version != 1 || manifest.IdempotencyKey != key) throw new WorkflowException("output-integrity", "The output manifest is damaged or belongs to another key.");
        foreach (var file in manifest.Files)
        {
            // Inside refuses a recorded path such as "../x" that resolves outside this folder.
            var path = Inside(directory, file.Path);
            // The length is compared before the file is read whole and hashed. The hash comparison
            // is ordinal against the uppercase form that Hash produces.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || Hash(File.ReadAllBytes(path)) != file.Sha256)
                throw new WorkflowException("output-integrity", $"Output file {file.Path} is missing or changed. Restore the original delivery; nothing was replaced.");
        }
        return Result(directory, manifest, true);
    }

    /// <summary>
    /// The three main paths are built from fixed names that Produce always writes. Delivery comes
    /// from the manifest and is null when no delivery policy was used.
    /// </summary>
    private static WorkflowResult Result(string directory, WorkflowManifest manifest, bool reused) => new(directory,
        Path.Combine(directory, "printer.pdf"), Path.Combine(directory, "operator-ticket.pdf"), Path.Combine(directory, "repeat.renravikpack"),
        manifest.RequestFingerprint, manifest.SourceFingerprint, manifest.ProfileFingerprint, manifest.Cost, manifest.Findings, manifest.Files, reused) { Delivery = manifest.Delivery };

    private static Analysis Analyse(WorkflowProfile profile, PdfJob source, IEnumerable<string> intakeNotes)
    {
        // A null profile fails the first null-conditional and is refused with the same "profile"
        // error as an incomplete one.
        if (profile?.Recipe?.Layout is null || profile.Recipe.Steps is null || profile.Checks is null || profile.Production is null || profile.Policy is null)
            throw new WorkflowException("profile", "Choose a complete workflow with a recipe, layout, checks, production details and policy.");
        var working = SavedJob.Play(source, profile.Recipe, true);
        var printer = PrintDelivery.Prepare(working, profile.Recipe.Layout, profile.Checks);
        // Skipped groups are left out: they were not selected, so they are not findings.
        WorkflowFinding Check(string scope, PrintCheck item) => new($"{scope}/{item.Group}/{item.Title}", item.Outcome, item.Title, item.Detail, item.Page);
        // Each check becomes the code "scope/Group/Title". Checks that share a group and title
        // share a code, so accepting that code by name accepts all of them.
        var findings = printer.SourceChecks.Items.Where(i => i.Title != "Skipped by your selection").Select(i => Check("source", i))
            .Concat(printer.OutputChecks.Items.Where(i => i.Title != "Skipped by your selection").Select(i => Check("output", i))).ToList();
        var details = profile.Production;
        // Missing stock or equipment is replaced by a default profile so that the equipment checks
        // and the estimate still run. Produce refuses these defaults afterwards.
        var stock = details.Stock ?? new StockProfile();
        // The levels "Error" and "Warning" map to outcomes, and any other level string becomes
        // Pass. The code is "equipment/" plus the problem text.
        foreach (var f in ProductionMath.Check(printer.Plan, stock, details.Equipment ?? new EquipmentProfile()))
            findings.Add(new("equipment/" + f.Problem, f.Level switch { "Error" => CheckOutcome.Error, "Warning" => CheckOutcome.Warning, _ => CheckOutcome.Pass }, f.Problem, f.Remedy));
        findings.Add(new(MarksCode, CheckOutcome.NotChecked, "Marks and physical qualification",
            "Marks, feed, registration and finishing on the actual machine are not verified by this workflow. Print and inspect a numbered first sheet and a finished sample."));
        // Every link note shares one code, so a single accepted code accepts all of them.
        foreach (var note in intakeNotes)
            findings.Add(new("intake/Links and navigation not retained", CheckOutcome.Warning, note, "Check the combined document; links and document navigation must be recreated if required."));
        WorkflowCost? cost = null;
        if (details.Costs is { } costs)
        {
            // The estimate is made only when the profile has cost assumptions. It uses the plan,
            // the stock (default or supplied) and the working PDF's hash.
            var estimate = ProductionMath.Estimate(printer.Plan, stock, costs, working.Sha256);
            cost = new WorkflowCost(estimate, stock, costs, [
                $"{estimate.Runs} run(s) of {ProductionMath.PhysicalSheets(printer.Plan)} physical sheet(s) give {estimate.GoodSheets} good sheets plus {estimate.WasteSheets} waste/make-ready sheets.",
                "Prices are the supplied stock, click, plate and labour assumptions; this is an estimate, not a quotation."]);
        }
        return new Analysis(working, printer, [.. findings], cost);
    }

    /// <summary>
    /// Errors always hold; warnings and unperformed checks hold unless the policy accepts them by
    /// name or broadly, and any acceptance needs a reason of at least eight characters.
    /// </summary>
    private static void Hold(WorkflowPolicy policy, WorkflowFinding[] findings)
    {
        // A broad flag or any non-empty code list counts as an acceptance. An empty list does not.
        var accepts = policy.AllowAllWarnings || policy.AllowAllNotChecked || (policy.AllowedWarningCodes?.Length ?? 0) > 0 || (policy.AllowedNotCheckedCodes?.Length ?? 0) > 0;
        // The reason is trimmed before it is measured, so "  ok  " counts as 2 characters and is
        // refused.
        if (accepts && (string.IsNullOrWhiteSpace(policy.AcceptanceReason) || policy.AcceptanceReason.Trim().Length < 8))
            throw new WorkflowException("policy-reason", "Explain the accepted warnings or unperformed checks in at least eight characters.", findings);
        // The default arm holds Error and any other outcome. Only Pass and accepted Warning or
        // NotChecked findings pass.
        var held = findings.Where(f => f.Outcome switch
        {
            CheckOutcome.Pass => false,
            CheckOutcome.Warning => !(policy.AllowAllWarnings || policy.AllowedWarningCodes?.Contains(f.Code) == true),
            CheckOutcome.NotChecked => !(policy.AllowAllNotChecked || policy.AllowedNotCheckedCodes?.Contains(f.Code) == true),
            _ => true
        }).ToArray();
        // Any held error selects checks-failed, otherwise checks-held. For example, 1 error and 2
        // unaccepted warnings give checks-failed with "1 errors, 2 warnings and 0 unperformed
        // checks". The exception carries every finding, not only the held ones.
        if (held.Length > 0)
            throw new WorkflowException(held.Any(f => f.Outcome == CheckOutcome.Error) ? "checks-failed" : "checks-held",
                $"Held by the workflow's check policy: {held.Count(f => f.Outcome == CheckOutcome.Error)} errors, {held.Count(f => f.Outcome == CheckOutcome.Warning)} warnings and {held.Count(f => f.Outcome == CheckOutcome.NotChecked)} unperformed checks are not accepted. Errors must be repaired; accept a warning or unperformed check only by name with a reason.", findings);
    }

    /// <summary>
    /// The folder name is "job-" plus 64 lower-case hex digits of the key's UTF-8 SHA-256. Keys
    /// differing only in letter case map to different folders.
    /// </summary>
    private string Destination(string key) => Path.Combine(root, "job-" + Hash(Encoding.UTF8.GetBytes(key)).ToLowerInvariant());
    /// <summary>
    /// Uppercase hex. Fingerprints, file hashes and READY all use this form; only Destination
    /// lowers it.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>Resolves a relative path and refuses one that leaves the directory.</summary>
    private static string Inside(string directory, string relative)
    {
        // The prefix includes a separator, so a sibling such as "job-…-other" does not pass. A
        // path that resolves to the directory itself is refused too.
        var full = Path.GetFullPath(Path.Combine(directory, relative));
        return full.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : throw new WorkflowException("output-integrity", "An output path leaves its delivery folder.");
    }
    private static byte[] ReadLimited(string path, long max)
    {
        // A missing manifest or READY is reported as integrity damage. It is reached only after
        // READY was found to exist.
        if (!File.Exists(path)) throw new WorkflowException("output-integrity", Path.GetFileName(path) + " is missing from the delivery.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is taken from the opened stream, so the limit applies to the file being read.
        if (stream.Length > max) throw new WorkflowException("output-integrity", Path.GetFileName(path) + " exceeds its size limit.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
