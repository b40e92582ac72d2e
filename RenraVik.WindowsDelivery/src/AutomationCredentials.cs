/*
 * Keeps delivery encryption settings for the current Windows account, each as a DPAPI-protected
 * JSON record, alongside a separately protected restore index that maps restored IDs to batch
 * folders and SHA-256 checksums and lists restore receipts. Save encrypts a new record and writes
 * it as a root-folder file under the store lock after reading the index. Read loads the index,
 * fetches the ciphertext through ReadEncrypted, and unprotects it. The static helpers take a
 * CredentialFiles handle, so every caller uses the same layout and checks. Decryption, parsing and
 * validation failures surface as LayoutException messages, and decrypted buffers are zeroed in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.WindowsDelivery; public sealed class AutomationCredentialStore {
 /// <summary>
 /// Any JSON property not on the target type makes deserialization throw, and nesting deeper than
 /// 32 levels is rejected, so altered records fail instead of being partly read.
 /// </summary>
 internal static readonly JsonSerializerOptions TransferJson=new(){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=32};
 /// <summary>
 /// The index and the credentials use different entropy values, so DPAPI will not unprotect an
 /// index blob as a credential or the reverse, even under the same account.
 /// </summary>
 static readonly byte[] IndexEntropy=Encoding.UTF8.GetBytes("RenraVik automation restore index v1"), Entropy=Encoding.UTF8.GetBytes("RenraVik automation credential v1"); readonly string folder;
 internal string Folder=>folder;
 /// <summary>
 /// Accepts exactly 32 lowercase hex characters, the form Guid.ToString("N") gives in Save. The \A
 /// and \z anchors also reject a trailing newline, so an accepted ID never holds separators or dots
 /// when joined into a file name.
 /// </summary>
 internal static bool ValidId(string? id)=>id is not null && Regex.IsMatch(id,@"\A[a-f0-9]{32}\z");
 /// <summary>
 /// Produces uppercase hex, the same form the index stores, so the plain string comparison in
 /// ReadEncrypted needs no case folding.
 /// </summary>
 internal static string Hash(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
 internal static CredentialIndex ReadIndex(CredentialFiles files){string file=Path.Combine(files.Root,"restore-index.bin");
  // A missing index means nothing has been restored yet and yields an empty version 1 index rather
  // than an error.
  if(!CredentialFiles.Exists(file))return new(1,new Dictionary<string,CredentialLocation>(),[]);
  // The decrypted index is kept here so the finally block can zero it on every path.
  byte[]? raw=null;
  try{raw=System.Security.Cryptography.ProtectedData.Unprotect(files.Read(file,4195328,false),IndexEntropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
   CredentialIndex? index=JsonSerializer.Deserialize<CredentialIndex>(raw,TransferJson);
   // Version must be exactly 1, with at most 10,000 records and 1,000 receipts.
   if(index is null||index.Version!=1||index.Records is null||index.Receipts is null||index.Records.Count>10000||index.Receipts.Length>1000)throw new InvalidDataException();
   // Record keys and batch names must be valid IDs because both become path segments in
   // ReadEncrypted, and each checksum must be 64 uppercase hex characters.
   if(index.Records.Any(x=>!ValidId(x.Key)||x.Value is null||!ValidId(x.Value.Batch)||!Regex.IsMatch(x.Value.Sha256??"",@"\A[0-9A-F]{64}\z")))throw new InvalidDataException();
   // Every ID a receipt lists must either be a restored record or still exist as a root-folder
   // file. A receipt naming an ID with neither counts as corruption.
   if(index.Receipts.Any(x=>x is null||x.CredentialIds is null||x.CredentialIds.Length>1000||x.CredentialIds.Any(id=>!ValidId(id)||!index.Records.ContainsKey(id)&&!CredentialFiles.Exists(Path.Combine(files.Root,id+".bin")))))throw new InvalidDataException();
   // Counts must reconcile: Added 2 and AlreadyPresent 1 require exactly three distinct IDs. Each
   // backup hash and review fingerprint pair may appear on only one receipt, and the restore time
   // must be set.
   if(index.Receipts.Any(x=>!Regex.IsMatch(x.BackupSha256??"",@"\A[0-9A-F]{64}\z")||!Regex.IsMatch(x.ReviewFingerprint??"",@"\A[0-9A-F]{64}\z")||!Regex.IsMatch(x.DestinationId??"",@"\A[0-9A-F]{64}\z")||x.Added<0||x.AlreadyPresent<0||x.Added+x.AlreadyPresent!=x.CredentialIds.Length||x.CredentialIds.Distinct().Count()!=x.CredentialIds.Length||x.RestoredUtc==default)||index.Receipts.Select(x=>(x.BackupSha256,x.ReviewFingerprint)).Distinct().Count()!=index.Receipts.Length)throw new InvalidDataException();
   // Only the listed exception kinds are turned into this message; any other type passes through
   // unchanged.
   return index;}catch(Exception ex)when(ex is System.Security.Cryptography.CryptographicException or JsonException or IOException or InvalidDataException or UnauthorizedAccessException){throw new LayoutException("This account's automation restore index is damaged, unsupported or protected for a different Windows account. No credential index will be replaced. Use an intact account store and the current RenraVik worker; copying account-protected files between accounts is not a portable restore.");}finally{if(raw is not null)System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);}}
 /// <summary>
 /// An indexed ID resolves to restored/&lt;batch&gt;/&lt;id&gt;.bin and must match its recorded
 /// hash. If a root-folder file with the same ID also exists, the call is refused rather than
 /// picking one.
 /// </summary>
 internal static byte[] ReadEncrypted(CredentialFiles files,CredentialIndex index,string id,bool retain=false){string legacy=Path.Combine(files.Root,id+".bin"); if(index.Records.TryGetValue(id,out CredentialLocation? recorded))
   { if(CredentialFiles.Exists(legacy))throw new LayoutException("An automation credential ID occurs in both legacy and restored storage. Preserve both records; resolve this account-store conflict before using that ID."); byte[] restored=files.Read(Path.Combine(files.Root,"restored",recorded.Batch,id+".bin"),65536,retain); if(Hash(restored)!=recorded.Sha256) throw new LayoutException("A restored automation credential failed its recorded checksum. Restore an intact account store; no different password is substituted."); return restored; }
  // IDs absent from the index are read from the root folder, with no recorded checksum to compare.
  return files.Read(legacy,65536,retain);}
 /// <summary>
 /// After ValidateTransferred, the record's Id must equal expectedId, so a valid record copied
 /// under another ID's file name is refused. A LayoutException from ValidateTransferred is not in
 /// the catch filter and keeps its own message.
 /// </summary>
 internal static AutomationCredential Decode(byte[] encrypted,string expectedId){byte[]? plain=null;try{plain=System.Security.Cryptography.ProtectedData.Unprotect(encrypted,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser); AutomationCredential? value=JsonSerializer.Deserialize<AutomationCredential>(plain,TransferJson); if(value is null)throw new InvalidDataException(); ValidateTransferred(value); if(value.Id!=expectedId)throw new InvalidDataException(); return value;}catch(Exception ex)when(ex is System.Security.Cryptography.CryptographicException or JsonException or IOException or InvalidDataException){throw new LayoutException("The selected automation credential is unavailable, damaged or protected for another Windows account. It cannot be exported or replaced silently.");}finally{if(plain is not null)System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// Applies the same text limits as Save, 400 and 1,000 characters, and requires encryption on and
 /// a creation time set before the security settings themselves are checked.
 /// </summary>
 internal static void ValidateTransferred(AutomationCredential value){if(value is null||!ValidId(value.Id)||value.Recipient is null||value.Purpose is null||value.Recipient.Length>400||value.Purpose.Length>1000||value.Security is null||!value.Security.Enabled||value.CreatedUtc==default)throw new LayoutException("The automation backup contains an invalid credential record. Nothing was imported.");DocumentDelivery.ValidateSecurity(value.Security);}
/// <summary>
/// The plaintext JSON is zeroed whether or not protection succeeds.
/// </summary>
internal static byte[] Encode(AutomationCredential value){byte[] plain=JsonSerializer.SerializeToUtf8Bytes(value,TransferJson);try{return System.Security.Cryptography.ProtectedData.Protect(plain,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);}catch(System.Security.Cryptography.CryptographicException){throw new LayoutException("Windows cannot protect restored credentials for this account. Nothing was published; use a normal signed-in session under the intended worker account.");}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}}
/// <summary>
/// The size limit is checked on the plaintext before protecting, and the finally block still zeroes
/// it when that LayoutException is thrown.
/// </summary>
internal static byte[] EncodeIndex(CredentialIndex index){byte[] plain=JsonSerializer.SerializeToUtf8Bytes(index,TransferJson);try{if(plain.Length>4194304)throw new LayoutException("This account's restore index exceeds 4 MiB. Existing credentials remain unchanged; no imported batch was published.");return System.Security.Cryptography.ProtectedData.Protect(plain,IndexEntropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// Without a folder, the store lives under the user's local application data. The path is made
 /// absolute once, so later Path.Combine calls do not depend on the current directory.
 /// </summary>
 public AutomationCredentialStore(string? folder=null)=>this.folder=Path.GetFullPath(folder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenraVikPOC","automation-credentials"));
 public string Save(OutputSecurity security,string recipient,string purpose){
   // Refuses to store a credential whose encryption is disabled.
   DocumentDelivery.ValidateSecurity(security); if(!security.Enabled)throw new LayoutException("Enable encryption before creating an automation credential."); if(recipient is null||purpose is null||recipient.Length>400||purpose.Length>1000)throw new LayoutException("Recipient allows 400 characters and purpose 1,000.");
   // The N format gives the 32 lowercase hex digits that ValidId expects.
   string id=Guid.NewGuid().ToString("N");
   // Encryption happens before the lock. Under the lock, the index is read, which also makes a
   // damaged index block new saves, and the new ID is checked against restored records before
   // WriteNew writes the file.
   byte[] plain=JsonSerializer.SerializeToUtf8Bytes(new AutomationCredential(id,recipient,purpose,DateTimeOffset.UtcNow,security)); try{byte[] encrypted=System.Security.Cryptography.ProtectedData.Protect(plain,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser); using CredentialFiles files=new(folder,true); using(files.Lock()){ CredentialIndex index=ReadIndex(files); if(index.Records.ContainsKey(id))throw new LayoutException("Generated credential identity already exists; retry without replacing any credential."); files.WriteNew(Path.Combine(folder,id+".bin"),encrypted);return id;}}
   catch(System.Security.Cryptography.CryptographicException){throw new LayoutException("Windows cannot protect this account's automation credential. No plaintext password file was created. Use the intended worker account and try again.");}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// The ID is validated before any path is built, and unlike Save no lock is taken.
 /// LayoutExceptions from ReadIndex or ReadEncrypted are not in the catch filter and reach the
 /// caller unchanged.
 /// </summary>
 public AutomationCredential Read(string id){ new QueueDeliveryOptions(null,id).Validate(); byte[]? plain=null; try{ using CredentialFiles files=new(folder,false); CredentialIndex index=ReadIndex(files); plain=System.Security.Cryptography.ProtectedData.Unprotect(ReadEncrypted(files,index,id),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser); AutomationCredential value=JsonSerializer.Deserialize<AutomationCredential>(plain)??throw new InvalidDataException(); if(value.Id!=id||value.Security is null||!value.Security.Enabled)throw new InvalidDataException(); DocumentDelivery.ValidateSecurity(value.Security); return value;}
  catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException){throw new LayoutException("Automation credential "+id+" is unavailable or cannot be decrypted by this Windows account. Restore its portable encrypted automation backup under the intended worker account using the current RenraVik worker, or create a new reference and update the profile. Output remains held; encryption is never silently disabled.");}
  finally{if(plain is not null)System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}}}
