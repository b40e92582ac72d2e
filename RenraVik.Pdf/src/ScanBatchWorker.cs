/*
 * Runs scan cleanup in a separate helper process and carries its result back, with both ends of
 * the exchange in this class. Prepare, in the calling app, serializes the project, starts the
 * helper with --scan-batch-stdio, writes to its stdin and reads stdout and stderr under byte caps
 * and one token that fires on caller cancellation or after four minutes. Run, inside the helper,
 * reads stdin, calls the supplied work delegate and writes one version-1 ScanBatchResponse. Both
 * sides pass the result through ScanBatch.CheckPrepared.
 */
using System.Diagnostics;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class ScanBatchWorker
{
    /// <summary>
    /// Copies in 32 KiB chunks and throws before writing any chunk that would push the total past
    /// limit; with a 16 KiB limit, 16384 bytes pass and 16385 fail. An empty stream yields an empty
    /// array.
    /// </summary>
    private static async Task<byte[]> Read(Stream source, int limit, CancellationToken token)
    {
        using var output = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + count > limit) throw new LayoutException("Scan helper exchange exceeded its size limit.");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        return output.ToArray();
    }

    // Endpoint for the installed ICC helper. It reads bounded JSON from stdin and writes one
    // JSON response; the caller never supplies an output filesystem path to this process.
    public static async Task<int> Run(Func<ScanBatchProject, CancellationToken, Task<ScanBatchPrepared>> work)
    {
        ScanBatchResponse response;
        try
        {
            // The helper sets no timeout of its own; the parent's four-minute deadline ends it by
            // killing the process.
            var raw = await Read(Console.OpenStandardInput(), 24 * 1024 * 1024, CancellationToken.None);
            var project = ScanBatch.Read(raw);
            var prepared = await work(project, CancellationToken.None);
            ScanBatch.CheckPrepared(project, prepared);
            response = new(1, prepared, null);
        }
        // A helper-local file, corrupt source or GDI/encoder failure must be a user-visible rejection,
        // not an unhandled process fault.
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only LayoutException text reaches the user, and other failures get a fixed message.
            // OutOfMemoryException is not caught, so no response is written.
            response = new(1, null, ex is LayoutException ? ex.Message : "Windows could not render or encode this scan. Previous work is unchanged.");
        }
        await Console.OpenStandardOutput().WriteAsync(JsonSerializer.SerializeToUtf8Bytes(response));
        return response.Error is null ? 0 : 3;
    }

    // Prepare renders a source out of process; a timeout or cancellation kills the child and discards
    // all partial output.
    public static async Task<ScanBatchPrepared> Prepare(ScanBatchProject project, CancellationToken cancellation = default)
    {
        var payload = ScanBatch.Serialize(project);
        var helper = Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe");
        if (!File.Exists(helper)) throw new LayoutException("Matching scan helper is missing. Extract the complete RenraVik package.");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        stop.CancelAfter(TimeSpan.FromMinutes(4));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(helper, "--scan-batch-stdio")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // Kills the whole process tree; the ignored exceptions cover a child that has already
        // exited or cannot be killed.
        void Kill() { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
        async Task<byte[]> ReadBounded(Stream stream, int max)
        {
            // A failed read, such as an oversized reply, kills the child so the exit wait cannot
            // hang.
            try { return await Read(stream, max, stop.Token); }
            catch { Kill(); throw; }
        }
        try
        {
            process.Start();
            using var cancellationRegistration = stop.Token.Register(Kill);
            // Both reads start before stdin is written so the pipes drain at the same time;
            // otherwise a child filling its output pipe could stall both sides.
            var output = ReadBounded(process.StandardOutput.BaseStream, 180 * 1024 * 1024);
            var error = ReadBounded(process.StandardError.BaseStream, 16 * 1024);
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(payload, stop.Token);
                process.StandardInput.Close();
                await Task.WhenAll(output, error, process.WaitForExitAsync(stop.Token));
                // A kill can let the reads finish with truncated data and the process exit; this
                // check keeps such output from being parsed.
                stop.Token.ThrowIfCancellationRequested();
                var response = JsonSerializer.Deserialize<ScanBatchResponse>(await output) ?? throw new LayoutException("Missing scan helper result.");
                if (response.Error is not null) throw new LayoutException(response.Error.Length <= 1500 ? response.Error : "Scan helper rejected this source.");
                // Error is checked first, so a helper's exit code 3 reports its own message.
                if (response.Version != 1 || process.ExitCode != 0 || response.Result is null) throw new LayoutException("Invalid scan helper response.");
                ScanBatch.CheckPrepared(project, response.Result);
                return response.Result;
            }
            finally
            {
                Kill();
                // Runs even on success, so no read or registration outlives the call.
                stop.Cancel();
                // Do not let preserved worker exceptions escape; the typed enforcement below reports the original condition.
                try { await Task.WhenAll(output, error); } catch (Exception ex) when (ex is IOException or OperationCanceledException or LayoutException) { }
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new LayoutException("Scan cleanup exceeded four minutes. Choose fewer pages or a lower DPI; no partial result was applied."); }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or JsonException)
        {
            // Pipe errors caused by a caller-triggered kill surface as cancellation rather than as
            // a helper failure.
            cancellation.ThrowIfCancellationRequested();
            throw new LayoutException("Scan helper failed or returned incomplete data. Previous work is unchanged.");
        }
    }
}
