/*
 * Persists at most one pending shared request per workspace as a checksummed JSON envelope, doing
 * every read, save, removal and claim while holding an exclusive handle on a per-workspace lock
 * file. Removal and claim first compare the stored request with the caller's copy, and Claim
 * returns a lease that keeps the lock until Complete and Dispose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenraVik.Control;
using RenraVik.Core;

namespace RenraVik.App;

/// <summary>Keeps one pending shared save per workspace on disk, guarded by a per-workspace lock file.</summary>
internal sealed partial class SharedRequestStore(string root)
{
    internal string Root => Path.GetFullPath(root);

    /// <summary>
    /// Uppercase hex SHA-256, used for the envelope checksum and for request comparison.
    /// </summary>
    static string Sha(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes));

    static void Ordinary(string path)
    {
        // Checks every ancestor up to the volume root, so a link anywhere above the file is
        // refused.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            // Missing paths are skipped, so the check can run before anything is created.
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new LayoutException("The retained request folder must not use links or junctions: " + current);
            }
        }
    }

    private string PathFor(string workspace)
    {
        // The whole string must be exactly 32 lowercase hex characters, so no separators or dots
        // reach the path.
        if (!Id.IsMatch(workspace))
        {
            throw new LayoutException("The workspace identity is invalid. Reconnect to a supported host.");
        }
        var path = Path.Combine(Root, workspace + ".json");
        Ordinary(path);
        return path;
    }

    internal SharedPending? Read(string workspace)
    {
        var path = PathFor(workspace);
        // Returns null without creating the folder or a lock file.
        if (!Directory.Exists(Root))
        {
            return null;
        }
        using var lease = Acquire(workspace);
        return ReadLocked(workspace, path);
    }

    internal void Save(SharedPending request)
    {
        var path = PathFor(request.WorkspaceId);
        Ordinary(Root);
        Directory.CreateDirectory(Root);
        // Rechecked because the first check ran before the folder existed.
        Ordinary(Root);
        using var lockStream = Acquire(request.WorkspaceId);
        // Tested under the lock, so two windows cannot both pass this check for one workspace.
        if (File.Exists(path))
        {
            throw new LayoutException("A retained save already exists for this workspace. Retry or deliberately discard that request first.");
        }
        var body = JsonSerializer.SerializeToUtf8Bytes(request, ControlJson.Options);
        // The checksum covers the request serialized alone, not the envelope.
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new SharedPendingEnvelope(1, request, Sha(body)), ControlJson.Options);
        // 100 × 1024 × 1024 = 104,857,600 bytes, measured on the whole envelope.
        if (envelope.Length > 100L * 1024 * 1024)
        {
            throw new LayoutException("The retained save exceeds 100 MiB. Use a smaller PDF.");
        }
        // Same folder, so the move stays within one directory.
        var temporary = Path.Combine(Root, ".writing-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(envelope);
                stream.Flush(flushToDisk: true);
            }
            Ordinary(path);
            File.Move(temporary, path);
        }
        finally
        {
            // Removes only leftovers from a failed write or move; a successful move leaves nothing
            // here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    internal void Remove(SharedPending request)
    {
        var path = PathFor(request.WorkspaceId);
        if (!Directory.Exists(Root))
        {
            return;
        }
        using var lockStream = Acquire(request.WorkspaceId);
        RemoveLocked(request, path);
    }

    private void RemoveLocked(SharedPending request, string path, bool required = false)
    {
        var saved = ReadLocked(request.WorkspaceId, path);
        if (saved is null)
        {
            if (required)
            {
                throw Missing();
            }
            return;
        }
        // Deletion happens only after the stored request matches.
        Match(saved, request);
        File.Delete(path);
    }

    private static void Match(SharedPending saved, SharedPending request)
    {
        // Equal keys are not enough; any differing serialized field counts as a change.
        if (saved.Key != request.Key
            || Sha(JsonSerializer.SerializeToUtf8Bytes(saved, ControlJson.Options))
                != Sha(JsonSerializer.SerializeToUtf8Bytes(request, ControlJson.Options)))
        {
            throw new LayoutException("Another RenraVik window changed the retained request. Choose Refresh before retrying or discarding anything. The newer request was preserved.");
        }
    }

    private FileStream Acquire(string workspace)
    {
        var path = Path.Combine(Root, workspace + ".lock");
        Ordinary(path);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None makes the open handle the lock; the lock file itself is never
                // deleted here.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when ((exception.HResult & 0xffff) is 5 or 32 or 33)
            {
                // At 50 ms per retry this allows roughly 60 attempts over 3 seconds.
                if (watch.Elapsed >= TimeSpan.FromSeconds(3))
                {
                    throw new LayoutException("Another RenraVik window is using this workspace's retained save. Wait for its save or retry to finish, then choose Refresh. No retained request was changed.");
                }
                Thread.Sleep(50);
            }
        }
    }

    internal RequestLease Claim(SharedPending request)
    {
        var path = PathFor(request.WorkspaceId);
        if (!Directory.Exists(Root))
        {
            throw Missing();
        }
        // On success the lease owns this handle; it is closed here only on failure.
        var lockStream = Acquire(request.WorkspaceId);
        try
        {
            Match(ReadLocked(request.WorkspaceId, path) ?? throw Missing(), request);
            return new RequestLease(this, request, path, lockStream);
        }
        catch
        {
            lockStream.Dispose();
            throw;
        }
    }

    static LayoutException Missing()
        => new("The retained request was already completed or discarded in another RenraVik window. Choose Refresh to inspect history before starting a new save. This request was not sent again.");

    /// <summary>
    /// Complete deletes under the held lock but does not release it; callers must still dispose.
    /// </summary>
    internal sealed class RequestLease(SharedRequestStore store, SharedPending request, string path, FileStream lease)
        : IDisposable
    {
        private bool disposed;
        internal void Complete()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // required turns a vanished file into an error.
            store.RemoveLocked(request, path, required: true);
        }
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                lease.Dispose();
            }
        }
    }
    private static readonly Regex Id = new("\\A[a-f0-9]{32}\\z");
}
