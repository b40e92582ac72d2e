/*
 * STAND-IN for the licence registration service that SharedRegistration.LicensingClient posts to.
 * It listens on this machine only and refuses every request (email/request, email/verify,
 * trial/start, activate, refresh, updates, anything else) with 403 and {"error": "..."}, the
 * authoritative refusal the client parses, which also withdraws any cached lease. It grants no
 * session, trial, activation, lease or update answer, and holds no key.
 * Start: dotnet run --project stubs/LicenceServer [-- http://127.0.0.1:47816/]
 * (the default is the endpoint in 009_SharedRegistration/licensing.json).
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenceServer;

public sealed class RefusingLicenceServer : IDisposable
{
    private readonly HttpListener listener = new();

    /// <summary>
    /// The prefix must name a loopback host and end with '/'.
    /// </summary>
    public RefusingLicenceServer(string prefix)
    {
        if (!new Uri(prefix).IsLoopback)
        {
            throw new ArgumentException("The licence service stand-in listens on this machine only.");
        }
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var server = new RefusingLicenceServer(args.Length > 0 ? args[0] : "http://127.0.0.1:47816/");
        Console.WriteLine("Licence service stand-in refusing every request; press Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            var action = "request";
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
                if (body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("action", out var value) && value.ValueKind == JsonValueKind.String)
                {
                    action = value.GetString()!;
                }
            }
            catch (JsonException)
            {
                // A body that is not JSON is refused the same way.
            }
            var answer = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["error"] = $"The registration service is not available in this build; {action} was refused.",
            });
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = answer.Length;
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
