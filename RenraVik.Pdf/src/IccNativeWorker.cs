/*
 * The --convert-stdio worker and the colour transform both ICC helper modes share. The transform
 * runs in the Windows default Microsoft CMM (mscms.dll): both captured profiles are opened from
 * memory, joined in one multi-profile transform for the chosen intent, and the CMM reports its own
 * identifier and version. ConvertImage turns packed 8-bit RGB rows into packed 8-bit CMYK;
 * RunStandardInputAsync reads one length-prefixed IccWorkerRequest, converts its RGB colour list at
 * 16 bits a channel and writes one length-prefixed IccWorkerResponse (exit 0, or 3 with Error set).
 * ReadBoundedAsync reads a stream to its end within a byte limit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using RenraVik.Core;
namespace RenraVik.Pdf;
/// <summary>Version 1 request of --convert-stdio: RGB components 0–1, three a colour.</summary>
internal sealed record IccWorkerRequest(int Version, CapturedIccProfile SourceRgb, CapturedIccProfile DestinationCmyk, IccRenderingIntent Intent, double[][] Rgb);
/// <summary>On success Colours holds one CMYK 0–1 quadruple per requested colour and Error is null.</summary>
internal sealed record IccWorkerResponse(int Version, double[][]? Colours, IccEngineInfo? Engine, string? Error);
public static class IccNativeWorker
{
 internal const int MaximumColours = 100_000, RequestLimit = 25_165_824, ResponseLimit = 16_777_216;
 [StructLayout(LayoutKind.Sequential)] struct Profile { public uint Type; public nint Data; public uint Size; }
 [DllImport("mscms.dll", SetLastError = true)] static extern nint OpenColorProfileW(ref Profile profile, uint access, uint share, uint creation);
 [DllImport("mscms.dll", SetLastError = true)] static extern bool CloseColorProfile(nint profile);
 [DllImport("mscms.dll", SetLastError = true)] static extern nint CreateMultiProfileTransform(nint[] profiles, uint count, uint[] intents, uint intentCount, uint flags, uint preferredCmm);
 [DllImport("mscms.dll", SetLastError = true)] static extern bool DeleteColorTransform(nint transform);
 [DllImport("mscms.dll", SetLastError = true)] static extern uint GetCMMInfo(nint transform, uint info);
 [DllImport("mscms.dll", SetLastError = true)] static extern bool TranslateBitmapBits(nint transform, byte[] input, uint inputFormat, uint width, uint height, uint inputStride, byte[] output, uint outputFormat, uint outputStride, nint callback, nint data);
 [DllImport("mscms.dll", SetLastError = true)] static extern bool TranslateColors(nint transform, ushort[] input, uint count, uint inputType, ushort[] output, uint outputType);
 /// <summary>
 /// Opens both profiles from memory, builds the transform with BEST_MODE in the default CMM and
 /// hands it to convert; every handle is released afterwards.
 /// </summary>
 static T Transform<T>(CapturedIccProfile source, CapturedIccProfile destination, IccRenderingIntent intent, Func<nint, IccEngineInfo, T> convert)
 {
  IccProfiles.Inspect(source, true, intent); IccProfiles.Inspect(destination, false, intent);
  var pins = new[] { GCHandle.Alloc(source.Bytes, GCHandleType.Pinned), GCHandle.Alloc(destination.Bytes, GCHandleType.Pinned) }; var profiles = new nint[2]; nint transform = 0;
  try
  {
   for (var i = 0; i < 2; i++) { var p = new Profile { Type = 2, Data = pins[i].AddrOfPinnedObject(), Size = (uint)(i == 0 ? source : destination).Bytes.Length }; profiles[i] = OpenColorProfileW(ref p, 1, 1, 3); if (profiles[i] == 0) throw new LayoutException("The Windows colour engine could not open a captured ICC profile. Choose another qualified profile."); }
   transform = CreateMultiProfileTransform(profiles, 2, [(uint)intent, (uint)intent], 2, 3, 0);
   if (transform == 0) throw new LayoutException("The Windows colour engine could not build this RGB-to-CMYK transform for the selected intent.");
   uint ident = GetCMMInfo(transform, 1), version = GetCMMInfo(transform, 4);
   var engine = new IccEngineInfo("Windows Color System default CMM", new string([(char)(ident >> 24), (char)(ident >> 16 & 255), (char)(ident >> 8 & 255), (char)(ident & 255)]), version,
    FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "mscms.dll")).FileVersion ?? "unreported", RuntimeInformation.OSDescription, "");
   return convert(transform, engine);
  }
  finally { if (transform != 0) DeleteColorTransform(transform); foreach (var p in profiles) if (p != 0) CloseColorProfile(p); foreach (var pin in pins) pin.Free(); }
 }
 /// <summary>Packed RGB rows (Width*3 bytes each) become packed CMYK rows (Width*4 bytes each).</summary>
 internal static IccImagePixels ConvertImage(IccBitmapRequest request, byte[] rgb, string decoder)
 {
  var cmyk = new byte[IccImageData.PixelBytes(request.Width, request.Height, 4)];
  if (rgb.Length != IccImageData.PixelBytes(request.Width, request.Height, 3)) throw new LayoutException("The decoded image does not hold exactly the declared RGB pixels.");
  return Transform(request.Source, request.Destination, request.Intent, (transform, engine) =>
  {
   // BM_RGBTRIPLETS in, BM_CMYKQUADS out, no callback.
   if (!TranslateBitmapBits(transform, rgb, 2, (uint)request.Width, (uint)request.Height, (uint)request.Stride, cmyk, 0x20, (uint)request.Width * 4, 0, 0)) throw new LayoutException("The Windows colour engine could not convert these pixels.");
   return new IccImagePixels(rgb, cmyk, engine with { Quantization = "Packed 8-bit RGB triplets to packed 8-bit CMYK quads." }, decoder);
  });
 }
 internal static double[][] Validate(IccWorkerRequest request)
 {
  if (request is null || request.Version != 1 || request.Rgb is null || request.Rgb.Length is < 1 or > MaximumColours || request.Rgb.Any(c => c is null || c.Length != 3 || c.Any(v => !double.IsFinite(v) || v < 0 || v > 1)))
   throw new LayoutException("Colour request version or RGB list is invalid: send 1–100,000 colours of three components from 0 to 1.");
  IccProfiles.Inspect(request.SourceRgb, true, request.Intent); IccProfiles.Inspect(request.DestinationCmyk, false, request.Intent);
  return request.Rgb;
 }
 /// <summary>Each RGB component is rounded to 16 bits; each CMYK component returns as value/65535.</summary>
 static double[][] ConvertColours(IccWorkerRequest request, out IccEngineInfo engine)
 {
  var rgb = Validate(request); var size = IntPtr.Size == 8 ? 8 : 4; // COLOR is 16 bytes on 64-bit and 8 on 32-bit, in 16-bit units
  var input = new ushort[rgb.Length * size]; var output = new ushort[rgb.Length * size];
  for (var i = 0; i < rgb.Length; i++) for (var c = 0; c < 3; c++) input[i * size + c] = (ushort)Math.Round(rgb[i][c] * 65535);
  var (colours, info) = Transform(request.SourceRgb, request.DestinationCmyk, request.Intent, (transform, info) =>
  {
   // COLOR_RGB in, COLOR_CMYK out.
   if (!TranslateColors(transform, input, (uint)rgb.Length, 2, output, 7)) throw new LayoutException("The Windows colour engine could not convert these colours.");
   return (rgb.Select((_, i) => Enumerable.Range(0, 4).Select(c => output[i * size + c] / 65535.0).ToArray()).ToArray(), info with { Quantization = "RGB rounded to 16 bits a channel; CMYK returned at 16 bits a channel." });
  });
  engine = info; return colours;
 }
 public static async Task<int> RunStandardInputAsync()
 {
  IccWorkerResponse response;
  try
  {
   var input = Console.OpenStandardInput();
   var request = await IccBitmapWorker.Header<IccWorkerRequest>(input, RequestLimit, CancellationToken.None);
   if (input.ReadByte() != -1) throw new LayoutException("Colour request has trailing bytes beyond its declared header.");
   var colours = ConvertColours(request, out var engine); response = new(1, colours, engine, null);
  }
  catch (Exception exception) when (exception is not OutOfMemoryException) { response = new(1, null, null, exception is LayoutException layout ? layout.Message : "The Windows colour helper could not convert these colours. Check the complete matching helper package and choose qualified profiles."); }
  await IccBitmapWorker.WriteHeader(Console.OpenStandardOutput(), response, ResponseLimit, CancellationToken.None);
  return response.Error is null ? 0 : 3;
 }
 /// <summary>Reads to the end of the stream; more than limit bytes throws LayoutException.</summary>
 internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int limit, CancellationToken cancellation)
 {
  using var result = new MemoryStream(); var buffer = new byte[32768]; int n;
  while ((n = await stream.ReadAsync(buffer, cancellation)) > 0) { if (result.Length + n > limit) throw new LayoutException("A helper stream exceeded its bounded size."); result.Write(buffer, 0, n); }
  return result.ToArray();
 }
}
