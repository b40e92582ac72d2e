namespace RenraVik.Pdf;

/// <summary>How a capture field's text is checked and normalised; Text is the default.</summary>
public enum CaptureKind { Text, Decimal, Currency, Date, Number }
