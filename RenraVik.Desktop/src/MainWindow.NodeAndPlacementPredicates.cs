/*
 * Classifies accessibility nodes by their Role string, finds the warnings checkbox by its label,
 * and reads sheet-side placements and their nullable SourceIndex, where a set index marks a
 * placement as a real source needing approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using System.Net.Mail;
using DesktopInterchange;
using Windows.UI.Popups;
using Windows.Graphics.Printing;
using Windows.Media.Ocr;
using Windows.Media.SpeechSynthesis;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Placement = RenraVik.Core.Placement;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    private bool IsFoldCategory(RenraVik.Pdf.AccessibilityNode n) => n.Role == "Document";
    /// <summary>
    /// String.Contains here is ordinal, so only an exact upper-case "FIRST" in a P node's text
    /// matches.
    /// </summary>
    private bool IsLinkCategory(RenraVik.Pdf.AccessibilityNode n) => n.Role == "P" && n.Text.Contains("FIRST");
    private bool IsAltTextCategory(RenraVik.Pdf.AccessibilityNode n) => n.Role == "Figure";
    private bool IsTableCategory(RenraVik.Pdf.AccessibilityNode n) => n.Role == "Table";
    /// <summary>
    /// Null Content, or a null ToString result, makes the comparison null, and null == true is
    /// false.
    /// </summary>
    private bool IsWarningSaveCheckbox(CheckBox c) => c.Content?.ToString()?.StartsWith("Allow warnings") == true;
    private bool IsReadingOnlyCategory(RenraVik.Pdf.AccessibilityNode n) => n.Role == "Figure";
    private IEnumerable<Placement> SheetPlacements(SheetSide s) => s.Placements;
    private bool PlacementIsRealSource(Placement p) => p.SourceIndex is not null;
    /// <summary>
    /// Value throws InvalidOperationException when SourceIndex is null, so check
    /// PlacementIsRealSource first.
    /// </summary>
    private int PlacementPage(Placement p) => p.SourceIndex!.Value;
    private int? PlacementPageRaw(Placement p) => p.SourceIndex;
    private bool PlacementNeedsApproval(Placement p) => p.SourceIndex is not null;
}
