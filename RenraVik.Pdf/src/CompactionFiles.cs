/*
 * Pinned, identity-checked file access for queue maintenance. Pin opens and holds a handle on a
 * folder and every ancestor (outermost first) so none can be swapped for a link while the pins
 * are held; symbolic links, junctions and other reparse points are refused. Capture opens one
 * file under its pinned folder, hashes it and keeps the handle open until Dispose: a plain capture
 * shares only reading, a deleting capture shares nothing but deletion, and Remove deletes the file
 * only while the path still names the captured file. Identities come from the open handle: the
 * volume serial and file index on Windows, the mount and inode from /proc/self/fdinfo on Linux.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed class CompactionFiles : IDisposable
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint sharing, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    static extern int OpenUnix(string path, int flags);
    struct Info { internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }

    readonly Dictionary<string, SafeFileHandle> folders = new(StringComparer.OrdinalIgnoreCase);
    readonly List<IDisposable> held = [];

    /// <summary>A capture held open until the owning CompactionFiles is disposed.</summary>
    public sealed class Captured
    {
        readonly FileStream stream;
        readonly string path;
        internal Captured(FileStream stream, string path, CompactionFileEvidence evidence, bool readOnly) { this.stream = stream; this.path = path; Evidence = evidence; ReadOnly = readOnly; }
        public CompactionFileEvidence Evidence { get; }
        public bool ReadOnly { get; }
        public byte[] Bytes(int limit)
        {
            if (stream.Length > limit) throw new LayoutException("A captured file exceeds its supported size.");
            var bytes = new byte[stream.Length];
            stream.Position = 0; stream.ReadExactly(bytes);
            return bytes;
        }
        /// <summary>Deletes the file only while its path still names the captured file.</summary>
        public void Remove()
        {
            using (var check = OpenForIdentity(path))
                if (LeaseIdentity(check) with { Written = 0 } != Evidence.Identity with { Written = 0 }) throw new LayoutException("A captured file was replaced after review; it was not removed.");
            File.Delete(path);
        }
    }

    /// <summary>A full, local, non-network folder path without a trailing separator.</summary>
    public static string LocalFolder(string path) => HotFolderQueue.CanonicalFolder(path);

    /// <summary>
    /// Joins a relative path (either separator) below parent and refuses anything that would
    /// leave it.
    /// </summary>
    public static string Child(string parent, string relative)
    {
        var parts = relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        if (Path.IsPathRooted(relative) || parts.Length == 0 || parts.Any(p => p is "." or ".." || p.Contains(':')))
            throw new LayoutException("Queue storage paths must stay inside their folder.");
        return Path.Combine([Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)), .. parts]);
    }

    public static CompactionFileIdentity LeaseIdentity(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!GetFileInformationByHandle(handle, out var info)) throw new IOException("Cannot read a queue file identity: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            return new(info.Volume, (ulong)info.IndexHigh << 32 | info.IndexLow, (long)((ulong)info.CreationHigh << 32 | info.CreationLow), (long)((ulong)info.WriteHigh << 32 | info.WriteLow));
        }
        return Identity(handle);
    }

    static CompactionFileIdentity Identity(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows()) return LeaseIdentity(handle);
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Queue file identities need Windows or Linux.");
        ulong volume = 0, index = 0;
        foreach (var line in File.ReadAllLines("/proc/self/fdinfo/" + handle.DangerousGetHandle()))
        {
            if (line.StartsWith("mnt_id:", StringComparison.Ordinal)) volume = ulong.Parse(line[7..].Trim());
            else if (line.StartsWith("ino:", StringComparison.Ordinal)) index = ulong.Parse(line[4..].Trim());
        }
        if (index == 0) throw new IOException("Cannot read a queue file identity.");
        return new(volume, index, File.GetCreationTimeUtc(handle).Ticks, File.GetLastWriteTimeUtc(handle).Ticks);
    }

    /// <summary>
    /// Windows opens with attribute access only, which no sharing mode of the held capture refuses.
    /// </summary>
    static SafeFileHandle OpenForIdentity(string path)
    {
        if (!OperatingSystem.IsWindows()) return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var handle = CreateFileW(@"\\?\" + Path.GetFullPath(path), 0x80, 7, 0, 3, 0x00200000, 0);
        if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Cannot inspect a captured file: " + new Win32Exception(Marshal.GetLastWin32Error()).Message); }
        return handle;
    }

    /// <summary>Opens a folder handle that blocks renaming it (Windows) and refuses links.</summary>
    internal static SafeFileHandle OpenFolder(string path)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var info = new DirectoryInfo(path);
        if (!info.Exists) throw new DirectoryNotFoundException("Queue folder is missing: " + path);
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new LayoutException("Use direct local folders, not symbolic links or junctions.");
        SafeFileHandle handle;
        if (OperatingSystem.IsWindows())
        {
            // No data access; sharing read and write but not delete keeps the folder from being
            // renamed. Backup semantics opens a directory, and the reparse flag opens a link itself.
            handle = CreateFileW(@"\\?\" + path, 0, 3, 0, 3, 0x02000000 | 0x00200000, 0);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Cannot pin queue folder " + path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message); }
        }
        else
        {
            // O_RDONLY | O_CLOEXEC; the descriptor keeps the directory's identity while held.
            int descriptor = OpenUnix(path, 0x80000);
            if (descriptor < 0) throw new IOException("Cannot pin queue folder " + path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            handle = new SafeFileHandle(descriptor, true);
        }
        // The path is checked again through the handle: it must still be a directory that is no link.
        if (!File.GetAttributes(handle).HasFlag(FileAttributes.Directory) || new DirectoryInfo(path).LinkTarget is not null) { handle.Dispose(); throw new LayoutException("Use direct local folders, not symbolic links or junctions."); }
        return handle;
    }

    /// <summary>Pins the folder and each ancestor; pinning a folder again reuses its handle.</summary>
    public SafeFileHandle Pin(string path)
    {
        var chain = new Stack<string>();
        for (var x = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); x is not null; x = Path.GetDirectoryName(x)) chain.Push(x);
        SafeFileHandle? last = null;
        foreach (var folder in chain)
        {
            if (!folders.TryGetValue(folder, out last)) folders.Add(folder, last = OpenFolder(folder));
        }
        return last!;
    }

    internal static FileStream OpenFile(string path, FileAccess access, FileShare share, FileMode mode = FileMode.Open)
    {
        var info = new FileInfo(path);
        if (info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw new LayoutException("Queue storage refuses links and reparse points: " + info.Name);
        var stream = new FileStream(path, mode, access, share, 81920, FileOptions.None);
        if (File.GetAttributes(stream.SafeFileHandle).HasFlag(FileAttributes.Directory)) { stream.Dispose(); throw new LayoutException("Expected a file, found a folder: " + info.Name); }
        return stream;
    }

    public byte[] Read(string path, int limit)
    {
        Pin(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = OpenFile(path, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit) throw new LayoutException("A queue file exceeds its supported size: " + Path.GetFileName(path));
        var bytes = new byte[stream.Length]; stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Replaces path with bytes: written and flushed beside it, then renamed over it.</summary>
    public void Atomic(string path, byte[] bytes)
    {
        path = Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(path)!;
        Pin(folder);
        string temporary = Path.Combine(folder, ".compaction-writing-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var stream = OpenFile(temporary, FileAccess.Write, FileShare.None, FileMode.CreateNew)) { stream.Write(bytes); stream.Flush(true); }
            if (File.Exists(path)) OpenFile(path, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete).Dispose();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Hashes the file and keeps it open: with exclusive set the handle shares only deletion, so
    /// Remove can later delete exactly what was reviewed.
    /// </summary>
    public Captured Capture(string path, string label, bool exclusive, CancellationToken token)
    {
        path = Path.GetFullPath(path);
        Pin(Path.GetDirectoryName(path)!);
        token.ThrowIfCancellationRequested();
        var stream = OpenFile(path, FileAccess.Read, exclusive ? FileShare.Delete : FileShare.Read | FileShare.Delete);
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920]; int count; long total = 0;
            while ((count = stream.Read(buffer)) > 0) { token.ThrowIfCancellationRequested(); sha.AppendData(buffer, 0, count); total += count; }
            bool readOnly = File.GetAttributes(stream.SafeFileHandle).HasFlag(FileAttributes.ReadOnly) || !OperatingSystem.IsWindows() && (File.GetUnixFileMode(stream.SafeFileHandle) & UnixFileMode.UserWrite) == 0;
            var captured = new Captured(stream, path, new CompactionFileEvidence(label, total, Convert.ToHexString(sha.GetHashAndReset()), LeaseIdentity(stream.SafeFileHandle)), readOnly);
            held.Add(stream);
            return captured;
        }
        catch { stream.Dispose(); throw; }
    }

    public void Dispose()
    {
        foreach (var item in held) item.Dispose();
        foreach (var handle in folders.Values) handle.Dispose();
        held.Clear(); folders.Clear();
    }
}
