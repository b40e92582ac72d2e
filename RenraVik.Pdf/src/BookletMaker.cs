/*
 * Builds two-up booklet proofs from a captured PDF job, saves them as new files, and saves or
 * reopens simple booklet jobs. Settings turns Options into one fixed layout. Prepare imposes,
 * exports and re-reads the proof, then wraps the bytes in a Review. SavePdf and SaveJob write to a
 * uniquely named .partial file and move it onto a name that must not already exist.
 */
using System.Text.Json;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class BookletMaker
{
    /// <summary>
    /// SignaturePages 0 means one booklet; otherwise Settings requires a multiple of four up to
    /// 2000. Marks switches crop marks, registration marks and the sheet label together.
    /// </summary>
    public sealed record Options(
        double SheetWidth = 450.0,
        double SheetHeight = 320.0,
        int SignaturePages = 0,
        double Creep = 1.0,
        bool RightBinding = false,
        bool Marks = true);

    /// <summary>
    /// Throws on null options or a bad signature size. Everything outside Options is fixed (one row
    /// of two, 10-unit margins, no gutter or bleed, trim box fitted), which OpenJob relies on when
    /// it compares layout hashes.
    /// </summary>
    public static LayoutSettings Settings(Options o) =>
        o == null || o.SignaturePages < 0 || o.SignaturePages > 2000 || o.SignaturePages % 4 != 0
            ? throw new LayoutException("Signature size must be 0 (one booklet), or a whole multiple of four up to 2000.")
            : new LayoutSettings
            {
                Mode = LayoutMode.Booklet,
                Rows = 1,
                Columns = 2,
                SheetWidth = o.SheetWidth,
                SheetHeight = o.SheetHeight,
                Left = 10,
                Right = 10,
                Top = 10,
                Bottom = 10,
                GutterX = 0,
                GutterY = 0,
                Box = BoxKind.Trim,
                Scaling = Scaling.Fit,
                Creep = o.Creep,
                SignaturePages = o.SignaturePages,
                RightBinding = o.RightBinding,
                CropMarks = o.Marks,
                RegistrationMarks = o.Marks,
                SheetLabel = o.Marks,
                IncludeLayoutInfo = false,
                Bleed = 0
            };

    public sealed class Review
    {
        /// <summary>
        /// ReadPdf hands out a clone, so callers cannot alter the bytes behind Sha256.
        /// </summary>
        private readonly byte[] pdf;

        internal Review(PdfJob source, Options options, LayoutPlan plan, byte[] bytes)
        {
            Source = source;
            Options = options;
            Plan = plan;
            pdf = bytes;
            Sha256 = ProductionPackage.Hash(bytes);
        }

        public PdfJob Source { get; }

        public Options Options { get; }

        public LayoutPlan Plan { get; }

        public string Sha256 { get; }

        /// <summary>
        /// Total placements across every sheet of the plan.
        /// </summary>
        public int PaddedPages => Plan.Sheets.Sum(s => s.Placements.Count);

        public long Bytes => pdf.Length;

        public byte[] ReadPdf() => (byte[])pdf.Clone();
    }

    /// <summary>
    /// Runs plan, then export, then a re-read of the exported bytes, and a Review is created only
    /// if there is one output page per planned sheet. Cancellation is checked between steps.
    /// </summary>
    public static Review Prepare(
        PdfJob source,
        Options options,
        CancellationToken token = default,
        IProgress<int> progress = null)
    {
        token.ThrowIfCancellationRequested();
        // 64 MiB is 67,108,864 bytes.
        if (source.ByteLength > 64L * 1024 * 1024)
        {
            throw new LayoutException("This guided booklet workflow supports source snapshots up to 64 MiB. Use the full host for larger jobs.");
        }

        var plan = Imposer.Create(source.Pages, Settings(options));
        progress?.Report(15);
        token.ThrowIfCancellationRequested();
        var bytes = source.Export(plan, null, null, false);
        token.ThrowIfCancellationRequested();
        progress?.Report(85);

        if (PdfJob.FromBytes(bytes, "booklet-proof.pdf").Pages.Count != plan.Sheets.Count)
        {
            throw new LayoutException("Output form count did not match the reviewed plan.");
        }

        progress?.Report(100);
        return new Review(source, options, plan, bytes);
    }

    public static readonly string[] Examples =
    [
        "School programme — 15 pages",
        "Club annual — 32 pages",
        "Right-bound archive — 47 pages"
    ];

    /// <summary>
    /// Index 0–2 matches Examples by position: 15, 32 and 47 pages at 148 by 210. Index 1 and 2 use
    /// 16-page signatures, and 2 binds on the right.
    /// </summary>
    public static (PdfJob Source, Options Options) Example(int index)
    {
        if (index is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        var pages = new[] { 15, 32, 47 }[index];
        var pdfSource = DocumentTools.Sample(pages, 148, 210, $"booklet-example-{index}.pdf");
        var options = index switch
        {
            1 => new Options(450, 320, 16, 1.5),
            2 => new Options(450, 320, 16, 0.8, RightBinding: true),
            _ => new Options()
        };
        return (pdfSource, options);
    }

    /// <summary>
    /// Checks run before any file is touched, ending with a case-insensitive full-path comparison
    /// against the source.
    /// </summary>
    public static void SavePdf(Review review, string currentSourceHash, string path, CancellationToken token = default)
    {
        Licensing.Require(LicenceTier.Professional, "Booklet imposition export");
        RequireCurrent(review, currentSourceHash);
        token.ThrowIfCancellationRequested();
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new LayoutException("Save imposed output with a .pdf extension.");
        }

        var destination = Path.GetFullPath(path);
        if (destination.Equals(Path.GetFullPath(review.Source.SourcePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new LayoutException("Choose a new output filename; source artwork is protected.");
        }

        // FileMode.CreateNew makes the write fail rather than reuse an existing file with this
        // name.
        var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            var bytes = review.ReadPdf();
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Writing in 64 KiB chunks lets cancellation stop the write between chunks.
                for (var offset = 0; offset < bytes.Length; offset += 64 * 1024)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(bytes, offset, Math.Min(64 * 1024, bytes.Length - offset));
                }

                output.Flush(true);
            }

            token.ThrowIfCancellationRequested();
            // With overwrite set to false, an existing destination makes the move throw.
            File.Move(partial, destination, false);
        }
        finally
        {
            // After a successful move the partial file is gone, so this only cleans up after a
            // failure or cancellation.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// The hash comparison ignores case, so hex digests in either case match.
    /// </summary>
    public static void RequireCurrent(Review review, string hash)
    {
        if (!string.Equals(review.Source.Sha256, hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new LayoutException("The source changed after review. Capture it again and prepare a fresh proof.");
        }
    }

    public static void SaveJob(string path, PdfJob source, Options options, CancellationToken token = default)
    {
        if (!path.EndsWith(".renravikjob", StringComparison.OrdinalIgnoreCase))
        {
            throw new LayoutException("Use the existing .renravikjob editable archive format.");
        }

        // Checked up front; the final move with overwrite false still refuses a file created in
        // the meantime.
        if (File.Exists(path))
        {
            throw new LayoutException("Choose a new job filename. Existing jobs are never overwritten by this guided module.");
        }

        token.ThrowIfCancellationRequested();
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            SavedJob.Save(partial, source, Settings(options), Array.Empty<ToolRequest>(), null, true);
            token.ThrowIfCancellationRequested();
            File.Move(partial, path, false);
        }
        finally
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    public static (PdfJob Source, Options Options) OpenJob(string path)
    {
        var (source, saved) = SavedJob.Open(path, true);
        var layout = saved.Layout;
        // Marks is rebuilt from CropMarks alone.
        var options = new Options(layout.SheetWidth, layout.SheetHeight, layout.SignaturePages,
            layout.Creep, layout.RightBinding, layout.CropMarks);
        // A layout hash that differs from the one Settings rebuilds from these Options means some
        // saved setting cannot be expressed through Options.
        if (saved.Commands.Length != 0 || saved.HasTimeline ||
            ProductionPackage.LayoutHash(layout) != ProductionPackage.LayoutHash(Settings(options)))
        {
            throw new LayoutException("This job has advanced settings or editing history. Open it in the full RenraVik workspace to preserve them.");
        }

        return (source, options);
    }
}
