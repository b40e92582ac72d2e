/*
 * Runs an end-to-end check of the shared jobs window against a real host process launched on a
 * loopback port with a freshly generated token file. The window connects, saves, reconnects,
 * downloads an artifact and then handles retained retry requests, with a second window sharing the
 * same request store. Each passing step appends a sentence to checks. The outer finally always
 * disconnects, stops the host and writes its combined output to test-host.log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
     /// <summary>
     /// Any failed expectation throws, which ends the run and skips the remaining checks.
     /// </summary>
     private async Task TestSharedHostConnectionAsync(SharedJobsWindow window, string evidence, string executable, List<string> checks)
     {
       using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
       // Binding to port 0 lets the OS pick a free port, which is read back and then released so
       // the host can bind it.
       var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
       var token = Path.Combine(evidence, "private-test-token.txt");
       // 48 random bytes become a 64-character Base64 token.
       File.WriteAllText(token, Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)));
       var info = new ProcessStartInfo(Path.GetFullPath(executable)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
       foreach (var argument in new[] { "--serve", "--port", port.ToString(), "--data", Path.Combine(evidence, "http-data"), "--token-file", token }) info.ArgumentList.Add(argument);
       using var process = Process.Start(info) ?? throw new Exception("Test host failed to start");
       // Both redirected streams start draining at once so the host cannot block on a full pipe;
       // they are awaited only in the finally block.
       var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
       try {
       var deadline = DateTime.UtcNow.AddSeconds(15);
       // Polls every 100 ms while the host starts, rethrowing the last connect error if the
       // process exits or 15 seconds pass.
       while(true){ try{ await window.ConnectAsync(new SharedConnection(null,port,token)); break; } catch{ if(process.HasExited || DateTime.UtcNow>deadline) throw; await Task.Delay(100); } }
       // A first save is expected to produce revision 2.
       await window.SaveNewAsync(); if(window.Viewed?.Revision!=2) throw new Exception("Remote UI save failed: "+window.Status); checks.Add("Shared window connects to the actual authenticated host and saves a PDF/layout snapshot");
       string job=window.Viewed.Id; int remoteRows=window.JobsList.Items.Count;
       await window.DisconnectAsync(); if(process.HasExited) throw new Exception("Disconnect stopped host");
       // After reconnecting, the job count must match the count taken before disconnecting.
       await window.ConnectAsync(new SharedConnection(null,port,token)); if(window.JobsList.Items.Count!=remoteRows) throw new Exception("Remote history lost"); await window.SelectJobAsync(job);
       checks.Add("Remote disconnect leaves host running and reconnect reads its retained job history");
       var artifact=window.Viewed.Artifacts.Single(a=>a.Id.Contains("snapshot", StringComparison.OrdinalIgnoreCase)); await window.SaveArtifactAsync(artifact,Path.Combine(evidence,"remote-snapshot.pdf"));
       // The saved file's SHA-256 must equal the hash the host reported for the artifact.
       if(PdfJob.Open(Path.Combine(evidence,"remote-snapshot.pdf")).Sha256!=artifact.Sha256) throw new Exception("Remote artifact hash"); checks.Add("Actual host download matches the selected remote artifact identity");
       // A check-in record for revision 2 is written directly into the retained-request store,
       // carrying the downloaded PDF as Base64.
       var retry=new SharedRequestStore(Path.Combine(evidence,"retained-requests")); var pending=new SharedPending("checkin",Guid.NewGuid().ToString("N"),window.WorkspaceId,job,2,window.Viewed.Title,"two-window.pdf",Convert.ToBase64String(File.ReadAllBytes(Path.Combine(evidence,"remote-snapshot.pdf"))),window.Viewed.Layout,"Two-window recovery fixture"); retry.Save(pending); await window.RefreshAsync(job);
       // The second window discards the record, so the first window's replay must fail with the
       // "already completed or discarded" message. The same record is then saved again, and the
       // second window discards it once more so the next step starts from an empty store.
       var other=new SharedJobsWindow(this,retry.Root); other.Show(); try{ await other.ConnectAsync(new SharedConnection(null,port,token)); await other.DiscardAsync(); try{await window.ReplayAsync(); throw new Exception("A discarded request was replayed");}catch(LayoutException expected) when(expected.Message.Contains("already completed or discarded")){ checks.Add("A stale window cannot send a request discarded by the other connected window"); } await window.RefreshAsync(job); if(window.Pending!=null||window.Viewed?.Revision!=2)throw new Exception("Refresh did not reconcile the cleared request"); checks.Add("Refresh reconciles another window's cleared retry record without altering shared history"); retry.Save(pending); await window.RefreshAsync(job); await other.RefreshAsync(job); await other.DiscardAsync();
         // A record with a new key replaces the old one; the replay must be rejected, and the
         // newer key must still be in the store afterwards.
         var stalePending=pending with{Key=Guid.NewGuid().ToString("N"),Note="Newer request must survive stale discard/replay"}; retry.Save(stalePending); try{await window.ReplayAsync();throw new Exception("An outdated request was replayed");}catch(LayoutException expected) when(expected.Message.Contains("changed the retained request")){} if(retry.Read(window.WorkspaceId)?.Key!=stalePending.Key)throw new Exception("Stale retry deleted newer request"); checks.Add("A stale window's retry preserves a newer replacement request from the same workspace");
         // Both windows retry at once; exactly one call must report true, and both must then show
         // revision 3 with no pending request.
         await window.RefreshAsync(job); await other.RefreshAsync(job); var results=await Task.WhenAll(TryReplayAsync(window),TryReplayAsync(other)); await window.RefreshAsync(job); await other.RefreshAsync(job); if(results.Count(v=>v)!=1||window.Viewed?.Revision!=3||other.Viewed?.Revision!=3||window.Pending!=null||other.Pending!=null) throw new Exception("Two-window save was not one committed revision"); checks.Add("Two connected windows retrying simultaneously create one revision and both refresh to its cleared recovery state");
       } finally{ await other.DisconnectAsync(); other.Close(); while(other.IsVisible) await Task.Delay(20); }
       // The screenshot is taken only after the second window has closed.
       await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(evidence,"67-shared-host-connection.png"));
       } finally{ await window.DisconnectAsync(); if(!process.HasExited)process.Kill(); await process.WaitForExitAsync(); File.WriteAllText(Path.Combine(evidence,"test-host.log"),await stdout+await stderr); }
     }
}
