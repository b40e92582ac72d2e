/*
 * Runs an external PDF engine executable in a per-run temp folder and returns its exit code with
 * captured standard output and error. CreateWorkDirectory makes the folder that RunAsync uses as
 * its working directory and polls for size. DeleteWorkDirectory later removes it, but only if its
 * name matches what CreateWorkDirectory produces. While RunAsync reads both streams at once, a 50
 * ms loop checks memory and folder size, and every exit path kills the process tree and waits for
 * it.
 */
using System.Diagnostics;
using System.Text;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class PdfEngineProcess
{
    /// <summary>
    /// Marks folders created here; DeleteWorkDirectory refuses any folder without it.
    /// </summary>
    private const string Prefix = "RenraVik-pdf-engine-";

    public static string CreateWorkDirectory()
    {
        // The N format gives 32 hex digits with no hyphens, the exact length DeleteWorkDirectory
        // expects after the prefix.
        var path = Path.Combine(Path.GetTempPath(), Prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void DeleteWorkDirectory(string directory)
    {
        var fullPath = Path.GetFullPath(directory);
        // The temp path usually ends in a separator, so it is trimmed to compare equal with
        // GetDirectoryName of a direct child.
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        // Only a direct child of the temp folder named the prefix plus exactly 32 characters
        // passes, so the recursive delete below can never reach any other folder.
        if (!string.Equals(Path.GetDirectoryName(fullPath), temp, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(fullPath).StartsWith(Prefix, StringComparison.Ordinal)
            || Path.GetFileName(fullPath).Length != Prefix.Length + 32)
            throw new LayoutException("Refusing to remove an unowned PDF-engine directory.");
        // A folder that is already gone is not an error.
        if (Directory.Exists(fullPath)) Directory.Delete(fullPath, true);
    }

    public static async Task<PdfEngineProcessResult> RunAsync(string executable,
        IReadOnlyList<string> arguments, string directory, TimeSpan timeout,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Both checks run before anything starts; a relative path is refused even if the file
        // exists.
        if (!File.Exists(executable) || !Path.IsPathFullyQualified(executable))
            throw new LayoutException("Choose an installed PDF engine executable using its full path.");
        if (timeout < TimeSpan.FromSeconds(1) || timeout > TimeSpan.FromMinutes(2))
            throw new LayoutException("PDF engine timeout must be between 1 and 120 seconds.");

        // One token covers caller cancellation and the timeout, so reads, polling and the delay
        // all stop on either.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        linked.CancelAfter(timeout);
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directory
        };
        // Drops these variables from the inherited environment so the host's values for them never
        // reach the child.
        foreach (var variable in new[] { "GS_OPTIONS", "GS_DEVICE", "GS_LIB", "GS_FONTPATH" })
            startInfo.Environment.Remove(variable);
        // Each argument is passed separately, so no quoting is needed.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new LayoutException("The installed PDF engine could not start.");
        // Kills the whole tree; errors from an exited or unkillable process are swallowed, so it
        // is safe to call repeatedly.
        void Kill()
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
        // Fires Kill as soon as the timeout or caller cancels, even while awaiting a read.
        using var registration = linked.Token.Register(Kill);
        async Task<string> Bounded(StreamReader reader)
        {
            var result = new StringBuilder();
            var buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer.AsMemory(), linked.Token)) > 0)
            {
                // Each stream is capped at 65536 characters: with 65536 already read, the next
                // 4096-character chunk exceeds the cap and kills the process.
                if (result.Length + count > 65536)
                {
                    Kill();
                    throw new LayoutException("The PDF engine exceeded its bounded diagnostic output; no candidate was accepted.");
                }
                result.Append(buffer, 0, count);
            }
            return result.ToString();
        }
        // Both streams are drained at once so a full pipe on either cannot stall the engine.
        var outputTask = Bounded(process.StandardOutput);
        var errorTask = Bounded(process.StandardError);
        try
        {
            while (!process.HasExited)
            {
                linked.Token.ThrowIfCancellationRequested();
                long memory;
                try
                {
                    process.Refresh();
                    memory = process.PrivateMemorySize64;
                }
                catch (InvalidOperationException) when (process.HasExited) { break; }
                // Counts only top-level files of the folder against the 256 MiB limit.
                if (memory > 536870912L || Directory.EnumerateFiles(directory).Sum(p => new FileInfo(p).Length) > 268435456L)
                {
                    Kill();
                    throw new LayoutException("The PDF engine exceeded its 512 MiB memory or 256 MiB output limit. Reduce page size or proof resolution.");
                }
                await Task.Delay(50, linked.Token);
            }
            await Task.WhenAll(outputTask, errorTask);
            // Rechecked after exit, since files may grow after the last poll.
            if (Directory.EnumerateFiles(directory).Sum(p => new FileInfo(p).Length) > 268435456L)
                throw new LayoutException("The PDF engine output exceeds 256 MiB. No oversized candidate was accepted.");
            return new PdfEngineProcessResult(process.ExitCode, outputTask.Result, errorTask.Result);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Reached only on timeout; caller cancellation propagates as
            // OperationCanceledException.
            Kill();
            throw new LayoutException("The PDF engine timed out. No partial candidate was accepted.");
        }
        finally
        {
            // Runs on every path, success included, so no engine outlives this call; reader errors
            // caused by the kill are ignored.
            Kill();
            try { await process.WaitForExitAsync(CancellationToken.None); }
            catch (InvalidOperationException) { }
            try
            {
                await Task.WhenAll(outputTask, errorTask);
            }
            catch (Exception error) when (error is OperationCanceledException or LayoutException or IOException) { }
        }
    }
}
