/*
 * Stores document password records as one JSON array, encrypted with Windows DPAPI for the current
 * user. The file lives under local application data unless another path is given. Read decrypts
 * and deserializes the whole array. Save rewrites the whole array under a lock file, replacing any
 * record with the same Id. Backup and Restore move the array through SecretBackup with a
 * caller-supplied secret, and every decrypted JSON buffer is zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.App;
/// <summary>
/// Id is the key Save uses to replace a record. Restore uses Sha256 plus both passwords to decide
/// whether a backed-up record is already present.
/// </summary>
internal sealed record VaultEntry(string Id,string Path,string Sha256,string Recipient,string Purpose,DateTime CreatedUtc,string UserPassword,string OwnerPassword);
internal sealed class PasswordVault(string? path=null)
{
    readonly string path=path??System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenraVikPOC","delivery-vault.bin");
    /// <summary>
    /// Serializes every current record and encrypts it with the given secret through SecretBackup.
    /// The plaintext JSON is zeroed even when encryption throws.
    /// </summary>
    internal byte[] Backup(string secret){var json=JsonSerializer.SerializeToUtf8Bytes(Read());try{return SecretBackup.Encrypt(json,secret);}finally{CryptographicOperations.ZeroMemory(json);}}
    internal int Restore(byte[] backup,string secret)
    {
        var plaintext=SecretBackup.Decrypt(backup,secret);
        try
        {
            var entries=JsonSerializer.Deserialize<VaultEntry[]>(plaintext)??throw new InvalidOperationException("Backup contains no vault records.");
            // Bound restore work instead of trusting external files to grow the
            // credential store without limit.
            const int MaxEntries=100_000;
            // One record with a missing Id or null password rejects the whole backup. No record
            // has been saved at this point.
            if(entries.Length>MaxEntries||entries.Any(e=>string.IsNullOrEmpty(e.Id)||e.OwnerPassword==null||e.UserPassword==null))
                throw new InvalidOperationException("Invalid vault record in backup.");
            // EnsureAvailable runs before the first save, so a DPAPI failure stops the restore
            // before anything is written. The existing records are read only once, before the
            // loop.
            EnsureAvailable();var existing=Read();int restored=0;
            foreach(var item in entries)
            {
                // Skip records whose content hash and passwords are already stored; each
                // restored record gets a freshly generated identifier.
                if(!existing.Any(e=>e.Sha256==item.Sha256&&e.OwnerPassword==item.OwnerPassword&&e.UserPassword==item.UserPassword)){Save(item with{Id=Guid.NewGuid().ToString("N")});restored++;}
            }
            // Counts only newly saved records, so restoring a backup whose records are all present
            // returns 0.
            return restored;
        }finally{CryptographicOperations.ZeroMemory(plaintext);}
    }
    public IReadOnlyList<VaultEntry> Read()
    {
        // A missing vault file means an empty vault, not an error.
        if(!File.Exists(path))return Array.Empty<VaultEntry>();
        var json=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<VaultEntry[]>(json)??Array.Empty<VaultEntry>();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }
    public void Save(VaultEntry entry)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileShare.None makes a second Save, in this process or another, unable to open the lock
        // file until this one finishes. The using statement releases the lock when the method
        // ends.
        using var interprocessLock=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Upsert: any stored record with the same Id is dropped, and the new entry is appended at
        // the end.
        var json=JsonSerializer.SerializeToUtf8Bytes(Read().Where(e=>e.Id!=entry.Id).Append(entry).ToArray());
        // Never write directly over the vault: a process crash or disk fault could destroy the
        // only record of generated owner passwords. Install the replacement only after the
        // encrypted bytes have reached a fully written temporary file.
        var replacement=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllBytes(replacement,ProtectedData.Protect(json,null,DataProtectionScope.CurrentUser));File.Move(replacement,path,true);}
        finally{CryptographicOperations.ZeroMemory(json);if(File.Exists(replacement))File.Delete(replacement);}
    }
    /// <summary>
    /// 24 random bytes encode to exactly 32 Base64 characters with no padding.
    /// </summary>
    public static string GeneratePassword()=>Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    public static void EnsureAvailable()
    {
        // Check that DPAPI protection round-trips for this account before any vault work.
        try{var probe=RandomNumberGenerator.GetBytes(16);var protectedProbe=ProtectedData.Protect(probe,null,DataProtectionScope.CurrentUser);var read=ProtectedData.Unprotect(protectedProbe,null,DataProtectionScope.CurrentUser);
            // A mismatch throws CryptographicException, which the handler below turns into the
            // same message as a DPAPI failure.
            if(!CryptographicOperations.FixedTimeEquals(probe,read))throw new CryptographicException();
            CryptographicOperations.ZeroMemory(probe);CryptographicOperations.ZeroMemory(read);}
        catch(CryptographicException)
        {throw new InvalidOperationException("Windows could not access this account's password protection. Run RenraVik in your normal signed-in Windows session, or turn off vault storage only after copying the owner password to your own password manager. No plaintext vault is created.");}
    }
}
