/*
 * The control host: `RenraVikControl --serve --port N --data DIR --token-file F` owns DIR through one
 * ControlService and serves it over HTTP on 127.0.0.1 only, as WorkspaceClient.ConnectHttpAsync
 * speaks to it. Every request needs `Authorization: Bearer <token in F>`. POST /v1/tools/{operation}
 * takes a JSON object of arguments; GET /v1/jobs/{jobId}/artifacts/{artifactId} returns the
 * artifact's bytes. Successes carry the workspace ID once in X-RenraVik-Workspace, and a request
 * quoting another ID is refused. Errors are {"error":{"code","message","details"}} with the
 * ControlException's status. See CONTROL-API.md.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenraVik.Control;

/// <summary>
/// Runs one ControlService for the lifetime of the process. It serves each HTTP request on its own
/// task, while the service runs operations one at a time.
/// </summary>
internal static class ControlHost
{
    static async Task<int> Main(string[] args)
    {
        // The list pattern needs exactly these seven arguments in this order. NumberStyles.None
        // refuses signs and spaces, so "+80" and " 80" fail, and so does port 0.
        if (args is not ["--serve", "--port", var portText, "--data", var data, "--token-file", var tokenFile] ||
            !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Usage: RenraVikControl --serve --port N --data DIR --token-file F");
            return 2;
        }
        string token;
        ControlService service;
        try
        {
            // The token is trimmed of surrounding whitespace, as the client's reader does. Only an
            // empty result is refused here.
            token = File.ReadAllText(tokenFile).Trim();
            if (token.Length == 0) throw new IOException("The token file is empty.");
            service = new ControlService(Path.GetFullPath(data));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or ControlException)
        {
            Console.Error.WriteLine(exception.Message);
            // Exit code 1 is for startup failures and 2 for usage errors.
            return 1;
        }
        // The workspace id is read once, before listening, and every response uses that same
        // value.
        var workspace = ((JsonElement)await service.InvokeAsync("workspace.info", ControlJson.Element(new { }))).GetProperty("workspaceId").GetString()!;
        using var listener = new HttpListener();
        // The prefix names the loopback literal, so only local connections reach the listener.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"RenraVikControl serving workspace {workspace} on http://127.0.0.1:{port}/");
        while (true)
        {
            // The accept loop never ends. Each request gets its own task, which is not awaited, so
            // a slow request does not delay accepting the next one.
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => Serve(context, service, Encoding.UTF8.GetBytes("Bearer " + token), workspace));
        }
    }

    static async Task Serve(HttpListenerContext context, ControlService service, byte[] authorization, string workspace)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            // A missing header is compared as an empty string. FixedTimeEquals returns false for a
            // different length, so a longer or shorter header fails like a wrong token.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Headers["Authorization"] ?? ""), authorization))
                throw new ControlException("UNAUTHORIZED", "Send the host's token as Authorization: Bearer <token>.", 401);
            // The header is added before the workspace check, so every response after
            // authentication carries it, including error responses.
            response.Headers.Add("X-RenraVik-Workspace", workspace);
            // GetValues is null when the header is absent, and an absent header is accepted. When
            // present, it must be exactly one value equal to this workspace.
            if (request.Headers.GetValues("X-RenraVik-Workspace") is { } quoted && !quoted.SequenceEqual([workspace]))
                throw new ControlException("WORKSPACE_MISMATCH", "This host serves a different workspace. Reconnect and inspect the selected workspace.", 409);
            // "/v1/tools/jobs.list" splits into "", "v1", "tools", "jobs.list". A trailing slash
            // adds an empty segment and falls through to 404.
            var path = request.Url!.AbsolutePath.Split('/');
            if (request.HttpMethod == "POST" && path is ["", "v1", "tools", var operation])
            {
                using var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                JsonDocument arguments;
                try { arguments = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 64 }); }
                catch (JsonException) { throw new ControlException("ARGUMENTS", "Send the arguments as one JSON object.", 400); }
                using (arguments)
                {
                    if (arguments.RootElement.ValueKind != JsonValueKind.Object) throw new ControlException("ARGUMENTS", "Send the arguments as one JSON object.", 400);
                    // The service clones the arguments before its evaluation runs, so disposing
                    // this document afterwards does not affect it.
                    var result = await service.InvokeAsync(operation, arguments.RootElement);
                    await Write(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(result, ControlJson.Options));
                }
            }
            else if (request.HttpMethod == "GET" && path is ["", "v1", "jobs", var jobId, "artifacts", var artifactId])
            {
                var download = service.Download(jobId, artifactId);
                response.Headers.Add("X-Content-SHA256", download.Sha256);
                // FileNameStar writes the stored name in the encoded filename* form.
                response.Headers.Add("Content-Disposition", new ContentDispositionHeaderValue("attachment") { FileNameStar = download.Name }.ToString());
                await Write(response, 200, download.MediaType, download.Bytes);
            }
            else throw new ControlException("NOT_FOUND", "Use POST /v1/tools/{operation} or GET /v1/jobs/{jobId}/artifacts/{artifactId}.", 404);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any exception that is not a ControlException becomes HOST_ERROR with status 500 and
            // the exception's own message.
            var error = exception as ControlException ?? new ControlException("HOST_ERROR", exception.Message, 500);
            try
            {
                // A failed download may already have set these headers. They are removed so the
                // JSON error does not carry them.
                response.Headers.Remove("X-Content-SHA256");
                response.Headers.Remove("Content-Disposition");
                await Write(response, error.Status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { error = new { code = error.Code, message = error.Message, details = error.Details } }, ControlJson.Options));
            }
            catch (Exception) { response.Abort(); }
        }
    }

    static async Task Write(HttpListenerResponse response, int status, string mediaType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = mediaType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        // Close ends the response. Each request is therefore answered exactly once, by Write or by
        // Abort.
        response.Close();
    }
}
