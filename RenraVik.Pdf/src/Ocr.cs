/*
 * Holds recognized text for each page, with word boxes giving position and size and a page angle
 * that defaults to 0.
 */
using System.IO.Compression;
using System.Text.Json;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

public record RecognizedWord(string Text, double X, double Y, double Width, double Height);
public record RecognizedPage(int Page, string Text, RecognizedWord[] Words, double Angle = 0);
