/*
 * Runs a PDF comparison in a second process and also implements that process's side of the
 * exchange. Prepare starts RenraVikIccWorker.exe with --compare-pdf-stdio and writes one JSON Request to its
 * standard input, carrying both PDFs' bytes, fingerprints and names. It then reads one JSON
 * Response from standard output. RunAsync, on the helper side, reads and validates the Request,
 * renders both jobs at the shared Scale, and always writes back either a Review or an error
 * message. Read limits the byte count of every stream in both directions, and a linked timeout
 * kills the helper's process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenraVik.Core;
using static RenraVik.Pdf.DocumentComparison;

namespace RenraVik.Pdf;

/// <summary>
/// Exchange between the application and the separate PDF comparison helper process.
/// </summary>
public static class DocumentComparisonWorker
{
    /// <summary>
    /// The input limit covers two sources of at most 16 MiB each once JSON base64 encodes them,
    /// roughly 2 × 16 × 4/3 ≈ 42.7 MiB, plus the other fields; the output limit applies to the
    /// Response that Prepare reads.
    /// </summary>
    const int InputLimit = 48 * 1024 * 1024, OutputLimit = 150 * 1024 * 1024;

    /// <summary>
    /// Whole normalized helper process input.
    /// </summary>
    private record Request(
        int Version, byte[] Left, string LeftHash, string LeftName,
        byte[] Right, string RightHash, string RightName, Options Options, Pair[] Pairs);

    /// <summary>
    /// Complete whole-report helper response.
    /// </summary>
    private record Response(int Version, Review? Review, string? Error);

    static async Task<byte[]> Read(Stream stream, int maximum, CancellationToken token)
    {
        using MemoryStream output = new();
        byte[] buffer = new byte[64 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The size check runs before each write, so the buffered total never exceeds maximum;
            // with maximum 100, 90 bytes held and a 20-byte chunk, it throws, while a total of
            // exactly 100 passes, and an empty stream yields an empty array.
            if (output.Length + count > maximum)
                throw new LayoutException("Comparison helper exchange exceeded its bound.");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Render scale of 72/25.4, reduced so that the largest art box dimension of either document
    /// maps to at most 1000.
    /// </summary>
    public static double Scale(PdfJob left, PdfJob right) =>
        Math.Min(72.0 / 25.4,
            1000.0 / left.Pages.Concat(right.Pages).SelectMany(
                p => new[] { p.Size(BoxKind.Art).Width, p.Size(BoxKind.Art).Height }).Max());

    /// <summary>
    /// Single strict JSON exchange executed by the separate prepress helper process.
    /// </summary>
    public static async Task<int> RunAsync(Func<PdfJob, int, double, Task<Raster>> render)
    {
        // Every failure except OutOfMemoryException becomes a Response with Error set;
        // LayoutException messages pass through unchanged, and all other exceptions get a fixed
        // message.
        Response response;
        try
        {
            byte[] bytes = await Read(Console.OpenStandardInput(), InputLimit, default);
            Request request = JsonSerializer.Deserialize<Request>(bytes)
                ?? throw new LayoutException("Missing comparison request.");
            // Version, presence, a 16 MiB cap per source and a 250-character cap per name are all
            // checked before any PDF parsing.
            if (request.Version != 1 || request.Left is null || request.Right is null ||
                request.Left.Length > 16 * 1024 * 1024 || request.Right.Length > 16 * 1024 * 1024 ||
                request.LeftName is null || request.RightName is null ||
                request.LeftName.Length > 250 || request.RightName.Length > 250)
                throw new LayoutException("Invalid comparison protocol/sources.");
            // Path.GetFileName drops any directory part, so only the bare name from the request
            // reaches the job.
            PdfJob left = PdfJob.FromBytes(request.Left, Path.GetFileName(request.LeftName));
            PdfJob right = PdfJob.FromBytes(request.Right, Path.GetFileName(request.RightName));
            // The jobs loaded from the sent bytes must report the same Sha256 values the caller
            // sent, otherwise the comparison is refused.
            if (left.Sha256 != request.LeftHash || right.Sha256 != request.RightHash)
                throw new LayoutException("Comparison source fingerprint mismatch.");
            // Both documents use one scale, so their rasters share units; 1000 / 500 = 2 for a
            // largest art side of 500, which is below 72 / 25.4 ≈ 2.83.
            double scale = Scale(left, right);
            Review review = await Compare(left, right, request.Options, request.Pairs,
                (job, page, token) => render(job, page, scale), default);
            response = new Response(1, review, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            response = new Response(
                1, null, e is LayoutException ? e.Message : "Windows PDF comparison could not finish. Original PDFs are unchanged.");
        }
        // A Response is written on success and on error alike, so Prepare always has JSON to
        // parse; the exit code returned below is 3 whenever Error is set.
        await JsonSerializer.SerializeAsync(Console.OpenStandardOutput(), response);
        return response.Error is null ? 0 : 3;
    }

    /// <summary>
    /// Runs the comparison in a separate helper process. Standard output and error are drained
    /// concurrently; both are byte/time bounded.
    /// </summary>
    public static async Task<Review> Prepare(
        PdfJob left, PdfJob right, Options options, Pair[] pairs,
        CancellationToken token = default, string? helperForVerification = null)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout covers the whole exchange: start, writing input, both reads and the wait.
        timeout.CancelAfter(options.Timeout);
        Process process = new();
        // Environment starts as a copy of this process's variables, so only PATH is emptied and
        // SystemRoot, TMP and TEMP are set explicitly.
        process.StartInfo = new ProcessStartInfo
        {
            FileName = helperForVerification ?? Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe"),
            ArgumentList = { "--compare-pdf-stdio" },
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = null, StandardErrorEncoding = null,
            Environment =
            {
                ["PATH"] = "", ["SystemRoot"] = Environment.GetEnvironmentVariable("SystemRoot") ?? "",
                ["TMP"] = Path.GetTempPath(), ["TEMP"] = Path.GetTempPath(),
            },
        };

        // The exceptions swallowed here are the ones Kill raises when the helper has already
        // exited or cannot be terminated, so Kill can be called more than once.
        void Kill()
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (global::System.ComponentModel.Win32Exception) { }
        }

        // If either read fails or exceeds its limit, the helper is killed so the other stream
        // closes and its read ends.
        async Task<byte[]> ReadBounded(Stream stream, int limit)
        {
            try { return await Read(stream, limit, timeout.Token); }
            catch { Kill(); throw; }
        }

        // When the timeout or the caller's token fires, the helper is killed, which ends the
        // pending reads and writes.
        CancellationTokenRegistration cancel = timeout.Token.Register(Kill);
        try
        {
            if (!process.Start()) throw new LayoutException("Windows PDF comparison could not start.");
            Request request = new(1, left.SourceBytes(), left.Sha256, Path.GetFileName(left.SourcePath),
                right.SourceBytes(), right.Sha256, Path.GetFileName(right.SourcePath), options, pairs);
            // Both output reads start before the request is written, so a helper filling its
            // output pipe cannot stall while this side is still writing input.
            Task<byte[]> stdout = ReadBounded(process.StandardOutput.BaseStream, OutputLimit);
            Task<byte[]> stderr = ReadBounded(process.StandardError.BaseStream, 256 * 1024);
            await JsonSerializer.SerializeAsync(process.StandardInput.BaseStream, request, cancellationToken: timeout.Token);
            // Closing input gives the helper end-of-stream, which ends its Read loop.
            process.StandardInput.Close();
            await Task.WhenAll(stdout, stderr);
            // The wait allows two seconds beyond the timeout; the milliseconds are capped at
            // int.MaxValue before the int cast.
            if (!process.WaitForExit((int)Math.Min(int.MaxValue, options.Timeout.TotalMilliseconds) + 2000)) process.Kill(true);
            // A null or wrong-version response, a reported error and a missing review each become
            // their own LayoutException, checked in that order.
            Response? response = JsonSerializer.Deserialize<Response>(stdout.Result);
            if (response?.Version != 1) throw new LayoutException("Windows PDF comparison returned an invalid report.");
            if (response.Error is not null) throw new LayoutException(response.Error);
            if (response.Review is null) throw new LayoutException("Windows PDF comparison returned no report.");
            return response.Review;
        }
        finally
        {
            cancel.Dispose();
        }
    }
}
