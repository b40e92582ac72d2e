/*
 * File access for RoutingQueue, built on CompactionFiles' pins: every read, write and lease first
 * pins the parent folder and its ancestors, so no folder on the way can be swapped for a link
 * while the queue owns it. Write creates new files only unless replacing is asked for, and an
 * atomic write goes through a flushed temporary renamed over the target. HoldVerified keeps a
 * file open against writers after checking its SHA-256; PublishExisting renames a verified stage
 * file to an output name that must not exist yet.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed class RoutingFiles : IDisposable
{
    readonly CompactionFiles pins = new();

    public static string Folder(string path) => HotFolderQueue.CanonicalFolder(path);

    /// <summary>A bare file name that every supported file system accepts.</summary>
    public static void Name(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || Path.GetFileName(name) != name || name.IndexOfAny([.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*']) >= 0
            || name.Any(char.IsControl) || name.EndsWith('.') || name.EndsWith(' ') || name is "." or ".."
            || Regex.IsMatch(name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new LayoutException("Use a plain file name without folders, reserved names or special characters: " + name);
    }

    public bool Exists(string path)
    {
        var full = Path.GetFullPath(path);
        if (Directory.Exists(Path.GetDirectoryName(full))) pins.Pin(Path.GetDirectoryName(full)!);
        var info = new FileInfo(full);
        if (info.Exists || Directory.Exists(full)) { if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new LayoutException("Routing storage refuses links and reparse points: " + info.Name); return true; }
        return false;
    }

    /// <summary>Pins an existing folder, or with create makes it (and missing parents) first.</summary>
    public void Pin(string path, bool create)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full))
        {
            if (!create) throw new LayoutException("A routing folder is missing: " + full);
            if (Path.GetDirectoryName(full) is { } parent) Pin(parent, true);
            Directory.CreateDirectory(full);
        }
        pins.Pin(full);
    }

    FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
    {
        var full = Path.GetFullPath(path);
        pins.Pin(Path.GetDirectoryName(full)!);
        return CompactionFiles.OpenFile(full, access, share, mode);
    }

    static byte[] ReadAll(FileStream stream, long limit)
    {
        if (stream.Length > limit) throw new LayoutException("A routing file exceeds its supported size: " + Path.GetFileName(stream.Name));
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>An exclusive lock file, created when missing and never deleted.</summary>
    public FileStream Lease(string path) => Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    public byte[] Read(string path, long limit) { using var stream = Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); return ReadAll(stream, limit); }

    /// <summary>
    /// Reads a file another owner replaces by rename; sharing writes and deletion never blocks
    /// that owner, and a file that changes length while read is refused.
    /// </summary>
    public byte[] ReadPublishedSnapshot(string path, long limit)
    {
        using var stream = Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = ReadAll(stream, limit);
        if (stream.Length != bytes.Length) throw new LayoutException("The routing history changed while it was read; try again.");
        return bytes;
    }

    /// <summary>
    /// Without replace the file must be new. With atomic the bytes reach the target only by a
    /// rename of a flushed temporary, so readers see the old or the new file whole.
    /// </summary>
    public void Write(string path, byte[] bytes, bool replace, bool atomic)
    {
        var full = Path.GetFullPath(path);
        if (!atomic)
        {
            using var stream = Open(full, replace ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(bytes); stream.Flush(true);
            return;
        }
        var temporary = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".writing");
        try
        {
            using (var stream = Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            if (!replace && File.Exists(full)) throw new LayoutException("A routing file already exists and was not replaced: " + Path.GetFileName(full));
            File.Move(temporary, full, replace);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Opens the file against writers and returns it only if its SHA-256 is sha.</summary>
    public FileStream HoldVerified(string path, string sha) => Hold(path, sha, FileShare.Read);

    FileStream Hold(string path, string sha, FileShare share)
    {
        var stream = Open(path, FileMode.Open, FileAccess.Read, share);
        try
        {
            if (Convert.ToHexString(SHA256.HashData(stream)) != sha) throw new LayoutException("A routing file no longer matches its recorded checksum: " + Path.GetFileName(path));
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>Renames a verified stage file to an output name that must not exist yet.</summary>
    public void PublishExisting(string stage, string output, string sha)
    {
        pins.Pin(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using (Hold(stage, sha, FileShare.Read | FileShare.Delete))
            File.Move(Path.GetFullPath(stage), Path.GetFullPath(output), false);
    }

    public void Dispose() => pins.Dispose();
}
