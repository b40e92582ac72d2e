/*
 * Holds an immutable layout result: card placements, per-name totals and page, sheet and
 * blank-slot counts, plus the PDF bytes kept privately and fingerprinted once at construction as
 * uppercase hex SHA-256.
 */
namespace RenraVik.Pdf;

public sealed record BusinessCardPosition(int Sheet, int Side, int Slot, string Name, int Copy, string Face, int SourcePage, double X, double Y, double Width, double Height);

public sealed record BusinessCardTotal(string Name, int Requested, int Placed, int PhysicalSheets);

public sealed class BusinessCardPlan
{
    private readonly byte[] bytes;

    public BusinessCardSpecification Specification { get; }
    public IReadOnlyList<BusinessCardPosition> Positions { get; }
    public IReadOnlyList<BusinessCardTotal> Totals { get; }
    public int PdfPages { get; }
    public int PhysicalSheets { get; }
    public int BlankCardPositions { get; }
    public string Sha256 { get; }

    internal BusinessCardPlan(
        byte[] bytes,
        BusinessCardSpecification spec,
        List<BusinessCardPosition> positions,
        BusinessCardTotal[] totals,
        int pages,
        int sheets,
        int blanks)
    {
        this.bytes = bytes;
        Specification = spec;
        // Wrapped read-only so consumers cannot add or remove positions through this property.
        Positions = positions.AsReadOnly();
        Totals = Array.AsReadOnly(totals);
        PdfPages = pages;
        PhysicalSheets = sheets;
        BlankCardPositions = blanks;
        Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Hands out a new copy on every call, so readers of the plan cannot alter the stored array the
    /// Sha256 value was computed from.
    /// </summary>
    public byte[] PdfBytes() => (byte[])bytes.Clone();
}
