/*
 * Keeps a whole FormCaptureBook in one local SQLite file: a state row holds the serialized book
 * and its revision, and the tables for templates, drafts, records, field values and events mirror
 * its contents. Each Commit rewrites every table inside one immediate transaction and refuses a
 * stale expected revision, so readers see the old book or the new one. CommittedTable and
 * CheckIntegrity compare the tables against the state JSON before an export or a backup goes
 * ahead. FormCaptureExamples builds the bundled example templates and reads their embedded form
 * bytes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using RenraVik.Core;
using static DesktopInterchange.Tabular;

namespace RenraVik.Pdf;

public sealed class FormCaptureDatabase : IDisposable {
 /// <summary>
 /// Native connection handle; zero once disposed or if opening failed.
 /// </summary>
 private nint db;
 public string PathName { get; }
 /// <summary>
 /// UNC paths are refused, and the loop walks from the file up to the root, refusing any existing
 /// ancestor that is a reparse point.
 /// </summary>
 public FormCaptureDatabase(string path, bool create = true) { PathName = Path.GetFullPath(path); if (PathName.StartsWith(@"\\", StringComparison.Ordinal)) throw new LayoutException("Choose a local database path."); for (string? ancestor = PathName; ancestor is not null; ancestor = Path.GetDirectoryName(ancestor)) if ((File.Exists(ancestor) || Directory.Exists(ancestor)) && (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0) throw new LayoutException("Redirected database paths are held.");
 // The size cap is 256 MiB; the check runs only for files that already exist.
 bool existing = File.Exists(PathName); if (!existing && !create) throw new LayoutException("Database file not found."); if (existing && new FileInfo(PathName).Length > 268435456L) throw new LayoutException("Database exceeds256MiB."); Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
 // The open flags are read-write, plus create when create is true. An existing file must report
 // user_version 1 and pass Read; a new one gets its schema, version and empty book in one
 // transaction, so a failed setup leaves no half-built schema. The partial index allows at most
 // one active record per source key.
 try { if (sqlite3_open_v2(Utf8(PathName), out db, create ? 6 : 2, IntPtr.Zero) != 0) throw Error(); sqlite3_busy_timeout(db, 1500); if (existing) { if (Query("PRAGMA user_version").Single()[0] != "1") throw new LayoutException("Unsupported form database schema; original is unchanged."); Read(); } else { Exec("PRAGMA journal_mode=DELETE"); Exec("PRAGMA synchronous=FULL"); Exec("BEGIN IMMEDIATE"); try { Exec("CREATE TABLE state (id INTEGER PRIMARY KEY CHECK(id=1),revision INTEGER NOT NULL,json TEXT NOT NULL)"); Exec("CREATE TABLE templates (hash TEXT PRIMARY KEY,name TEXT NOT NULL,json TEXT NOT NULL)"); Exec("CREATE TABLE drafts (id TEXT PRIMARY KEY,source_key TEXT NOT NULL UNIQUE,json TEXT NOT NULL)"); Exec("CREATE TABLE records (id TEXT PRIMARY KEY,source_key TEXT NOT NULL,active INTEGER NOT NULL,json TEXT NOT NULL)"); Exec("CREATE UNIQUE INDEX active_source ON records(source_key) WHERE active=1"); Exec("CREATE TABLE field_values (record_id TEXT NOT NULL,ordinal INTEGER NOT NULL,field TEXT NOT NULL,value TEXT NOT NULL,raw TEXT NOT NULL,PRIMARY KEY(record_id,field))"); Exec("CREATE TABLE events (id TEXT PRIMARY KEY,at TEXT NOT NULL,kind TEXT NOT NULL,record_id TEXT NOT NULL,detail TEXT NOT NULL)"); Exec("PRAGMA user_version=1"); var book = FormCapture.Empty(); Exec("INSERT INTO state VALUES(1,0,?)",Encoding.UTF8.GetString(FormCapture.Serialize(book))); Exec("COMMIT"); } catch { try{Exec("ROLLBACK");}catch{} throw; } } }
 catch { Dispose(); throw; }
 }
 private void Exec(string sql, params string[] values) => Query(sql,values);
 /// <summary>
 /// Parameters bind 1-based as text; the length leaves out the trailing NUL that Utf8 adds, and the
 /// -1 destructor makes SQLite copy the bytes. Step codes 100 (row) and 101 (done) are the only
 /// non-errors, and the statement is finalized even when a step throws.
 /// </summary>
 private List<string[]> Query(string sql,params string[] values){ nint st=IntPtr.Zero; try{ if(sqlite3_prepare_v2(db,Utf8(sql),-1,out st,IntPtr.Zero)!=0)throw Error(); for(int i=0;i<values.Length;i++){byte[] v=Utf8(values[i]);if(sqlite3_bind_text(st,i+1,v,v.Length-1,new IntPtr(-1))!=0)throw Error();} var rows=new List<string[]>(); int r; while((r=sqlite3_step(st))==100){int count=sqlite3_column_count(st);rows.Add(Enumerable.Range(0,count).Select(i=>Cell(st,i)).ToArray());} if(r!=101)throw Error(); return rows;} finally{if(st!=IntPtr.Zero)sqlite3_finalize(st);} }
 /// <summary>
 /// The revision column and the revision inside the JSON must agree, or the stored state is
 /// rejected.
 /// </summary>
 public FormCaptureBook Read(){var row=Query("SELECT revision,json FROM state WHERE id=1").SingleOrDefault()??throw new LayoutException("Form database state is missing.");var b=FormCapture.Read(Encoding.UTF8.GetBytes(row[1]));if(row[0]!=b.Revision.ToString(CultureInfo.InvariantCulture))throw new LayoutException("Database revision does not match its state.");return b;}
 /// <summary>
 /// Validation and serialization happen before the write lock is taken. Under BEGIN IMMEDIATE the
 /// current book is reread, so a writer that committed in between makes Expected or the revision
 /// test fail. With testFailAfterRows 3, the third inserted row throws and ROLLBACK restores every
 /// table.
 /// </summary>
 public FormCaptureBook Commit(FormCaptureBook next,long expected,CancellationToken token=default,int testFailAfterRows=-1){FormCapture.Validate(next);byte[] bytes=FormCapture.Serialize(next);token.ThrowIfCancellationRequested();Exec("BEGIN IMMEDIATE");try{var cur=Read();FormCapture.Expected(cur,expected);if(next.Identity!=cur.Identity||next.Revision<=cur.Revision)throw new LayoutException("Database identity/revision mismatch; current records retained.");foreach(string table in new[] {"templates","drafts","records","field_values","events"})Exec("DELETE FROM "+table);int rows=0;void Step(){token.ThrowIfCancellationRequested();if(testFailAfterRows>=0&&++rows>=testFailAfterRows)throw new IOException("Injected transaction failure.");}
 foreach(var t in next.Templates){Exec("INSERT INTO templates VALUES(?,?,?)",DataCapture.Hash(t),t.Name,JsonSerializer.Serialize(t));Step();}
 // Drafts store a source key built from template, page and manual reference; the UNIQUE column
 // makes two drafts with the same key fail the whole commit.
 foreach(var d in next.Drafts){Exec("INSERT INTO drafts VALUES(?,?,?)",d.Id,FormCapture.SourceKey(d.Template,d.Page,d.ManualReference),JsonSerializer.Serialize(d));Step();}
 // The ordinal keeps each record's value order for export, and the (record_id, field) key rejects
 // a field repeated within one record.
 foreach(var r in next.Records){Exec("INSERT INTO records VALUES(?,?,?,?)",r.Id,r.SourceKey,r.Active?"1":"0",JsonSerializer.Serialize(r));Step();for(int i=0;i<r.Values.Length;i++){var v=r.Values[i];Exec("INSERT INTO field_values VALUES(?,?,?,?,?)",r.Id,i.ToString(CultureInfo.InvariantCulture),v.Field,v.Value,v.Raw);Step();}}
 foreach(var e in next.History){Exec("INSERT INTO events VALUES(?,?,?,?,?)",e.Id,e.At.ToString("O"),e.Kind,e.RecordId,e.Detail);Step();}
 // The state row is written last, and one more cancellation check runs before COMMIT.
 Exec("UPDATE state SET revision=?,json=? WHERE id=1",next.Revision.ToString(CultureInfo.InvariantCulture),Encoding.UTF8.GetString(bytes));token.ThrowIfCancellationRequested();Exec("COMMIT");return next;}catch{try{Exec("ROLLBACK");}catch{}throw;}}
 /// <summary>
 /// Every records row must match a book record on id, source key, active flag and JSON, with equal
 /// counts. Values of active records, joined in ordinal order, must then match the table rows keyed
 /// by columns 0 and 9; record "a" with fields Name and Date gives keys "a:Name" and "a:Date",
 /// whose columns 11 and 12 must equal the stored value and raw.
 /// </summary>
 public DesktopInterchange.Table CommittedTable(){var book=Read();var rows=Query("SELECT id,source_key,active,json FROM records");if(rows.Count!=book.Records.Length||rows.Any(row=>!book.Records.Any(record=>record.Id==row[0]&&record.SourceKey==row[1]&&(record.Active?"1":"0")==row[2]&&JsonSerializer.Serialize(record)==row[3])))throw new LayoutException("Database record snapshots are inconsistent; export held.");var table=FormCapture.Table(book);var values=Query("SELECT r.id,v.field,v.value,v.raw FROM records r JOIN field_values v ON r.id=v.record_id WHERE r.active=1 ORDER BY r.id,v.ordinal");var dest=table.Rows.ToDictionary(r=>r[0]+":"+r[9],StringComparer.Ordinal);if(values.Count!=dest.Count)throw new LayoutException("Database value rows are inconsistent; export held.");foreach(var v in values){if(!dest.TryGetValue(v[0]+":"+v[1],out var r)||v[2]!=r[11]||v[3]!=r[12])throw new LayoutException("Database values differ from committed records; export held.");r[11]=v[2];r[12]=v[3];}return table;}
 /// <summary>
 /// The destination must be new and not the open file. DELETE journal mode means the main file
 /// alone holds committed data, and the immediate transaction blocks other writers while the
 /// integrity check and byte copy run; COMMIT only releases that lock. The read uses
 /// FileShare.ReadWrite because this connection already holds the file open.
 /// </summary>
 public void Backup(string destination,CancellationToken token=default){destination=Path.GetFullPath(destination);if(File.Exists(destination)||destination.Equals(PathName,StringComparison.OrdinalIgnoreCase))throw new LayoutException("Choose a new filename; existing files are protected.");if(Query("PRAGMA journal_mode").Single()[0]!="delete")throw new LayoutException("Database backup requires its original DELETE journal mode.");Exec("BEGIN IMMEDIATE");try{CheckIntegrity();AtomicWrite(destination,s=>{using var input=new FileStream(PathName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);var buffer=new byte[65536];int read;while((read=input.Read(buffer))>0){token.ThrowIfCancellationRequested();s.Write(buffer,0,read);}},token);Exec("COMMIT");}catch{try{Exec("ROLLBACK");}catch{}throw;}}
 /// <summary>
 /// An integrity check passes only on the single row "ok", and then the table cross-check must also
 /// pass. Dispose clears the handle before it throws, so a second call does nothing.
 /// </summary>
 public void CheckIntegrity(){if(Query("PRAGMA integrity_check").Single()[0]!="ok")throw new LayoutException("Database integrity check failed.");CommittedTable();} public void Dispose(){if(db!=IntPtr.Zero){int result=sqlite3_close(db);db=IntPtr.Zero;if(result!=0)throw new LayoutException("Database connection did not close cleanly.");}}

 /// <summary>
 /// Direct bindings to the system winsqlite3 library, all taking UTF-8 byte arrays or native
 /// pointers.
 /// </summary>
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file,out nint db,int flags,nint vfs);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(nint db);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(nint db,byte[] sql,int length,out nint statement,nint tail);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_step(nint statement);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_finalize(nint statement);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_text(nint statement,int index,byte[] value,int length,nint destructor);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern nint sqlite3_errmsg(nint db);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_column_count(nint statement);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern nint sqlite3_column_text(nint statement,int column);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(nint statement,int column);
 [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(nint db,int ms);
 /// <summary>
 /// Utf8 appends the NUL terminator the native calls expect. Cell copies exactly the reported byte
 /// count and turns a SQL NULL into an empty string.
 /// </summary>
 static byte[] Utf8(string s)=>Encoding.UTF8.GetBytes(s+"\0"); static string Cell(nint s,int index){var p=sqlite3_column_text(s,index);int n=sqlite3_column_bytes(s,index);if(p==IntPtr.Zero)return"";byte[] b=new byte[n];Marshal.Copy(p,b,0,n);return Encoding.UTF8.GetString(b);}
 /// <summary>
 /// SQLite's own error text is appended to the message.
 /// </summary>
 private LayoutException Error()=>new LayoutException("Local database operation failed; prior transaction was retained. "+Marshal.PtrToStringUTF8(sqlite3_errmsg(db)));
}

public static class FormCaptureExamples {
 public static readonly string[] Names = { "Workshop intake: six scanned forms", "Delivery review: eight scanned forms", "Membership: twelve scanned forms" };
 /// <summary>
 /// Only indexes 0 to 2 are accepted. Each example has the same six required fields on a 210 by 297
 /// page, stacked 26 apart from y 40, so Amount (index 3) sits at y 118; Amount is Currency, Date
 /// is Date, the rest Text.
 /// </summary>
 public static CaptureTemplate Template(int index) { if(index<0||index>2)throw new LayoutException("Choose an example from the list.");return new CaptureTemplate(1,Names[index],210,297,"en-GB","yyyy-MM-dd",new[]{"Reference","Name","Date","Amount","Category","Notes"}.Select((name,i)=>new CaptureField(name,55,40+26*i,145,16,name=="Amount"?CaptureKind.Currency:name=="Date"?CaptureKind.Date:CaptureKind.Text,true)).ToArray()); }
 /// <summary>
 /// Template is called only to reject a bad index before the embedded resource is looked up.
 /// </summary>
 public static byte[] Bytes(int index) { Template(index); using var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.FormExample"+index) ?? throw new LayoutException("Form examples are missing."); using MemoryStream m=new(); s.CopyTo(m); return m.ToArray(); }
}
