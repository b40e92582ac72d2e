/*
 * Keeps print jobs under one data folder, each job a folder of numbered revision folders holding a
 * job.json record and the artifact files first added in that revision. Each new revision is built
 * in a random staging folder and then moved into place whole, so a revision folder only appears
 * complete. A job's ID comes from its creation key, and every revision record stores the request
 * key and hash, which lets retries be recognised. JobEdit is the working copy a caller's build
 * action changes before Complete stamps the history event. Every path is walked for symbolic links
 * or junctions before use.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenraVik.Control;

internal sealed partial class JobStore : IDisposable
{
  private readonly string root;
  /// <summary>
  /// Opened with FileShare.None and held until Dispose, so a second store on the same folder fails
  /// to open control.lock while this one is alive.
  /// </summary>
  private readonly FileStream lease;
  /// <summary>
  /// Read once at construction; VerifiedWorkspaceId compares later reads against this value.
  /// </summary>
  private readonly string workspaceId;
  public string SimulationRoot { get; }
  public string WorkflowRoot { get; }
  public string AutomationRoot { get; }

  public JobStore(string directory)
  {
    this.root = Path.GetFullPath(directory);
    // A full path equal to its own root, such as a bare drive, is refused before anything is
    // created there.
    if (Path.GetPathRoot(this.root) == this.root) throw new ControlException("DATA_DIRECTORY", "Choose a dedicated data folder, not a drive root.");
    CheckPath(this.root);
    Directory.CreateDirectory(this.root);
    // Re-check after creation so a new junction cannot be used to leave the selected root.
    CheckPath(this.root);
    lease = new FileStream(Path.Combine(root, "control.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    try
    {
      workspaceId = ReadWorkspaceIdentity(createIfMissing: true);
      Directory.CreateDirectory(Path.Combine(root, "jobs"));
      Directory.CreateDirectory(Path.Combine(root, "staging"));
      SimulationRoot = Path.Combine(root, "simulation");
      WorkflowRoot = Path.Combine(root, "production");
      // The table, card and report helpers write their temporary files straight into it.
      Directory.CreateDirectory(WorkflowRoot);
      AutomationRoot = Path.Combine(root, "automation");
    }
    catch
    {
      // The lock file is already open at this point, so it is released before rethrowing;
      // otherwise a failed construction would keep the folder locked.
      lease.Dispose();
      throw;
    }
  }

  public void Dispose() => lease.Dispose();

  public string VerifiedWorkspaceId()
  {
    var current = ReadWorkspaceIdentity(createIfMissing: false);
    if (current != workspaceId) throw new ControlException("WORKSPACE_IDENTITY", "The saved workspace identity changed while open. Stop the service and restore its intact identity before recovering pending requests.", 409);
    return current;
  }

  public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
  /// <summary>
  /// The operation name, a newline and the JSON of the arguments are hashed together, so the same
  /// arguments under two operations give different fingerprints.
  /// </summary>
  public static string Fingerprint(string operation, object args) => Hash(Encoding.UTF8.GetBytes(operation + "\n" + JsonSerializer.Serialize(args, ControlJson.Options)));

  /// <summary>
  /// A key must be 1–160 characters, not all whitespace, with no control characters.
  /// </summary>
  public static void Key(string key)
  {
    if (string.IsNullOrWhiteSpace(key) || key.Length > 160 || key.Any(char.IsControl)) throw new ControlException("REQUEST_KEY", "Use a non-empty idempotency key of at most 160 printable characters. Reuse it only for an identical retry.");
  }

  private static void Id(string? value)
  {
    // \A and \z anchor the whole string, so only exactly 32 lowercase hex characters pass, with no
    // trailing newline.
    if (value is null || !Regex.IsMatch(value, "\\A[a-f0-9]{32}\\z")) throw new ControlException("INVALID_ID", "Use the job or artifact ID returned by the service.");
  }

  internal static void CheckPath(string path)
  {
    // Walks from the full path up through every ancestor; GetDirectoryName returns null past the
    // root, which ends the loop. Parts that do not exist yet are skipped, and any existing part
    // marked as a reparse point throws.
    for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
    {
      if (!File.Exists(current) && !Directory.Exists(current)) continue;
      if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
        throw new ControlException("UNSAFE_DATA_PATH", "The service data folder and artifacts must not use symbolic links or junctions.");
    }
  }

  private string JobPath(string id)
  {
    Id(id);
    var directory = Path.Combine(root, "jobs", id);
    CheckPath(directory);
    return directory;
  }

  private string RevisionPath(string id, int revision)
  {
    // Numbers are written as eight digits, for example 3 becomes "00000003". Equal-width names
    // make text order match numeric order, which Latest relies on.
    if (revision < 1 || revision > 10000) throw new ControlException("INVALID_REVISION", "The revision is outside the supported range.");
    var directory = Path.Combine(JobPath(id), "revisions", revision.ToString("D8"));
    CheckPath(directory);
    return directory;
  }

  private StoredRevision Read(string path)
  {
    CheckPath(path);
    if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new ControlException("DAMAGED_JOB", "The saved job record exceeds the supported size.", 500);
    return JsonSerializer.Deserialize<StoredRevision>(File.ReadAllBytes(path), ControlJson.Options)
      ?? throw new ControlException("DAMAGED_JOB", "The saved job record is empty.", 500);
  }

  internal StoredRevision Latest(string id)
  {
    var directory = Path.Combine(JobPath(id), "revisions");
    CheckPath(directory);
    if (!Directory.Exists(directory)) throw new ControlException("JOB_NOT_FOUND", "The job was not found in this service's data folder.", 404);
    // Only eight-digit folder names count, and the highest one is the newest committed revision.
    // Staging folders live elsewhere, so a half-built revision is never picked.
    var newest = Directory.EnumerateDirectories(directory).Where(p => Regex.IsMatch(Path.GetFileName(p), "\\A[0-9]{8}\\z")).OrderDescending().FirstOrDefault();
    if (newest == null) throw new ControlException("DAMAGED_JOB", "The job has no committed revision.", 500);
    var record = Read(Path.Combine(newest, "job.json"));
    if (record.Job.Id != id) throw new ControlException("DAMAGED_JOB", "The saved job ID does not match its folder.", 500);
    return record;
  }

  public SuiteJob Get(string id) => Latest(id).Job;

  public SuiteJob Revision(string id, int revision)
  {
    var path = Path.Combine(RevisionPath(id, revision), "job.json");
    if (!File.Exists(path)) throw new ControlException("REVISION_NOT_FOUND", "That job revision does not exist.", 404);
    var job = Read(path).Job;
    // Both the ID and the revision number inside the record must match the folder it was read
    // from.
    if (job.Id != id || job.Revision != revision) throw new ControlException("DAMAGED_JOB", "The saved revision does not match its identity.", 500);
    return job;
  }

  /// <summary>
  /// Takes the first 1,000 job folders in the order the file system lists them, then sorts those by
  /// their last history event, newest first. Any damaged job throws and fails the whole list.
  /// </summary>
  public SuiteJob[] List() =>
    Directory.EnumerateDirectories(Path.Combine(root, "jobs"))
      .Where(p => Regex.IsMatch(Path.GetFileName(p), "\\A[a-f0-9]{32}\\z"))
      .Take(1000).Select(p => Get(Path.GetFileName(p))).OrderByDescending(j => j.History[^1].AtUtc).ToArray();

  public byte[] Bytes(SuiteJob job, string artifactId)
  {
    Id(artifactId);
    var artifact = job.Artifacts.SingleOrDefault(a => a.Id == artifactId)
      ?? throw new ControlException("ARTIFACT_NOT_FOUND", "That artifact does not belong to this job revision.", 404);
    var path = ArtifactPath(job, artifact);
    var info = new FileInfo(path);
    // The size is compared before reading, so a missing or resized file fails without loading up
    // to 256 MB. The checksum below is only computed for a file of the recorded size.
    if (!info.Exists || info.Length != artifact.Bytes || info.Length > 256 * 1024 * 1024)
      throw new ControlException("ARTIFACT_CHANGED", "The stored artifact is missing or its size has changed. Restore the original captured file.", 409);
    var actualBytes = File.ReadAllBytes(path);
    if (Hash(actualBytes) != artifact.Sha256)
      throw new ControlException("ARTIFACT_CHANGED", "The stored artifact checksum has changed. It cannot be used for production.", 409);
    return actualBytes;
  }

  public string ArtifactPath(SuiteJob job, SuiteArtifact artifact)
  {
    Id(artifact.Id);
    // An artifact stays in the folder of the revision that created it. Later revisions list it
    // without copying the file.
    var path = Path.Combine(RevisionPath(job.Id, artifact.CreatedInRevision), artifact.Id + ".bin");
    CheckPath(path);
    return path;
  }

  public SuiteJob Create(string key, string hash, string title, string operation, Action<JobEdit> build, CancellationToken cancellation)
  {
    Key(key);
    // The ID is derived from the key: the first 32 characters of the SHA-256 hex, lowercased to
    // pass Id. The same key therefore always maps to the same job folder, and a retry finds it.
    var id = Hash(Encoding.UTF8.GetBytes("RenraVik suite job\n" + key))[..32].ToLowerInvariant();
    var destination = JobPath(id);
    if (Directory.Exists(destination))
    {
      // A repeated creation key is judged against revision 1, which stores the original request
      // hash.
      var existing = Read(Path.Combine(RevisionPath(id, 1), "job.json"));
      if (existing.RequestHash != hash) throw new ControlException("IDEMPOTENCY_CONFLICT", "This creation key was already used with different inputs. Use a new key for a new job.", 409);
      return existing.Job;
    }
    var stage = Stage();
    try
    {
      var job = new SuiteJob(id, 1, Title(title), DateTimeOffset.UtcNow, "", null, [], [], 1, null);
      // The stage mirrors the final layout, with revisions/00000001 inside it, so moving the whole
      // stage to jobs/<id> commits the job in one step.
      var tempRevision = Path.Combine(stage, "revisions", "00000001");
      Directory.CreateDirectory(tempRevision);
      var edit = new JobEdit(job, tempRevision);
      build(edit);
      cancellation.ThrowIfCancellationRequested();
      job = edit.Complete(operation);
      WriteRecord(tempRevision, new StoredRevision(job, key, hash));
      // If moving or building fails, the finally block deletes the stage and no jobs/<id> folder
      // is left.
      Commit(stage, destination, cancellation);
      return job;
    }
    finally { RemoveStage(stage); }
  }

  public SuiteJob Mutate(string id, int expectedRevision, string key, string hash, string operation, Action<JobEdit> build, CancellationToken cancellation)
  {
    Key(key);
    // Runs first, so a missing job reports JOB_NOT_FOUND before any revision folders are scanned.
    var current = Latest(id).Job;
    // Every revision is searched for the key before the revision check. Example: a change with
    // expected revision 4 commits as 5, and a retry still sending 4 finds its key in revision 5.
    // It gets that job back instead of REVISION_CONFLICT.
    foreach (var dir in Directory.EnumerateDirectories(Path.Combine(JobPath(id), "revisions")))
    {
      var candidate = Read(Path.Combine(dir, "job.json"));
      if (candidate.RequestKey != key) continue;
      if (candidate.RequestHash != hash) throw new ControlException("IDEMPOTENCY_CONFLICT", "This request key was already used with different settings. Use a new key for a new change.", 409);
      return candidate.Job;
    }
    if (current.Revision != expectedRevision) throw new ControlException("REVISION_CONFLICT", "This job changed after you read it. Fetch the latest revision and review your change again.", 409, new { currentRevision = current.Revision });
    // Caps jobs at 1,000 revisions, well inside the 1–10000 range RevisionPath accepts.
    if (current.Revision >= 1000) throw new ControlException("REVISION_LIMIT", "This review service supports 1,000 revisions per job. Start a new job from the required artwork.", 400);
    var stage = Stage();
    try
    {
      // The stage folder itself becomes the new revision folder. Artifacts that JobEdit writes
      // into it move together with job.json.
      var edit = new JobEdit(current with { Revision = current.Revision + 1 }, stage);
      build(edit);
      cancellation.ThrowIfCancellationRequested();
      var job = edit.Complete(operation);
      WriteRecord(stage, new StoredRevision(job, key, hash));
      var destination = RevisionPath(id, job.Revision);
      Commit(stage, destination, cancellation);
      return job;
    }
    finally { RemoveStage(stage); }
  }

  private static void Commit(string stage, string destination, CancellationToken cancellation)
  {
    try
    {
      // The callback re-runs the link checks on both paths. Any DirectoryCommitException is
      // reported as a 503 JOB_SAVE_LOCKED.
      DirectoryCommit.Move(stage, destination, cancellation, () => { CheckPath(stage); CheckPath(destination); });
    }
    catch (DirectoryCommitException exception)
    {
      throw new ControlException("JOB_SAVE_LOCKED", exception.Message, 503);
    }
  }

  private string Stage()
  {
    var stage = Path.Combine(root, "staging", Guid.NewGuid().ToString("N"));
    CheckPath(stage);
    Directory.CreateDirectory(stage);
    return stage;
  }

  private void RemoveStage(string stage)
  {
    // The stage must lie inside root/staging, separator included, before any recursive delete. A
    // folder such as "staging2" or anything outside the root is refused.
    if (!Path.GetFullPath(stage).StartsWith(Path.Combine(root, "staging") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid staging directory.");
    // After a successful commit the stage may no longer exist, so deletion happens only when it is
    // still there.
    if (Directory.Exists(stage))
    {
      CheckPath(stage);
      Directory.Delete(stage, recursive: true);
    }
  }

  private static void WriteRecord(string folder, StoredRevision record)
  {
    // Reject an unsaveable record rather than committing a job that can never be fetched again.
    var bytes = JsonSerializer.SerializeToUtf8Bytes(record, ControlJson.Options);
    // This uses the same 16 MB limit that Read enforces, so any record written here can be read
    // back.
    if (bytes.Length > 16 * 1024 * 1024) throw new ControlException("JOB_RECORD_LIMIT", "This change would exceed the 16 MB job-record limit. Reduce oversized settings or start a new job from the required artwork. The previous revision is unchanged.", 413);
    File.WriteAllBytes(Path.Combine(folder, "job.json"), bytes);
  }

  private static string Title(string? title)
  {
    if (string.IsNullOrWhiteSpace(title) || title.Length > 200 || title.Any(char.IsControl)) throw new ControlException("JOB_TITLE", "Enter a job title of 1–200 printable characters.");
    return title;
  }

  /// <summary>
  /// Hashes a fixed, versioned prefix with the ID, giving a 64-character uppercase hex handle.
  /// </summary>
  internal static string WorkspaceHandle(string id) => Hash(Encoding.UTF8.GetBytes("RenraVik workspace v1\n" + id));
}

/// <summary>
/// Holds the draft job for one revision. Each change replaces Job through a with-expression, and
/// artifact files go straight into the given folder.
/// </summary>
internal sealed class JobEdit
{
  private string DirectoryName;
  private string? eventDetail;
  public JobEdit(SuiteJob previous, string directory) { DirectoryName = directory; Job = previous; }
  public SuiteJob Job { get; private set; }
  public string DirectoryPath => DirectoryName;

  public SuiteArtifact Add(string name, string role, string mediaType, byte[] bytes)
  {
    if (bytes.Length > 256 * 1024 * 1024) throw new ControlException("ARTIFACT_LIMIT", "An artifact cannot exceed 256 MB.");
    ValidateName(name);
    // The "N" format gives 32 lowercase hex characters, the form Id accepts.
    var id = Guid.NewGuid().ToString("N");
    // CreatedInRevision is the draft's revision, which tells ArtifactPath which revision folder
    // holds the file.
    var artifact = new SuiteArtifact(id, name, role, mediaType, JobStore.Hash(bytes), bytes.LongLength, Job.Revision);
    File.WriteAllBytes(Path.Combine(DirectoryName, id + ".bin"), bytes);
    Job = Job with { Artifacts = [.. Job.Artifacts, artifact] };
    return artifact;
  }

  public static void ValidateName(string? name)
  {
    // Rejects folder separators, reserved characters, a final dot or space, and device names with
    // or without an extension. For example, "nul.txt" and "COM¹" are rejected.
    if (string.IsNullOrWhiteSpace(name) || name.Length > 160 || name.EndsWith('.') || name.EndsWith(' ') || name.Any(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c)) || Regex.IsMatch(name, "\\A(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|\\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new ControlException("ARTIFACT_NAME", "Use a simple filename without folders, reserved Windows device names, or a final dot or space.");
  }
  public void Explain(string? detail) => eventDetail = detail;
  /// <summary>
  /// Setting new source artwork clears the layout and design, so neither carries over from the
  /// previous source.
  /// </summary>
  public void Source(SuiteArtifact artifact) => Job = Job with { SourceArtifactId = artifact.Id, Layout = null, DesignArtifactId = null };
  public void Design(SuiteArtifact artifact) => Job = Job with { DesignArtifactId = artifact.Id };
  /// <summary>
  /// Copies only the source, layout and design references from an earlier revision. Their files
  /// stay in the older revision folders that ArtifactPath already resolves.
  /// </summary>
  public void Restore(SuiteJob revision) => Job = Job with { SourceArtifactId = revision.SourceArtifactId, Layout = revision.Layout, DesignArtifactId = revision.DesignArtifactId };
  public void Layout(RenraVik.Core.LayoutSettings? settings) => Job = Job with { Layout = settings };
  public SuiteJob Complete(string operation)
  {
    if (string.IsNullOrEmpty(Job.SourceArtifactId)) throw new ControlException("NO_ARTWORK", "A job needs validated artwork before it can be committed.");
    // Appends an event with the revision number, current time and operation, using the detail from
    // Explain or a default text. Every committed revision therefore has a last event for List to
    // sort by.
    return Job with { History = [.. Job.History, new SuiteEvent(Job.Revision, DateTimeOffset.UtcNow, operation, eventDetail ?? "Committed immutable revision; prior artifacts retained.")] };
  }
}

/// <summary>
/// Pattern falls back to "{name}-{n:000}.pdf" when the caller gives none.
/// </summary>
internal record NamedExtractionPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, RenraVik.Pdf.NamedPageExtraction.Request[] Ranges, string Pattern = "{name}-{n:000}.pdf");

internal record NamedExtractionInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
