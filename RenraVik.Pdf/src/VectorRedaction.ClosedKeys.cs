/*
 * The closed-schema key check the vector redaction grammar applies to every dictionary it admits.
 */
using PdfDict = System.Collections.Generic.Dictionary<string, object?>;
namespace RenraVik.Pdf;
public static partial class VectorRedaction
{
    /// <summary>
    /// True when every key of the dictionary is one of the allowed names; allowed keys may be
    /// absent.
    /// </summary>
    static bool Only(PdfDict dictionary,params string[] allowed)=>dictionary.Keys.All(allowed.Contains);
}
