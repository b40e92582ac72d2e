/*
 * Declares nested types for ControlService: records pairing document summaries before and after
 * each numbered page step with per-page tool findings, a record for omitted command text, and a
 * memory stream that rejects writes past a byte limit. PagePreparation gathers the job, its
 * starting summary, the steps and the findings.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenraVik.Pdf;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using DesktopInterchange;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;
using RenraVik.BundleQueue;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    private sealed partial record DocumentSummary;

    private sealed record PageToolFinding(string Outcome, string Problem, string Detail, string Group, int? Page = null, string Tool = "");

    private sealed record PageStepSummary(
        int Step,
        PageOperationKind Kind,
        string Description,
        DocumentSummary Before,
        DocumentSummary After,
        string[] Notes);

    private sealed record PagePreparation(
        PdfJob Document,
        DocumentSummary Before,
        PageStepSummary[] Steps,
        PageToolFinding[] Findings);

    /// <summary>
    /// Every write path is checked, so serialising into this stream stops with status 413 once the
    /// cap would be passed.
    /// </summary>
    private sealed class StandardiseJsonStream(int limit) : MemoryStream
    {
        private void Guard(int count)
        {
            // With limit 100 at position 98, a 3-byte write gives 101 and throws, while a 2-byte
            // write reaching exactly 100 passes.
            if (Position + count > limit)
                throw new ControlException(
                    "STANDARDISE_LIMIT",
                    "The complete standardisation request/review exceeds its documented bound. Reduce the input/selection; no partial mutation was committed.",
                    413);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Checked first, so a rejected write leaves the buffer unchanged.
            Guard(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Guard(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            Guard(1);
            base.WriteByte(value);
        }
    }

    private sealed record PackageCommandTextOmission(
        int CommandNumber,
        int Utf8Bytes,
        string Sha256,
        string Reason);
}
