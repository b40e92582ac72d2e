/*
 * Defines a named, bounded view value with read and apply delegates, plus mutable state for a
 * saved workspace and for general options.
 */
using System;
using System.Collections.Generic;

namespace RenraVik.App;

public sealed record ScreenshotViewPreference(
    string Name,
    Func<double> Read,
    Action<double> Apply,
    double Minimum,
    double Maximum,
    bool Whole = false);

public sealed class ScreenshotWorkspaceState
{
    public int Version { get; set; } = 1;
    public string Product { get; set; } = "";
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 800;
    /// <summary>
    /// Keyed by view value name; starts as an empty map rather than null.
    /// </summary>
    public Dictionary<string, double> Views { get; set; } = new();
}

public sealed class ScreenshotPreferenceState
{
    public int Version { get; set; } = 1;
    public bool Automatic { get; set; }
    public bool Hover { get; set; } = true;
    public string StartupWorkspace { get; set; } = "";
    public ScreenshotWorkspaceState Workspace { get; set; } = new();
}
