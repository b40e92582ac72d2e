/*
 * Keeps, under #if false, a repeat of the saved-preferences record, whose first six values must be
 * given while every later one has a default, so a shorter argument list still builds a full set.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
using Page = System.Windows.Controls.Page;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;

namespace RenraVik.App;

public partial class MainWindow : Window
{
#if false // repeat of record Preferences; MainWindow.ClickWaitHelpersAndNestedTypes.cs holds the one built, whose defaults serve the callers that name only some values
    /// <summary>
    /// Unless given, the page panel is shown at width 250, the inspector at 340, thumbnails at 440,
    /// recovery at 60 seconds, and nullable settings stay null.
    /// </summary>
    internal record Preferences(
        int Level, bool Hints, string[] Favourites, double NumberStep, int ProofDpi,
        double ProofDensity, PrintCheckOptions? Checks = null,
        LayoutSettings? StartupLayout = null, PageNamePreset[]? PageNames = null,
        bool ShowPagePanel = true, double PagePanelWidth = 250, double InspectorWidth = 340,
        double ThumbnailHeight = 440, int StartupView = 0, string? StartupTab = null,
        bool FitOnOpen = false, string? OutputFolder = null, string? PrintFileSuffix = null,
        int RecoverySeconds = 60, ShortcutBinding[]? Shortcuts = null,
        bool AutoSavePreferences = false, string? StartupWorkspace = null);
#endif
}
