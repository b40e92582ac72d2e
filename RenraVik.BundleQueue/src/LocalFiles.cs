/*
 * Local-folder rules and file access for the grouped queue. ValidatePath accepts only fully
 * qualified local paths. Pin creates a folder when asked and refuses links and junctions; on Windows
 * it also holds a handle on the folder and each ancestor, shared for reading and writing but not
 * deletion, so none can be renamed or replaced until Dispose. Lease opens the Input lease file with
 * no sharing, Read reads a bounded file, and Atomic writes a temporary ".queue-writing-" file beside
 * the target, flushes it to disk and moves it over the target.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RenraVik.Core;

namespace RenraVik.BundleQueue;

internal sealed class LocalFiles : IDisposable
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint sharing, nint security, uint creation, uint flags, nint template);
    private readonly Dictionary<string, SafeFileHandle> pinned = new(StringComparer.OrdinalIgnoreCase);
    internal static void ValidatePath(string path)
    {
        // Relative, UNC, device and alternate-stream paths and network drives are refused.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || OperatingSystem.IsWindows() && (path.IndexOf(':', 2) >= 0 || new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).DriveType == DriveType.Network))
            throw new LayoutException("Choose ordinary local folders by full path. Network, device, relative and alternate-stream paths are not supported for grouped workflows.");
    }
    internal void Pin(string path, bool create)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (create) Directory.CreateDirectory(full);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("The queue folder " + full + " is missing.");
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new LayoutException("Queue folders must be ordinary local folders, not symbolic links or junctions.");
        if (!OperatingSystem.IsWindows()) return;
        for (var folder = full; folder is not null; folder = Path.GetDirectoryName(folder))
        {
            if (pinned.ContainsKey(folder)) continue;
            // Backup semantics opens a folder; read and write sharing without delete blocks renames.
            var handle = CreateFileW(@"\\?\" + folder, 0, 3, nint.Zero, 3, 0x02000000, nint.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Cannot hold the queue folder " + folder + " open: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message); }
            pinned.Add(folder, handle);
        }
    }
    internal static FileStream Lease(string path) => new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    internal static byte[] Read(string path, int maximum)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new LayoutException("Queue files must be ordinary local files, not links.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximum) throw new LayoutException($"{Path.GetFileName(path)} exceeds its {maximum:N0}-byte limit.");
        var bytes = new byte[stream.Length]; stream.ReadExactly(bytes); return bytes;
    }
    internal static void Atomic(string path, byte[] bytes)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, ".queue-writing-" + Guid.NewGuid().ToString("N"));
        try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); } File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public void Dispose() { foreach (var handle in pinned.Values) handle.Dispose(); pinned.Clear(); }
}
