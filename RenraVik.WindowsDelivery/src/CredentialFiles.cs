/*
 * Keeps an account's credential folder pinned and checked on a local Windows drive. The
 * constructor checks the path's shape, then opens and holds a handle on the folder and every
 * ancestor. Each Read, WriteNew and Publish pins the target's parent before opening the file.
 * Files are opened through CreateFileW with the open-reparse-point flag and rejected if they are a
 * reparse point, the wrong kind, or hard-linked. Lock's stream serializes operations while open,
 * retained reads stay open until Dispose, and Publish renames a freshly written temporary over the
 * index.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Collections;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.WindowsDelivery;

internal sealed class CredentialFiles : IDisposable
{
    /// <summary>
    /// Normalized full path with no trailing separator, for example "D:\Creds".
    /// </summary>
    internal readonly string Root;
    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern SafeFileHandle CreateFileW(string path,uint access,uint sharing,nint security,uint creation,uint flags,nint template);
    [DllImport("kernel32.dll", EntryPoint="GetFileAttributesW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern uint GetFileAttributesW(string path);
    [DllImport("kernel32.dll", EntryPoint="GetFileInformationByHandle", SetLastError=true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out Info info);
    [DllImport("kernel32.dll", EntryPoint="SetFileInformationByHandle", SetLastError=true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle,int kind,nint information,uint size);
    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION field by field; Attributes and Links are the only fields
    /// checked.
    /// </summary>
    private struct Info{internal uint Attributes,CreationLow,CreationHigh,AccessLow,AccessHigh,WriteLow,WriteHigh,Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
    /// <summary>
    /// Held directory handles keyed case-insensitively, so pinning the same folder twice reuses one
    /// handle; they are released only by Dispose.
    /// </summary>
    private readonly Dictionary<string,SafeFileHandle> directories=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Streams kept open by Read with retain set, so those files stay unmodified until Dispose.
    /// </summary>
    private readonly List<FileStream> reads=[];
    internal CredentialFiles(string root,bool create)
    {
        Root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Credentials must live in an ordinary local drive-letter folder.
        // Reject network drives, empty segments, trailing dots/spaces and streams.
        if(!(OperatingSystem.IsWindows()&&Path.IsPathFullyQualified(root)&&Root.Length>=4
            &&Root[1]==':'&&Root[2]=='\\'&&char.IsAsciiLetter(Root[0])
            &&new DriveInfo(Path.GetPathRoot(Root)!).DriveType!=DriveType.Network
            &&!Root[3..].Split('\\').Any(x=>x.Length==0||x.EndsWith('.')||x.EndsWith(' ')||x.Contains(':'))))
            throw new LayoutException("Automation credentials require an ordinary dedicated local Windows folder, without network/device paths or alternate streams.");
        try
        {
            // Creating the leaf can also create its parents.  Every newly
            // returned path is pinned before this class receives it, so a
            // same-account process cannot replace an intermediate folder after
            // construction or swap the child during index publication.
            if(create)CreateDirectory(Root);else Pin(Root);
        }
        catch
        {
            // Releases any ancestor handles pinned before the failure, since the caller never
            // receives the object.
            Dispose();
            throw;
        }
    }
    internal void CreateDirectory(string path)
    {
        // An existing folder is only pinned, which also pins all its ancestors.
        if(Directory.Exists(path)){Pin(path);return;}
        var parent=Path.GetDirectoryName(path)??throw new LayoutException("Invalid credential folder.");
        // Recursing first creates missing parents from the top down; the drive root always exists
        // and ends the recursion.
        CreateDirectory(parent);
        Directory.CreateDirectory(path);
        Pin(path);
    }
    private void Pin(string path)
    {
        var ancestors=new Stack<string>();
        // The leaf is pushed first, so foreach opens outermost first: for C:\A\B it opens C:\,
        // then C:\A, then C:\A\B, each under an already held parent.
        for(var x=Path.GetFullPath(path);x!=null;x=Path.GetDirectoryName(x))ancestors.Push(x);
        foreach(var x in ancestors)if(!directories.ContainsKey(x))
            directories.Add(x,Open(x,true,false,false,false));
    }
    internal FileStream Lock()
    {
        var p=Path.Combine(Root,".credential-transfer.lock");
        try{
        // Opens or creates the lock file with no sharing, so a second holder's open fails. Any
        // IOException here, not only a sharing conflict, is reported as busy, and the file is
        // never deleted.
        return new FileStream(Open(p,false,true,false,true),FileAccess.ReadWrite);
        }catch(IOException){throw new LayoutException("This account's automation credentials are busy in another operation. Wait for it to finish, then review again. Do not remove its lock file.");}
    }
    internal static bool Exists(string path)
    {
        if(GetFileAttributesW(@"\\?\"+Path.GetFullPath(path))!=uint.MaxValue)return true;
        var e=Marshal.GetLastWin32Error();
        // Only an absent object or missing intermediate path is evidence of
        // a benign no-credential setup.  Restricted ACLs, sharing conflicts, an
        // unavailable drive or another probe failure is not evidence of absence;
        // fail closed and preserve the provider error.
        if(e is 2 or 3)return false;
        throw new IOException("Cannot establish whether an account credential/index already exists. "+
            "Preserve the account store and fix its access permissions; no existing record will be assumed absent.",new Win32Exception(e));
    }
    internal byte[] Read(string path,int maximum,bool retain=false)
    {
        // Pins the containing folder so it cannot be swapped while the file is read.
        Pin(Path.GetDirectoryName(path)!);
        var s=new FileStream(Open(path,false,false,false),FileAccess.Read);
        try
        {
            // Accepts lengths from 1 to maximum, which also keeps the int cast below in range.
            if(s.Length<1||s.Length>maximum)
                throw new LayoutException("An automation credential file is empty or exceeds its supported limit. Preserve the account store and restore an intact backup.");
            var bytes=new byte[(int)s.Length];
            s.ReadExactly(bytes);
            if(retain){reads.Add(s);return bytes;}
            s.Dispose();
            return bytes;
        }
        catch{s.Dispose();throw;}
    }
    internal void WriteNew(string path,byte[] bytes)
    {
        Pin(Path.GetDirectoryName(path)!);
        // CreateNew fails if the file already exists; Flush(true) pushes the bytes to disk before
        // returning.
        using var s=new FileStream(Open(path,false,true,true),FileAccess.ReadWrite);
        s.Write(bytes);s.Flush(true);
    }
    internal void Publish(string path, byte[] bytes)
    {
        Pin(Path.GetDirectoryName(path)!);
        // The temporary is created under Root with write and delete access, which the rename by
        // handle needs.
        using var source=new FileStream(Open(Path.Combine(Root,".credential-index-writing-"+Guid.NewGuid().ToString("N")),false,true,true),FileAccess.ReadWrite);
        source.Write(bytes);source.Flush(true);
        // Rename the written temporary over the destination, replacing an existing index.
        var target=Encoding.Unicode.GetBytes(@"\\?\"+path);
        // FILE_RENAME_INFO places FileNameLength at offset 16 on 64-bit and 8 on 32-bit. With a
        // 4-byte length the header is 20 or 12. For "C:\x", the prefixed name is 8 UTF-16
        // characters (16 bytes), so a 64-bit buffer is 20+16+2=38.
        var header=(IntPtr.Size==8?16:8)+4;
        var info=Marshal.AllocHGlobal(header+target.Length+2);
        try{
            // Zeroing leaves RootDirectory null and the name terminated.
            Marshal.Copy(new byte[header+target.Length+2],0,info,header+target.Length+2);
            Marshal.WriteInt32(info,1); // ReplaceIfExists=TRUE
            Marshal.WriteInt32(info,IntPtr.Size==8?16:8,target.Length);
            Marshal.Copy(target,0,info+header,target.Length);
            if(!SetFileInformationByHandle(source.SafeFileHandle,3,info,(uint)(header+target.Length+2))) // FileRenameInfo
                throw Error("Cannot publish the credential restore index; no imported batch was made visible");
            // Flushes the renamed handle so the replacement is written through.
            source.Flush(true);
        }finally{Marshal.FreeHGlobal(info);}
    }
    private static SafeFileHandle Open(string path,bool directory,bool write,bool create,bool openAlways=false)
    {
        // Directories get no data access and share read/write but not delete, which blocks their
        // rename. Writers share nothing and readers share read. Creation is open-always,
        // create-new or open-existing.
        var h=CreateFileW(@"\\?\"+Path.GetFullPath(path),directory?0:unchecked((uint)(int)0x80000000)|(write?0x40010000U:0),
            directory?3U:write?0U:1U,nint.Zero,openAlways?4U:create?1U:3U,0x00200000U|(directory?0x02000000U:0),nint.Zero);
        if(h.IsInvalid){h.Dispose();throw Error("Cannot access the local automation credential store");}
        try
        {
            if(!GetFileInformationByHandle(h,out var i))throw Error("Cannot inspect the credential store");
            // Rejects a reparse attribute, a directory/file mismatch with the request, or a file
            // whose link count is not exactly one.
            if((i.Attributes&0x400)!=0||((i.Attributes&0x10)!=0)!=directory||(!directory&&i.Links!=1))
                throw new LayoutException("Automation credential storage refuses reparse points, junctions and hard-linked files. Use the ordinary local account store.");
            return h;
        }catch{h.Dispose();throw;}
    }
    /// <summary>
    /// Reads the last Win32 error, so it must run right after the failing call.
    /// </summary>
    private static IOException Error(string message)=>new(message+": "+new Win32Exception(Marshal.GetLastWin32Error()).Message);
    public void Dispose(){foreach(var x in reads)x.Dispose();foreach(var x in directories.Values)x.Dispose();}
}
