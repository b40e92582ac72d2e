/*
 * Compresses images in a PDF through a helper process that runs this same class. PrepareAsync is
 * the host side: it starts RenraVikIccWorker.exe with --compress-pdf-stdio, writes one JSON
 * Request to its standard input, and reads bounded standard output and error. RunAsync is the
 * helper side: it reads that request, checks it, calls PdfCompression.PrepareAsync and always
 * writes one JSON Response. Both sides read through Read, which enforces the size bounds. A
 * two-minute token linked to the caller's token kills the helper's process tree.
 */
using System.Diagnostics;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class PdfCompressionWorker
{
    /// <summary>
    /// Caps a whole JSON message rather than the PDF alone. System.Text.Json writes byte[] as
    /// base64, so a 64 MiB source becomes about 85.3 MiB of text before the other fields are added.
    /// </summary>
    const int Limit = 92 * 1024 * 1024;
    /// <summary>
    /// Copies the stream in 32 KiB chunks until end of stream and returns an empty array for an
    /// empty stream. The bound is checked before each write, so the buffer never exceeds limit.
    /// </summary>
    internal static async Task<byte[]> Read(Stream source, int limit, CancellationToken token)
    {
        using var result = new MemoryStream();
        byte[] buffer = new byte[32 * 1024];
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            // With limit 16 KiB, a first read of 20 KiB fails here at once and none of its bytes
            // are written.
            if (result.Length + count > limit)
            {
                throw new LayoutException("Compression helper exchange exceeded its size bound.");
            }
            await result.WriteAsync(buffer.AsMemory(0, count), token);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Entry point for the helper process. The jpeg delegate is passed to PdfCompression unchanged.
    /// </summary>
    public static async Task<int> RunAsync(Func<byte[], int, int, int, int, int, Task<byte[]>> jpeg)
    {
        Response response;
        try
        {
            var input = await Read(Console.OpenStandardInput(), Limit, CancellationToken.None);
            var request = JsonSerializer.Deserialize<Request>(input)
                ?? throw new LayoutException("Missing compression request.");
            // Version and size are checked before any parsing or hashing of the PDF.
            if (request.Version != 1 || request.Source is null || request.Source.Length > 64 * 1024 * 1024)
            {
                throw new LayoutException("Unsupported compression protocol or source size.");
            }
            var source = PdfJob.FromBytes(request.Source, "Compression-input.pdf");
            // The checksum is recomputed from the received bytes, so a truncated or altered source
            // is rejected.
            if (source.Sha256 != request.Hash) { throw new LayoutException("Compression input checksum mismatch."); }
            var result = await PdfCompression.PrepareAsync(source, request.Options, jpeg);
            response = new Response(1, result.Document.SourceBytes(), result.Analysis, result.Options,
                result.CandidateBytes, result.ChangedImages, result.RetainedOriginal, result.Notice, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only LayoutException messages reach the host; any other failure gets this fixed
            // text.
            response = new Response(1, null, null, null, 0, 0, true, null,
                ex is LayoutException ? ex.Message : "The Windows image codec could not prepare this copy. Original data remains unchanged.");
        }
        var exit = Console.OpenStandardOutput();
        await exit.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(response));
        // Exit code 3 marks an error reply. The host reads the Error field before it checks the
        // exit code.
        return response.Error is null ? 0 : 3;
    }

    /// <summary>
    /// Runs the image helper with one bounded JSON request on standard input
    /// and one JSON result on standard output.
    /// </summary>
    public static async Task<CompressionResult> PrepareAsync(
        PdfJob source, CompressionOptions options,
        CancellationToken cancellation = default)
    {
        // Options and size are checked before any process is started.
        PdfCompression.Validate(options);
        if (source.ByteLength > 64 * 1024 * 1024)
        {
            throw new LayoutException("Compression source exceeds 64 MiB.");
        }
        string helper = Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe");
        if (!File.Exists(helper))
        {
            throw new LayoutException("Matching Windows image helper is missing. Extract the complete RenraVik package.");
        }
        // Fires on caller cancellation or after two minutes, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(helper, "--compress-pdf-stdio")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory
            }
        };
        try
        {
            process.Start();
            void Kill()
            {
                try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            // When the token fires, the helper is killed, which closes its pipes and ends any
            // pending reads.
            using var stop = timeout.Token.Register(Kill);
            // One owned task set owns every awaited exchange.  The JSON result and its
            // error drain are awaited before validation, and catch cannot return
            // before those tasks have been observed and their pipe bytes disposed.
            async Task<byte[]> Forward(Stream stream, int limit)
            {
                // Any read failure, including exceeding the bound, kills the helper.
                try { return await Read(stream, limit, timeout.Token); }
                catch { Kill(); throw; }
            }
            // Both readers start before the request is written, so a helper that fills its output
            // or error pipe does not block while the host is still writing input.
            var result = Forward(process.StandardOutput.BaseStream, Limit);
            var errors = Forward(process.StandardError.BaseStream, 16 * 1024);
            try
            {
                await JsonSerializer.SerializeAsync(
                    process.StandardInput.BaseStream,
                    new Request(1, source.SourceBytes(), source.Sha256, options),
                    cancellationToken: timeout.Token);
                // Closing input gives the helper's Read its end of stream.
                process.StandardInput.Close();
                await Task.WhenAll(result, errors,
                    process.WaitForExitAsync(timeout.Token));
                // Cancellation that arrives after every task has finished still discards the
                // result.
                timeout.Token.ThrowIfCancellationRequested();
                var parsed = JsonSerializer.Deserialize<Response>(await result)
                    ?? throw new LayoutException("Missing compression helper result.");
                if (parsed.Error is not null)
                {
                    // Helper error text longer than 1500 characters is replaced with a short fixed
                    // message.
                    throw new LayoutException(parsed.Error.Length <= 1500 ? parsed.Error
                        : "Compression helper rejected the source.");
                }
                // The reply must echo the source hash and the exact options, which rejects a
                // result prepared for a different request.
                if (process.ExitCode != 0 || parsed.Version != 1 || parsed.Pdf is null
                    || parsed.Pdf.Length > 64 * 1024 * 1024 || parsed.Analysis is null || parsed.Analysis.SourceSha256 != source.Sha256
                    || parsed.Options != options || parsed.Notice is null)
                {
                    throw new LayoutException("Compression helper returned an invalid or stale result.");
                }
                var optimized = PdfJob.FromBytes(parsed.Pdf, "Compression-review.pdf");
                return new CompressionResult(optimized, parsed.Analysis, options,
                    parsed.CandidateBytes, parsed.ChangedImages, parsed.RetainedOriginal, parsed.Notice);
            }
            finally
            {
                // Runs on every path, including success. The readers are then awaited so their
                // exceptions are observed before the method returns.
                Kill();
                timeout.Cancel();
                try { await Task.WhenAll(result, errors); } catch (Exception c)
                    when (c is OperationCanceledException or IOException or LayoutException) { }
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new LayoutException("Compression exceeded its two-minute helper limit. All partial work was discarded; use a smaller PDF.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or JsonException)
        {
            // Pipe or JSON errors caused by caller cancellation are reported as cancellation, not
            // as helper failure.
            cancellation.ThrowIfCancellationRequested();
            throw new LayoutException("Compression helper failed or returned a truncated result. Re-extract matching files; no source was changed.");
        }
    }
    /// <summary>
    /// Both sides serialize these records by property name.
    /// </summary>
    sealed record Request(int Version, byte[] Source, string Hash, CompressionOptions Options);
    sealed record Response(
        int Version, byte[]? Pdf, CompressionAnalysis? Analysis, CompressionOptions? Options,
        long CandidateBytes, int ChangedImages, bool RetainedOriginal, string? Notice, string? Error);
}
