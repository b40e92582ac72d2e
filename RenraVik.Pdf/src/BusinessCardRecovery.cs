/*
 * Packs one print job's artwork PDF and its card draft into a two-entry zip archive, and reads
 * them back. Both directions apply the same count and length limits, and the draft must carry the
 * SHA-256 of the artwork beside it. Read rejects any other archive shape before it parses
 * anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.IO.Compression;
using RenraVik.Core;
namespace RenraVik.Pdf;
public static class BusinessCardRecovery {
 public static void Write(string path,PdfJob source,BusinessCardDraft draft){
  // Every limit is checked before File.Create, so a rejected draft leaves any existing file at
  // path untouched.
  if(draft.Version!=1||draft.SourceSha256!=source.Sha256||draft.Fields.Count>40||draft.Fields.Any(p=>p.Key.Length>80||p.Value.Length>20000)||draft.Requests.Length>100||draft.Requests.Any(r=>r is null||r.Name is null||r.Name.Length>120)||draft.ImportedPaths is null||draft.ImportedPaths.Length>200||draft.ImportedPaths.Any(p=>p is null||p.Length>4096))throw new LayoutException("Business-card recovery data exceeds its supported limits.");
  using var file=File.Create(path);using var archive=new ZipArchive(file,ZipArchiveMode.Create);
  // The braces close this entry stream before draft.json is opened, because a ZipArchive in Create
  // mode allows only one open entry stream at a time.
  using(var s=archive.CreateEntry("source.pdf").Open())s.Write(source.SourceBytes());
  using var d=archive.CreateEntry("draft.json").Open();JsonSerializer.Serialize(d,draft);
 }
 public static(PdfJob Source,BusinessCardDraft Draft)Read(string path){
  using var archive=ZipFile.OpenRead(path);
  // Exactly two entries with names that differ ignoring case, so a duplicate or extra entry fails
  // before either lookup below.
  if(archive.Entries.Count!=2||archive.Entries.Select(x=>x.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=2)throw new LayoutException("Unsupported business-card recovery archive.");
  var sourceEntry=archive.GetEntry("source.pdf")?? throw new LayoutException("Recovery artwork is missing.");
  var draftEntry=archive.GetEntry("draft.json")?? throw new LayoutException("Recovery fields are missing.");
  // Length is the uncompressed size recorded in the archive: at most 256 MiB for the artwork and 1
  // MiB for the draft.
  if(sourceEntry.Length>256L*1024*1024||draftEntry.Length>1024*1024)throw new LayoutException("Business-card recovery exceeds its supported size.");
  using var sourceStream=sourceEntry.Open();using var ms=new MemoryStream();sourceStream.CopyTo(ms);
  var source=PdfJob.FromBytes(ms.ToArray(),path);
  using var draftStream=draftEntry.Open();
  var draft=JsonSerializer.Deserialize<BusinessCardDraft>(draftStream)?? throw new LayoutException("Recovery fields are empty.");
  // Deserialized JSON can hold nulls, so this repeats Write's limits with null checks, including
  // the 120-character cap on request names.
  if(draft.Version!=1||draft.SourceSha256!=source.Sha256||draft.Fields is null||draft.Requests is null||draft.Fields.Count>40||draft.Fields.Any(p=>p.Key.Length>80||p.Value is null||p.Value.Length>20000)||draft.Requests.Length>100||draft.Requests.Any(r=>r is null||r.Name is null||r.Name.Length>120)||draft.ImportedPaths is null||draft.ImportedPaths.Length>200||draft.ImportedPaths.Any(p=>p is null||p.Length>4096))throw new LayoutException("Recovery checksum, version or fields are invalid.");
  return(source,draft);
 }
}
