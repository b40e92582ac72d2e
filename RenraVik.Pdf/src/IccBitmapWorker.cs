/*
 * Converts an RGB image to CMYK in a separate helper process. The client validates a request,
 * starts the helper and writes a length-prefixed JSON header plus the image bytes to its standard
 * input. It then reads back a length-prefixed JSON response followed by an RGB block and a CMYK
 * block. RunStandardInputAsync is the helper side of that exchange, and both sides share the
 * Header/WriteHeader framing and the strict Json options. The client checks byte counts, checksums
 * and engine identity, kills the helper on any failure and enforces a 30-second limit.
 */
using RenraVik.Core;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RenraVik.Pdf;
/// <summary>
/// On failure only Error is set and every length is zero. On success Error is null.
/// </summary>
internal sealed record IccBitmapResponse(int Version, int RgbLength, int CmykLength, string? RgbSha256, string? CmykSha256, IccEngineInfo? Engine, string? Decoder, string? Error);
public static class IccBitmapWorker
{
 /// <summary>
 /// Any JSON property without a matching member throws JsonException instead of being ignored.
 /// </summary>
 internal static readonly JsonSerializerOptions Json=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// A frame is a 4-byte little-endian length followed by that many JSON bytes. Negative, zero and
 /// one-byte lengths fail the n&lt;2 check. A JSON literal null deserializes to null and is
 /// reported as an empty header.
 /// </summary>
 internal static async Task<T> Header<T>(Stream stream,int limit,CancellationToken ct){var size=new byte[4];await stream.ReadExactlyAsync(size,ct);int n=BinaryPrimitives.ReadInt32LittleEndian(size);if(n<2||n>limit)throw new LayoutException("The bitmap helper header exceeds its bounded size or has an invalid length.");var b=new byte[n];await stream.ReadExactlyAsync(b,ct);return JsonSerializer.Deserialize<T>(b,Json)??throw new LayoutException("The bitmap helper header is empty.");}
 /// <summary>
 /// The size check runs before anything is written, so an oversized header leaves the stream
 /// untouched.
 /// </summary>
 internal static async Task WriteHeader<T>(Stream stream,T header,int limit,CancellationToken ct){var b=JsonSerializer.SerializeToUtf8Bytes(header,Json);if(b.Length>limit)throw new LayoutException("The captured bitmap request exceeds its bounded header size.");var size=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(size,b.Length);await stream.WriteAsync(size,ct);await stream.WriteAsync(b,ct);}
 /// <summary>
 /// Stride must be exactly Width*3, so width 640 needs stride 1920; the checked multiply throws on
 /// overflow. RawRgb data must equal the packed pixel size exactly. Jpeg data may be 1 to
 /// 33,554,432 bytes whatever the dimensions. Both profiles are then inspected against the same
 /// intent.
 /// </summary>
 internal static void Validate(IccBitmapRequest r){int raw=IccImageData.PixelBytes(r.Width,r.Height,3);if(r.Version!=2||(r.Encoding!="RawRgb"&&r.Encoding!="Jpeg")||r.Stride!=checked(r.Width*3)||r.DataLength<1||r.DataLength>(r.Encoding=="Jpeg"?33_554_432:raw)||r.Encoding=="RawRgb"&&r.DataLength!=raw)throw new LayoutException("Bitmap request version, encoding, exact packed RGB stride or data length is invalid.");IccProfiles.Inspect(r.Source,true,r.Intent);IccProfiles.Inspect(r.Destination,false,r.Intent);}
 /// <summary>
 /// Returns 0 on success and 3 when the written header carries an error. decodeJpeg is called only
 /// for Jpeg requests.
 /// </summary>
 public static async Task<int> RunStandardInputAsync(Func<byte[],int,int,Task<byte[]>> decodeJpeg,string decoderIdentity)
 {
  // Stays null on any failure, so no pixel blocks follow an error header.
  IccImagePixels? pixels=null;
  IccBitmapResponse header;
  try
  {
   var input=Console.OpenStandardInput();
   // This limit matches the one the client uses when writing the request header.
   IccBitmapRequest request=await Header<IccBitmapRequest>(input,12_582_912,CancellationToken.None);Validate(request);
   // The client closes standard input after the image, so reading even one more byte means the
   // declared length was wrong.
   byte[] data=new byte[request.DataLength];await input.ReadExactlyAsync(data);var extra=new byte[1];if(await input.ReadAsync(extra)!=0)throw new LayoutException("Bitmap request has trailing bytes beyond its declared image.");
   // The JPEG data is checked against the declared dimensions before the decoder runs.
   if(request.Encoding=="Jpeg")IccImageData.CheckJpeg(data,request.Width,request.Height);
   byte[] rgb=request.Encoding=="Jpeg"?await decodeJpeg(data,request.Width,request.Height):data;
   pixels=IccNativeWorker.ConvertImage(request,rgb,request.Encoding=="Jpeg"?decoderIdentity:"Exact raw RGB rows; no image decoder");
   header=new(2,rgb.Length,pixels.Cmyk.Length,IccImageData.Sha(rgb),IccImageData.Sha(pixels.Cmyk),pixels.Engine,pixels.Decoder,null);
  }
  catch(Exception exception) when(exception is not OutOfMemoryException){header=new(2,0,0,null,null,null,null,exception is LayoutException layout?layout.Message:"The Windows bitmap helper could not decode or convert this image. Check the complete matching helper/runtime package and choose a supported intact baseline JPEG or exact RGB image.");}
  // The header is always written. The RGB and CMYK blocks follow only on success, in the order the
  // client reads them. LayoutException messages reach the client unchanged, other exceptions get a
  // fixed message, and OutOfMemoryException is not caught.
  var output=Console.OpenStandardOutput();await WriteHeader(output,header,65_536,CancellationToken.None);if(pixels is not null){await output.WriteAsync(pixels.Rgb);await output.WriteAsync(pixels.Cmyk);}
  return header.Error is null?0:3;
 }
}
internal static class IccBitmapClient
{
 /// <summary>
 /// Expected failures surface as LayoutException. Cancellation by the caller propagates as
 /// OperationCanceledException.
 /// </summary>
 internal static async Task<IccImagePixels> ConvertAsync(IccImageUse use,IccArtworkRequest request,CancellationToken cancellation)
 {
  cancellation.ThrowIfCancellationRequested();if(!OperatingSystem.IsWindows())throw new LayoutException("Image ICC conversion requires the packaged Windows x64 bitmap helper.");
  var helper=Path.Combine(AppContext.BaseDirectory,"RenraVikIccWorker.exe");
  if(!File.Exists(helper))throw new LayoutException("The ICC image helper is missing. Extract the complete matching RenraVik package, including its WinRT dependencies.");
  var r=new IccBitmapRequest(2,use.Info.Encoding=="Jpeg"?"Jpeg":"RawRgb",use.Info.PixelWidth,use.Info.PixelHeight,checked(use.Info.PixelWidth*3),use.Input.Length,request.SourceRgb,request.DestinationCmyk,request.Intent);
  // Applies the helper's own rules before any process starts.
  IccBitmapWorker.Validate(r);
  // Fires on caller cancellation or after 30 seconds. The outer catch tells the two apart through
  // cancellation.IsCancellationRequested.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  timeout.CancelAfter(TimeSpan.FromSeconds(30));
  using var process=new Process{StartInfo=new(helper,"--convert-image-stdio"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=AppContext.BaseDirectory}};
  // A timeout becomes a LayoutException naming the 30-second limit. Win32Exception, IOException
  // and JsonException become a generic LayoutException.
  try
  {
   if(!process.Start())throw new LayoutException("The bitmap helper could not start; re-extract the matching package.");
   // Kills the whole process tree when the token fires. Errors from a process that already exited
   // or cannot be queried are ignored.
   using var registration=timeout.Token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}});
   // Keeps only the first LayoutException from either reader, because CompareExchange never
   // overwrites it.
   LayoutException? pipeFailure=null;
   // Both reads start before any write, so the helper cannot stall on a full output pipe while
   // input is still being sent.
   var pixelRead=ReadPixels();var errorRead=Drain(process.StandardError.BaseStream);
   // Cleanup kills the helper, cancels the token to end the readers, awaits them while ignoring
   // expected errors, then waits up to 3 seconds for exit.
   try
   {
    // A later failure, such as a broken write after a reader killed the helper, is replaced by the
    // reader's more specific message.
    try
    {
     await IccBitmapWorker.WriteHeader(process.StandardInput.BaseStream,r,12_582_912,timeout.Token);
     // Closing the stream gives the helper the end of input its trailing-byte check expects.
     await process.StandardInput.BaseStream.WriteAsync(use.Input,timeout.Token);process.StandardInput.Close();
     // The extra check catches a timeout that fired just as all three tasks completed.
     await Task.WhenAll(pixelRead,errorRead,process.WaitForExitAsync(timeout.Token));timeout.Token.ThrowIfCancellationRequested();
     if(process.ExitCode!=0)throw new LayoutException("The bitmap helper ended unsuccessfully; all image results were discarded.");
     return await pixelRead;
    }catch(Exception)when(pipeFailure is not null){throw pipeFailure;}
   }
   finally{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}timeout.Cancel();try{await Task.WhenAll(pixelRead,errorRead);}catch(Exception cleanupException)when(cleanupException is OperationCanceledException or IOException or LayoutException or JsonException){}using var drainTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));try{await process.WaitForExitAsync(drainTimeout.Token);}catch(OperationCanceledException){}}
   async Task<IccImagePixels> ReadPixels()
   {
    // Lengths are compared with the expected 3- and 4-channel sizes before buffers are allocated,
    // so the response cannot dictate allocation size. Error text of up to 1500 characters is
    // passed through. The engine identifier must match exactly, including its trailing space.
    try{var stream=process.StandardOutput.BaseStream;var response=await IccBitmapWorker.Header<IccBitmapResponse>(stream,65_536,timeout.Token);if(response.Version!=2||response.Error is not null)throw new LayoutException(response.Error is {Length:<=1500}e?e:"The bitmap helper returned an unsupported response.");if(response.Engine is null||response.Engine.CmmIdentifier!="Win "||response.Engine.CmmVersion==0||string.IsNullOrEmpty(response.Decoder)||response.Decoder.Length>1000||response.RgbLength!=IccImageData.PixelBytes(r.Width,r.Height,3)||response.CmykLength!=IccImageData.PixelBytes(r.Width,r.Height,4))throw new LayoutException("The bitmap helper returned wrong pixel dimensions, byte counts or engine identity. No partial image was accepted.");var rgb=new byte[response.RgbLength];var cmyk=new byte[response.CmykLength];await stream.ReadExactlyAsync(rgb,timeout.Token);await stream.ReadExactlyAsync(cmyk,timeout.Token);var extra=new byte[1];if(await stream.ReadAsync(extra,timeout.Token)!=0)throw new LayoutException("The bitmap helper returned excess pixel data beyond its bounded response.");if(IccImageData.Sha(rgb)!=response.RgbSha256||IccImageData.Sha(cmyk)!=response.CmykSha256)throw new LayoutException("The bitmap helper pixel checksum does not match its declared result.");return new IccImagePixels(rgb,cmyk,response.Engine,response.Decoder);}
    catch(Exception exception){if(exception is LayoutException layout)Interlocked.CompareExchange(ref pipeFailure,layout,null);try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}throw;}
   }
   // Standard error is read up to 16,384 bytes and its contents discarded, which only keeps the
   // pipe from filling.
   async Task Drain(Stream stream){try{await IccNativeWorker.ReadBoundedAsync(stream,16_384,timeout.Token);}catch(Exception exception){if(exception is LayoutException layout)Interlocked.CompareExchange(ref pipeFailure,layout,null);try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}throw;}}
  }catch(OperationCanceledException)when(!cancellation.IsCancellationRequested){throw new LayoutException("Image decoding/conversion exceeded its 30-second limit. The helper was stopped and all partial pixels discarded. Choose a smaller source or qualified profiles.");}catch(Exception exception)when(exception is System.ComponentModel.Win32Exception or IOException or JsonException){throw new LayoutException("The bitmap helper returned an unreadable/truncated result or could not run. Re-extract the complete matching worker and WinRT runtime files; no PDF was changed.");}
 }
}
