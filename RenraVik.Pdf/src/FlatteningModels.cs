/*
 * Describes flattening settings and the result of inspecting a source PDF: hash, page count,
 * widget and comment counts, layers, appearance holds.
 */
namespace RenraVik.Pdf;

public enum FlatteningMode { FormsAndComments, SelectedLayers, Raster, FormText = FormsAndComments, RequestedOutput = FormsAndComments, RemoveAppearanceAnnotations = SelectedLayers, Flatten = SelectedLayers, RequestAllPageRasterization = Raster }
public enum FlatteningAppearance { Print, Normal, AsIs = Print, EmulateScreen = Normal }
/// <summary>
/// Defaults are print appearance at 300 dpi; VisibleLayers is null when unset.
/// </summary>
public sealed record FlatteningOptions(FlatteningMode Mode, FlatteningAppearance Appearance = FlatteningAppearance.Print,
    int Dpi = 300, int[]? VisibleLayers = null);
public sealed record FlatteningLayer(int Id, string Name, bool Visible);
public sealed record FlatteningInspection(string SourceSha256, int PageCount, int Widgets, int Comments,
    FlatteningLayer[] Layers, string[] AppearanceHolds);
