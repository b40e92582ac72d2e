/*
 * Records a job as an immutable chain of steps. Each step links an input PDF hash to an output PDF
 * hash and holds the commands it ran, an optional new layout, and hashes of captured linked files.
 * Record and CaptureStepAsset return new timelines built from copied dictionaries, so an existing
 * instance never changes. Recalculate replays an edited list of retained steps from the original
 * PDF, reusing stored results where input and commands are unchanged and rerunning commands
 * otherwise, while carrying sheet-edit identities forward. Write and Read store the chain as a
 * JSON manifest plus hash-named entries, and Read rechecks every limit, checksum and step link.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed partial class JobTimeline
{
    /// <summary>
    /// Write emits this entry first, and Read opens it before any PDF or asset entry.
    /// </summary>
    public const string ManifestEntry = "history/timeline.json";
    /// <summary>
    /// Every PDF the chain refers to, keyed by hash; it holds the original and each step's output,
    /// so CurrentDocument's lookup resolves.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PdfJob> documents;
    /// <summary>
    /// Captured linked-file bytes keyed by hash; steps refer to them through their Assets arrays,
    /// one slot per command.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> assets;
    public PdfJob Original { get; }
    public LayoutSettings InitialLayout { get; }
    /// <summary>
    /// Commands that ran before this history began; they have no captured assets and only appear at
    /// the front of CurrentCommands.
    /// </summary>
    public ToolRequest[] PrefixCommands { get; }
    public JobStep[] Steps { get; }
    public PdfJob CurrentDocument => Steps.Length == 0 ? Original : documents[Steps[^1].OutputSha256];
    /// <summary>
    /// The newest step that set a layout wins; steps with a null Layout left it unchanged, so the
    /// initial layout applies when no step set one.
    /// </summary>
    public LayoutSettings CurrentLayout => Steps.LastOrDefault(s => s.Layout != null)?.Layout ?? InitialLayout;
    public ToolRequest[] CurrentCommands
    {
        get
        {
            // Prefix commands come first, then each step's commands in step order;
            // TryCapturedCommandAsset depends on this ordering to map a flat index back to a step.
            var commands = new List<ToolRequest>();
            commands.AddRange(PrefixCommands);
            commands.AddRange(Steps.SelectMany(s => s.Commands));
            return commands.ToArray();
        }
    }

    /// <summary>
    /// Asset lengths are widened to long before summing; the total is checked against the 512 MiB
    /// budget on capture and on Write.
    /// </summary>
    public long RetainedBytes =>
        documents.Values.Sum(d => d.ByteLength) +
        assets.Values.Sum(a => (long)a.Length);

    /// <summary>
    /// Attaches bytes as the captured input for one command of an existing step and returns a new
    /// timeline.
    /// </summary>
    public JobTimeline CaptureStepAsset(string stepId, int commandIndex, byte[] bytes)
    {
        int step = Array.FindIndex(Steps, s => s.Id == stepId);
        if (step < 0 || commandIndex < 0 || commandIndex >= Steps[step].Commands.Length ||
            bytes.Length > 256 * 1024 * 1024 || bytes.Length == 0)
            throw new LayoutException("Captured review input does not match an existing job step or exceeds 256 MiB.");

        // Assets are stored once per content hash, so identical bytes already held skip the budget
        // check.
        string hash = ProductionPackage.Hash(bytes);
        var capturedAssets = new Dictionary<string, byte[]>(assets);
        if (!capturedAssets.ContainsKey(hash))
        {
            // Example: 400 MiB retained plus a 150 MiB file gives 550 MiB, which throws.
            if (RetainedBytes + bytes.Length > 512L * 1024 * 1024)
                throw new LayoutException("Captured review exceeds the 512 MiB history budget.");
            capturedAssets.Add(hash, bytes.ToArray());
        }

        // Both the step array and the step's asset array are copied before the slot is replaced,
        // because this timeline still shares the originals.
        var updatedSteps = Steps.ToArray();
        var updatedAssets = updatedSteps[step].Assets.ToArray();
        updatedAssets[commandIndex] = hash;
        updatedSteps[step] = updatedSteps[step] with { Assets = updatedAssets };
        return new JobTimeline(Original, InitialLayout, PrefixCommands, updatedSteps, documents, capturedAssets);
    }

    public byte[] ReadCapturedAsset(string hash) =>
        assets.TryGetValue(hash, out var bytes) ? bytes.ToArray() :
        throw new LayoutException("That captured review input is not retained in this job.");

    /// <summary>
    /// Fingerprints a command list by its JSON form; Recalculate and Read compare it with a step's
    /// CommandSha256 to detect edited commands.
    /// </summary>
    static string CommandHash(ToolRequest[] commands) =>
        ProductionPackage.Hash(JsonSerializer.SerializeToUtf8Bytes(commands));

    /// <summary>
    /// Two layouts count as equal when their serialized JSON text is the same.
    /// </summary>
    static bool EqualLayout(LayoutSettings a, LayoutSettings b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>
    /// Three initial sheet edits give initial-0, initial-1 and initial-2.
    /// </summary>
    string[] InitialSheetIds => Enumerable.Range(0, InitialLayout.SheetEdits?.Length ?? 0)
        .Select(i => "initial-" + i).ToArray();

    /// <summary>
    /// Walks the layout-changing steps in order, using each step's stored AfterSheetIds where
    /// present and otherwise re-deriving them by matching against the previous edits.
    /// </summary>
    string[] CurrentSheetIds()
    {
        var ids = InitialSheetIds; var previous = InitialLayout.SheetEdits ?? [];
        foreach (var step in Steps.Where(s => s.Layout != null))
        {
            var next = step.Layout!.SheetEdits ?? [];
            ids = step.AfterSheetIds ?? MatchSheetIds(previous, ids, next, step.Id);
            previous = next;
        }
        return ids;
    }

    /// <summary>
    /// Carries identities over in three passes: an equal entry at the same index, then an equal
    /// entry anywhere unused, then leftover old ids for changed entries. Anything still unmatched
    /// gets prefix-index. Example: before [A,B,C] with ids [x,y,z], after [B,D]. Pass two gives B
    /// the id y. Removed becomes [0,2], and index 1 takes the first of these, x. Result [y,x].
    /// </summary>
    static string[] MatchSheetIds(SheetEdit[] before, string[] ids, SheetEdit[] after, string prefix)
    {
        var result = new string[after.Length]; var used = new HashSet<int>();
        for (int i = 0; i < Math.Min(after.Length, before.Length); i++)
            if (before[i] == after[i]) { result[i] = ids[i]; used.Add(i); }
        for (int i = 0; i < after.Length; i++) if (result[i] == null)
            for (int j = 0; j < before.Length; j++) if (!used.Contains(j) && before[j] == after[i])
            { result[i] = ids[j]; used.Add(j); break; }
        var removed = Enumerable.Range(0, before.Length).Where(i => !used.Contains(i)).ToList();
        for (int i = 0; i < result.Length; i++) if (result[i] == null)
        {
            // Looks for the slot number i itself among the removed indices, so an entry edited in
            // place keeps the identity it had at that position.
            int pick = removed.IndexOf(i);
            if (pick < 0 && removed.Count > 0) pick = 0;
            if (pick >= 0) { result[i] = ids[removed[pick]]; removed.RemoveAt(pick); }
            else result[i] = prefix + "-" + i;
        }
        return result;
    }

    /// <summary>
    /// The store starts out holding the starting document, so CurrentDocument and later replays can
    /// find it by hash.
    /// </summary>
    public static JobTimeline Start(PdfJob document, LayoutSettings layout, ToolRequest[]? earlierCommands = null) =>
        new(document, layout, earlierCommands ?? [], [],
            new Dictionary<string, PdfJob> { [document.Sha256] = document }, new Dictionary<string, byte[]>());

    private JobTimeline(PdfJob original, LayoutSettings layout, ToolRequest[] prefix, JobStep[] steps,
        IReadOnlyDictionary<string, PdfJob> pdfs, IReadOnlyDictionary<string, byte[]> capturedAssets)
    { Original = original; InitialLayout = layout; PrefixCommands = prefix; Steps = steps; documents = pdfs; assets = capturedAssets; }

    public JobTimeline Record(string name, PdfJob result, LayoutSettings layout, ToolRequest[] allCommands,
        ToolRequest[]? previousCommands = null)
    {
        var input = CurrentDocument;
        // allCommands is the full list, and only the part after the known commands belongs to the
        // new step; if the known list is not a prefix, the step records none. Example: known [a,b]
        // with all [a,b,c] gives [c], while all [a,x,c] gives [].
        var knownCommands = previousCommands ?? CurrentCommands;
        var commands = allCommands.Length >= knownCommands.Length &&
            knownCommands.SequenceEqual(allCommands.Take(knownCommands.Length))
            ? allCommands[knownCommands.Length..] : [];
        bool pdfChanged = input.Sha256 != result.Sha256;
        bool layoutChanged = !EqualLayout(CurrentLayout, layout);
        if (!pdfChanged && !layoutChanged && commands.Length == 0) return this;
        var capturedAssets = new Dictionary<string, byte[]>(assets);
        var hashes = new string[commands.Length];
        // Each command that names a file has the file read and captured by hash. Its slot stays
        // null when the file is over 256 MiB or unreadable, and the step is recorded anyway.
        for (int i = 0; i < commands.Length; i++)
            if (!string.IsNullOrWhiteSpace(commands[i].File))
            {
                try
                {
                    if (new FileInfo(commands[i].File!).Length > 256L * 1024 * 1024) continue;
                    byte[] bytes = File.ReadAllBytes(commands[i].File!); var hash = ProductionPackage.Hash(bytes);
                    capturedAssets.TryAdd(hash, bytes); hashes[i] = hash;
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        var id = Guid.NewGuid().ToString("N");
        // Taken before the new step exists, so these ids describe the sheet edits the step starts
        // from.
        var sheetIds = CurrentSheetIds();
        // CapturedOnly marks a PDF change made without a command; replay cannot reproduce it and
        // refuses it on changed input. Before and after states are stored only for layout changes
        // so that Recalculate and Read can check continuity.
        var step = new JobStep(id, name, commands, layoutChanged ? layout : null,
            input.Sha256, result.Sha256, CommandHash(commands), DateTime.UtcNow,
            input.Pages.Count, result.Pages.Count, pdfChanged && commands.Length == 0, hashes)
        {
            BeforeLayout = layoutChanged ? CurrentLayout : null,
            BeforeSheetIds = layoutChanged ? sheetIds : null,
            AfterSheetIds = layoutChanged
                ? MatchSheetIds(CurrentLayout.SheetEdits ?? [], sheetIds, layout.SheetEdits ?? [], id) : null
        };
        // Assigns through the indexer, so recording a result hash that is already stored does not
        // throw.
        var updated = new Dictionary<string, PdfJob>(documents) { [result.Sha256] = result };
        return new JobTimeline(Original, InitialLayout, PrefixCommands,
            [.. Steps, step], updated, capturedAssets);
    }

    /// <summary>
    /// Replays a draft, which may reorder, drop or edit retained steps, from the original PDF and
    /// initial layout, and returns a timeline with recomputed hashes, page counts and layouts. A
    /// failure is rethrown with the step's 1-based position and name.
    /// </summary>
    public TimelineReplay Recalculate(IReadOnlyList<JobStep> draft, bool validateLayout = true)
    {
        // Ids must be distinct because each draft step is matched to a retained step by id.
        if (draft.Count > 1000 || draft.Any(s => s == null) || draft.Select(s => s.Id).Distinct().Count() != draft.Count)
            throw new LayoutException("A job supports up to 1,000 distinct retained steps.");
        var current = Original; var layout = InitialLayout; var accepted = new List<JobStep>();
        var sheetIds = InitialSheetIds;
        var pdfs = new Dictionary<string, PdfJob> { [Original.Sha256] = Original };
        int position = 0;
        foreach (var step in draft)
        {
            position++;
            var input = current;
            try
            {
                // New operations cannot enter through a draft; only steps already retained by id
                // can be replayed.
                var original = Steps.FirstOrDefault(s => s.Id == step.Id) ??
                    throw new LayoutException("This draft includes an operation outside its retained history. Apply new operations through their original tools.");
                // A file path may only stay as recorded at its position, because the captured
                // bytes belong to that original path.
                for (int r = 0; r < step.Commands.Length; r++)
                    if (!string.IsNullOrWhiteSpace(step.Commands[r].File) &&
                        (r >= original.Commands.Length || step.Commands[r].File != original.Commands[r].File))
                        throw new LayoutException("A different linked file needs a fresh captured tool review. Apply its original tool with the reviewed new file.");

                // The stored output is reused only when the step starts from the same PDF hash and
                // its commands hash as recorded.
                bool samePdf = step.InputSha256 == current.Sha256 &&
                    step.CommandSha256 == CommandHash(step.Commands);
                if (samePdf && documents.TryGetValue(step.OutputSha256, out var resultPdf)) current = resultPdf;
                else
                {
                    // A captured-only step has no commands to rerun, so its result cannot be
                    // rebuilt on different input.
                    if (step.CapturedOnly)
                        throw new LayoutException("This retained operation needs a fresh review on the changed input. Remove it from this draft, recalculate, then run its original review tool.");
                    // A scratch directory unique to this step, deleted in finally even when a
                    // command fails.
                    var directory = Path.Combine(Path.GetTempPath(), "RenraVik-step-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        for (int i = 0; i < step.Commands.Length; i++)
                        {
                            var applied = step.Commands[i];
                            if (!string.IsNullOrWhiteSpace(applied.File))
                            {
                                // The command runs against the captured bytes written to a
                                // temporary file that keeps the original extension, not against
                                // the path on disk.
                                if (i >= step.Assets.Length || step.Assets[i] is not { } hash || !assets.TryGetValue(hash, out var captured))
                                    throw new LayoutException("The linked asset was not captured. Reapply this tool with a reviewed local asset.");
                                Directory.CreateDirectory(directory);
                                var file = Path.Combine(directory, $"asset-{i}{Path.GetExtension(applied.File)}");
                                File.WriteAllBytes(file, captured); applied = applied with { File = file };
                            }
                            current = DocumentTools.Apply(current, applied);
                        }
                    }
                    finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
                }
                var oldLayout = layout; var oldIds = sheetIds;
                if (step.Layout != null)
                {
                    // before is the layout the step was recorded against, and originalEdits are
                    // the sheet edits it first produced, falling back to the draft's edits.
                    var before = step.BeforeLayout ?? InitialLayout; var originalEdits = original.Layout?.SheetEdits ?? step.Layout.SheetEdits ?? [];
                    var originalIds = step.BeforeSheetIds ?? Enumerable.Range(0, before.SheetEdits?.Length ?? 0).Select(i => "initial-" + i).ToArray();
                    // Identities are rebuilt along the recorded chain: ids before the step, then
                    // ids after its original edit, then ids after any draft edit, where new
                    // entries get a unique prefix.
                    var editedIds = step.AfterSheetIds ?? MatchSheetIds(before.SheetEdits ?? [], originalIds, originalEdits, step.Id);
                    var edited = step.Layout.SheetEdits ?? [];
                    var resultIds = MatchSheetIds(originalEdits, editedIds, edited, step.Id + "-edit-" + Guid.NewGuid().ToString("N"));
                    // The first item of the result becomes the layout's sheet edits and the second
                    // becomes the running ids.
                    var rebased = RebaseSheets(layout.SheetEdits ?? [], sheetIds, before.SheetEdits ?? [], originalIds, step.Layout.SheetEdits ?? [], resultIds);
                    // Non-sheet settings the step changed are laid over the current layout; an
                    // empty sheet-edit list is stored as null.
                    layout = ApplyLayoutChanges(layout, before, step.Layout) with
                    { SheetEdits = rebased.Item1.Length == 0 ? null : rebased.Item1 };
                    sheetIds = rebased.Item2;
                }
                // The original timestamp is kept only when the stored output was reused.
                accepted.Add(step with
                {
                    InputSha256 = input.Sha256, OutputSha256 = current.Sha256,
                    CommandSha256 = CommandHash(step.Commands), InputPages = input.Pages.Count,
                    Assets = Enumerable.Range(0, step.Commands.Length)
                        .Select(r => r < step.Assets.Length ? step.Assets[r] : null).ToArray(),
                    OutputPages = current.Pages.Count,
                    AppliedUtc = samePdf ? step.AppliedUtc : DateTime.UtcNow,
                    BeforeLayout = step.Layout == null ? null : oldLayout,
                    Layout = step.Layout == null ? null : layout,
                    BeforeSheetIds = step.Layout == null ? null : oldIds,
                    AfterSheetIds = step.Layout == null ? null : sheetIds
                });
                pdfs[current.Sha256] = current;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { throw new LayoutException($"Step {position} · {step.Name}: {ex.Message} No recalculated draft has been applied."); }
        }
        // Checks that the final layout can be imposed on and exported from the final PDF; a
        // failure here carries no step position.
        if (validateLayout)
        {
            var plan = Imposer.Create(current.Pages, layout);
            current.Export(plan);
        }
        var replay = new JobTimeline(Original, InitialLayout, PrefixCommands, [.. accepted], pdfs, assets);
        return new TimelineReplay(replay, current, layout, replay.CurrentCommands);
    }

    /// <summary>
    /// Merges top-level JSON properties three ways: a property that differs between before and
    /// after takes after's value, or is removed if after lacks it, and every other property keeps
    /// current's value. SheetEdits is skipped because Recalculate rebases it separately. Example:
    /// before margin 5 and after 8 over a current 6 gives 8; if before and after are both 5,
    /// current's 6 stays.
    /// </summary>
    static LayoutSettings ApplyLayoutChanges(LayoutSettings current, LayoutSettings before, LayoutSettings after)
    {
        var target = JsonSerializer.SerializeToNode(current)!.AsObject();
        var oldJson = JsonSerializer.SerializeToNode(before)!.AsObject();
        var newJson = JsonSerializer.SerializeToNode(after)!.AsObject();
        foreach (var name in oldJson.Select(x => x.Key).Union(newJson.Select(x => x.Key)))
        {
            if (name == nameof(LayoutSettings.SheetEdits) || JsonNode.DeepEquals(oldJson[name], newJson[name])) continue;
            if (newJson.ContainsKey(name)) target[name] = newJson[name]?.DeepClone(); else target.Remove(name);
        }
        return JsonSerializer.Deserialize<LayoutSettings>(target)!;
    }

    /// <summary>
    /// Maps a flat index into CurrentCommands to a step's asset slot. Example: with two prefix
    /// commands and steps of 3 and 2 commands, index 6 becomes 4, passes the first step to become
    /// 1, and reads the second step's slot 1. Prefix commands and empty slots give false.
    /// </summary>
    public bool TryCapturedCommandAsset(int commandIndex, out byte[] bytes)
    {
        bytes = [];
        commandIndex -= PrefixCommands.Length;
        if (commandIndex < 0) return false;
        foreach (var step in Steps)
        {
            if (commandIndex >= step.Commands.Length) { commandIndex -= step.Commands.Length; continue; }
            var hash = step.Assets[commandIndex];
            if (hash == null || !assets.TryGetValue(hash, out var value)) return false;
            bytes = (byte[])value.Clone(); return true;
        }
        return false;
    }

    /// <summary>
    /// Refused when commands predate the history or when any step has no reusable command.
    /// </summary>
    public Recipe ToRecipe(string name)
    {
        if (PrefixCommands.Length > 0) throw new LayoutException("This older job begins at its retained working PDF; earlier command inputs are unavailable. Start a sequence from this retained input or reopen its original complete package.");
        if (Steps.Any(s => s.CapturedOnly)) throw new LayoutException("A retained reviewed operation has no reusable command. Remove it in a sequence draft or use its original review tool on each new input.");
        var commands = CurrentCommands;
        // Each captured linked file must still be readable at its path, be at most 256 MiB and
        // hash the same as its capture, because the recipe refers to paths rather than bytes.
        for (int i = 0; i < commands.Length; i++)
            if (!string.IsNullOrWhiteSpace(commands[i].File) && TryCapturedCommandAsset(i, out var asset))
                try
                {
                    if (new FileInfo(commands[i].File!).Length > 256L * 1024 * 1024 ||
                        ProductionPackage.Hash(File.ReadAllBytes(commands[i].File!)) != ProductionPackage.Hash(asset))
                        throw new LayoutException("A linked file differs from the captured job step. Save a complete repeat package, or apply the tool again with a reviewed local asset before exporting a reusable sequence.");
                }
                catch (IOException) { throw new LayoutException("A captured linked file is no longer available at its original path. Save a complete repeat package, or apply the tool again with a reviewed local asset before exporting a reusable sequence."); }
                catch (UnauthorizedAccessException) { throw new LayoutException("A captured linked file is not readable. Save a complete repeat package before transferring this job."); }
        var recipe = new Recipe(name, commands, CurrentLayout, 1, 2000);
        RecipeFiles.Validate(recipe);
        return recipe;
    }

    /// <summary>
    /// Hands the manifest and then every PDF and asset, under hash-based names, to the caller's add
    /// callback.
    /// </summary>
    public void Write(Action<string, byte[]> add)
    {
        if (Steps.Length > 1000 || RetainedBytes > 512L * 1024 * 1024)
            throw new LayoutException("Retained job steps exceed 1,000 steps or 512 MiB. Save a separate working copy before beginning a new history.");
        var manifest = new TimelineManifest(1, Original.SourcePath, Original.Sha256, InitialLayout,
            PrefixCommands, Steps, [.. documents.Keys], [.. assets.Keys]);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        if (bytes.Length > 64 * 1024 * 1024) throw new LayoutException("Retained job-step settings exceed 64 MiB.");
        add(ManifestEntry, bytes);
        foreach (var document in documents) add("history/pdf/" + document.Key + ".pdf", document.Value.SourceBytes());
        foreach (var capture in assets) add("history/assets/" + capture.Key + ".bin", capture.Value);
    }

    /// <summary>
    /// Rebuilds a timeline through read(name, maxBytes). Each PDF and asset must hash to its name
    /// and appear only once, and the combined total must stay within 512 MiB; the steps must then
    /// form an unbroken chain from the base PDF.
    /// </summary>
    public static JobTimeline Read(Func<string, long, byte[]> read)
    {
        var manifest = JsonSerializer.Deserialize<TimelineManifest>(read(ManifestEntry, 64 * 1024 * 1024)) ??
            throw new LayoutException("Retained job steps are unreadable.");
        if (manifest.Version != 1 || manifest.InitialLayout == null || manifest.PrefixCommands == null || manifest.Steps == null ||
            manifest.Steps.Length > 1000 || manifest.PdfHashes == null || manifest.AssetHashes == null)
            throw new LayoutException("Unsupported retained job-step version or incomplete records.");
        var pdfs = new Dictionary<string, PdfJob>(); var captured = new Dictionary<string, byte[]>(); long total = 0;
        foreach (var hash in manifest.PdfHashes)
        {
            // The hash is validated before it is used to build an entry name.
            ValidateHash(hash); var bytes = read("history/pdf/" + hash + ".pdf", 256L * 1024 * 1024);
            // PDFs and assets share one running total, so the budget covers both.
            total += bytes.Length;
            if (total > 512L * 1024 * 1024 || ProductionPackage.Hash(bytes) != hash || pdfs.ContainsKey(hash))
                throw new LayoutException("Retained PDF history exceeds its limit or fails its checksum.");
            pdfs.Add(hash, PdfJob.FromBytes(bytes, manifest.SourceName));
        }
        foreach (var hash in manifest.AssetHashes)
        {
            ValidateHash(hash); var bytes = read("history/assets/" + hash + ".bin", 256L * 1024 * 1024);
            total += bytes.Length;
            if (total > 512L * 1024 * 1024 || ProductionPackage.Hash(bytes) != hash || captured.ContainsKey(hash))
                throw new LayoutException("Retained linked asset exceeds its limit or fails its checksum.");
            captured.Add(hash, bytes);
        }
        if (!pdfs.TryGetValue(manifest.BaseSha256, out var original)) throw new LayoutException("The original job-step input is missing.");
        // expected holds the previous step's output hash, starting at the original.
        var expected = original.Sha256; var ids = new HashSet<string>();
        var layout = manifest.InitialLayout;
        var currentSheetIds = Enumerable.Range(0, layout.SheetEdits?.Length ?? 0).Select(i => "initial-" + i).ToArray();
        foreach (var step in manifest.Steps)
        {
            // A step needs a unique id of up to 100 characters, must start at the previous output
            // and end at a stored PDF, and must match its command hash and both page counts. Its
            // assets must be captured, one slot per command.
            if (step == null || step.Commands == null || step.Commands.Any(c => c == null) ||
                step.Assets == null || step.Assets.Length != step.Commands.Length ||
                string.IsNullOrWhiteSpace(step.Id) || step.Id.Length > 100 || !ids.Add(step.Id) ||
                step.InputSha256 != expected || !pdfs.TryGetValue(step.OutputSha256, out var output) ||
                step.CommandSha256 != CommandHash(step.Commands) || step.InputPages != pdfs[expected].Pages.Count ||
                step.OutputPages != output.Pages.Count || step.Assets.Any(a => a != null && !captured.ContainsKey(a)))
                throw new LayoutException("Retained job-step identity, input, result or captured settings do not match.");
            if (!ValidateSheetIds(step.BeforeSheetIds, step.BeforeLayout?.SheetEdits?.Length ?? 0) ||
                !ValidateSheetIds(step.AfterSheetIds, step.Layout?.SheetEdits?.Length ?? 0))
                throw new LayoutException("Retained renravik operation identities do not match their settings.");
            if (step.Layout != null)
            {
                // A layout step must start from the layout and sheet identities reached so far.
                if ((step.BeforeLayout != null && !EqualLayout(step.BeforeLayout, layout)) ||
                    (step.BeforeSheetIds != null && !step.BeforeSheetIds.SequenceEqual(currentSheetIds)))
                    throw new LayoutException("Retained layout or sheet identities do not match the preceding step.");
                currentSheetIds = step.AfterSheetIds ?? MatchSheetIds(layout.SheetEdits ?? [], currentSheetIds, step.Layout.SheetEdits ?? [], step.Id);
                layout = step.Layout;
            }
            expected = step.OutputSha256;
        }
        return new JobTimeline(original, manifest.InitialLayout, manifest.PrefixCommands, manifest.Steps, pdfs, captured);
    }

    /// <summary>
    /// Throws unless the history ends at this PDF hash and an equal layout.
    /// </summary>
    public void VerifyCurrent(PdfJob document, LayoutSettings layout)
    {
        if (CurrentDocument.Sha256 != document.Sha256 || !EqualLayout(CurrentLayout, layout))
            throw new LayoutException("Retained job steps do not match the saved working document and layout.");
    }

    /// <summary>
    /// Exactly 64 hexadecimal characters in either case, the length of a SHA-256 digest written in
    /// hex.
    /// </summary>
    internal static void ValidateHash(string hash)
    {
        if (hash == null || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new LayoutException("Invalid retained asset hash.");
    }

    /// <summary>
    /// Null passes, since a step may store no ids; otherwise there must be one non-blank id of up
    /// to 100 characters per sheet edit, with no duplicates.
    /// </summary>
    internal static bool ValidateSheetIds(string[]? ids, int count) =>
        ids == null || (ids.Length == count && ids.All(id => !string.IsNullOrWhiteSpace(id) && id.Length <= 100) && ids.Distinct().Count() == ids.Length);
}
