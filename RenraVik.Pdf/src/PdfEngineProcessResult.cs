namespace RenraVik.Pdf;

/// <summary>Standard output and error captured from an optional PDF engine.</summary>
public sealed record PdfEngineProcessResult(int ExitCode, string StandardOutput, string StandardError);
