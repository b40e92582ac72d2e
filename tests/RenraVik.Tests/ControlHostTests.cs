/*
 * The control host end to end: RenraVikControl --serve started as its own process on a free
 * loopback port, driven through WorkspaceClient.ConnectHttpAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using RenraVik.Control;
using Xunit;
using Client = RenraVik.WorkspaceClient.WorkspaceClient;

namespace RenraVik.Tests;

public sealed class ControlHostTests
{
    [Fact]
    public async Task HostServesJobsAndRefusesStrangers()
    {
        var folder = Path.Combine(Path.GetTempPath(), "renravik-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var tokenFile = Path.Combine(folder, "token");
        // The token file holds 48 random bytes encoded as base64. The host reads it with
        // --token-file, and the client reads it to authenticate.
        File.WriteAllText(tokenFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)));
        // Binding to port 0 lets the system pick a free loopback port. The listener is stopped at
        // once so the host can take that port, though another process could claim it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var host = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(ControlService).Assembly.Location, "--serve", "--port", port.ToString(), "--data", Path.Combine(folder, "data"), "--token-file", tokenFile },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        try
        {
            Client? client = null;
            // The client polls every 100 ms for up to 150 attempts, about 15 seconds, while the
            // host process is still running. After that the exception propagates and fails the
            // test.
            for (var attempt = 0; client is null; attempt++)
            {
                try { client = await Client.ConnectHttpAsync(port, tokenFile); }
                catch (ControlException) when (attempt < 150 && !host.HasExited) { await Task.Delay(100); }
            }
            await using (client)
            {
                var job = await ControlTests.Import(client);
                var exported = await ControlTests.Export(client, await ControlTests.Configure(client, job));
                var printer = ControlTests.Artifact(exported, "printer");
                var download = await client.DownloadAsync(ControlTests.Id(exported), printer.GetProperty("id").GetString()!);
                // The download is hashed with SHA-256, and Convert.ToHexString gives uppercase
                // hex, which must equal the sha256 recorded for the artifact.
                Assert.Equal(printer.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(download.Bytes)));

                var wrongToken = Path.Combine(folder, "wrong-token");
                File.WriteAllText(wrongToken, "not-the-token");
                // A token file with the wrong content is refused with UNAUTHORIZED.
                Assert.Equal("UNAUTHORIZED", (await Assert.ThrowsAsync<ControlException>(() => Client.ConnectHttpAsync(port, wrongToken))).Code);

                using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", File.ReadAllText(tokenFile));
                // The bearer token is correct, but the workspace header is a 32-character id the
                // host never issued, so the call is refused with 409 Conflict.
                http.DefaultRequestHeaders.Add("X-RenraVik-Workspace", new string('0', 32));
                using var refused = await http.PostAsync("v1/tools/jobs.list", new StringContent("{}"));
                Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
            }
        }
        finally
        {
            // Kill(true) ends the whole process tree, and the wait lets the host release its files
            // before the folder is deleted.
            host.Kill(true);
            await host.WaitForExitAsync();
            Directory.Delete(folder, true);
        }
    }
}
