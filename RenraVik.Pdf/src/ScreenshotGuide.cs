/*
 * Immutable records that describe a screenshot guide, in which a guide owns ordered steps and each
 * step carries image bytes and labelled rectangles; a list of example topic names sits alongside
 * them.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Security.Cryptography;
using RenraVik.Core;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RenraVik.Pdf
{
    public static partial class ScreenshotExamples
    {
        public static readonly string[] Names = { "Volunteer onboarding", "Support incident evidence", "Publication quality walkthrough" };
    }

    public sealed record ScreenshotMark(double X, double Y, double Width, double Height, string Label);

    /// <summary>
    /// Record equality compares the array members by reference, so two steps with identical bytes
    /// and marks in separate arrays are unequal.
    /// </summary>
    public sealed record ScreenshotStep(string Id, string Title, string Caption, byte[] Png, ScreenshotMark[] Marks);

    public sealed record ScreenshotGuide(int Version, string Title, ScreenshotStep[] Steps);
}
