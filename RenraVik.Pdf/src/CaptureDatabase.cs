/*
 * Writes a capture dataset into a brand-new SQLite file through direct calls to the system
 * winsqlite3 library. WriteNew builds the whole database in a uniquely named temporary file beside
 * the target, inside one transaction, then closes it and moves it into place. Any failure leaves
 * neither the temporary file nor the target. The nested Run helper prepares, binds, steps and
 * finalizes one statement per call against the shared db handle, so it is only used after the open
 * succeeds.
 */
using RenraVik.Core;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RenraVik.Pdf;

/// <summary>Exports a verified local review dataset as a new SQLite file. It never overwrites a live database.</summary>
public static class CaptureDatabase
{
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr statement);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr statement);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int length, IntPtr destructor);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr db);
    /// <summary>
    /// Appends a NUL terminator because the SQLite C API reads strings up to a NUL; callers pass -1
    /// or Length - 1 so the terminator never becomes part of the SQL or of a bound value.
    /// </summary>
    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");

    public static void WriteNew(string path, CaptureDataset dataset)
    {
        // Runs before anything touches the disk, so if it throws, no file has been created.
        DataCapture.Exportable(dataset);
        path = Path.GetFullPath(path);
        // The final move also refuses to overwrite, so a file that appears after this check makes
        // the move throw instead.
        if (File.Exists(path)) throw new LayoutException("Choose a new database filename. Existing databases are never replaced.");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        IntPtr db = IntPtr.Zero;
        void Run(string sql, params string[] values)
        {
            IntPtr statement = IntPtr.Zero;
            try
            {
                if (sqlite3_prepare_v2(db, Utf8(sql), -1, out statement, IntPtr.Zero) != 0)
                    throw new LayoutException(Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "SQLite prepare failed");
                for (int i = 0; i < values.Length; i++)
                {
                    byte[] value = Utf8(values[i]);
                    // Parameters are 1-based, hence i + 1; every value, numbers included, is bound
                    // as text and converted by the column's affinity. The -1 destructor is
                    // SQLite's transient flag, so SQLite copies the bytes during the call.
                    if (sqlite3_bind_text(statement, i + 1, value, value.Length - 1, new IntPtr(-1)) != 0)
                        throw new LayoutException("SQLite value binding failed");
                }
                // 101 is SQLite's done code, so a statement that returns a row or fails is treated
                // as an error.
                if (sqlite3_step(statement) != 101)
                    throw new LayoutException(Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "SQLite write failed");
            }
            finally { if (statement != IntPtr.Zero) sqlite3_finalize(statement); }
        }
        try
        {
            if (sqlite3_open_v2(Utf8(temporary), out db, 6, IntPtr.Zero) != 0) throw new LayoutException("Cannot create local capture database.");
            // All schema and rows share one write transaction. If anything throws before COMMIT,
            // the uncommitted work is discarded and finally deletes the file.
            Run("BEGIN IMMEDIATE");
            Run("CREATE TABLE dataset (version INTEGER NOT NULL, template_sha256 TEXT NOT NULL, captured_utc TEXT NOT NULL, template_json TEXT NOT NULL)");
            Run("CREATE TABLE records (id TEXT PRIMARY KEY, source_sha256 TEXT NOT NULL, working_sha256 TEXT NOT NULL, source_file TEXT NOT NULL, source_order INTEGER NOT NULL, page_start INTEGER NOT NULL, page_end INTEGER NOT NULL, company TEXT NOT NULL, pattern TEXT NOT NULL, reviewed INTEGER NOT NULL)");
            Run("CREATE TABLE field_values (record_id TEXT NOT NULL, field_name TEXT NOT NULL, raw_value TEXT NOT NULL, normalized_value TEXT NOT NULL, edited INTEGER NOT NULL, x_mm REAL NOT NULL, y_mm REAL NOT NULL, width_mm REAL NOT NULL, height_mm REAL NOT NULL, PRIMARY KEY(record_id,field_name))");
            Run("INSERT INTO dataset VALUES(?,?,?,?)", "1", dataset.TemplateSha256, dataset.CapturedUtc.ToString("O"), JsonSerializer.Serialize(dataset.Template));
            // Invariant culture fixes the decimal point, so 12.5 is stored as "12.5" even under a
            // comma locale.
            static string N(double value) => value.ToString(CultureInfo.InvariantCulture);
            foreach (var record in DataCapture.InOriginalOrder(dataset))
            {
                Run("INSERT INTO records VALUES(?,?,?,?,?,?,?,?,?,?)", record.Id, record.SourceSha256, record.WorkingSha256, record.SourceFile, record.SourceOrder.ToString(), record.PageStart.ToString(), record.PageEnd.ToString(), record.Company, record.Pattern, "1");
                foreach (var value in record.Values)
                {
                    // Single throws if the template has no field, or several fields, with this
                    // name, which aborts the whole export.
                    var field = dataset.Template.Fields.Single(f => f.Name == value.Field);
                    Run("INSERT INTO field_values VALUES(?,?,?,?,?,?,?,?,?)", record.Id, value.Field, value.Raw, value.Value, value.Edited ? "1" : "0", N(field.X), N(field.Y), N(field.Width), N(field.Height));
                }
            }
            Run("CREATE VIEW original_order AS SELECT * FROM records ORDER BY source_order,page_start");
            Run("COMMIT");
            if (sqlite3_close(db) != 0) throw new LayoutException("Cannot close capture database.");
            // Cleared so finally does not close the handle a second time; the move happens only
            // after a clean close.
            db = IntPtr.Zero;
            File.Move(temporary, path, false);
        }
        finally
        {
            if (db != IntPtr.Zero) sqlite3_close(db);
            // After a successful move the temporary path no longer exists, so this only removes
            // the leftovers of a failed export.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
