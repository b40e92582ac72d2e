/*
 * Draws a page image scaled to fit, overlays registration points and capture fields on it, and
 * turns mouse input into page coordinates. RegistrationCanvas owns the view and raises PointPicked
 * for a click, or FieldDrawn for a drag when DrawField is set; callers update Points, Fields and
 * SelectedPoint and the canvas repaints. The row classes hold editable values and build
 * RegistrationPoint and CaptureField values on demand. RegistrationSetup groups per-page
 * registration maps with a version and a source hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// PageRect fits the page into the control, less a 28 px margin, keeping its aspect ratio and
/// centring it. For example, at 328×428 with a 210×297 page, the scale is min(300/210, 400/297) ≈
/// 1.347, giving a 282.8×400 rectangle at (22.6, 14). Mm inverts this and clamps to the page edges.
/// Clicks outside the rectangle are ignored. A drag needs at least 0.5 units on both axes before
/// FieldDrawn fires, with the corners sorted to top-left so width and height are always positive.
/// Points are drawn at their source or target coordinates depending on Target, with the selected
/// one in red and 1-based labels.
/// </summary>
internal sealed class RegistrationCanvas : FrameworkElement { internal ImageSource? Bitmap; internal double PageWidth = 210, PageHeight = 297; internal bool Target; internal bool DrawField; internal RegistrationPoint[] Points = []; internal CaptureField[] Fields = []; internal int SelectedPoint; internal event Action<double, double>? PointPicked; internal event Action<double, double, double, double>? FieldDrawn; Point? start, current; internal RegistrationCanvas() { MinWidth = 300; MinHeight = 400; Cursor = System.Windows.Input.Cursors.Cross; MouseLeftButtonDown += Down; MouseMove += Move; MouseLeftButtonUp += Up; } Rect PageRect => new((ActualWidth - PageWidth * Math.Min(Math.Max(1, ActualWidth - 28) / PageWidth, Math.Max(1, ActualHeight - 28) / PageHeight)) / 2, (ActualHeight - PageHeight * Math.Min(Math.Max(1, ActualWidth - 28) / PageWidth, Math.Max(1, ActualHeight - 28) / PageHeight)) / 2, PageWidth * Math.Min(Math.Max(1, ActualWidth - 28) / PageWidth, Math.Max(1, ActualHeight - 28) / PageHeight), PageHeight * Math.Min(Math.Max(1, ActualWidth - 28) / PageWidth, Math.Max(1, ActualHeight - 28) / PageHeight)); Point Mm(Point p) { var r = PageRect; return new(Math.Clamp((p.X - r.X) / r.Width, 0, 1) * PageWidth, Math.Clamp((p.Y - r.Y) / r.Height, 0, 1) * PageHeight); } void Down(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (!PageRect.Contains(e.GetPosition(this))) return; var p = Mm(e.GetPosition(this)); if (DrawField) { start = current = p; CaptureMouse(); } else PointPicked?.Invoke(p.X, p.Y); e.Handled = true; InvalidateVisual(); } void Move(object sender, System.Windows.Input.MouseEventArgs e) { if (start is null) return; current = Mm(e.GetPosition(this)); InvalidateVisual(); } void Up(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (start is not { } a) return; var b = Mm(e.GetPosition(this)); start = current = null; ReleaseMouseCapture(); if (Math.Abs(a.X - b.X) >= .5 && Math.Abs(a.Y - b.Y) >= .5) FieldDrawn?.Invoke(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)); InvalidateVisual(); } protected override void OnRender(DrawingContext dc) { base.OnRender(dc); dc.DrawRectangle(System.Windows.Media.Brushes.LightSlateGray, null, new(0, 0, ActualWidth, ActualHeight)); var r = PageRect; dc.DrawRectangle(System.Windows.Media.Brushes.White, null, r); if (Bitmap is not null) dc.DrawImage(Bitmap, r); for (var i = 0; i < Points.Length; i++) { var p = Points[i]; var q = To(Target ? p.TargetX : p.SourceX, Target ? p.TargetY : p.SourceY, r); var b = i == SelectedPoint ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.DodgerBlue; dc.DrawEllipse(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(b, 2), q, 5, 5); Text((i + 1).ToString(CultureInfo.InvariantCulture), new(q.X + 6, q.Y - 18), b, r); } foreach (var f in Fields) { var a = To(f.X, f.Y, r); var b = To(f.X + f.Width, f.Y + f.Height, r); dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0, 130, 40)), new System.Windows.Media.Pen(System.Windows.Media.Brushes.Green, 2), new(a, b)); Text(f.Name, new(a.X, a.Y - 18), System.Windows.Media.Brushes.DarkGreen, r); } if (start is { } s && current is { } e) dc.DrawRectangle(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Orange, 2), new(To(s.X, s.Y, r), To(e.X, e.Y, r)));
 // To maps page units to control pixels without clamping. Text sizes its glyphs using the
 // control's current DPI.
 Point To(double x, double y, Rect r) => new(r.X + x / PageWidth * r.Width, r.Y + y / PageHeight * r.Height); void Text(string text, Point p, System.Windows.Media.Brush brush, Rect _) => dc.DrawText(new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI"), 13, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), p); } }
/// <summary>
/// Value builds a new RegistrationPoint on each read. The Point number stays on the row and is not
/// passed on.
/// </summary>
internal sealed class RegistrationPointRow { public int Point { get; set; } public double SourceX { get; set; } public double SourceY { get; set; } public double TargetX { get; set; } public double TargetY { get; set; } public RegistrationPoint Value => new(SourceX, SourceY, TargetX, TargetY); }
/// <summary>
/// New rows start named "Field" and marked Required. Value copies every column into a new
/// CaptureField.
/// </summary>
internal sealed class CaptureFieldRow { public string Name { get; set; } = "Field"; public double X { get; set; } public double Y { get; set; } public double Width { get; set; } public double Height { get; set; } public CaptureKind Kind { get; set; } public bool Required { get; set; } = true; public CaptureField Value => new(Name, X, Y, Width, Height, Kind, Required); }
/// <summary>
/// Pages maps a page number to that page's RegistrationMap, so each key holds at most one map.
/// </summary>
internal sealed record RegistrationSetup(int Version, string SourceSha256, Dictionary<int, RegistrationMap> Pages);
