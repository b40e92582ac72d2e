/*
 * Reads one bounded JSON request from standard input, passes it to the supplied recognizer,
 * validates the project and writes a single version 1 JSON response to standard output.
 */
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.Pdf
{
/// <summary>Version 1 contract between the main process and its fixed Windows OCR worker.</summary>
public sealed record OcrSearchResponse(int Version,OcrSearchProject? Project,string? Error);
public static partial class OcrSearchWorker
{
const int ExchangeLimit=94_371_840;
static async Task<byte[]> Read(Stream stream,int max,CancellationToken token)
{using var result=new MemoryStream();var buffer=new byte[32768];int n;while((n=await stream.ReadAsync(buffer,token))>0){
// The bound is checked before each write, so the buffer never grows past max; empty input returns
// an empty array.
if(result.Length+n>max)throw new LayoutException("OCR helper exchange exceeded its size bound.");
await result.WriteAsync(buffer.AsMemory(0,n),token);}return result.ToArray();}
public static async Task<int> Run(Func<OcrSearchRequest,CancellationToken,Task<OcrSearchProject>> recognize)
{OcrSearchResponse response;try{
// Only LayoutException messages reach the caller as written; any other failure, including
// malformed JSON, gets the fixed generic message.
var raw=await Read(Console.OpenStandardInput(),25_165_824,CancellationToken.None);var request=JsonSerializer.Deserialize<OcrSearchRequest>(raw)
 ?? throw new LayoutException("Missing OCR request.");var project=await recognize(request,CancellationToken.None);OcrSearch.Validate(project);response=new(1,project,null);
}catch(Exception ex) when(ex is not OutOfMemoryException)
{response=new(1,null,ex is LayoutException?ex.Message:"Windows OCR could not process this source. Review the image and installed language; no source was changed.");}
// Returns 0 when a project was produced and 3 when the response carries an error.
await Console.OpenStandardOutput().WriteAsync(JsonSerializer.SerializeToUtf8Bytes(response));return response.Error is null?0:3;}
}
}
