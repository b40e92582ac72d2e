/*
 * Declares the private record shapes that ControlService uses for page-preview and
 * navigation-check results. They nest: a preview side holds a document summary, one page view with
 * its boxes, and a preview PDF.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using RenraVik.BundleQueue;
using RenraVik.Workflow;
using RenraVik.Intake;
using DesktopInterchange;
using RenraVik.Designer;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    private sealed record PagePreviewPdf(string MediaType, string DataBase64, string Sha256, long Bytes, int PageCount, string Name);
    private sealed record PagePreviewSide(DocumentSummary Document, int SelectedPage, PageView Page, PagePreviewPdf Pdf);
    private sealed record PageBoxView(string Name, string Colour, bool Explicit, string DefaultFrom, PageRectangle Rectangle);
    private sealed record PageView(int Page, double WidthMm, double HeightMm, int PdfRotationDegrees, double PdfUserUnit, PageBoxView[] Boxes);
    /// <summary>
    /// Pages counts how many pages share this width and height in millimetres.
    /// </summary>
    private sealed record SizeGroup(double WidthMm, double HeightMm, int Pages);
    private sealed partial record DocumentSummary(int PageCount, long Bytes, string Sha256, SizeGroup[] Sizes);
}
