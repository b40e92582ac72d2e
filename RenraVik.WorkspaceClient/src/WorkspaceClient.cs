/*
 * Wraps one of two transports behind a single client: an in-process ControlService that owns a
 * local folder, or an HttpClient fixed to 127.0.0.1. Both factory methods probe capabilities and
 * read the workspace identity before returning a client, and dispose it if either step fails.
 * Every public call passes through Execute, which refuses work after disposal, counts admitted
 * calls and runs them one at a time under a single semaphore. Arguments, responses and downloads
 * go through bounded serialization, bounded reading and duplicate-free parsing, and downloads must
 * also match their SHA-256 and carry a safe filename. Disposal waits for every admitted call to
 * drain before it releases the service or the HTTP client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Control;
using static RenraVik.Control.ControlJson;

namespace RenraVik.WorkspaceClient;

/// <summary>
/// Client for the shared-jobs protocol, over a local service or a loopback HTTP host.
/// Every call, response and download uses bounded buffering and honours cancellation.
/// </summary>
public sealed partial class WorkspaceClient : IAsyncDisposable
{
    /// <summary>
    /// Empty until a factory method reads it from workspace.info; Send treats the empty value as
    /// not yet known, so it then neither sends nor checks the workspace header.
    /// </summary>
    public string WorkspaceId { get; private set; } = "";

    const int MiB = 1024 * 1024;
    /// <summary>
    /// designer.get results may reach JsonLimit (96 MiB) and every other result RecordLimit (16
    /// MiB); serialized arguments are always capped at JsonLimit, and downloads at DownloadLimit
    /// (256 MiB).
    /// </summary>
    const int RecordLimit = 16 * MiB, JsonLimit = 96 * MiB, DownloadLimit = 256 * MiB;
    /// <summary>
    /// Exactly one of local and http is set, depending on which constructor ran; the transport is
    /// chosen by testing local != null or http != null.
    /// </summary>
    readonly ControlService? local;
    readonly HttpClient? http;
    /// <summary>
    /// Shared by CallAsync and DownloadAsync, so at most one operation of either kind runs at a
    /// time.
    /// </summary>
    readonly SemaphoreSlim operations = new(1, 1);
    readonly object lifetime = new();
    readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts calls admitted by Execute that have not finished, including calls still queued on the
    /// semaphore; it is read and written only under lifetime.
    /// </summary>
    int accepted;
    /// <summary>
    /// Once set, Execute refuses new calls; drained completes when closing is set and accepted is
    /// zero.
    /// </summary>
    bool closing;
    /// <summary>
    /// Holds the one shutdown task, so repeated DisposeAsync calls all await the same sequence.
    /// </summary>
    Task? disposal;

    public string Description { get; }
    public bool IsRemote => http != null;

    WorkspaceClient(ControlService service, string folder)
    {
        local = service;
        Description = "Local shared jobs: " + folder;
    }

    WorkspaceClient(HttpClient client, int port)
    {
        http = client;
        Description = $"Running local host: 127.0.0.1:{port}";
    }

    /// <summary>Opens a new exclusively owned local-disk workspace without exposing a service.</summary>
    public static WorkspaceClient OpenLocal(string dataFolder)
    {
        ControlService? service = null;
        try
        {
            // Needs a rooted absolute path: a relative value such as "jobs" is refused before any
            // disk access.
            if (string.IsNullOrWhiteSpace(dataFolder) || !Path.IsPathFullyQualified(dataFolder))
                throw new ControlException("DATA_DIRECTORY", "Choose a full path to a dedicated local shared-jobs folder.", 400);
            var full = Path.GetFullPath(dataFolder);
            RequireLocalPath(full, "DATA_DIRECTORY", "Shared jobs require a local disk folder.");
            service = new ControlService(full);
            // The service constructor proves exclusive ownership.  Immediately probe it;
            // never publish or return an unusable service.
            var client = new WorkspaceClient(service, full);
            // These two calls block on the service directly and bypass Execute, because the client
            // has not yet been returned to any caller that could overlap them.
            Probe(Element(service.InvokeAsync("capabilities", Element(new { }), default).GetAwaiter().GetResult()!));
            client.WorkspaceId = Identity(Element(service.InvokeAsync("workspace.info", Element(new { }), default).GetAwaiter().GetResult()!));
            return client;
        }
        catch (ControlException)
        {
            // Disposing on failure releases the folder that the service constructor claimed
            // exclusively.
            service?.Dispose();
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            service?.Dispose();
            throw new ControlException("WORKSPACE_UNAVAILABLE", "The shared-jobs folder is busy, unavailable or not writable. If a control host already owns it, connect to that host instead.", 503);
        }
    }

    /// <summary>Connects only to a host on 127.0.0.1.</summary>
    public static async Task<WorkspaceClient> ConnectHttpAsync(
        int port,
        string tokenFile,
        CancellationToken cancellation = default)
    {
        // The port is checked before the token file is read or any socket is opened.
        if (port is < 1 or > 65535) throw new ControlException("PORT", "Choose the running host's port, from 1 to 65,535.", 400);
        cancellation.ThrowIfCancellationRequested();
        var token = await Task.Run(() => ReadToken(tokenFile), cancellation).ConfigureAwait(false);
        // No proxy, auto-decompression, cookies or unbounded response header buffer may replace the checked request.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10), MaxResponseHeadersLength = 32,
            Credentials = null,
        };
        // HttpClient's own timeout is disabled; each call's cancellation token, plus the 15-second
        // link during connect, bounds waiting instead.
        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The bearer token is set as a default header, so every request, including the probe,
        // carries it.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var workspace = new WorkspaceClient(client, port);
        try
        {
            // The linked source cancels when the caller cancels or when 15 seconds pass, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                // WorkspaceId is still empty here, so these requests carry no workspace header and
                // Send skips the identity echo check.
                Probe(await workspace.CallAsync("capabilities", new { }, timeout.Token).ConfigureAwait(false));
                var identity = await workspace.CallAsync("workspace.info", new { }, timeout.Token).ConfigureAwait(false);
                workspace.WorkspaceId = Identity(identity);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // The filter tells the two causes apart: a cancellation is blamed on the 15-second
                // limit only when the caller's own token is not cancelled; a caller cancellation
                // propagates unchanged.
                throw new ControlException("CONNECTION_TIMEOUT", "The local host did not answer its capability check within 15 seconds.", 504);
            }
            return workspace;
        }
        catch
        {
            // Any failure, including the timeout, disposes the client, which disposes the
            // HttpClient and its handler.
            await workspace.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Calls a documented operation with an exact UTF-8 JSON object and scoped payload.</summary>
    public Task<JsonElement> CallAsync(
        string operation,
        object? args,
        CancellationToken cancellation = default) => Execute(async () =>
        {
            // Each dot-separated part must start with a lowercase letter and hold only lowercase
            // letters and digits: "jobs.list" passes, while "Jobs.list", "jobs..list" and "2jobs"
            // fail.
            if (string.IsNullOrEmpty(operation) || operation.Length > 100 ||
                operation.Split('.').Any(p => p.Length == 0 || p[0] is < 'a' or > 'z' || p.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9'))))
                throw new ControlException("OPERATION", "Use an operation name returned by capabilities, such as jobs.list.");
            var limit = operation == "designer.get" ? JsonLimit : RecordLimit;
            // Task.Run gets CancellationToken.None, so the delegate always starts and observes
            // cancellation itself through the check below and the awaited calls.
            return await Task.Run(async () =>
            {
                cancellation.ThrowIfCancellationRequested();
                // Parsing the serialized arguments applies the response rules to requests too: a
                // non-object root, such as null args serialized as null, or a duplicate field name
                // is rejected.
                var payload = SerializeBounded(args, JsonLimit);
                using var arguments = Parse(payload);
                if (local != null)
                {
                    // Local results are serialized and parsed again, so they face the same size
                    // limit and duplicate check as HTTP responses.
                    using var result = Parse(SerializeBounded(
                        await local.InvokeAsync(operation, arguments.RootElement, cancellation).ConfigureAwait(false), limit));
                    // The element is cloned because the document that owns it is disposed when the
                    // method returns.
                    return result.RootElement.Clone();
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, "v1/tools/" + operation)
                {
                    Content = new ByteArrayContent(payload)
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // Send may already throw for a redirect or a workspace mismatch; JsonResponse then
                // enforces the size limit and turns host errors into exceptions.
                using var response = await Send(request, cancellation).ConfigureAwait(false);
                return await JsonResponse(response, limit, cancellation).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(false);
        }, cancellation);

    public Task<ControlDownload> DownloadAsync(
        string jobId,
        string artifactId,
        CancellationToken cancellation = default) => Execute(async () =>
    {
        // The IDs are checked inside the queued action, after the semaphore is taken; each must be
        // exactly 32 lowercase hex characters.
        if (!Id(jobId) || !Id(artifactId)) throw new ControlException("INVALID_ID", "Use the job and artifact IDs returned by the service.");
        return ValidateDownload(await Task.Run(async () =>
        {
            cancellation.ThrowIfCancellationRequested();
            // A local download is returned as it is, but ValidateDownload below still checks its
            // size, checksum and name exactly as for HTTP.
            if (local != null) return local.Download(jobId, artifactId);
            using var request = new HttpRequestMessage(HttpMethod.Get, $"v1/jobs/{jobId}/artifacts/{artifactId}");
            using var response = await Send(request, cancellation).ConfigureAwait(false);
            // The checksum is mandatory service protocol.
            if (!response.IsSuccessStatusCode)
            {
                // For a non-success status JsonResponse throws the host's own error, or a protocol
                // error when none is usable.
                _ = await JsonResponse(response, RecordLimit, cancellation).ConfigureAwait(false);
                throw Protocol("The host returned no downloadable file.");
            }
            if (!response.Headers.TryGetValues("X-Content-SHA256", out var digests))
                throw Protocol("The download is missing its SHA-256 checksum.");
            var values = digests.ToArray();
            // Exactly one header value is accepted, so a repeated checksum header is refused
            // rather than picking one.
            if (values.Length != 1) throw Protocol("The download has an ambiguous checksum.");
            // FileNameStar is preferred over FileName, and the name becomes empty when no
            // Content-Disposition is present; ValidateDownload then refuses an empty name.
            var declaredName = response.Content.Headers.ContentDisposition is var cd
                ? cd?.FileNameStar ?? cd?.FileName ?? "" : "";
            var name = declaredName.Trim('"');
            // The body is read only after the headers pass, through the same bounded reader used
            // for JSON responses.
            var bytes = await ReadBounded(response.Content, DownloadLimit, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            return new ControlDownload(
                bytes, name, response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
                values[0]);
        }, CancellationToken.None).ConfigureAwait(false));
    }, cancellation);

    /// <summary>
    /// Admits a call under the lifetime lock, then runs it under the operations semaphore and maps
    /// transport and storage exceptions onto ControlException codes; ControlException and
    /// cancellation pass through unchanged.
    /// </summary>
    Task<T> Execute<T>(Func<Task<T>> action, CancellationToken cancellation)
    {
        lock (lifetime)
        {
            if (closing)
                throw new ControlException("CLIENT_CLOSED", "This shared-jobs connection is closed. Open or connect again.", 409);
            // The count rises before Run starts, so a DisposeAsync that comes later still waits
            // for this call even while it is queued on the semaphore.
            accepted++;
        }

        return Run();

        async Task<T> Run()
        {
            var entered = false;
            try
            {
                // A single workspace operation cannot overlap another edit.  While waiting,
                // the caller remains cancellable and disposal cannot overtake it.
                await operations.WaitAsync(cancellation).ConfigureAwait(false);
                // Set only after WaitAsync succeeds, so a cancelled wait never releases a slot it
                // did not take.
                entered = true;
                // The token is checked again because it may have been cancelled while the call
                // waited for the previous operation.
                cancellation.ThrowIfCancellationRequested();
                return await action().ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw Unavailable();
            }
            catch (IOException) when (http != null)
            {
                // A TCP handler validates metadata and streams response bodies, so a
                // reset/closed/short connection is typically an I/O exception rather
                // than an HttpRequestException.  Classify it as recoverable transport
                // loss, not a caller cancellation or a non-recreatable client death.
                throw Unavailable();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Reached for local-service I/O, or for UnauthorizedAccessException on either
                // transport; when http is set the IOException clause above wins, because catch
                // clauses are tried in order.
                throw new ControlException("WORKSPACE_IO", "Shared-job storage is unavailable or busy. Inspect the job before retrying a change, and reuse its identical idempotency key.", 503);
            }
            finally
            {
                if (entered) operations.Release();
                lock (lifetime)
                {
                    accepted--;
                    // The last call to finish after closing completes drained, which unblocks
                    // DisposeInOrderAsync.
                    if (closing && accepted == 0) drained.TrySetResult();
                }
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (lifetime)
        {
            // A second or later call returns the shutdown task already started instead of starting
            // another one.
            if (disposal != null) return new ValueTask(disposal);
            closing = true;
            // With no calls in flight, drained completes at once and shutdown proceeds without
            // waiting.
            if (accepted == 0) drained.TrySetResult();
            // Refuse new work immediately, then release the exclusive local service
            // only after every accepted operation has drained.
            disposal = DisposeInOrderAsync();
            return new ValueTask(disposal);
        }
    }

    async Task DisposeInOrderAsync()
    {
        // Waiting here first ensures no admitted call can still be using the service or the client
        // when they are disposed.
        await drained.Task.ConfigureAwait(false);
        if (local != null)
        {
            // Outstanding evaluations are drained before the service is disposed, so the service
            // is never released while one of them still holds its data.
            await local.Evaluations.DrainAsync(
                "The shared-jobs connection closed while Simulation was still being answered; its evaluation thread is still holding host data and will be released once that outstanding answer has finished.").ConfigureAwait(false);
            local.Dispose();
        }

        http?.Dispose();
    }

    async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Once the host has published its versioned workspace identity, every
        // subsequent request must quote it back.  Add it before any transport
        // send, including a request that then fails as outcome-uncertain.
        if (WorkspaceId.Length != 0)
            request.Headers.Add("X-RenraVik-Workspace", WorkspaceId);

        // ResponseHeadersRead returns once the headers arrive, leaving the body to ReadBounded so
        // its size limit applies while reading.
        var response = await http!.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // AllowAutoRedirect is off in the handler, so any 3xx reaches this check and is refused
        // instead of being followed.
        if ((int)response.StatusCode is >= 300 and <= 399)
        {
            response.Dispose();
            throw new ControlException("REDIRECT_REFUSED", "The local host redirected this request. Shared jobs never follows redirects; check the host and port.", 502);
        }
        // Only success responses are checked; the header must be present with exactly one value
        // equal to WorkspaceId, so a missing, different or repeated value all fail.
        if (WorkspaceId.Length != 0 && response.IsSuccessStatusCode &&
            (!response.Headers.TryGetValues("X-RenraVik-Workspace", out var values) ||
             !values.SequenceEqual(new[] { WorkspaceId })))
        {
            response.Dispose();
            throw new ControlException(
                "WORKSPACE_CHANGED",
                "The host did not confirm this connection's workspace identity. Reconnect and inspect the selected workspace before retrying any pending edit.",
                409);
        }

        return response;
    }

    static async Task<JsonElement> JsonResponse(HttpResponseMessage response, int limit, CancellationToken cancellation)
    {
        // A JSON media type is required even for error statuses; an HTML or empty error page
        // becomes a protocol error.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            throw Protocol($"The local host returned HTTP {(int)response.StatusCode} without a JSON result.");
        using var document = Parse(await ReadBounded(response.Content, limit, cancellation).ConfigureAwait(false));
        var value = document.RootElement;
        if (!response.IsSuccessStatusCode)
        {
            // Preserve the host's own error explanation instead of falling back
            // to a generic transport message.
            if (value.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String &&
                error.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                throw new ControlException(code.GetString()!, message.GetString()!, (int)response.StatusCode,
                    error.TryGetProperty("details", out var details) ? details.Clone() : null);
            // Any error body without string code and message fields lands here.
            throw Protocol($"The local host returned HTTP {(int)response.StatusCode} with no usable error explanation.");
        }
        // A success status whose body carries an error field is treated as contradictory and
        // refused.
        if (value.TryGetProperty("error", out _))
            throw Protocol("The local host returned an error with a success status.");
        return value.Clone();
    }

    static async Task<byte[]> ReadBounded(HttpContent content, int limit, CancellationToken cancellation)
    {
        // Because the handler does no decompression, encoded bodies are refused rather than
        // returned still compressed.
        if (content.Headers.ContentEncoding.Count != 0)
            throw Protocol("Encoded responses are not supported by this local connection.");
        // A declared length over the limit is refused before any byte is read.
        if (content.Headers.ContentLength > limit) throw TooLarge();
        // Enforce the same limit while reading, in case a response omits or
        // misstates its Content-Length.  MemoryStream grows only as bytes arrive.
        using var target = new LimitedStream(limit);
        await using var source = await content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        var buffer = new byte[81920];
        int count;
        while ((count = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
            target.Write(buffer, 0, count);
        // For example, a declared Content-Length of 1000 with a stream that ends after 600 bytes
        // is reported as incomplete.
        if (content.Headers.ContentLength is { } expected && expected != target.Length)
            throw Protocol("The local host returned an incomplete response.");
        return target.ToArray();
    }

    /// <summary>
    /// A MemoryStream that refuses any write that would push its length past the limit, so
    /// oversized data is rejected during writing instead of after it.
    /// </summary>
    sealed class LimitedStream : MemoryStream
    {
        readonly int limit;
        public LimitedStream(int limit) => this.limit = limit;
        void Check(int count)
        {
            // With a 16 MiB limit and Length 100 bytes short of it, an 81,920-byte write throws
            // before anything is stored.
            if (Length + count > limit) throw TooLarge();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }
        public override void WriteByte(byte value)
        {
            Check(1);
            base.WriteByte(value);
        }
    }

    /// <summary>
    /// TooLarge from LimitedStream is a ControlException, so it escapes this catch and surfaces as
    /// RESPONSE_TOO_LARGE with status 413.
    /// </summary>
    static byte[] SerializeBounded(object? value, int limit)
    {
        try
        {
            using var stream = new LimitedStream(limit);
            JsonSerializer.Serialize(stream, value, ControlJson.Options);
            return stream.ToArray();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new ControlException("ARGUMENTS", "Supply supported JSON object arguments for this operation.");
        }
    }

    static JsonDocument Parse(byte[] bytes)
    {
        JsonDocument? document = null;
        try
        {
            // Nesting deeper than 64 levels makes JsonDocument throw a JsonException, which
            // becomes the malformed-JSON error below.
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Protocol("The local control result must be a JSON object.");
            RejectDuplicates(document.RootElement);
            return document;
        }
        catch (JsonException)
        {
            document?.Dispose();
            throw Protocol("The local control response contains malformed or excessively nested JSON.");
        }
        catch
        {
            // Protocol errors for a non-object root or a duplicate name are not JsonExceptions, so
            // they arrive here and the document is disposed before the rethrow.
            document?.Dispose();
            throw;
        }
    }

    static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, so {"Name":1,"name":2} is refused as well as an
            // exact repeat; the check recurses through nested objects and arrays.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw Protocol("The JSON contains duplicate field names.");
                RejectDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) RejectDuplicates(item);
    }

    static void Probe(JsonElement value)
    {
        // A compatible host reports apiVersion as the string "1" and lists "jobs.list" in its
        // supported array; a number 1 or a missing array fails.
        if (!value.TryGetProperty("apiVersion", out var version) || version.ValueKind != JsonValueKind.String || version.GetString() != "1" ||
            !value.TryGetProperty("supported", out var supported) || supported.ValueKind != JsonValueKind.Array ||
            !supported.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "jobs.list"))
            throw new ControlException("INCOMPATIBLE_HOST", "This endpoint did not identify itself as a compatible RenraVik shared-jobs host.", 502);
        // A pending edit depends on a stable, opaque workspace identity; refuse an
        // endpoint that advertises jobs.list but cannot support the pending-edit UX.
        if (!supported.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "workspace.info"))
            throw new ControlException(
                "HOST_UPGRADE_REQUIRED",
                "Update the control host to RenraVik 0.9.3 or later. Shared jobs requires a stable workspace identity before pending edits can be connected safely.",
                409);
    }

    static string Identity(JsonElement value)
    {
        // The identity must be a string that passes Id, namely 32 lowercase hex characters.
        if (!value.TryGetProperty("workspaceId", out var id) ||
            id.ValueKind != JsonValueKind.String || !Id(id.GetString()))
            throw new ControlException(
                "WORKSPACE_ID_INVALID",
                "The host did not supply a valid stable workspace identity. Update or repair the control host before using Shared jobs.",
                502);
        return id.GetString()!;
    }

    static void RequireLocalPath(string full, string code, string message)
    {
        // Shared jobs is a local-disk model: refuse UNC paths, including \\?\
        // forms, and mapped network drives.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) ||
            OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new ControlException(code, message);
    }

    static ControlDownload ValidateDownload(ControlDownload value)
    {
        var declaredLength = value.Bytes.Length;
        // This is the length actually received, so local downloads are held to the same 256 MiB
        // cap as HTTP ones.
        if (declaredLength > DownloadLimit) throw TooLarge();
        // Exactly 64 hex characters in either case are required before the value is decoded.
        if (string.IsNullOrEmpty(value.Sha256) || value.Sha256.Length != 64 ||
            value.Sha256.Any(c => !Uri.IsHexDigit(c)))
            throw Protocol("The download has an invalid SHA-256 checksum.");
        // Convert.FromHexString accepts either case, and the computed hash is compared in fixed
        // time against the declared digest.
        if (!CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(value.Bytes), Convert.FromHexString(value.Sha256)))
            // Never hand a corrupted file to the caller.
            throw new ControlException("DOWNLOAD_HASH", "The downloaded bytes do not match the saved checksum. Do not use this file; reconnect and download it again.", 502);
        var name = value.Name;
        // The name must be usable as a file name: 1 to 240 characters, no control or path
        // characters, no trailing dot or space, and not "." or "..".
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 ||
            name.Any(char.IsControl) || name.Any("<>:\"/\\|?*".Contains) ||
            name.EndsWith('.') || name.EndsWith(' ') || name is "." or "..")
            throw Protocol("The download has an unsafe or missing display filename.");
        // Only the part before the first dot is checked: "nul.txt" becomes "NUL" and is refused,
        // while "report.final.pdf" becomes "REPORT" and passes.
        var leaf = name.Split('.')[0].ToUpperInvariant();
        if (leaf is "CON" or "PRN" or "AUX" or "NUL" or
            ("COM1" or "COM2" or "COM3" or "COM4" or "COM5" or "COM6" or "COM7" or "COM8" or "COM9") or
            ("LPT1" or "LPT2" or "LPT3" or "LPT4" or "LPT5" or "LPT6" or "LPT7" or "LPT8" or "LPT9"))
            throw Protocol("The download uses a reserved display filename.");
        // The checksum is returned in upper case, so callers always see one form whichever case
        // the source used.
        return value with { Sha256 = value.Sha256.ToUpperInvariant() };
    }

    /// <summary>
    /// Accepts exactly 32 characters drawn from 0-9 and a-f; upper-case hex is refused.
    /// </summary>
    static bool Id(string? value) => value != null && value.Length == 32 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Protocol errors are always reported with code RESPONSE_INVALID and status 502.
    /// </summary>
    static ControlException Protocol(string message) =>
        new("RESPONSE_INVALID", message, 502);
    static ControlException TooLarge() =>
        new("RESPONSE_TOO_LARGE", "This request or response exceeds the connection's size limit. Use a smaller document or a scoped artifact download.", 413);
    /// <summary>
    /// The request may have committed before the transport failed.  Do not recreate
    /// the client or retry an edit operation automatically: callers must inspect the
    /// job and reuse the existing idempotency key to recover safely.
    /// </summary>
    static ControlException Unavailable() =>
        new("HOST_UNAVAILABLE", "The local host connection failed. A submitted change may already have committed: reconnect, inspect the job and reuse the identical idempotency key to recover it. This client did not retry automatically.", 503);
}
