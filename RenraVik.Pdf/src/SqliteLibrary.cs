/*
 * Joins the capture databases' DllImport("winsqlite3") (CaptureDatabase, FormCaptureDatabase) to
 * the system SQLite library off Windows: the runtime resolves that name to Debian's libsqlite3
 * (package libsqlite3-0). Windows keeps its own winsqlite3.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenraVik.Pdf;

internal static class SqliteLibrary
{
#pragma warning disable CA2255 // The resolver must be in place before the first capture database call.
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Register() => NativeLibrary.SetDllImportResolver(typeof(SqliteLibrary).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path) =>
        name == "winsqlite3" && !OperatingSystem.IsWindows() &&
        NativeLibrary.TryLoad("libsqlite3.so.0", assembly, path, out var handle) ? handle : IntPtr.Zero;
}
