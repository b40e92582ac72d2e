/*
 * Opens one local input file for capture: links are refused, and the file is held open with
 * read-only sharing so no writer can change it between the length check and the read.
 */
using RenraVik.Core;

namespace RenraVik.Intake;

public sealed class GuardedFile : IDisposable
{
    public FileStream Stream { get; }
    private GuardedFile(FileStream stream) { Stream = stream; }

    public static GuardedFile Open(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked input files are not supported: " + Path.GetFileName(path));
        return new GuardedFile(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    /// <summary>Reads the whole file from its start; a file longer than max, or one whose length changes, fails.</summary>
    public byte[] Read(long max)
    {
        var length = Stream.Length;
        if (length > max) throw new LayoutException($"{Path.GetFileName(Stream.Name)} exceeds its {max:N0}-byte capture limit.");
        var buffer = new byte[length];
        Stream.Position = 0;
        Stream.ReadExactly(buffer);
        if (Stream.Length != length || Stream.ReadByte() != -1) throw new IOException("The input file changed while it was read.");
        return buffer;
    }

    public void Dispose() => Stream.Dispose();
}
