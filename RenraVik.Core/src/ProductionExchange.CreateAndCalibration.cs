/*
 * Builds a reviewed planning record for a print job from a layout plan, a captured artwork hash
 * and supplied stock, equipment, cost and connection inputs, then releases it as JSON bytes only
 * while it stays unchanged. Create checks references, size limits, the optional shared identity
 * and the optional printer artifact. It then takes form, cost and finishing figures from
 * ProductionMath and FinishingEstimate, collects findings, derives stable form and sheet
 * identities by hashing, and seals the record with a SHA-256 over its own JSON. Bytes repeats that
 * hash and refuses blocked or altered records. AlignmentSide and PrinterCalibration hold per-side
 * registration corrections and turn them into an affine matrix.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>
/// Private local-first contract for ClickSafe and SetFlow. It carries explicit charge/equipment assumptions
/// and a reviewed, summarized layout plan.</summary>
public static class ProductionExchange
{
    public const string Scope = "PRIVATE / INTERNAL planning exchange for ClickSafe or SetFlow. Contains entered costs, machine limits, host/account/queue references and optional finishing assumptions. No credentials, network request, queue submission, device discovery, measured billing, production release, physical-sheet completion or recipient acknowledgement. The named target has not accepted this contract.";
    /// <summary>
    /// The same options drive both hashing and output, so changing indentation, newline, naming or
    /// enum handling changes every generated identity and review fingerprint, and records prepared
    /// earlier would then fail the check in Bytes.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        NewLine = "\n",
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The result is lowercase hex of SHA-256 over the JSON form under Json, so it depends on
    /// property order and values exactly as serialized.
    /// </summary>
    static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json))).ToLowerInvariant();
    static void Label(string? value, int max, string name, bool required = false)
    {
        // Null is rejected even for optional references, so an absent reference must be an empty
        // string. Empty passes unless required, and control characters such as tabs or newlines
        // are refused.
        if (value is null || value.Length > max || value.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(value)))
            throw new LayoutException($"{name}: enter {(required ? "1" : "0")}–{max} printable characters. Use a reference, never a password or token.");
    }
    public static void ValidateConnection(ProductionConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // IsDefined catches numeric values that name no member, for example integers cast to the
        // enum or read from JSON.
        if (!Enum.IsDefined(connection.Target) || !Enum.IsDefined(connection.HostKind)) throw new LayoutException("Choose ClickSafe or SetFlow and Local or Network hosting.");
        Label(connection.Host, 200, "Host reference"); Label(connection.AccountReference, 120, "Account reference"); Label(connection.QueueReference, 120, "Queue reference");
    }
    /// <summary>
    /// Exactly 32 characters of lowercase hex; uppercase letters fail.
    /// </summary>
    static bool Id(string? id) => id is { Length: 32 } && id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    public static ProductionExchangeRecord Create(LayoutPlan plan, string actualArtworkSha256, ProductionExchangeInputs inputs, string? workspaceId = null, string? jobId = null, int? inputRevision = null, ProductionExchangeOutput? printerOutput = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ValidateConnection(inputs.Connection); Label(inputs.Reference, 200, "Job / exchange reference");
        if (inputs.Stock is null || inputs.Equipment is null || inputs.Costs is null) throw new LayoutException("Supply explicit stock, equipment and cost assumptions.");
        // Oversized inputs are refused before any layout or estimate work is done.
        if (JsonSerializer.SerializeToUtf8Bytes(inputs, Json).Length > 1024 * 1024) throw new LayoutException("Exchange assumptions exceed 1 MiB. Reduce the supplied profile.");
        // Supplying any one of the three values makes the exchange shared, and then all three are
        // required. For example, a workspace ID with a null job ID throws, and so does a revision
        // of 0 or 10001.
        bool shared = workspaceId is not null || jobId is not null || inputRevision is not null;
        if (shared && (!Id(workspaceId) || !Id(jobId) || inputRevision is not (>= 1 and <= 10000))) throw new LayoutException("A shared exchange requires the actual workspace ID, job ID and input revision together.");
        FormColourPlan forms = ProductionMath.DescribeForms(plan, actualArtworkSha256);
        // Identities and estimates below are keyed on this hash, so a null here stops preparation.
        if (forms.ArtworkSha256 is null) throw new LayoutException("The actual captured artwork SHA-256 is required.");
        // Artifact IDs must use the 32-character lowercase form, while both SHA-256 values accept
        // hex in either case. Size must be 1 byte to 256 MiB, and the page count must equal the
        // number of forms.
        if (printerOutput is not null && (!Id(printerOutput.ArtifactId) || printerOutput.Sha256 is not { Length: 64 } out64 || !out64.All(Uri.IsHexDigit) || !Id(printerOutput.ChecksArtifactId) || printerOutput.ChecksSha256 is not { Length: 64 } checks64 || !checks64.All(Uri.IsHexDigit) || printerOutput.Bytes is < 1 or > 256L * 1024 * 1024 || printerOutput.Pages != forms.Forms.Length)) throw new LayoutException("The optional printer output must be an actual verified retained artifact with matching output form count.");
        // Counts are summed as long so that many large sheets cannot overflow an int before the
        // limit is tested.
        if (plan.Sheets.Sum(s => (long)s.Placements.Count) > 100000) throw new LayoutException("Exchange supports at most 100,000 placements. Divide this layout before exchanging it.");
        // Without finishing rates, a placeholder profile still runs the quantity checks; its
        // estimate is left out of the record.
        FinishingTimeEstimate finishing = FinishingEstimate.Create(plan, inputs.Stock, inputs.Equipment, inputs.Costs, inputs.FinishingRates ?? new FinishingRateProfile { Name = "Quantity audit only" }, forms.ArtworkSha256);
        // The no-operation finding is dropped only when no rates were supplied. The match is on
        // exact wording, so changing that message elsewhere would stop the filter.
        var findings = finishing.Findings.Where(f => inputs.FinishingRates is not null || f.Problem != "No finishing operation is selected.").ToList();
        if (string.IsNullOrWhiteSpace(inputs.Connection.Host)) findings.Add(new ProductionFinding("Warning", "Destination host is unconfigured; no host or account was invented.", "The end user can enter local/network host, account and queue references later. No connection can occur from this planning record."));
        // This is the only finding raised here at Error level, and any Error sets CanExport to
        // false, which blocks Bytes.
        if (inputs.Costs.FormColours is { ArtworkSha256: null }) findings.Add(new ProductionFinding("Error", "The saved form-colour map only binds geometry, not artwork.", "Review current forms and bind the actual artwork SHA before exchanging a charge map, or explicitly use the whole-run colour count."));
        if (inputs.Costs.FormColours is null) findings.Add(new ProductionFinding("Warning", "Colour charges use an aggregate whole-run count; individual colour form IDs are unknown.", "Review per-form colour assignments when a downstream billing rule needs exact colour forms. Do not distribute the scalar count automatically."));
        if (printerOutput is null) findings.Add(new ProductionFinding("Warning", "No retained printer PDF is attached by identity; this record describes a layout plan only.", "Export and review the actual printer PDF before dispatch. A later export may differ in properties or security."));
        if (plan.Settings.Mode == LayoutMode.Manual) findings.Add(new("Warning", "Manual layout yield is operator-entered and set membership is not automatically proved.", "Verify complete sets and finishing on a physical dummy before downstream automation."));
        findings.AddRange(plan.Warnings.Select(w => new ProductionFinding("Warning", w, "Resolve or explicitly review this layout warning before production.")));
        CostEstimate estimate = ProductionMath.Estimate(plan, inputs.Stock, inputs.Costs, forms.ArtworkSha256);
        // An identity depends only on artwork hash, plan fingerprint, kind and number, so
        // preparing the same plan and artwork again yields the same IDs. The kind keeps form 1 and
        // physical sheet 1 distinct.
        string GeneratedIdentity(string kind, int number) => Hash(new { schema = "RenraVik.ProductionIdentity/1", forms.ArtworkSha256, forms.PlanFingerprint, kind, number });
        // Form N takes its placements from plan.Sheets[N - 1], so form numbers must start at 1 and
        // follow sheet order.
        var outputForms = forms.Forms.Select(f => new ProductionExchangeForm(GeneratedIdentity("form", f.FormNumber), f.FormNumber, f.Label, f.SourcePageNumbers, f.ImpressionsPerRun, plan.Sheets[f.FormNumber - 1].Placements.ToArray())).ToArray();
        bool paired = ProductionMath.Paired(plan.Settings), combined = Imposer.Combined(plan.Settings.WorkStyle);
        // outputForms[first] must exist for every i, so PhysicalSheets has to stay within the form
        // count, or half of it rounded up when paired.
        var sheetTypes = Enumerable.Range(0, ProductionMath.PhysicalSheets(plan)).Select(i =>
        {
            // When paired, sheet i uses forms 2i and 2i+1 as front and back. For example, with 5
            // forms the third sheet (i = 2) gets form 5 on its front and no back pass, because
            // first + 1 equals 5.
            int first = paired ? i * 2 : i; var passes = new List<ProductionExchangePass> { new(1, paired || combined ? "front" : "single", outputForms[first].FormId, first + 1) };
            // A combined work style prints the same form on both passes of one sheet.
            if (combined) passes.Add(new(2, "reverse using the same form", outputForms[first].FormId, first + 1));
            else if (paired && first + 1 < outputForms.Length) passes.Add(new(2, "back", outputForms[first + 1].FormId, first + 2));
            return new ProductionExchangeSheet(GeneratedIdentity("physical-sheet-type", i + 1), i + 1, passes.ToArray());
        }).ToArray();
        // Total units use checked arithmetic, so an overflow throws instead of wrapping to a wrong
        // count.
        var count = new ProductionExchangeRuns(1, estimate.Runs, inputs.Costs.UnitsPerRun, checked((long)estimate.Runs * inputs.Costs.UnitsPerRun), sheetTypes.Length, estimate.GoodSheets, estimate.WasteSheets, estimate.TotalSheets, "A planned good-sheet instance is (workspaceId, jobId, inputRevision, sheetTypeId, goodRunNumber); desktop records use the reviewed exchange fingerprint instead of workspace/job/revision. Numbers identify planned instances, never observed sheets or completed sets.", "Waste/make-ready is an unallocated job total: no individual waste-sheet/pass identity is invented. Paper is charged for actual good, make-ready and waste sheets. Clicks conservatively charge every form for a whole extra run whenever any partial run of waste remains; waste clicks can exceed the impressions needed for those waste sheets. This does not distribute waste to individual forms or add whole-run rounding sheets to the paper charge.");
        var record = new ProductionExchangeRecord("RenraVik.ProductionExchange/1", "prepared-not-submitted", Scope, new(forms.ArtworkSha256, forms.PlanFingerprint, jobId is null ? "desktop-local" : "shared-workspace", workspaceId, jobId, inputRevision), inputs, plan.Settings, printerOutput, outputForms, sheetTypes, count, estimate, inputs.FinishingRates is null ? null : finishing, findings.ToArray(), !findings.Any(f => f.Level == "Error"), "");
        // The size limit is tested before sealing, while the fingerprint is still empty.
        if (JsonSerializer.SerializeToUtf8Bytes(record, Json).Length > 8 * 1024 * 1024) throw new LayoutException("Exchange record exceeds 8 MiB. Split this job before exchanging it.");
        // The hash covers the record with ReviewFingerprint set to "", which is the same state
        // Bytes rebuilds before comparing.
        record = record with { ReviewFingerprint = Hash(record) };
        // A JSON round trip returns new objects holding exactly what was hashed, detached from the
        // caller's inputs and plan.
        return JsonSerializer.Deserialize<ProductionExchangeRecord>(JsonSerializer.SerializeToUtf8Bytes(record, Json), Json)!;
    }
    public static byte[] Bytes(ProductionExchangeRecord record)
    {
        // Any later change, whether by a with-expression or by editing reloaded JSON, changes the
        // recomputed hash and blocks export.
        if (!record.CanExport || record.ReviewFingerprint != Hash(record with { ReviewFingerprint = "" })) throw new LayoutException("The exchange is blocked or was altered after review. Prepare and review it again.");
        return JsonSerializer.SerializeToUtf8Bytes(record, Json);
    }
}

/// <summary>
/// Shifts are in millimetres, rotation in degrees and scale in percent. The defaults (0, 0, 0, 100,
/// 100) leave the page unchanged.
/// </summary>
public record AlignmentSide(double X = 0, double Y = 0, double Rotation = 0, double ScaleX = 100, double ScaleY = 100)
{
    public void Validate()
    {
        var values = new[] { X, Y, Rotation, ScaleX, ScaleY };
        // Non-finite values are rejected before the range checks.
        if (values.Any(v => !double.IsFinite(v))
            || Math.Abs(X) > 30 || Math.Abs(Y) > 30 || Math.Abs(Rotation) > 5
            || ScaleX is < 95 or > 105 || ScaleY is < 95 or > 105)
            throw new LayoutException("Calibration accepts shifts of ±30 mm, rotation ±5°, and independent scale 95–105%. Enter measured corrections, not the observed error.");
    }
    /// <summary>
    /// Rotation and scale are applied about the page centre, so the centre moves only by the shift.
    /// With no rotation and 100% scale the matrix is the identity plus a translation of (Pt(X),
    /// -Pt(Y)); X adds to e and Y subtracts from f.
    /// </summary>
    public Matrix Transform(double widthMm, double heightMm)
    {
        Validate();
        // The angle is negated before use, so a positive Rotation becomes a negative angle in the
        // matrix.
        double radians = -Rotation * Math.PI / 180;
        double cos = Math.Cos(radians) * ScaleX / 100;
        double sin = Math.Sin(radians) * ScaleX / 100;
        double cropX = Math.Sin(radians) * ScaleY / 100;
        double cropY = Math.Cos(radians) * ScaleY / 100;
        double centerX = Units.Pt(widthMm) / 2, centerY = Units.Pt(heightMm) / 2;
        // The terms in e and f come from solving for the centre: a·cx + c·cy + e = cx + Pt(X) and
        // b·cx + d·cy + f = cy − Pt(Y).
        return new(cos, sin, -cropX, cropY, centerX + Units.Pt(X) - cos * centerX + cropX * centerY, centerY - Units.Pt(Y) - sin * centerX - cropY * centerY);
    }
    public static AlignmentSide FromMeasurements(double observedX, double observedY, double observedClockwise, double printedHorizontal, double printedVertical, double nominal = 100)
    {
        // A NaN printed length passes this test but gives a NaN scale, which Validate then
        // rejects.
        if (!double.IsFinite(nominal) || nominal <= 0 || printedHorizontal <= 0 || printedVertical <= 0) throw new LayoutException("Measured reference lengths must be positive.");
        // Offsets and rotation are negated, and scale is nominal / printed × 100. For example, 101
        // printed against 100 nominal gives about 99.01%, while 94 gives about 106.4%, which
        // Validate refuses.
        var correction = new AlignmentSide(-observedX, -observedY, -observedClockwise, nominal / printedHorizontal * 100, nominal / printedVertical * 100);
        correction.Validate();
        return correction;
    }
}
public record PrinterCalibration(string Name = "No correction", string Machine = "", string Stock = "", string Feed = "", DateTime? MeasuredUtc = null, AlignmentSide? Front = null, AlignmentSide? Back = null, bool Enabled = false)
{
    /// <summary>
    /// A disabled calibration, or an enabled one with that side missing, returns the neutral
    /// correction.
    /// </summary>
    public AlignmentSide Side(bool back) => Enabled ? (back ? Back : Front) ?? new() : new();
    public void Validate(LayoutSettings s)
    {
        if (!Enabled) return;
        Side(false).Validate(); Side(true).Validate();
        // Record equality compares all five values exactly. A missing side counts as neutral, so
        // Front = null equals an explicit default Back.
        if (Imposer.Combined(s.WorkStyle) && Side(false) != Side(true)) throw new LayoutException("Work and turn/tumble reuses the same form for both passes. Separate front/back image corrections cannot be encoded in that single form. Use identical corrections or separate sheetwise forms; adjust pass registration at the press.");
    }
}
