/*
 * Turns editing sequences (Recipe) into size-limited JSON files and back, checking every sequence
 * with Validate. When a sequence carries renravik edits, WithCompatibilityGuard puts a fixed
 * guard step at its front. Serialize, and so Save, always apply it, and FromLayoutInformation
 * applies it to sequences rebuilt from embedded layout JSON. Read only validates, so it returns a
 * file exactly as stored. The size limit is checked before parsing on input and after serialising
 * on output, so an oversized sequence is neither parsed nor written.
 */
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Portable user-authored transformation sequences; packages remain the full production record format.</summary>
public static class RecipeFiles
{
    /// <summary>
    /// 8 MiB, checked against the UTF-8 byte length of the JSON.
    /// </summary>
    public const int MaximumBytes = 8 * 1024 * 1024;
    public const int MaximumSteps = 100;
    /// <summary>Reserved compatibility-refusal kind.</summary>
    public const string SheetEditsGuardKind = "sheet-edits-v1";

    /// <summary>Read-only step that makes an older RenraVik refuse a recipe with production source edits.</summary>
    public static ToolRequest SheetEditsGuard => new(SheetEditsGuardKind, "all", 0, 0, 0, 0, "RenraVik sheet editing version 1 is required.", "", 0);

    /// <summary>Prefix any recipe that carries authority a pre-source-edit reader could not honour.</summary>
    public static Recipe WithCompatibilityGuard(Recipe recipe)
    {
        Validate(recipe);
        // The recipe is returned unchanged when it has no sheet edits or already holds a guard.
        // This makes the call idempotent, so Serialize can apply it to an already guarded recipe.
        if (recipe.Layout.SheetEdits is not { Length: > 0 } || recipe.Steps.Any(s => s.Kind == SheetEditsGuardKind)) return recipe;
        // A guard needs one free slot. A 100-step recipe with sheet edits would reach 101 steps
        // and fail Validate, so it is refused here.
        if (recipe.Steps.Length == MaximumSteps)
            throw new LayoutException("A sequence with renravik edits can contain at most 99 source steps; one compatibility record protects older readers from silently omitting the sheet edits.");
        // The copy keeps the caller's recipe unchanged. Only the Steps reference is replaced, and
        // all other members are shared with the original.
        return recipe with { Steps = recipe.Steps.Prepend(SheetEditsGuard).ToArray() };
    }

    /// <summary>Reject an invalid sequence before an in-memory edit can replace a good one.</summary>
    public static void Validate(Recipe recipe)
    {
        // Null members are rejected here so that later code, such as the Steps queries, can
        // dereference them without checks.
        if (recipe is null || string.IsNullOrWhiteSpace(recipe.Name) || recipe.Layout is null || recipe.Steps is null ||
            recipe.Steps.Length > MaximumSteps ||
            recipe.Steps.Any(c => c is null || c.Kind is null || c.Range is null || c.Text is null || c.File is null))
            throw new LayoutException("A sequence needs a name, layout and at most 100 complete steps. Longer editing histories belong in a saved job or complete repeat package.");
        // The allowed range is inclusive. For example, MinimumPages 1 with MaximumPages 2000
        // passes, while 0, or a maximum of 2001, or a maximum below the minimum, is rejected.
        if (recipe.MinimumPages < 1 || recipe.MaximumPages < recipe.MinimumPages || recipe.MaximumPages > 2000)
            throw new LayoutException("Sequence input limits must be within 1–2,000 pages.");
        // Any step using the reserved kind must compare equal to a newly built SheetEditsGuard,
        // and at most one may appear anywhere in the sequence.
        if (recipe.Steps.Any(s => s.Kind == SheetEditsGuardKind && s != SheetEditsGuard) || recipe.Steps.Count(s => s.Kind == SheetEditsGuardKind) > 1)
            throw new LayoutException("The renravik compatibility record is changed or duplicated. Restore the original complete sequence.");
    }

    public static byte[] Serialize(Recipe recipe)
    {
        // The guard is added before measuring the size, so the limit includes it.
        recipe = WithCompatibilityGuard(recipe);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(recipe, new JsonSerializerOptions { WriteIndented = true });
        if (bytes.Length > MaximumBytes)
            throw new LayoutException("This complete sequence exceeds 8 MiB, often because a reviewed OCR record contains a captured font. Save a normal job or complete repeat package to preserve those exact records. No sequence file was written.");
        return bytes;
    }

    /// <summary>Atomically write a portable <c>.pressrecipe.json</c> sequence.</summary>
    public static void Save(string path, Recipe recipe)
    {
        var bytes = Serialize(recipe);
        // The GUID in "N" format gives a unique sibling name in the same directory. CreateNew
        // fails rather than overwriting if that name already exists.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move, so the target never points
                // at unwritten content.
                file.Flush(true);
            }
            // The move overwrites an existing target. After a successful move the temporary file
            // is gone, and the finally block only removes it when writing or moving failed.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Read and validate a transformation sequence.</summary>
    public static Recipe Read(string path)
    {
        // The file length is checked before ReadAllBytes, so an oversized file is never loaded
        // into memory.
        if (new FileInfo(path).Length > MaximumBytes)
            throw new LayoutException("The sequence exceeds the 8 MiB import limit. Open its original saved job or complete package instead.");
        var recipe = JsonSerializer.Deserialize<Recipe>(File.ReadAllBytes(path))
            ?? throw new LayoutException("The sequence is missing.");
        Validate(recipe);
        return recipe;
    }

    /// <summary>Recover a complete sequence from RenraVik's embedded layout JSON.</summary>
    public static Recipe FromLayoutInformation(string name, string information)
    {
        if (string.IsNullOrEmpty(information))
            throw new LayoutException("No RenraVik layout information was found in this PDF.");
        // The UTF-8 byte count uses the same 8 MiB limit that Read and Serialize apply to files.
        if (System.Text.Encoding.UTF8.GetByteCount(information) > MaximumBytes)
            throw new LayoutException("Embedded layout information exceeds 8 MiB. Open the complete saved job/package for its recorded commands.");
        using var document = JsonDocument.Parse(information);
        var root = document.RootElement;
        // Each property is checked only when present. CommandsAreComplete must be true, Commands
        // must be an array, and Version must be 1, 2 or 4, so for example Version 3 is refused. A
        // record missing all three passes this check.
        if ((root.TryGetProperty("CommandsAreComplete", out var complete) && complete.ValueKind != JsonValueKind.True)
            || (root.TryGetProperty("Commands", out var commandElement) && commandElement.ValueKind != JsonValueKind.Array)
            || (root.TryGetProperty("Version", out var version) && !(version.TryGetInt32(out var recordVersion) && recordVersion is 1 or 2 or 4)))
            throw new LayoutException("This imposed PDF contains command summaries or an unsupported record version, not complete replay records. Open the saved job or complete repeat package. Its page geometry remains available for unimposition.");
        // Settings is required: GetProperty throws when it is absent, and a JSON null is turned
        // into a LayoutException.
        var settings = JsonSerializer.Deserialize<LayoutSettings>(root.GetProperty("Settings"))
                       ?? throw new LayoutException("Embedded layout settings are missing.");
        // Without a Commands property the sequence has no steps. With one, it has already been
        // confirmed as an array above.
        var commands = root.TryGetProperty("Commands", out var c)
            ? JsonSerializer.Deserialize<ToolRequest[]>(c) ?? Array.Empty<ToolRequest>()
            : Array.Empty<ToolRequest>();
        // The recovered sequence gets the widest allowed page limits, 1 to 2000, because the
        // layout JSON is not read for any limits.
        var recipe = new Recipe(name, commands, settings, 1, 2000);
        Validate(recipe);
        // Validate runs before the guard is added, so a layout with sheet edits and 100 commands
        // passes Validate here and is then refused by WithCompatibilityGuard.
        return WithCompatibilityGuard(recipe);
    }
}

/// <summary>Verified portable contents and production facts of a complete repeat package.</summary>
/// <param name="PackageSha256">Lowercase SHA-256 of the entire package file.</param>
/// <param name="ManifestSha256">Lowercase SHA-256 authenticating the package manifest.</param>
/// <param name="PackageBytes">Total length for warehouse storage review.</param>
/// <param name="AssetBytes">Sum of rights assets stored or referenced by the package.</param>
/// <param name="WorkingSha256">Authenticates the embedded edited sources.</param>
/// <param name="LayoutSha256">Authenticates exact layout settings.</param>
/// <param name="DetailsSha256">Authenticates the visible job/customer details.</param>
/// <param name="CommandsSha256">Authenticates the complete transformation record.</param>
/// <param name="OriginalSha256">Authenticates the exact selected original input.</param>
/// <param name="ProofSha256">Authenticates the included production proof.</param>
/// <param name="Pages">Pages in the authorised renravik source.</param>
/// <param name="Forms">Press forms on the authorised reference sheet.</param>
/// <param name="AssetCount">Count of rights-bearing artwork assets.</param>
/// <param name="RecipeSteps">Transformations replayed before placement.</param>
/// <param name="JobNumber">Visible identifier, if recorded.</param>
/// <param name="Customer">Visible customer/recipient, if recorded.</param>
/// <param name="HasApproval">Whether a responsible role and approval date record are included.</param>
/// <param name="ApprovalStatement">Only visible workflow context, including expiry and exact commands.</param>
/// <param name="Notices">Complete authority limits and limited-repeat facts.</param>
public sealed record RepeatPackageSummary(string PackageSha256, string ManifestSha256, long PackageBytes, long AssetBytes, string WorkingSha256, string LayoutSha256, string DetailsSha256, string CommandsSha256, string OriginalSha256, string ProofSha256, int Pages, int Forms, int AssetCount, int RecipeSteps, string JobNumber, string Customer, bool HasApproval, string ApprovalStatement, string[] Notices)
{
    /// <summary>Description of the production scope covered by the package.</summary>
    public string ProductionDescription { get; init; } = "";
}

/// <summary>Open verified package plus its public summary.</summary>
public sealed record VerifiedRepeatPackage(OpenPackage Package, RepeatPackageSummary Summary);
