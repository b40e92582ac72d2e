/*
 * Builds a customer quotation from one production estimate and checks saved quotations against it.
 * Calculate validates the request and round-trips it through JSON. It then computes the money
 * chain of goods, discount, delivery and tax, each step rounded. It also derives the validity date
 * and hashes a versioned payload into the basis fingerprint. Verify recalculates a supplied result
 * from its own retained request and requires byte-identical serialization. Matches combines Verify
 * with a fingerprint comparison against the current request.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RenraVik.Core;

/// <summary>Explicit customer-pricing basis applied after one production estimate; never reused as profit, tax or delivery.</summary>
public enum QuotationPricingMode { MarkupOnCost = 0, TargetGrossMargin = 1 }

/// <summary>A validated customer quotation snapshot whose total is recalculated from every retained input.</summary>
/// <remarks><see cref="BasisFingerprint"/> identifies the reviewed request and the calculation version.</remarks>
public sealed record QuotationResult(
    QuotationRequest Request,
    string BasisFingerprint, int Quantity, string Currency, string ValidUntil,
    decimal ProductionCost, decimal GoodsBeforeDiscount, decimal Discount, decimal GoodsAfterDiscount, decimal DeliveryCharge,
    decimal Subtotal, decimal Tax, decimal Total, decimal PerItem)
{
    /// <summary>
    /// Goods revenue after discount minus the rounded production cost; for example 112.50 − 100.00
    /// gives 12.50, which the margin property turns into about 11.11%.
    /// </summary>
    public decimal GoodsGrossProfit => GoodsAfterDiscount - ProductionCost;
    /// <summary>Goods-only estimated margin after a valid customer discount; exactly zero goods revenue has no defined percentage.</summary>
    public decimal? GoodsGrossMarginPercent => GoodsAfterDiscount == 0m ? null : GoodsGrossProfit / GoodsAfterDiscount * 100m;
    /// <summary>
    /// Fixed explanatory text; it is part of the record, so it also appears in the serialized
    /// result that Verify compares byte for byte.
    /// </summary>
    public string GoodsMarginBasis => "Goods only, after discount, against rounded estimated production cost. Delivery and tax are excluded; delivery cost is not separately modelled. Zero goods revenue has no defined margin percentage. This is estimated gross profit, not net profit or a measured production outcome.";
}

/// <summary>Input, persistence or calculation failure with a redaction-safe diagnostic code.</summary>
public sealed class QuotationException : LayoutException
{
    /// <summary>Creates an exception using <paramref name="code"/> as the stable quotation diagnostic code.</summary>
    /// <param name="code">Stable, redaction-safe diagnostic code.</param>
    /// <param name="message">Bounded human-readable diagnostic message.</param>
    public QuotationException(string code, string message) : base(message) => Code = code;
    /// <summary>Gets the redaction-safe diagnostic code.</summary>
    public string Code { get; }
}

/// <summary>
/// Pure production-customer quotation calculator. It adds explicit markup or target-margin pricing, discount,
/// delivery and tax percentages to one retained production estimate, rounds each currency result to two decimal
/// places with away-from-zero rounding, and fingerprints the reviewed basis. Currency conversion is deliberately
/// absent: the result reuses the production estimate's currency label with no exchange-rate claim. A
/// target-margin quotation uses algebraic selling price S = C/(1-M). Valid 50% margin is S = 2C, so
/// target-margin and markup percentages can differ. The fingerprint covers the calculation version and the
/// serialized reviewed request, so changing a retained cost assumption produces a different identity even when
/// the displayed production total is unchanged. The serialized request is limited to 4 MiB. Decimal division can
/// also prevent a valid extreme target-margin quotation; this is reported as an unrepresentable price.
/// </summary>
public static class QuotationMath
{
    /// <summary>
    /// A fresh options instance on every access; enums serialize as their names, so the fingerprint
    /// and the Verify comparison depend on member names rather than numeric values.
    /// </summary>
    private static JsonSerializerOptions Json => new(new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
    /// <summary>
    /// Upper bound applied to every production cost component, the total and the per-item amount in
    /// Validate.
    /// </summary>
    private const decimal MaximumProductionAmount = 1000000000000m;
    /// <summary>
    /// Two-decimal rounding with midpoints away from zero: 2.345 becomes 2.35 and −2.345 becomes
    /// −2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Produces the 64-character lowercase hex SHA-256 form used for BasisFingerprint.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Recalculates the quotation total and versioned basis fingerprint.</summary>
    /// <param name="request">Validated quotation request being recalculated.</param>
    /// <returns>The recalculated quotation result.</returns>
    public static QuotationResult Calculate(QuotationRequest request)
    {
        // The first pass rejects null or malformed input before serialization, so size and content
        // checks never run on an incomplete request.
        Validate(request);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // The 4 MiB limit is measured on the UTF-8 JSON bytes of the request, not on its in-memory
        // size.
        if (bytes.Length > 4 * 1024 * 1024) throw new QuotationException("quotation-size", "The quoted assumptions exceed 4 MiB. Reduce the retained breakdown before preparing a quotation.");
        // The result keeps this deserialized copy rather than the caller's object, so later
        // changes to the caller's instance cannot alter it; the copy is validated again because it
        // is the one actually priced.
        request = JsonSerializer.Deserialize<QuotationRequest>(bytes, Json); Validate(request);
        try
        {
            // All arithmetic below can overflow decimal range; every such overflow is caught at
            // the end of this method and reported as quotation-overflow.
            var terms = request.Terms;
            // Round the economic basis used by the percentage once; this matches the displayed, attached production cost
            // and avoids hidden small differences when every cost component is individually rounded.
            var productionCost = Money(request.ProductionEstimate.Total);
            // Target margin divides cost by (1 − M): 100.00 at 20% gives 125.00. Markup multiplies
            // instead: 100.00 at 25% also gives 125.00. So a 25% markup equals a 20% margin.
            var goodsBeforeDiscount = Money(terms.PricingMode == QuotationPricingMode.TargetGrossMargin
                ? productionCost / ((100m - terms.TargetGrossMarginPercent) / 100m)
                : productionCost * (1m + terms.MarkupPercent / 100m));
            // Discount is rounded on its own and then subtracted, so goods after discount stay
            // exact to two places; 10% of 125.00 gives 12.50 and leaves 112.50.
            var discount = Money(goodsBeforeDiscount * terms.DiscountPercent / 100m); var goodsAfterDiscount = goodsBeforeDiscount - discount; var delivery = Money(terms.DeliveryCharge);
            // Both addends are already two-place values, so the subtotal needs no further
            // rounding; 112.50 + 7.50 gives 120.00.
            var subtotal = goodsAfterDiscount + delivery;
            // Tax is charged on goods plus delivery; 20% of 120.00 gives 24.00 and a total of
            // 144.00.
            var tax = Money(subtotal * terms.TaxPercent / 100m); var total = subtotal + tax;
            // ParseExact cannot fail here because Validate already accepted the same string with
            // the same format.
            DateOnly issue = DateOnly.ParseExact(request.Details.IssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            // Validity is the issue date plus 0–3,650 days; with the year capped at 2200 this
            // stays inside DateOnly range, and zero days gives the issue date itself.
            issue = issue.AddDays(request.Details.ValidForDays); var valid = issue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The version label is hashed with the request, so changing it changes every
            // fingerprint and makes all saved quotations stop matching.
            var payload = new { Version = "RenraVik.Quotation.v1", Request = request };
            var basis = Hash(JsonSerializer.SerializeToUtf8Bytes(payload, Json));
            // Quantity is at least 1 after validation, so the per-item division cannot divide by
            // zero; 144.00 over 100 items gives 1.44.
            return new QuotationResult(request, basis, request.CostAssumptions.Quantity, request.ProductionEstimate.Currency, valid,
                productionCost, goodsBeforeDiscount, discount, goodsAfterDiscount, delivery, subtotal, tax, total,
                Money(total / request.CostAssumptions.Quantity));
        }
        // A benign but extreme editor input can make the reciprocal percentage or a multiplication exceed decimal
        // range. Report a clear unrepresentable price instead of a raw overflow or an immodest approximation.
        catch (OverflowException) { throw new QuotationException("quotation-overflow", "The chosen amounts exceed decimal calculation limits. Reduce costs, delivery or target margin; targets extremely close to 100% can create an unrepresentable price. No quotation was calculated."); }
    }

    /// <summary>Returns whether a saved quotation still matches the current request and calculation version.</summary>
    /// <param name="result">Previously retained quotation result.</param>
    /// <param name="current">Current quotation request to compare against.</param>
    /// <returns><see langword="true"/> when the saved result matches the current request; otherwise <see langword="false"/>.</returns>
    public static bool Matches(QuotationResult result, QuotationRequest current)
    {
        // Any validation, argument or JSON failure in either the saved result or the current
        // request counts as a mismatch rather than an error.
        try
        {
            // Verify runs first so that a saved result with altered amounts is rejected even when
            // its fingerprint still equals the current one.
            Verify(result);
            // Fingerprints are compared as strings; both come from Hash, so case and length are
            // consistent.
            return result.BasisFingerprint == Calculate(current).BasisFingerprint;
        }
        // Malformed stored fields are an unmatched reviewed basis, not a corrupt quotation result.
        catch (Exception ex) when (ex is QuotationException or ArgumentException or JsonException) { return false; }
    }

    /// <summary>Rejects any hand-edited or partially-recalculated quotation result.</summary>
    /// <param name="result">Supplied quotation result to verify.</param>
    /// <returns>The recalculated result corresponding to the verified request.</returns>
    public static QuotationResult Verify(QuotationResult result)
    {
        // Null gets its own code here because Calculate would report a missing request instead.
        if (result == null) throw new QuotationException("quotation-result", "A calculated quotation is required. Recalculate the reviewed draft first.");
        // The retained request is recalculated from scratch, and every validation failure in it
        // propagates as a QuotationException.
        var expected = Calculate(result.Request);
        try
        {
            // Whole serialized records are compared, so any change to an amount, the date, the
            // fingerprint, the currency or the embedded request makes the bytes differ.
            if (!JsonSerializer.SerializeToUtf8Bytes(expected, Json).AsSpan().SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(result, Json))) throw new QuotationException("quotation-result", "The saved quotation result does not match its retained assumptions, amounts or identity. Recalculate the reviewed draft; do not send the altered result.");
        }
        catch (OverflowException) { throw new QuotationException("quotation-result", "The saved quotation has invalid monetary results. Recalculate the reviewed draft; do not use the altered result."); }
        // Returns the freshly calculated record, not the supplied one, so callers continue with
        // values the code itself derived.
        return expected;
    }

    /// <summary>
    /// Throws on the first failed rule group, each with its own code; it only checks and never
    /// modifies the request.
    /// </summary>
    private static void Validate(QuotationRequest request)
    {
        // The null-conditional covers a null request as well as each missing section.
        if (request?.ProductionEstimate == null || request.CostAssumptions == null || request.Details == null || request.Terms == null || request.Binding == null) throw new QuotationException("quotation-required", "Supply the production estimate, cost assumptions, customer details, selling terms and reviewed artwork/layout hashes.");
        var estimate = request.ProductionEstimate; var costs = request.CostAssumptions; var details = request.Details; var terms = request.Terms;
        // Reference, customer and title must contain non-whitespace text; the other fields may be
        // empty but not null.
        CheckText(details.Reference, "Quotation reference", 80, true); CheckText(details.Customer, "Customer", 200, true); CheckText(details.Title, "Job title", 200, true);
        CheckText(details.Specification, "Customer job specification", 2000, multiline: true); CheckText(details.Notes, "Customer notes", 4000, multiline: true);
        CheckText(details.Issuer, "Issuer name", 200); CheckText(details.CustomerAddress, "Customer address", 1000, multiline: true);
        CheckText(details.IssuerAddress, "Issuer address", 1000, multiline: true); CheckText(details.Contact, "Contact details", 300, multiline: true);
        CheckText(estimate.Currency, "Currency label", 12, true);
        // The exact format and invariant culture reject variants such as single-digit months; the
        // year window and 0–3,650 days keep the later AddDays in range.
        if (!DateOnly.TryParseExact(details.IssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var issue) || issue.Year is < 1900 or > 2200
            || details.ValidForDays is < 0 or > 3650) throw new QuotationException("quotation-date", "Use an issue date in yyyy-MM-dd format (year 1900–2200) and validity of 0–3,650 calendar days. No local tax or legal validity period is implied.");
        // Both hashes must pass the same 64-hex-digit check before any pricing is done.
        if (!(LooksLikeSha256(request.Binding.ArtworkSha256) && LooksLikeSha256(request.Binding.LayoutSha256)))
            throw new QuotationException("quotation-binding", "Supply the exact 64-character SHA-256 hashes of the reviewed artwork and layout. A quotation cannot silently refer to an unspecified revision.");
        // Estimate and assumptions must carry the identical currency label; no conversion exists,
        // so a mismatch is rejected.
        if (costs.Quantity is < 1 or > 10000000 || estimate.Currency != costs.Currency) throw new QuotationException("quotation-quantity", "Use the production estimate's original quantity (1–10,000,000) and matching currency label. Currency conversion is not performed.");
        // Good plus waste sheets must equal total sheets, and the long cast stops that sum from
        // wrapping. The total must equal the exact sum of the four components, and the per-item
        // amount must match total divided by quantity within 10⁻⁹.
        if (estimate.Runs < 1 || estimate.GoodSheets < 1 || estimate.WasteSheets < 0 || estimate.TotalSheets < estimate.GoodSheets
            || (long)estimate.GoodSheets + estimate.WasteSheets != estimate.TotalSheets || estimate.ColourImpressions < 0 || estimate.MonoImpressions < 0 || new[] { estimate.Paper, estimate.Clicks, estimate.Plates, estimate.Labour, estimate.Total, estimate.PerItem }.Any(v => v < 0 || v > MaximumProductionAmount) || estimate.Total != estimate.Paper + estimate.Clicks + estimate.Plates + estimate.Labour
            || Math.Abs(estimate.PerItem - estimate.Total / costs.Quantity) > 0.000000001m) throw new QuotationException("quotation-estimate", "The supplied production estimate has invalid or inconsistent counts, cost components or per-item quantity. Recalculate it from the reviewed production job. Production amounts must be 0–1,000,000,000,000.");
        // Markup may reach 10,000%, so the multiplied price can reach about 101 times the largest
        // production cost.
        if (terms.MarkupPercent is < 0 or > 10000 || terms.DiscountPercent is < 0 or > 100 || terms.DeliveryCharge is < 0 or > 1000000000000m || terms.TaxPercent is < 0 or > 100)
            throw new QuotationException("quotation-terms", "Choose markup 0–10,000%, discount 0–100%, delivery 0–1,000,000,000,000 and optional tax 0–100%. Markup is added to production cost; it is not a profit-margin percentage.");
        // IsDefined rejects numeric enum values outside the two members. The margin must stay
        // below 100 so that the divisor in Calculate stays positive.
        if (!Enum.IsDefined(terms.PricingMode) || terms.TargetGrossMarginPercent is < 0 or >= 100)
            throw new QuotationException("quotation-pricing-mode", "Choose MarkupOnCost or TargetGrossMargin. A target gross margin must be at least 0% and strictly less than 100%; a 100% target cannot be calculated from a nonzero cost.");
        // The inactive percentage must be exactly zero, so one request cannot carry two competing
        // prices.
        if ((terms.PricingMode == QuotationPricingMode.MarkupOnCost && terms.TargetGrossMarginPercent != 0m)
            || (terms.PricingMode == QuotationPricingMode.TargetGrossMargin && terms.MarkupPercent != 0m))
            throw new QuotationException("quotation-inactive-price", "Supply only the percentage for the selected pricing mode. Set target margin to zero in markup mode, or markup to zero in target-margin mode. The inactive percentage was not silently applied or discarded.");
        // Non-finite waste or minute values are rejected before their ranges are compared, since
        // NaN fails every range pattern.
        if (costs.UnitsPerRun is < 1 or > 10000 || costs.MakeReadySheets is < 0 or > 1000000 || !double.IsFinite(costs.WastePercent) || costs.WastePercent is < 0 or > 100
            || costs.ColourSidesPerRun < 0 || costs.PlateCount is < 0 or > 100000 || new[] { costs.MonoClick, costs.ColourClick, costs.PlateCost, costs.LabourPerHour }.Any(v => v is < 0 or > 1000000)
            || new[] { costs.SetupMinutes, costs.CutMinutes, costs.FoldMinutes, costs.OtherMinutes }.Any(v => !double.IsFinite(v) || v is < 0 or > 1000000))
            throw new QuotationException("quotation-assumptions", "The retained production cost assumptions are invalid. Recalculate the job with valid rates, times, waste, quantities and units per run.");
        // The form-colour assignment is optional, but when present it needs a valid plan hash and
        // at most 20,000 unique form numbers, each at least 1.
        if (costs.FormColours != null)
        {
            if (!LooksLikeSha256(costs.FormColours.PlanFingerprint) || costs.FormColours.ColourFormNumbers == null || costs.FormColours.ColourFormNumbers.Length > 20000
                || costs.FormColours.ColourFormNumbers.Any(n => n < 1) || costs.FormColours.ColourFormNumbers.Distinct().Count() != costs.FormColours.ColourFormNumbers.Length)
                throw new QuotationException("quotation-assumptions", "The retained form-colour assignment is incomplete. Recalculate the current layout and cost estimate before quoting.");
        }
        // The breakdown is optional, but when present its Forms array must exist, hold at most
        // 20,000 entries and contain no null entries.
        if (estimate.FormBreakdown?.Forms is not null && estimate.FormBreakdown.Forms.Length > 20000
            || estimate.FormBreakdown != null && (estimate.FormBreakdown.Forms == null || estimate.FormBreakdown.Forms.Any(f => f == null)))
            throw new QuotationException("quotation-assumptions", "The retained per-form cost breakdown is incomplete or too large. Recalculate it before quoting.");
    }

    /// <summary>
    /// Null always fails, even for optional fields. With required set, whitespace-only text also
    /// fails. Tab, line feed and carriage return are allowed only when multiline is set, and every
    /// other control character always fails.
    /// </summary>
    internal static void CheckText(string? value, string label, int maximum, bool required = false, bool multiline = false)
    {
        if (value == null || value.Length > maximum || required && string.IsNullOrWhiteSpace(value) || value.Any(x => char.IsControl(x) && (!multiline || x is not ('\t' or '\n' or '\r'))))
            throw new QuotationException("quotation-text", $"{label} must be {(required ? "non-empty " : "")}text of up to {maximum} characters{(multiline ? "; line breaks are allowed" : ", without control characters")}.");
    }

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; upper- and lower-case hex
    /// digits are both accepted.
    /// </summary>
    internal static bool LooksLikeSha256(string? value) => value != null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant);
}
