/*
 * Builds display summaries of recorded editing commands. Create keeps at most the first 100
 * commands and blanks any field over 4096 UTF-8 bytes, recording its command number, byte count
 * and hash, while CanonicalHash covers the complete, unshortened list. A view is complete only
 * when nothing was dropped or blanked. LayoutInformation uses that flag to embed either the exact
 * commands or the summary with replay blocked, and Text applies the same size limit to a single
 * string.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record CommandFieldOmission(int CommandNumber, string Field, int Utf8Bytes, string Sha256);
public sealed record CommandRecordView(ToolRequest[] Commands, bool CommandsAreComplete, int CommandCount, int OmittedCommandCount, string CommandsSha256, CommandFieldOmission[] Omissions, string Notice);

/// <summary>Formats standalone saved records without putting their bytes into ordinary information read paths.</summary>
public static class CommandRecordViews
{
    public const int InlineBytes = 4096, DisplayCommands = 100;
    public const string Notice = "Display summary only when fields or commands are omitted. Exact records remain in the saved job or complete repeat package. Do not replay a summary; SHA-256 binds the complete canonical commands.";
    public static string CanonicalHash(IReadOnlyList<ToolRequest> commands)
    {
        // Serializes straight into the hash through HashStream, so a large command list is hashed
        // without building the whole JSON string; the result is uppercase hex.
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        using var stream = new HashStream(hash);
        System.Text.Json.JsonSerializer.Serialize(stream, commands);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    /// <summary>
    /// A write-only sink: every written byte goes into the incremental hash, and any read, seek or
    /// length query throws.
    /// </summary>
    private sealed class HashStream(System.Security.Cryptography.IncrementalHash hash) : Stream
    {
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => hash.AppendData(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => hash.AppendData(buffer);
    }
    public static string Text(string value, string label = "Text")
    {
        int bytes = System.Text.Encoding.UTF8.GetByteCount(value);
        // The test is strictly greater than the limit, so a 4096-byte string is returned unchanged
        // and a 4097-byte one is replaced by its size and hash.
        return bytes > InlineBytes ? $"[{label} omitted from display: {bytes:N0} UTF-8 bytes; SHA-256 {ProductionPackage.Hash(System.Text.Encoding.UTF8.GetBytes(value))}. Exact value remains in its saved record.]" : value;
    }
    public static CommandRecordView Create(IReadOnlyList<ToolRequest> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        var omitted = new List<CommandFieldOmission>();
        ToolRequest[] displayed = commands.Take(DisplayCommands).Select((command, index) =>
        {
            if (command is null) throw new LayoutException("A recorded command is missing.");
            string Field(string value, string name)
            {
                // Measures UTF-8 bytes, not characters, so non-ASCII text reaches the limit
                // sooner. A blanked field becomes an empty string, and its recorded command number
                // is index + 1.
                int bytes = System.Text.Encoding.UTF8.GetByteCount(value);
                if (bytes <= InlineBytes) return value;
                omitted.Add(new(index + 1, name, bytes, ProductionPackage.Hash(System.Text.Encoding.UTF8.GetBytes(value))));
                return "";
            }
            return command with { Kind = Field(command.Kind, "Kind"), Range = Field(command.Range, "Range"), Text = Field(command.Text, "Text"), File = Field(command.File, "File") };
        }).ToArray();
        // For 150 commands, 100 are displayed and 50 are counted as omitted, so
        // CommandsAreComplete is false even when no field was blanked.
        int omittedCommands = commands.Count - displayed.Length;
        return new(displayed, omittedCommands == 0 && omitted.Count == 0, commands.Count, omittedCommands, CanonicalHash(commands), omitted.ToArray(), Notice);
    }
    public static string Report(IReadOnlyList<ToolRequest> commands) => System.Text.Json.JsonSerializer.Serialize(Create(commands), new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    public static string LayoutInformation(LayoutSettings settings, IReadOnlyList<SourcePage> pages, IReadOnlyList<SheetSide> sheets, IReadOnlyList<ToolRequest> commands)
    {
        var view = Create(commands);
        if (view.CommandsAreComplete)
        {
            var edits = settings.SheetEdits;
            // Version 4 marks a layout with at least one sheet edit; otherwise the version is 2.
            return System.Text.Json.JsonSerializer.Serialize(new { Version = edits is { Length: > 0 } ? 4 : 2, Settings = settings, Pages = pages, Sheets = sheets, Commands = commands });
        }
        // Version 3 carries only the summary and the full-list hash, with a ReplayBlocked marker
        // in place of the commands.
        return System.Text.Json.JsonSerializer.Serialize(new { Version = 3, Settings = settings, Pages = pages, Sheets = sheets, Commands = new { ReplayBlocked = true, Reason = "Only command display summaries are embedded. Open the complete saved job/package for exact records." }, CommandsAreComplete = false, CommandCount = view.CommandCount, OmittedCommandCount = view.OmittedCommandCount, CommandsSha256 = view.CommandsSha256, CommandViews = view.Commands, CommandOmissions = view.Omissions, Notice = view.Notice });
    }
}
