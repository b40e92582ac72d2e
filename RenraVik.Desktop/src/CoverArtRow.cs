/*
 * Wraps one cover-artwork setting as a bindable WPF row. Each setter stores its value and raises a
 * change notification. Read packs the current values into a CoverArtwork record, and From builds a
 * fresh row from one.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using RenraVik.Control;
using RenraVik.BundleQueue;
using System.IO.Compression;
using System.Net.Mail;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using Path = System.IO.Path;
using MathF = System.MathF;

namespace RenraVik.App;

/// <summary>
/// A user-placed reassignment + fit for a cover-artwork role — WPF view-model row (the plain record
/// lives in RenraVik.Pdf so the exporter can read it without a WPF reference).
/// </summary>
internal sealed class CoverArtRow : System.ComponentModel.INotifyPropertyChanged
{
    private int page;
    private CoverArtworkFit fit;
    private double offsetX;
    private double offsetY;

    public string Role { get => role; set { role = value; Changed(); } }
    public int Page { get => page; set { page = value; Changed(); } }
    public CoverArtworkFit Fit { get => fit; set { fit = value; Changed(); } }
    public BoxKind Box { get => box; set { box = value; Changed(); } }
    public double OffsetX { get => offsetX; set { offsetX = value; Changed(); } }
    public double OffsetY { get => offsetY; set { offsetY = value; Changed(); } }
    public double ScalePercent { get => scalePercent; set { scalePercent = value; Changed(); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Passing a null property name tells WPF bindings that every property may have changed, so any
    /// setter refreshes the whole row. It fires even when the value is unchanged.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));

    /// <summary>
    /// Builds a new record from the current values, so later edits to the row do not reach a record
    /// already read.
    /// </summary>
    public CoverArtwork Read() => new(Role, Page, Fit, Box, OffsetX, OffsetY, ScalePercent);
    public static CoverArtRow From(CoverArtwork a) => new() { Role = a.Role, Page = a.Page, Fit = a.Fit, Box = a.Box, OffsetX = a.OffsetX, OffsetY = a.OffsetY, ScalePercent = a.ScalePercent };

    /// <summary>
    /// A row made with new() starts on the bleed box at 100 percent scale until From or the user
    /// sets other values.
    /// </summary>
    private string role = ""; private BoxKind box = BoxKind.Bleed; private double scalePercent = 100;
}
