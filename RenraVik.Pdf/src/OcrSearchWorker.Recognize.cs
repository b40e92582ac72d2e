/*
 * The host side of --ocr-search-stdio. Recognize sends one version 1 OcrSearchRequest to the
 * packaged helper and returns its validated project. Standard output is bounded by ExchangeLimit and
 * standard error by 16 KiB; a timeout after four minutes or a cancellation kills the helper and
 * discards all partial output.
 */
using System.Diagnostics;
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.Pdf;
public static partial class OcrSearchWorker
{
 public static async Task<OcrSearchProject> Recognize(byte[] source, string name, string kind, string language, CancellationToken cancellation = default)
 {
  // The request is version 1 and carries the whole source with its hash, name, kind and language,
  // serialised to UTF-8 JSON before any process is started.
  var payload = JsonSerializer.SerializeToUtf8Bytes(new OcrSearchRequest(1, source, OcrSearch.Hash(source), name, kind, language));
  // The helper is looked up next to the running application's base directory; without it no
  // process is started.
  var helper = Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe");
  if (!File.Exists(helper)) throw new LayoutException("Matching OCR helper is missing. Extract the complete RenraVik package.");
  // The linked source fires on the caller's cancellation or after four minutes; the catch below
  // tells a timeout apart by checking only the caller's token.
  using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation); stop.CancelAfter(TimeSpan.FromMinutes(4));
  using var process = new Process { StartInfo = new ProcessStartInfo(helper, "--ocr-search-stdio") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
  // Kill ends the whole process tree and ignores the errors raised when the process has already
  // gone or cannot be killed.
  void Kill() { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
  // A read that fails, overflows its bound or is cancelled kills the helper, so the other read and
  // the exit wait end too.
  async Task<byte[]> ReadBounded(Stream stream, int max) { try { return await Read(stream, max, stop.Token); } catch { Kill(); throw; } }
  // A timeout surfaces here as OperationCanceledException while the caller's token is still clear
  // and becomes a LayoutException; I/O, Win32 and JSON failures become one too unless the caller
  // cancelled.
  try
  {
   // From here any cancellation, caller's or timeout, kills the helper through this registration.
   process.Start(); using var registration = stop.Token.Register(Kill);
   // Both reads start before standard input is written, so the pipes drain together.
   var output = ReadBounded(process.StandardOutput.BaseStream, ExchangeLimit); var error = ReadBounded(process.StandardError.BaseStream, 16 * 1024);
   try
   {
    // Closing standard input tells the helper the request is complete.
    await process.StandardInput.BaseStream.WriteAsync(payload, stop.Token); process.StandardInput.Close();
    // The cancellation check after all three tasks finish discards a result that completed while
    // the timeout or the caller's cancellation fired.
    await Task.WhenAll(output, error, process.WaitForExitAsync(stop.Token)); stop.Token.ThrowIfCancellationRequested();
    var response = JsonSerializer.Deserialize<OcrSearchResponse>(await output) ?? throw new LayoutException("Missing OCR helper result.");
    // A helper error longer than 1,500 characters is replaced by a fixed message.
    if (response.Error is not null) throw new LayoutException(response.Error.Length <= 1500 ? response.Error : "OCR helper rejected this source.");
    // The exit code and version are only judged after a reported helper error has been raised.
    if (response.Version != 1 || process.ExitCode != 0 || response.Project is null) throw new LayoutException("Invalid OCR helper response.");
    // The project is validated before it is returned.
    OcrSearch.Validate(response.Project); return response.Project;
   }
   finally { Kill(); stop.Cancel(); try { await Task.WhenAll(output, error); } catch (Exception ex) when (ex is IOException or OperationCanceledException or LayoutException) { } }
  }
  catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new LayoutException("OCR exceeded four minutes. Choose fewer pages or a smaller image; nothing was changed."); }
  catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or JsonException) { cancellation.ThrowIfCancellationRequested(); throw new LayoutException("The OCR helper returned an unreadable result or could not run. Re-extract the complete matching package; nothing was changed."); }
 }
}
