/*
 * Persists one window's desktop preferences as JSON under a per-product root and re-applies them.
 * The constructor records the window's starting size and view values as the supplied layout. Load
 * must run next: it reads the preference file, plus an optional startup workspace file, applies
 * the result and only then enables automatic saving. Every write goes through AtomicSave and every
 * read through Read plus Validate, so the in-memory state changes only after a file has been
 * checked or written. Named workspace files hold just size and view values, while the preference
 * file adds language, hover help, automatic mode and the startup workspace path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace SharedDesktop;
/// <summary>Bounded shared desktop preference/workspace adapter.</summary>
public sealed class OcrDesktopSettings
{
    /// <summary>
    /// Maps each hosted window to its settings object. Keys are held weakly, so a registration does
    /// not keep a closed window alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window,OcrDesktopSettings> hosts=new();
    /// <summary>
    /// applying suppresses save scheduling while Apply resizes the window. initialised stays false
    /// until Load finishes, which blocks automatic saves and the save on close before then.
    /// </summary>
    readonly Window owner;readonly string product,root,extension;readonly Action<string> status;readonly OcrViewPreference[] views;readonly OcrWorkspaceState supplied;OcrPreferenceState current;bool applying,initialised;
    static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    /// <summary>
    /// A static constructor runs once per process, so software rendering is forced for every window
    /// in the process, hosted or not, and the class handler covers every FrameworkElement created
    /// afterwards.
    /// </summary>
    static OcrDesktopSettings(){RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
        // Treat every tooltip in a hosted window tree as disabled when
        // the global hover preference is off, including dynamically
        // added controls, when the routed event reaches them.
        EventManager.RegisterClassHandler(typeof(FrameworkElement),FrameworkElement.ToolTipOpeningEvent,
            new ToolTipEventHandler((sender,e)=>{if(sender is FrameworkElement element
                 && Window.GetWindow(element) is Window host && TryHost(host,out var settings)
                 && !settings.current.Hover) e.Handled=true;}));
        }

    /// <summary>
    /// Walks the Owner chain, so windows owned by a hosted window resolve to that host. The
    /// settings dialog is owned by the main window, so it is covered this way.
    /// </summary>
    static bool TryHost(Window window,out OcrDesktopSettings host){
        for(Window? cursor=window;cursor is not null;cursor=cursor.Owner)
            if(hosts.TryGetValue(cursor,out host)) return true;
        host=null!;return false;}

    public string SettingsPath=>Path.Combine(root,"desktop-preferences.json");
    public bool AutomaticallySave=>current.Automatic;
    /// <summary>
    /// Holds the IsEnabled value each element had before hover help turned its tooltip off, so
    /// turning hover back on restores it. Weak references let removed controls be collected.
    /// </summary>
    readonly List<(WeakReference<FrameworkElement> Element,bool Enabled)> suspendedTips=[];
    /// <summary>
    /// Debounce timer: each Changed call restarts it, so one save happens 650 ms after the last
    /// change in a burst.
    /// </summary>
    readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(650)};
    /// <summary>
    /// Full path of the named workspace last saved or opened; empty means no named workspace is
    /// active.
    /// </summary>
    string activeWorkspace="";
    /// <summary>
    /// Rejects codes outside DesktopLanguage.Codes. With manual saving, Cancel returns before
    /// anything is written. The file is saved before current is replaced and the language is
    /// switched, so a failed write throws and leaves both unchanged.
    /// </summary>
    public void SelectLanguage(string code){
        if(!DesktopLanguage.Codes.Contains(code))throw new ArgumentException("Unsupported language.");
        if(!current.Automatic&&LocalizedDialogs.Show(owner,
            "Apply and save this language choice? Cancel keeps the current language.",
            "Language",MessageBoxButton.OKCancel,MessageBoxImage.None)!=MessageBoxResult.OK)
            return;
        var changed=Clone(current);changed.Language=code;AtomicSave(SettingsPath,changed);current=changed;
        DesktopLanguage.Set(code,false);}

    /// <summary>
    /// Verification mode needs an argument starting with "--verify" and at least two arguments
    /// after the program path; the last argument becomes the base. For example, "app --verify
    /// D:\out" gives D:\out\shared-desktop\&lt;id&gt;. Otherwise the root is
    /// LocalApplicationData\&lt;id&gt;\SharedDesktop.
    /// </summary>
    public static string ProfileRoot(string id)=>
        Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify",StringComparison.Ordinal))
        && Environment.GetCommandLineArgs().Length>2
        ? Path.Combine(Path.GetFullPath(Environment.GetCommandLineArgs()[^1]),"shared-desktop",id)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),id,"SharedDesktop");

    /// <summary>
    /// Must be constructed while the window still has its designed size and view values, because
    /// Capture here fixes the supplied layout used by defaults and restores.
    /// ConditionalWeakTable.Add throws if the same window is registered twice.
    /// </summary>
    public OcrDesktopSettings(Window owner,string product,string root,string extension,Action<string> status,params OcrViewPreference[] views)
    {
        this.owner=owner;this.product=product;this.root=root;this.extension=extension;this.status=status;this.views=views;
        supplied=Capture();current=Defaults();
        // The tick stops the timer first, so a failed save is reported once and not retried until
        // the next change.
        timer.Tick+=(_,_)=>{timer.Stop();try{SaveCurrent();status("Desktop preferences saved automatically");}catch(Exception ex){status($"Desktop preferences could not be saved: {ex.Message}");}};
        owner.SizeChanged+=(_,_)=>Changed();
        // Saves a final time on close only if automatic saving is on and Load has completed.
        owner.Closed+=(_,_)=>{timer.Stop();if(current.Automatic&&initialised)try{SaveCurrent();}catch(Exception ex){status($"Desktop preferences could not be saved: {ex.Message}");}};hosts.Add(owner,this);}
    /// <summary>
    /// Uses a copy of the supplied layout so later edits to the preferences never alter supplied.
    /// Other fields keep whatever the state type initialises them to.
    /// </summary>
    OcrPreferenceState Defaults()=>new(){Workspace=Clone(supplied)};

    /// <summary>
    /// Deep copy by JSON round-trip, so changing the copy never touches the original. Only members
    /// the serializer handles survive the copy.
    /// </summary>
    static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value,Json),Json)!;
    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then moves it over the target with
    /// overwrite. If writing or moving fails, the finally block deletes the temp file and the
    /// target keeps its previous content.
    /// </summary>
    public static void AtomicSave<T>(string path,T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllText(temp,JsonSerializer.Serialize(value,Json));File.Move(temp,path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Checks size before reading: files over 1048576 bytes are rejected. A file whose JSON is null
    /// is reported as empty instead of being returned as null.
    /// </summary>
    static T Read<T>(string path)
    { if(new FileInfo(path).Length>1048576)throw new ArgumentException("Settings/workspace file exceeds 1 MB.");return JsonSerializer.Deserialize<T>(File.ReadAllText(path),Json)??throw new ArgumentException("The file is empty.");}

    /// <summary>
    /// When the window is maximised or minimised, RestoreBounds supplies the normal-state size, so
    /// the saved size is the one the window returns to. ToDictionary throws if two views share a
    /// name.
    /// </summary>
    public OcrWorkspaceState Capture()=>new(){Product=product,Width=owner.WindowState==WindowState.Normal?owner.Width:owner.RestoreBounds.Width,Height=owner.WindowState==WindowState.Normal?owner.Height:owner.RestoreBounds.Height,
        Views=views.ToDictionary(v=>v.Name,v=>v.Read())};
    /// <summary>
    /// Uses Name when Label is empty. Names starting with Column_ or Order_ get a translated
    /// suffix; for example, Name "Column_Page" with an empty label becomes "Column_Page · Column
    /// width".
    /// </summary>
    string ViewLabel(OcrViewPreference view)=>DesktopLanguage.Translate(view.Label.Length>0?view.Label:view.Name)+
        (view.Name.StartsWith("Column_")||view.Name.StartsWith("Order_")
        ?" · "+DesktopLanguage.Translate(view.Name.StartsWith("Column_")?"Column width":"Column position"):"");
    /// <summary>
    /// Requires version 1, the same product, a finite width from 300 to 16000 and a finite height
    /// from 200 to 16000. An empty Views map is filled in place from the live view values before
    /// the other checks run.
    /// </summary>
    public void Validate(OcrWorkspaceState state)
    {
        if(state.Version!=1||state.Product!=product
            ||!double.IsFinite(state.Width)||state.Width<300||state.Width>16000
            ||!double.IsFinite(state.Height)||state.Height<200||state.Height>16000
            ||state.Views==null)throw new ArgumentException("Invalid workspace or different application/version.");
        if(state.Views.Count==0)foreach(var view in views)state.Views[view.Name]=view.Read();
        var orders=state.Views.Where(x=>x.Key.StartsWith("Order_",StringComparison.Ordinal)).Select(x=>x.Value).ToArray();
        // Order_ values must be pairwise distinct; for example, positions 0, 2, 2 are rejected.
        if(orders.Distinct().Count()!=orders.Length)throw new ArgumentException("Column order must contain each position once.");
        // The count check, combined with the per-view lookup below, means the keys must match the
        // configured view names exactly. A value such as 2.5 for a whole-number view with range 1
        // to 5 fails the truncation test.
        if(state.Views.Count!=views.Length)throw new ArgumentException("Workspace contains unsupported view settings.");
        foreach(var view in views)
            if(!state.Views.TryGetValue(view.Name,out var value)||!double.IsFinite(value)
                   ||value<view.Minimum||value>view.Maximum||(view.Whole&&value!=Math.Truncate(value)))
                    throw new ArgumentException(DesktopLanguage.Format(view.Whole
                        ? "{0}: enter a whole number from {1} to {2}."
                        : "{0}: enter a number from {1} to {2}.",
                        ViewLabel(view),view.Minimum,view.Maximum));
    }
    /// <summary>
    /// The startup path must be either empty or fully qualified, which is why workspace paths are
    /// always stored through Path.GetFullPath.
    /// </summary>
    void Validate(OcrPreferenceState state)
    { if(!DesktopLanguage.Codes.Contains(state.Language))throw new ArgumentException("Unsupported preference language.");if(state.Version!=1||state.Workspace==null||state.StartupWorkspace==null||(state.StartupWorkspace.Length>0&&!Path.IsPathFullyQualified(state.StartupWorkspace)))throw new ArgumentException("Invalid desktop preferences.");Validate(state.Workspace);}

    /// <summary>
    /// Validation runs before anything changes, so an invalid state leaves the window untouched.
    /// The language comes from current, not from the workspace.
    /// </summary>
    void Apply(OcrWorkspaceState state)
    {
        Validate(state);DesktopLanguage.Set(current.Language,false);applying=true;
        try{var area=SystemParameters.WorkArea;
            owner.WindowState=WindowState.Normal;
            // Lowering the minimum sizes to the work area keeps Math.Clamp's minimum at or below
            // its maximum, since Clamp throws otherwise. For example, on a 1366×728 work area a
            // saved 1600×900 becomes 1366×728, placed at the area's top-left.
            owner.MinWidth=Math.Min(owner.MinWidth,area.Width);
            owner.MinHeight=Math.Min(owner.MinHeight,area.Height);
            owner.Width=Math.Clamp(state.Width,owner.MinWidth,area.Width);
            owner.Height=Math.Clamp(state.Height,owner.MinHeight,area.Height);
            owner.Left=area.Left+(area.Width-owner.Width)/2;owner.Top=area.Top+(area.Height-owner.Height)/2;
            // Every name is present, because Validate has already matched the keys to the
            // configured views.
            foreach(var view in views)view.Apply(state.Views[view.Name]);
            ApplyHover();}
        finally{applying=false;}
    }
    void ApplyHover()
    {
        void Walk(DependencyObject node)
        {
            // Skips elements already recorded; otherwise a second pass would store false as their
            // original state and hover help could never re-enable them.
            if(node is FrameworkElement element && element.ToolTip is not null
                && suspendedTips.All(t=>!t.Element.TryGetTarget(out var suspended) || suspended!=element))
            {
                suspendedTips.Add((new WeakReference<FrameworkElement>(element),
                    ToolTipService.GetIsEnabled(element)));
                ToolTipService.SetIsEnabled(element,false);
                if(element.ToolTip is ToolTip tip) tip.IsOpen=false;
            }
            // Follows the logical tree only. Tooltips on template parts are still stopped by the
            // static ToolTipOpening handler.
            foreach(var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Walk(child);
        }
        // With hover on, restores each surviving element's recorded state and empties the list.
        // With it off, walks every open window whose owner chain resolves to this instance.
        if(current.Hover)
        {
            foreach(var (reference,enabled) in suspendedTips)
                if(reference.TryGetTarget(out var element)) ToolTipService.SetIsEnabled(element,enabled);
            suspendedTips.Clear();
        }
        else foreach(var host in System.Windows.Application.Current.Windows.OfType<Window>()
                     .Where(w=>TryHost(w,out var settings)
                     && ReferenceEquals(settings,this)))
                 Walk(host);
    }
    /// <summary>
    /// A bad preference file resets current to defaults in memory only; the file on disk is not
    /// rewritten, and the window keeps its constructed layout. A bad startup workspace keeps the
    /// loaded preferences but falls back to the supplied layout.
    /// </summary>
    public void Load()
    {
        try
        {
            if(File.Exists(SettingsPath))
            { var settings=Read<OcrPreferenceState>(SettingsPath);Validate(settings);current=settings; }
            var workspace=current.Workspace;
            if(current.StartupWorkspace.Length>0)
                try{workspace=Read<OcrWorkspaceState>(current.StartupWorkspace);Validate(workspace);activeWorkspace=current.StartupWorkspace;}
                catch(Exception ex)
                {workspace=Clone(supplied);status("Startup workspace unavailable; supplied layout restored. "+ex.Message);}
            Apply(workspace);
        }
        catch(Exception ex)
        { current=Defaults();status("Desktop settings could not be loaded; original file retained. "+ex.Message); }
        finally {initialised=true;}
    }
    /// <summary>
    /// Does nothing before Load, during Apply or with manual saving. Otherwise it restarts the
    /// timer, which gives the debounce.
    /// </summary>
    public void Changed(){if(!initialised||applying||!current.Automatic)return;timer.Stop();timer.Start();}
    /// <summary>
    /// The live layout is captured and validated, and current is replaced only after the write
    /// succeeds.
    /// </summary>
    void SaveCurrent(){var next=Clone(current);next.Workspace=Capture();Validate(next);AtomicSave(SettingsPath,next);current=next;}
    public void SaveWorkspace(string path){var state=Capture();Validate(state);AtomicSave(path,state);activeWorkspace=Path.GetFullPath(path);status("Workspace saved: "+activeWorkspace);}
    /// <summary>
    /// Changed schedules an automatic preference save of the opened layout; the workspace file
    /// itself is not rewritten.
    /// </summary>
    public void OpenWorkspace(string path){var state=Read<OcrWorkspaceState>(path);Validate(state);Apply(state);activeWorkspace=Path.GetFullPath(path);Changed();status("Workspace opened: "+activeWorkspace+". Document content unchanged.");}
    /// <summary>
    /// Re-reads and validates the active file, so a workspace that was deleted or has become
    /// invalid cannot become the startup default.
    /// </summary>
    public void SetDefaultWorkspace(){if(activeWorkspace.Length==0)throw new ArgumentException("Save or open a named workspace first.");Validate(Read<OcrWorkspaceState>(activeWorkspace));var c=Clone(current);c.StartupWorkspace=activeWorkspace;AtomicSave(SettingsPath,c);current=c;status("Startup workspace: "+activeWorkspace);}
    /// <summary>
    /// Clears the startup path and stores the supplied layout before applying it.
    /// </summary>
    public void RestoreDefaultWorkspace(){var c=Clone(current);c.StartupWorkspace="";c.Workspace=Clone(supplied);AtomicSave(SettingsPath,c);current=c;activeWorkspace="";Apply(supplied);status("Supplied desktop layout restored");}
    /// <summary>
    /// The backup holds the current preferences plus the live layout. It is written before the
    /// preference file, so a failed backup leaves the settings untouched. The file name uses the
    /// UTC time in yyyyMMdd-HHmmss-fffffff form.
    /// </summary>
    public string Reset()
    {
        var backup=Clone(current);backup.Workspace=Capture();Validate(backup);
        var path=Path.Combine(root,"SettingsBackups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".desktopsettings");
        // Stopping the timer drops any automatic save scheduled before the reset. The backup path
        // is returned, and Verify re-imports it.
        AtomicSave(path,backup);var next=Defaults();AtomicSave(SettingsPath,next);timer.Stop();current=next;activeWorkspace="";Apply(supplied);status("Desktop settings restored. Backup: "+path);return path;
    }
    /// <summary>
    /// Replaces the preference file and applies its workspace at once, with the language taken from
    /// the imported state through current. Its startup workspace is only read by the next Load.
    /// </summary>
    public void ImportSettings(string path)
    {
        var candidate=Read<OcrPreferenceState>(path);Validate(candidate);AtomicSave(SettingsPath,candidate);current=candidate;Apply(candidate.Workspace);status("Desktop settings restored; startup workspace applies on next launch.");
    }



    public Button SettingsButton()
    {
        var button=new Button{Content="Desktop settings…",ToolTip="Choose automatic preference saving, hover help, named workspace files, startup layout and a restorable desktop settings reset."};
        button.Click+=(_,_)=>Show();return button;
    }
    /// <summary>
    /// Builds a modal dialog owned by the main window, so hover handling and TryHost cover it. In
    /// manual mode, edits stay in the controls until Commit.
    /// </summary>
    public void Show(Action<Window>? inspect=null)
    {
        var window=new Window{Owner=owner,Title=product+" · Desktop settings",Background=Brushes.White,Foreground=Brushes.Black,UseLayoutRounding=true,MinWidth=420,MinHeight=320,Width=640,Height=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var panel=new StackPanel{Margin=new Thickness(24)};
        window.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        void Caption(string message,double size=13)=>panel.Children.Add(new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,FontSize=size,Margin=new Thickness(0,4,0,10)});
        // Exceptions from a button's action are shown in a message box, so failed commits or saves
        // leave the dialog open.
        void Action(string caption,Action action)
        {
            var b=new Button{Content=caption,Margin=new Thickness(0,3,0,3),Padding=new Thickness(8)};
            b.Click+=(_,_)=>{try{action();}catch(Exception ex){LocalizedDialogs.Show(window,ex.Message,product,MessageBoxButton.OK,MessageBoxImage.None);}};panel.Children.Add(b);
        }
        Caption("Desktop settings",22);
        Caption("These controls save desktop view preferences. Documents, recovery, history, credentials and trial/licence state are separate. Named workspace files change only when you choose Save workspace.");
        var automatic=new CheckBox{Content="Automatically save settings and preferences",IsChecked=current.Automatic,Margin=new Thickness(0,8,0,8)};
        var hover=new CheckBox{Content="Hover help",IsChecked=current.Hover,Margin=new Thickness(0,8,0,8)};
        panel.Children.Add(automatic);panel.Children.Add(hover);
        // Shows field errors from automatic commits; this text is never cleared by the manual-mode
        // buttons.
        var draftStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};
        panel.Children.Add(draftStatus);
        var viewFields=new Dictionary<string,TextBox>();
        foreach(var view in views)
        {
            Caption($"{ViewLabel(view)} · {view.Minimum}–{view.Maximum}");
            // Values are shown and parsed with the current culture, so a decimal comma round-trips
            // in cultures that use one.
            var field=new TextBox{Text=view.Read().ToString(CultureInfo.CurrentCulture),Margin=new Thickness(0,0,0,6),
                ToolTip=DesktopLanguage.Format("{0}: range {1} to {2}. Changes the view only.",ViewLabel(view),view.Minimum,view.Maximum)};
            field.LostKeyboardFocus+=(_,_)=>
            {if(current.Automatic)try{Commit();draftStatus.Text="";}catch(Exception ex){draftStatus.Text="Not saved: "+ex.Message;}};
            viewFields[view.Name]=field;
            panel.Children.Add(field);
        }
        Caption("With automatic saving off, Apply / Save commits this draft and Cancel discards it. With it on, accepted choices save immediately; closing does not undo already saved changes. Window/view changes save after a short pause.");
        // Starts from current, takes both checkbox values and the live layout, then overwrites
        // each view from its text box. It validates before writing, and applies only after a
        // successful save.
        void Commit()
        {
            var newState=Clone(current);
            newState.Automatic=automatic.IsChecked==true;
            newState.Hover=hover.IsChecked==true;
            newState.Workspace=Capture();
            foreach(var field in viewFields)
                if(!double.TryParse(field.Value.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var value))
                    throw new ArgumentException(DesktopLanguage.Format("{0}: enter a number from {1} to {2}.",
                        ViewLabel(views.First(v=>v.Name==field.Key)),
                        views.First(v=>v.Name==field.Key).Minimum,
                        views.First(v=>v.Name==field.Key).Maximum));
                else newState.Workspace.Views[field.Key]=value;
            // ApplyHover runs here, so a hover change takes effect here.
            Validate(newState);AtomicSave(SettingsPath,newState);current=newState;applying=true;try{foreach(var view in views)view.Apply(newState.Workspace.Views[view.Name]);ApplyHover();}finally{applying=false;}status("Desktop preferences saved");}
        // Saves the automatic flag alone first. Turning it on then commits the whole draft;
        // turning it off cancels a pending save. On failure the box is reset to the stored flag.
        automatic.Click+=(_,_)=>{try{var next=Clone(current);next.Automatic=automatic.IsChecked==true;AtomicSave(SettingsPath,next);current=next;if(next.Automatic)Commit();else timer.Stop();}
            catch(Exception ex){automatic.IsChecked=current.Automatic;LocalizedDialogs.Show(window,ex.Message,product,MessageBoxButton.OK,MessageBoxImage.None);}};
        // With manual saving, a hover click only changes the draft until Apply / Save.
        hover.Click+=(_,_)=>{if(current.Automatic)try{Commit();}catch(Exception ex){LocalizedDialogs.Show(window,ex.Message,product,MessageBoxButton.OK,MessageBoxImage.None);}};
        // Cancel writes nothing, so in manual mode the draft is simply dropped.
        Action("Apply / Save settings",() =>{Commit();window.Close();});Action("Cancel / Close",window.Close);
        // This caption is built once, when the dialog opens.
        Caption("Workspace: "+(activeWorkspace.Length==0?"Supplied / session layout":activeWorkspace)+(activeWorkspace.Length>0&&activeWorkspace==current.StartupWorkspace?" · startup default":""));
        // Save workspace reuses the active path and only asks for a file when none is active or
        // when Save As was chosen.
        void SaveAs(bool choose)
        {var path=activeWorkspace;if(choose||path.Length==0){var d=new SaveFileDialog{Filter=product+" workspace|*"+extension,FileName="My workspace"+extension};if(d.ShowDialog(window)!=true)return;path=d.FileName;}SaveWorkspace(path);}
        Action("Save workspace",()=>SaveAs(false));Action("Save workspace as…",()=>SaveAs(true));
        Action("Open workspace…",()=>{var d=new OpenFileDialog{Filter=product+" workspace|*"+extension};if(d.ShowDialog(window)==true)OpenWorkspace(d.FileName);});
        Action("Set as default workspace",SetDefaultWorkspace);Action("Restore supplied default workspace",RestoreDefaultWorkspace);
        // The export clears the startup path and captures the live layout; the running preferences
        // are not changed.
        Action("Export desktop settings…",()=>{var d=new SaveFileDialog{Filter="Desktop settings|*.desktopsettings",FileName="My desktop"+".desktopsettings"};if(d.ShowDialog(window)==true){var state=Clone(current);state.StartupWorkspace="";state.Workspace=Capture();AtomicSave(d.FileName,state);}});
        // The file is validated before the confirmation prompt, so an invalid file is reported
        // without asking.
        Action("Import / restore desktop settings…",()=>{var d=new OpenFileDialog{Filter="Desktop settings|*.desktopsettings"};if(d.ShowDialog(window)!=true)return;var state=Read<OcrPreferenceState>(d.FileName);Validate(state);if(LocalizedDialogs.Show(window,
            "Apply these desktop settings? Documents and registration are unchanged.",
            product,MessageBoxButton.YesNo,MessageBoxImage.None)==MessageBoxResult.Yes){ImportSettings(d.FileName);window.Close();}});
        Action("Restore factory desktop settings…",()=>{if(LocalizedDialogs.Show(window,
            "Reset desktop window/view preferences, hover help, startup workspace and automatic saving? A restorable backup is kept. This also restores English. Documents, history, credentials and trial/licence state are preserved.",
            product,MessageBoxButton.YesNo,MessageBoxImage.None)==MessageBoxResult.Yes){Reset();window.Close();}});
        Caption("Choose Language from the main menu. User-authored records are never translated.");
        Exception? inspectionError=null;
        // The inspection runs at ApplicationIdle after Loaded, so layout has finished. The dialog
        // always closes afterwards, and any exception from the inspection is rethrown once
        // ShowDialog returns.
        if(inspect is not null) window.Loaded+=(_,_)=>window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>
        {try{inspect(window);}catch(Exception ex){inspectionError=ex;}finally{window.Close();}}));
        window.ShowDialog();if(inspectionError is not null) throw inspectionError;
    }

    /// <summary>
    /// A scripted self-check that throws on the first failed expectation.
    /// </summary>
    public void Verify(string folder)
    {
        var settingsRoot=Path.GetFullPath(root);
        var isolated=Path.GetFullPath(folder);
        // The root must lie strictly inside the folder. The separator prevents a root such as
        // C:\tx\... from matching a folder C:\t.
        if(!settingsRoot.StartsWith(isolated+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Verification must use an isolated settings folder.");
        Directory.CreateDirectory(folder);Load();
        var namedPath=Path.Combine(folder,"test"+extension);SaveWorkspace(namedPath);
        string namedBefore=File.ReadAllText(namedPath);OpenWorkspace(namedPath);SetDefaultWorkspace();
        // German is set in memory without saving, so the backup made by Reset records it.
        current.Language="de";DesktopLanguage.Set("de",false);
        string backup=Reset();
        if(DesktopLanguage.Language!="en")throw new Exception("Factory reset did not restore language");
        // Reset must leave the named workspace file byte-for-byte unchanged.
        if(!File.Exists(namedPath)||File.ReadAllText(namedPath)!=namedBefore||current.Automatic||current.StartupWorkspace.Length>0)throw new Exception("Factory reset scope/defaults failed");
        // Re-importing the backup must bring back the German language and the startup path set
        // earlier.
        ImportSettings(backup);
        if(DesktopLanguage.Language!="de")throw new Exception("Language backup restoration failed");
        if(current.StartupWorkspace!=Path.GetFullPath(namedPath))throw new Exception("Backup restoration failed");
        // A copy of the supplied layout with version 999 must be refused by OpenWorkspace.
        var invalid=Clone(supplied);invalid.Version=999;var invalidPath=Path.Combine(folder,"invalid"+extension);AtomicSave(invalidPath,invalid);
        bool rejected=false;try{OpenWorkspace(invalidPath);}catch(ArgumentException){rejected=true;}
        if(!rejected)throw new Exception("Unsupported workspace accepted");
        // Checks both branches of Changed: no scheduling with manual saving, and scheduling once
        // automatic saving is on.
        current.Automatic=false;timer.Stop();Changed();if(timer.IsEnabled)throw new Exception("Saving scheduled with automatic mode off");
        current.Automatic=true;Changed();if(!timer.IsEnabled)throw new Exception("Automatic change not scheduled");
        timer.Stop();SaveCurrent();if(!Read<OcrPreferenceState>(SettingsPath).Automatic)throw new Exception("Automatic mode not persisted");
        // Failed-write path: preserve prior file and leave no committed invalid file.
        var before=File.ReadAllText(SettingsPath);var block=SettingsPath+".verify";File.Move(SettingsPath,block);Directory.CreateDirectory(SettingsPath);
        bool blocked=false;try{SaveCurrent();}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){blocked=true;}
        finally{Directory.Delete(SettingsPath);File.Move(block,SettingsPath);}
        // The write must have failed, and the restored file must equal the earlier content.
        if(!blocked||File.ReadAllText(SettingsPath)!=before)throw new Exception("Failed write lost prior settings");

        // Global hover path: add a control after Attach and raise the real
        // tooltip routed event, not only a startup tooltip registration.
        if(owner.Content is Panel panel)
        {
            current.Hover=false;ApplyHover();
            // The button is collapsed, so it never shows, yet it belongs to the hosted window, so
            // raising the event on it reaches the static class handler.
            var button=new Button{ToolTip="Dynamic tooltip",Visibility=Visibility.Collapsed};
            panel.Children.Add(button);
            try
            {
                // ToolTipEventArgs has no public constructor, so the arguments are built through
                // its non-public one with the argument true.
                ToolTipEventArgs Tip()=>(ToolTipEventArgs)System.Activator.CreateInstance(typeof(ToolTipEventArgs),
                    System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic,null,[true],null)!;
                var disabled=Tip();button.RaiseEvent(disabled);
                if(!disabled.Handled) throw new Exception("Direct tooltip event bypassed global hover switch");
                current.Hover=true;ApplyHover();
                var enabled=Tip();button.RaiseEvent(enabled);
                if(enabled.Handled) throw new Exception("Hover did not re-enable");
            }
            finally{panel.Children.Remove(button);}
        }
        else throw new Exception("Verification needs a panel root");

        // Dialog rectangle/cover/uncover/scroll under the application's software renderer.
        current.Language="en";DesktopLanguage.Set("en",false);current.Automatic=false;timer.Stop();
        Show(dialog=>
        {
            if(RenderOptions.ProcessRenderMode!=System.Windows.Interop.RenderMode.SoftwareOnly) throw new Exception("Application software rendering not enabled");
            dialog.Width=1000;dialog.Height=850; // larger resize
            dialog.UpdateLayout();
            var cover=new Window{Owner=dialog,Width=450,Height=300,Content=new TextBlock{Text="Rendering verification cover"}};
            cover.Show();cover.Close(); // cover then uncover/remove
            dialog.Width=760;dialog.Height=700;dialog.UpdateLayout();
            // Finds the dialog's scroll viewer whose content is the settings panel.
            var scroller=DepthFirst(dialog).OfType<ScrollViewer>().First(x=>x.Content is Panel);
            var p=(Panel)scroller.Content!;
            // At least three non-empty text blocks and five buttons must have a laid-out height
            // after the resize and cover.
            if(p.Children.OfType<TextBlock>().Count(t=>!string.IsNullOrWhiteSpace(t.Text)&&t.ActualHeight>0)<3
               || p.Children.OfType<Button>().Count(b=>b.ActualHeight>0)<5)
                throw new Exception("Settings labels/buttons missing after resize and cover");
            scroller.ScrollToEnd();dialog.UpdateLayout();scroller.ScrollToHome();dialog.UpdateLayout();
            // Renders the dialog at 96 DPI at its laid-out size and saves it as a PNG in the
            // folder.
            var rendered=new RenderTargetBitmap((int)dialog.ActualWidth,(int)dialog.ActualHeight,96,96,PixelFormats.Pbgra32);
            rendered.Render(dialog);
            var encoded=new PngBitmapEncoder();encoded.Frames.Add(BitmapFrame.Create(rendered));
            using(var stream=File.Create(Path.Combine(folder,"desktop-settings-dialog.png")))encoded.Save(stream);
        });
        // This report is written only when every earlier check has passed, since each failure
        // throws first.
        File.WriteAllText(Path.Combine(folder,"desktop-settings-checks.txt"),
            "PASS named workspace save/open/default\nPASS reset preserves named files\nPASS backup restores settings\nPASS factory reset and backup include language\nPASS invalid version rejected\nPASS automatic mode on/off\nPASS automatic mode persistence\nPASS failed write preserves prior settings\nPASS global hover handles direct events on new controls\nPASS settings dialog software rendering, resize, cover/uncover, labels/buttons, scroll and close\n");
    }
    /// <summary>
    /// Lists the visual tree in pre-order: first the node, then each child's subtree in index
    /// order.
    /// </summary>
    internal static IEnumerable<DependencyObject> DepthFirst(DependencyObject node)
    { yield return node;for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in DepthFirst(VisualTreeHelper.GetChild(node,i)))yield return child; }
}
