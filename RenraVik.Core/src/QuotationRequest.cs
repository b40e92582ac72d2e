/*
 * Groups what a quote needs: the production estimate and run costs being priced, the customer and
 * issuer details, the pricing terms, and hashes tying the quote to artwork and a layout.
 */
namespace RenraVik.Core;

/// <summary>
/// IssueDate is kept as plain text, and ValidForDays defaults to 30.
/// </summary>
public sealed record QuotationDetails(
    string Reference,
    string Customer,
    string Title,
    string IssueDate,
    int ValidForDays = 30,
    string Specification = "",
    string Notes = "",
    string Issuer = "",
    string CustomerAddress = "",
    string IssuerAddress = "",
    string Contact = "");

public sealed record QuotationTerms(
    decimal MarkupPercent = 0m,
    decimal DiscountPercent = 0m,
    decimal DeliveryCharge = 0m,
    decimal TaxPercent = 0m)
{
    /// <summary>
    /// Left out of JSON output while it holds its default value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public QuotationPricingMode PricingMode { get; init; }

    /// <summary>
    /// Also left out of JSON output when it is zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public decimal TargetGrossMarginPercent { get; init; }
}

/// <summary>
/// Both hashes are plain strings, and their format is not checked here.
/// </summary>
public sealed record QuotationBinding(
    string ArtworkSha256,
    string LayoutSha256);

public sealed record QuotationRequest(
    CostEstimate ProductionEstimate,
    RunCosts CostAssumptions,
    QuotationDetails Details,
    QuotationTerms Terms,
    QuotationBinding Binding);
