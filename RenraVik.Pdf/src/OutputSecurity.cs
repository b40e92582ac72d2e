/*
 * Positional record of password, permission and encryption options, all defaulted, so
 * parameterless construction leaves protection disabled.
 */
namespace RenraVik.Pdf;

public record OutputSecurity(
    bool Enabled = false,
    string UserPassword = "",
    string OwnerPassword = "",
    bool Print = true,
    bool FullQualityPrint = true,
    bool Modify = false,
    bool Copy = false,
    bool Annotate = true,
    bool FillForms = true,
    bool Assemble = false,
    bool Aes256 = true);
