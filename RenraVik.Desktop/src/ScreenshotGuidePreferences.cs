/*
 * Keeps a WPF window's size and a set of numeric view values in a JSON settings file under a
 * profile folder, together with flags for automatic saving and hover help and an optional startup
 * workspace path. The constructor captures the window as built as the supplied layout. Load must
 * then run once to read the settings file, pick the startup or stored workspace, and validate and
 * apply it. After that, size changes and dialog edits restart a debounce timer that writes the
 * settings, while explicit actions save, open, export, import and reset files through AtomicSave.
 * A class-wide tooltip handler and a logical-tree walk together suppress hover help per window,
 * and Verify exercises the whole cycle in an isolated folder.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace RenraVik.App;

/// <summary>Restorable desktop settings; kept apart from registration and licensing data.</summary>
public sealed class ScreenshotGuidePreferences
{
    /// <summary>
    /// Maps each registered window to its preferences so the static tooltip handler can find the
    /// Hover flag; the table holds windows weakly, so an entry does not keep a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, ScreenshotGuidePreferences> hosts = new();
    /// <summary>
    /// The status callback receives every user-facing result message, including failures from
    /// background saves.
    /// </summary>
    private readonly Window owner; private readonly string product, root, extension; private readonly Action<string> status;
    /// <summary>
    /// supplied is the workspace captured at construction, before Load applies anything, and serves
    /// as the factory layout for defaults, resets and fallbacks.
    /// </summary>
    private readonly ScreenshotViewPreference[] views; private readonly ScreenshotWorkspaceState supplied;
    /// <summary>
    /// applying suppresses Changed while Apply itself resizes the window. initialised stays false
    /// until Load finishes, so neither Changed nor the close handler saves before then.
    /// </summary>
    private ScreenshotPreferenceState current; private bool applying, initialised;
    /// <summary>
    /// Each element whose tooltip ApplyHover disabled, with its previous IsEnabled value. It is
    /// held weakly so removed controls can still be collected.
    /// </summary>
    private readonly List<(WeakReference<FrameworkElement> Element, bool Enabled)> suspendedTips = new();
    /// <summary>
    /// The 650 ms interval is the pause after the last change before an automatic save runs.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Full path of the named workspace last saved or opened; empty means the window shows the
    /// supplied or session layout.
    /// </summary>
    private string activeWorkspace = "";
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Runs once per process and covers every FrameworkElement. Tooltips on controls added after
    /// ApplyHover's walk are still blocked, because opening is marked handled whenever the
    /// element's window is registered and its Hover flag is off. Windows with no registered host
    /// are unaffected.
    /// </summary>
    static ScreenshotGuidePreferences()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent, new ToolTipEventHandler((sender, e) =>
        {
            if (sender is FrameworkElement element && Window.GetWindow(element) is { } window &&
                hosts.TryGetValue(window, out var host) && !host.current.Hover)
                e.Handled = true;
        }));
    }

    /// <summary>
    /// Capture runs before any Apply, so supplied records the window and view values as
    /// constructed, and current starts from those defaults. hosts.Add throws if the same window is
    /// registered twice.
    /// </summary>
    public ScreenshotGuidePreferences(Window owner, string product, string root, string extension, Action<string> status,
        params ScreenshotViewPreference[] views)
    {
        this.owner = owner; this.product = product; this.root = root; this.extension = extension; this.status = status; this.views = views;
        supplied = Capture(); current = Defaults();
        timer.Tick += (_, _) =>
        {
            // Stopping first makes each burst of changes produce exactly one save.
            timer.Stop();
            try { SaveCurrent(); status("Desktop preferences saved automatically"); }
            catch (Exception exception) { status("Desktop preferences could not be saved: " + exception.Message); }
        };
        owner.SizeChanged += (_, _) => Changed();
        // On close, one final save runs only when automatic saving is on and Load has completed; a
        // failure is reported, not thrown.
        owner.Closed += (_, _) => {
            timer.Stop();
            if (!current.Automatic || !initialised) return;
            try { SaveCurrent(); } catch (Exception exception) { status("Desktop preferences could not be saved: " + exception.Message); }
        };
        hosts.Add(owner, this);
    }

    public string SettingsPath => Path.Combine(root, "desktop-preferences.json");
    public bool AutomaticallySave => current.Automatic;
    /// <summary>
    /// In verify mode with at least two real arguments, the last argument is the base folder: "app
    /// --verify out" gives three args and resolves to out/shared-desktop/id. Otherwise the root is
    /// the id's SharedDesktop folder under local application data.
    /// </summary>
    public static string ProfileRoot(string id)
    {
        string[] args = Environment.GetCommandLineArgs();
        if (args.Any(a => a.StartsWith("--verify", StringComparison.Ordinal)) && args.Length > 2)
            return Path.Combine(Path.GetFullPath(args[^1]), "shared-desktop", id);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), id, "SharedDesktop");
    }

    ScreenshotPreferenceState Defaults() => new() { Workspace = Clone(supplied) };
    /// <summary>
    /// Deep copy by JSON round trip. Callers mutate a clone and assign it to current only after the
    /// write succeeds, so a failed save leaves the in-memory state unchanged.
    /// </summary>
    static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;

    /// <summary>
    /// Writes to a uniquely named sibling temp file, then moves it over the target with overwrite.
    /// If the write or move throws, finally deletes the temp file and the previous target stays as
    /// it was; after a successful move the temp file is gone and the delete is skipped.
    /// </summary>
    public static void AtomicSave<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The size limit of 1,048,576 bytes is checked before reading. JSON that deserialises to null
    /// is rejected rather than returned.
    /// </summary>
    static T Read<T>(string path)
    {
        if (new FileInfo(path).Length > 1024 * 1024) throw new ArgumentException("Settings/workspace file exceeds 1 MB.");
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? throw new ArgumentException("The file is empty.");
    }

    /// <summary>
    /// When the window is maximised or minimised, RestoreBounds supplies the normal size, so the
    /// screen-filling size is never stored.
    /// </summary>
    public ScreenshotWorkspaceState Capture() => new() { Product = product,
        Width = owner.WindowState == WindowState.Normal ? owner.Width : owner.RestoreBounds.Width,
        Height = owner.WindowState == WindowState.Normal ? owner.Height : owner.RestoreBounds.Height,
        Views = views.ToDictionary(v => v.Name, v => v.Read()) };

    /// <summary>
    /// Rejects any workspace from another product or version, with sizes outside 300–16000 by
    /// 200–16000 or with non-finite values. The view count must match exactly, so both extra and
    /// missing keys fail. For a Whole preference, 2.5 fails because Truncate gives 2.
    /// </summary>
    public void Validate(ScreenshotWorkspaceState state)
    {
        if (state.Version != 1 || state.Product != product || !double.IsFinite(state.Width) || !double.IsFinite(state.Height) ||
            state.Width is < 300 or > 16000 || state.Height is < 200 or > 16000 || state.Views is null)
            throw new ArgumentException("Invalid workspace or different application/version.");
        if (state.Views.Count != views.Length) throw new ArgumentException("Workspace contains unsupported view settings.");
        foreach (var preference in views)
        {
            if (!state.Views.TryGetValue(preference.Name, out double value) || !double.IsFinite(value) || value < preference.Minimum ||
                value > preference.Maximum || (preference.Whole && value != Math.Truncate(value)))
                throw new ArgumentException($"{preference.Name}: enter {(preference.Whole ? "a whole number" : "a number")} from {preference.Minimum} to {preference.Maximum}.");
        }
    }

    /// <summary>
    /// An empty startup path means none. Any other path must be fully qualified, so a relative path
    /// is rejected before the nested workspace is checked.
    /// </summary>
    void Validate(ScreenshotPreferenceState state)
    {
        if (state.Version != 1 || state.Workspace is null || state.StartupWorkspace is null ||
            (state.StartupWorkspace.Length > 0 && !Path.IsPathFullyQualified(state.StartupWorkspace)))
            throw new ArgumentException("Invalid desktop preferences.");
        Validate(state.Workspace);
    }

    /// <summary>
    /// Validation comes before any property is touched, so a bad workspace leaves the window
    /// unchanged, and applying keeps the resulting SizeChanged events from scheduling a save.
    /// </summary>
    void Apply(ScreenshotWorkspaceState state)
    {
        Validate(state); applying = true;
        try {
            Rect screen = SystemParameters.WorkArea;
            owner.WindowState = WindowState.Normal;
            // Lowering the minimums to the work area keeps the clamp bounds ordered, since
            // Math.Clamp throws when min exceeds max. Example: work area 1280×680, MinWidth 800,
            // stored 1600×900 gives 1280×680, centred with Left at screen.Left.
            owner.MinWidth = Math.Min(owner.MinWidth, screen.Width);
            owner.MinHeight = Math.Min(owner.MinHeight, screen.Height);
            owner.Width = Math.Clamp(state.Width, owner.MinWidth, screen.Width);
            owner.Height = Math.Clamp(state.Height, owner.MinHeight, screen.Height);
            owner.Left = screen.Left + (screen.Width - owner.Width) / 2;
            owner.Top = screen.Top + (screen.Height - owner.Height) / 2;
            foreach (var preference in views) preference.Apply(state.Views[preference.Name]);
            ApplyHover();
        } finally { applying = false; }
    }

    /// <summary>
    /// With Hover off, it walks the logical tree and disables and closes every tooltip not already
    /// recorded, so repeated calls never overwrite a saved original value. With Hover on, it
    /// restores recorded values for elements still alive and clears the list.
    /// </summary>
    void ApplyHover()
    {
        void Walk(DependencyObject node)
        {
            if (node is FrameworkElement element && element.ToolTip != null && !suspendedTips.Any(t => t.Element.TryGetTarget(out var e) && e == element))
            {
                suspendedTips.Add((new WeakReference<FrameworkElement>(element), ToolTipService.GetIsEnabled(element)));
                ToolTipService.SetIsEnabled(element, false);
                if (element.ToolTip is ToolTip tip) tip.IsOpen = false;
            }
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Walk(child);
        }
        if (current.Hover) {
            foreach (var suspended in suspendedTips) if (suspended.Element.TryGetTarget(out var element))
                ToolTipService.SetIsEnabled(element, suspended.Enabled);
            suspendedTips.Clear();
        }
        else Walk(owner);
    }

    /// <summary>Call once from MainWindow after InitializeComponent and before other work.</summary>
    public void Load()
    {
        // Any failure reading, validating or applying resets current to defaults without touching
        // the file on disk. A bad startup workspace alone falls back to the supplied layout but
        // keeps the loaded preferences.
        try
        {
            if (File.Exists(SettingsPath))
            {
                var loadedSettings = Read<ScreenshotPreferenceState>(SettingsPath);
                Validate(loadedSettings); current = loadedSettings;
            }
            var workspace = current.Workspace;
            if (current.StartupWorkspace.Length > 0)
                try { workspace = Read<ScreenshotWorkspaceState>(current.StartupWorkspace); Validate(workspace); activeWorkspace = current.StartupWorkspace; }
                catch (Exception exception) { workspace = Clone(supplied); status("Startup workspace unavailable; supplied layout restored. " + exception.Message); }
            Apply(workspace);
        }
        catch (Exception exception)
        { current = Defaults(); status("Desktop settings could not be loaded; original file retained. " + exception.Message); }
        finally { initialised = true; }
    }

    /// <summary>
    /// Each call restarts the countdown, so continuous resizing saves once, 650 ms after the last
    /// change.
    /// </summary>
    public void Changed()
    {
        if (!initialised || applying || !current.Automatic) return;
        timer.Stop(); timer.Start();
    }

    /// <summary>
    /// Stores the live window state, not the last applied one. If the window is outside the
    /// validated size range, validation throws and nothing is written.
    /// </summary>
    void SaveCurrent()
    {
        var next = Clone(current); next.Workspace = Capture(); Validate(next); AtomicSave(SettingsPath, next); current = next;
    }

    /// <summary>
    /// Writes only the workspace state, never the preferences, and makes the file the active
    /// workspace.
    /// </summary>
    public void SaveWorkspace(string path)
    {
        var workspace = Capture(); Validate(workspace); AtomicSave(path, workspace); activeWorkspace = Path.GetFullPath(path);
        status("Workspace saved: " + activeWorkspace);
    }

    /// <summary>
    /// Changed then schedules a settings save when automatic saving is on.
    /// </summary>
    public void OpenWorkspace(string path)
    {
        var workspace = Read<ScreenshotWorkspaceState>(path); Validate(workspace); Apply(workspace); activeWorkspace = Path.GetFullPath(path); Changed();
        status("Workspace opened: " + activeWorkspace + ". Document content unchanged.");
    }

    /// <summary>
    /// Rereads the active file so a deleted or altered workspace cannot become the startup default.
    /// </summary>
    public void SetDefaultWorkspace()
    {
        if (activeWorkspace.Length == 0) throw new ArgumentException("Save or open a named workspace first.");
        Validate(Read<ScreenshotWorkspaceState>(activeWorkspace));
        var next = Clone(current); next.StartupWorkspace = activeWorkspace; AtomicSave(SettingsPath, next); current = next;
        status("Startup workspace: " + activeWorkspace);
    }

    /// <summary>Changes only the resettable desktop workspace/defaults; named workspace files remain intact.</summary>
    public void RestoreDefaultWorkspace()
    {
        var next = Clone(current); next.StartupWorkspace = ""; next.Workspace = Clone(supplied);
        AtomicSave(SettingsPath, next); current = next; activeWorkspace = ""; Apply(supplied); status("Supplied desktop layout restored");
    }

    /// <summary>
    /// The backup holds the current preferences with the live window state, under a UTC timestamp
    /// precise to seven fractional digits. Its path is returned so it can be passed to
    /// ImportSettings. The timer is stopped so a pending save cannot overwrite the new defaults.
    /// </summary>
    public string Reset()
    {
        var previous = Clone(current); previous.Workspace = Capture(); Validate(previous);
        string backup = Path.Combine(root, "SettingsBackups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".desktopsettings");
        AtomicSave(backup, previous); var next = Defaults(); AtomicSave(SettingsPath, next); timer.Stop(); current = next; activeWorkspace = ""; Apply(supplied);
        status("Desktop settings restored. Backup: " + backup); return backup;
    }

    /// <summary>
    /// Only the workspace is applied now. The imported startup path is stored, and activeWorkspace
    /// is unchanged.
    /// </summary>
    public void ImportSettings(string path)
    {
        var imported = Read<ScreenshotPreferenceState>(path); Validate(imported); AtomicSave(SettingsPath, imported); current = imported;
        Apply(imported.Workspace); status("Desktop settings restored; startup workspace applies on next launch.");
    }

    /// <summary>
    /// Each click opens a new dialog through Show.
    /// </summary>
    public Button SettingsButton()
    {
        var button = new Button { Content = "Desktop settings…", ToolTip = "Choose automatic preference saving, hover help, named workspace files, startup layout and a restorable desktop settings reset." };
        button.Click += (_, _) => Show(); return button;
    }

    /// <summary>
    /// Builds the dialog in code. With automatic saving on, each accepted edit commits through
    /// ApplyDraft; with it off, only Apply / Save commits. An inspect callback runs once the dialog
    /// is idle, then closes it, and any exception it raises is rethrown after ShowDialog returns.
    /// </summary>
    public void Show(Action<Window>? inspect = null)
    {
        var window = new Window { Owner = owner, Title = product + " · Desktop settings", Width = 640, Height = 650, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new() { Margin = new(24) };
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Text("Desktop settings", 22);
        Text("These controls save desktop view preferences. Documents, recovery, history, credentials and trial/licence state are separate. Named workspace files change only when you choose Save workspace.");
        CheckBox automatic = new() { Content = "Automatically save settings and preferences", IsChecked = current.Automatic, Margin = new(0,8,0,8) };
        CheckBox hover = new() { Content = "Hover help", IsChecked = current.Hover, Margin = new(0,8,0,8) };
        panel.Children.Add(automatic); panel.Children.Add(hover);
        TextBlock draftStatus = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick }; panel.Children.Add(draftStatus);
        Dictionary<string, TextBox> viewFields = new();
        foreach (var preference in views)
        {
            // Splits camel case for the label, so "PageZoom" becomes "Page Zoom".
            Text(Regex.Replace(preference.Name, "([a-z])([A-Z])", "$1 $2") + $" · {preference.Minimum}–{preference.Maximum}");
            var box = new TextBox { Text = preference.Read().ToString(CultureInfo.CurrentCulture), Margin = new(0,0,0,6),
                ToolTip = $"{preference.Name}: accepted range {preference.Minimum} to {preference.Maximum}. This changes the desktop view only." };
            viewFields.Add(preference.Name, box); panel.Children.Add(box);
            // In automatic mode, leaving a field commits the whole draft, and a rejection is shown
            // in red rather than in a message box.
            box.LostKeyboardFocus += (_, _) => { if (current.Automatic) {
                try { ApplyDraft(); draftStatus.Text = ""; } catch (Exception ex) { draftStatus.Text = "Not saved: " + ex.Message; }
            } };
        }
        Text("With automatic saving off, Apply / Save commits this draft and Cancel discards it. With it on, accepted choices save immediately; closing does not undo already saved changes. Window/view changes save after a short pause.");
        // Toggling automatic saving writes the setting at once in either mode, and on failure the
        // box reverts to the stored value. Turning it on also commits the draft; turning it off
        // cancels any pending timed save.
        automatic.Click += (_, _) => { try { var next = Clone(current); next.Automatic = automatic.IsChecked == true; AtomicSave(SettingsPath, next); current = next; if (next.Automatic) ApplyDraft(); else timer.Stop(); } catch (Exception exception) { automatic.IsChecked = current.Automatic; MessageBox.Show(window, exception.Message, product); } };
        hover.Click += (_, _) => { if (current.Automatic) { try { ApplyDraft(); } catch (Exception exception) { MessageBox.Show(window, exception.Message, product); } } };
        // Parses with the current culture, so "1,5" is read as 1.5 where the comma is the decimal
        // separator. The first unparsable field throws before anything is written, and view values
        // from the fields replace the captured ones.
        void ApplyDraft()
        {
            var next = Clone(current); next.Automatic = automatic.IsChecked == true; next.Hover = hover.IsChecked == true; next.Workspace = Capture();
            foreach (var field in viewFields)
            {
                if (!(double.TryParse(field.Value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)))
                    throw new ArgumentException($"{field.Key}: enter a number."); next.Workspace.Views[field.Key] = value;
            }
            Validate(next); AtomicSave(SettingsPath, next); current = next; applying = true; try { foreach (var preference in views) preference.Apply(next.Workspace.Views[preference.Name]); ApplyHover(); } finally { applying = false; } status("Desktop preferences saved");
        }
        Button("Apply / Save settings", () => { ApplyDraft(); window.Close(); });
        Button("Cancel / Close", window.Close);
        Text("Workspace: " + (activeWorkspace.Length == 0 ? "Supplied / session layout" : activeWorkspace) + (activeWorkspace.Length > 0 && activeWorkspace == current.StartupWorkspace ? " · startup default" : ""));
        // With choose false, the active path is reused and a file dialog appears only when there
        // is none.
        void WorkspaceDialog(bool choose)
        {
            string path = activeWorkspace; if (choose || path.Length == 0) { var dialog = new SaveFileDialog { Filter = product + $" workspace|*{extension}", FileName = "My workspace" + extension }; if (dialog.ShowDialog(window) != true) return; path = dialog.FileName; }
            SaveWorkspace(path);
        }
        Button("Save workspace", () => WorkspaceDialog(false)); Button("Save workspace as…", () => WorkspaceDialog(true));
        Button("Open workspace…", () => { var dialog = new OpenFileDialog { Filter = product + $" workspace|*{extension}" }; if (dialog.ShowDialog(window) == true) OpenWorkspace(dialog.FileName); });
        Button("Set as default workspace", SetDefaultWorkspace); Button("Restore supplied default workspace", RestoreDefaultWorkspace);
        // The exported copy carries no startup path and holds the live window state.
        Button("Export desktop settings…", () => { var dialog = new SaveFileDialog { Filter = "Desktop settings|*.desktopsettings", FileName = "My desktop.desktopsettings" }; if (dialog.ShowDialog(window) == true) { var settings = Clone(current); settings.StartupWorkspace=""; settings.Workspace=Capture(); AtomicSave(dialog.FileName, settings); } });
        // The file is validated before the confirmation prompt, and ImportSettings reads and
        // validates it again.
        Button("Import / restore desktop settings…", () => { var dialog = new OpenFileDialog { Filter = "Desktop settings|*.desktopsettings" }; if (dialog.ShowDialog(window) != true) return; var imported = Read<ScreenshotPreferenceState>(dialog.FileName); Validate(imported);
            if (MessageBox.Show(window, "Apply these desktop settings? Documents and registration are unchanged.", product, MessageBoxButton.YesNo) == MessageBoxResult.Yes) { ImportSettings(dialog.FileName); window.Close(); } });
        Button("Restore factory desktop settings…", () => { if (MessageBox.Show(window, "Reset desktop window/view preferences, hover help, startup workspace and automatic saving? A restorable backup is kept. This does not reset document contents, product-specific design defaults, history, credentials or trial/licence state.", product, MessageBoxButton.YesNo) == MessageBoxResult.Yes) { Reset(); window.Close(); } });
        Text("Shared desktop controls currently use English. This does not change the language of your artwork or the application's other controls.");
        Exception? inspectionError = null;
        if (inspect != null) window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => {
            try { inspect(window); } catch (Exception ex) { inspectionError = ex; } finally { window.Close(); } });
        window.ShowDialog();
        if (inspectionError != null) throw inspectionError;

        void Text(string message, double size = 13)
            => panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new(0,4,0,10) });
        // Every button reports its action's exception in a message box owned by the dialog, so one
        // failed action never closes it.
        void Button(string caption, Action action)
        {
            var button = new Button { Content = caption, Margin = new(0,3,0,3), Padding = new(8) };
            button.Click += (_, _) => { try { action(); } catch (Exception exception) { MessageBox.Show(window, exception.Message, product); } };
            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Refuses to run unless the profile root lies under the given folder. The separator is
    /// appended so that a root such as "C:\ab" does not match the folder "C:\a".
    /// </summary>
    public void Verify(string folder)
    {
        string profileRoot = Path.GetFullPath(root); string isolation = Path.GetFullPath(folder);
        if (!profileRoot.StartsWith(isolation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Verification must use an isolated settings folder.");
        Directory.CreateDirectory(folder); Load();
        string workspacePath = Path.Combine(folder, "test" + extension); SaveWorkspace(workspacePath);
        string savedWorkspace = File.ReadAllText(workspacePath); OpenWorkspace(workspacePath); SetDefaultWorkspace();
        string backup = Reset();
        // The named workspace file must still match byte for byte after the reset.
        if (!File.Exists(workspacePath) || File.ReadAllText(workspacePath) != savedWorkspace || current.Automatic || current.StartupWorkspace.Length > 0)
            throw new Exception("Factory reset scope/defaults failed");
        ImportSettings(backup);
        if (current.StartupWorkspace != Path.GetFullPath(workspacePath)) throw new Exception("Backup restoration failed");
        var corrupt = Clone(supplied); corrupt.Version = 999; string invalid = Path.Combine(folder, "invalid" + extension); AtomicSave(invalid, corrupt);
        bool rejected = false; try { OpenWorkspace(invalid); } catch (ArgumentException) { rejected = true; }
        if (!rejected) throw new Exception("Unsupported workspace accepted");
        // Sets current.Automatic directly, so only Changed's own check decides whether the timer
        // starts.
        current.Automatic = false; timer.Stop(); Changed();
        if (timer.IsEnabled) throw new Exception("Saving scheduled with automatic mode off");
        current.Automatic = true; Changed();
        if (!timer.IsEnabled) throw new Exception("Automatic change not scheduled"); timer.Stop(); SaveCurrent();
        if (!Read<ScreenshotPreferenceState>(SettingsPath).Automatic) throw new Exception("Automatic mode not persisted");
        // Replacing the settings file with a directory of the same name makes the move in
        // AtomicSave fail. The finally block restores the file, and the prior content must survive
        // intact.
        string prior = File.ReadAllText(SettingsPath); string blocker = SettingsPath + ".verify";
        File.Move(SettingsPath, blocker); Directory.CreateDirectory(SettingsPath); rejected = false;
        try { SaveCurrent(); } catch (IOException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; }
        finally { Directory.Delete(SettingsPath); File.Move(blocker, SettingsPath); }
        if (!rejected || File.ReadAllText(SettingsPath) != prior) throw new Exception("Failed write lost prior settings");
        // The probe button is added after ApplyHover's walk, so only the static class handler can
        // mark its tooltip event handled.
        if (owner.Content is Panel content)
        {
            current.Hover = false; ApplyHover();
            var probe = new Button { ToolTip = "Dynamic tooltip", Visibility = Visibility.Collapsed };
            content.Children.Add(probe);
            try
            {
                ToolTipEventArgs Tip() => (ToolTipEventArgs)Activator.CreateInstance(typeof(ToolTipEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, [true], null)!;
                var disabled = Tip(); probe.RaiseEvent(disabled);
                if (!disabled.Handled) throw new Exception("Direct tooltip event bypassed global hover switch");
                current.Hover = true; ApplyHover(); var enabled = Tip(); probe.RaiseEvent(enabled);
                if (enabled.Handled) throw new Exception("Hover did not re-enable");
            }
            finally { content.Children.Remove(probe); }
        }
        else throw new Exception("Verification needs a panel root");
        // Automatic saving is turned off so the dialog cannot write settings while its image is
        // rendered to PNG at 96 DPI.
        current.Automatic = false; timer.Stop();
        Show(dialog => {
            dialog.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(dialog);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = File.Create(Path.Combine(folder, "desktop-settings-dialog.png")); encoder.Save(output);
        });
        // Reached only when every check has passed, since each failure throws earlier.
        File.WriteAllText(Path.Combine(folder, "desktop-settings-checks.txt"),
            "PASS named workspace save/open/default\nPASS reset preserves named files\nPASS backup restores settings\nPASS invalid version rejected\n" +
            "PASS automatic mode on/off\nPASS automatic mode persistence\nPASS failed write preserves prior settings\n" +
            "PASS global hover handles direct events on new controls\nPASS settings dialog opens and closes\n");
    }
}
