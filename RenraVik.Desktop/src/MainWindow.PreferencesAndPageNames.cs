/*
 * Handles the workspace-settings side of the main window. Preferences are checked and normalised
 * by ValidatePreferences, written atomically by WritePreferences, and then applied to the live
 * window by AcceptPreferences and ApplyPersonalisation. The favourites list is held in a shared
 * collection: ToggleFavourite, RenderFavourites and ToolShortcut all read it and redraw it after
 * every change. Page naming starts from a context menu or a custom-name dialog and goes through
 * NamePagesAsync into ApplyPageNameAsync, which records an undoable navigation edit. PageTitle
 * caches the names it reads, keyed by the source's hash.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Throws LayoutException at the first rule that fails, otherwise returns a normalised copy.
    /// When requireOutputFolder is false, a saved folder only has to be absolute, not existing.
    /// </summary>
    internal static Preferences ValidatePreferences(Preferences p,bool requireOutputFolder=true)
    {
        // Null is rejected, but an empty string passes without the absolute-path check.
        if(p.StartupWorkspace is null || (p.StartupWorkspace.Length>0&&!Path.IsPathFullyQualified(p.StartupWorkspace)))throw new LayoutException("Choose an absolute startup workspace path.");
        if(p.StartupLayout is not null)Imposer.ValidateSettings(p.StartupLayout);
        var c=p.Checks;
        // A null check profile is skipped entirely. Each selected group must appear in
        // PrintInspection.Groups.
        if(c is not null&&(!double.IsFinite(c.Bleed)||c.Bleed<0||c.Bleed>10||c.ExpectedPages<0||c.ExpectedPages>2000||!double.IsFinite(c.MinimumDpi)||c.MinimumDpi<36||c.MinimumDpi>2400||!double.IsFinite(c.MinimumLinePt)||c.MinimumLinePt<0||c.MinimumLinePt>10||(c.Selected is {}v&&v.Any(g=>!PrintInspection.Groups.Contains(g)))))throw new LayoutException("The saved check profile contains an unsupported group or threshold.");
        if(p.Level<0||p.Level>2||p.StartupView<0||p.StartupView>1||p.StartupTab is not("Layout" or "Toolbox" or "Favourites" or "Monitor"))throw new LayoutException("Choose a valid workspace and startup view.");
        // NumberStep is compared exactly against the three constants, so a value like 0.1000001 is
        // rejected.
        if(p.NumberStep is not (1 or .1 or .01)||p.ProofDpi<48||p.ProofDpi>96||!double.IsFinite(p.ProofDensity)||p.ProofDensity<15||p.ProofDensity>65)throw new LayoutException("Check the numeric step and proof defaults.");
        if(!double.IsFinite(p.PagePanelWidth)||p.PagePanelWidth<190||p.PagePanelWidth>360||!double.IsFinite(p.InspectorWidth)||p.InspectorWidth<260||p.InspectorWidth>480||!double.IsFinite(p.ThumbnailHeight)||p.ThumbnailHeight<60||p.ThumbnailHeight>180)throw new LayoutException("Page panel: 190–360; right panel: 260–480; thumbnails: 60–180 pixels.");
        if(p.RecoverySeconds is <15 or >600)throw new LayoutException("Recovery interval must be 15–600 seconds.");
        // When PageNames is null, the defaults are substituted and then validated like
        // user-entered names.
        var requestedNames=p.PageNames ?? DefaultPageNames();
        if(requestedNames.Length>200||requestedNames.Any(n=>n is null||string.IsNullOrWhiteSpace(n.Name)||n.Name.Length>100||n.Name.Any(char.IsControl)||n.Group is null||n.Group.Length>40||n.Group.Any(char.IsControl)))throw new LayoutException("Use up to 200 page names, each 1–100 printable characters; groups allow 40 characters.");
        // Trimming runs after validation, so whitespace-only names have already been rejected. The
        // 40-character group limit is measured before trimming.
        var names=requestedNames.Select(n=>n with{Name=n.Name.Trim(),Group=n.Group.Trim()}).ToArray();
        // Duplicates are found after trimming and ignoring case, so " Cover" and "cover" collide.
        if(names.Select(n=>n.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length)throw new LayoutException("Each page-name preset must have a different name.");
        var folder=(p.OutputFolder ?? "").Trim();var suffix=(p.PrintFileSuffix ?? "").Trim();
        if(folder.Length>0&&(!Path.IsPathFullyQualified(folder)||(requireOutputFolder&&!Directory.Exists(folder))))throw new LayoutException("Choose an existing absolute output folder, or leave it blank.");
        if(suffix.Length>60||suffix.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new LayoutException("Output suffix must be at most 60 characters without filename separators or invalid characters.");
        // Favourites keep only ids found in ToolCatalog.All. Distinct keeps the first occurrence,
        // so the user's order survives. Folder and suffix are stored trimmed.
        return p with{Shortcuts=KeyboardTasks.Validate(p.Shortcuts),PageNames=names,Favourites=(p.Favourites??[]).Where(id=>ToolCatalog.All.Any(t=>t.Id==id)).Distinct().ToArray(),OutputFolder=folder,PrintFileSuffix=suffix};
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside the target and then moves it over the target. A
    /// failed write therefore leaves the old file in place, and the finally block removes any
    /// leftover temp file.
    /// </summary>
    internal static void WritePreferences(string path, Preferences prefs)
    {
        // GetFullPath gives even a bare filename a directory, so GetDirectoryName does not return
        // an empty value here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllText(temp,JsonSerializer.Serialize(prefs,Pretty));File.Move(temp,path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Falls back to an empty string when the saved folder has been removed since it was validated.
    /// </summary>
    internal string PreferredOutputFolder=>Directory.Exists(programPreferences.OutputFolder)?programPreferences.OutputFolder:"";
    internal string PrintFileSuffix=>programPreferences.PrintFileSuffix;
    /// <summary>
    /// Builds the favourites tab once. The favouriteSearch and favouriteTools fields are reused by
    /// every later render.
    /// </summary>
    private void InitializePersonalisation()
    {
        var panel=new DockPanel{Margin=new(10)};favouritesTab.Content=panel;
        var head=new StackPanel{};DockPanel.SetDock(head,Dock.Top);panel.Children.Add(head);
        head.Children.Add(new TextBlock{Text="YOUR FAVOURITES",FontWeight=FontWeights.SemiBold,Margin=new(0,3,0,8)});
        head.Children.Add(favouriteSearch);favouriteSearch.TextChanged+=(_,_)=>RenderFavourites();
        var manage=new Button{Content="Manage & reorder…"};manage.Click+=(_,_)=>ShowSettings("Favourites");head.Children.Add(manage);
        panel.Children.Add(new ScrollViewer{Content=favouriteTools,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        InspectorTabs.Items.Add(favouritesTab);
    }
    private void ApplyPersonalisation(bool startup=false)
    {
        var p=programPreferences;
        // Hiding the page panel collapses the sidebar and also sets its column width to 0.
        SourceColumn.Width=new(p.ShowPagePanel?p.PagePanelWidth:0);SourceSidebar.Visibility=p.ShowPagePanel?Visibility.Visible:Visibility.Collapsed;
        InspectorColumn.Width=new(p.InspectorWidth);
        foreach(var item in PageList.Items.OfType<PageItem>())item.ThumbnailHeight=p.ThumbnailHeight;
        draftTimer.Interval=TimeSpan.FromSeconds(p.RecoverySeconds);
        // Startup choices apply only when startup is true. In the Office context, the preview
        // selector is forced to index 1 whatever the preference says.
        if(startup){PreviewViewInput.SelectedIndex=ProductContext.IsOffice?1:p.StartupView;
            // "Favourites" maps directly to favouritesTab, other names are matched by header text,
            // and an unknown name falls back to the first tab.
            InspectorTabs.SelectedItem=p.StartupTab=="Favourites"?favouritesTab:InspectorTabs.Items.OfType<TabItem>().FirstOrDefault(t=>t.Header?.ToString()==p.StartupTab)??InspectorTabs.Items[0];}
        // Under Office, a collapsed selected tab would leave nothing visible, so selection moves
        // to index 1.
        if(ProductContext.IsOffice&&InspectorTabs.SelectedItem is TabItem{Visibility:Visibility.Collapsed})InspectorTabs.SelectedIndex=1;
        RenderQuickTools();RenderFavourites();
    }
    private void ToggleFavourite(string id)
    {
        // Toggles membership, then redraws both tool lists so every star matches before the
        // preferences are saved.
        if(favourites.Contains(id))favourites.Remove(id);else favourites.Add(id);
        RenderQuickTools();RenderFavourites();SavePreferences(false);
    }
    /// <summary>
    /// Filters favourites by a case-insensitive substring search over title plus summary. An empty
    /// query matches every tool.
    /// </summary>
    private void RenderFavourites()
    {
        favouriteTools.Children.Clear();
        var query=favouriteSearch.Text.Trim();
        foreach(var id in favourites){
            // Ids not found in ToolCatalog.Available are skipped here but stay stored in
            // favourites.
            var spec=ToolCatalog.Available.FirstOrDefault(t=>t.Id==id);
            if(spec is null||!(spec.Title+" "+spec.Summary).Contains(query,StringComparison.OrdinalIgnoreCase))continue;
            favouriteTools.Children.Add(ToolShortcut(spec));
        }
        // The message distinguishes an empty favourites list from a search that matched nothing.
        if(favouriteTools.Children.Count==0)favouriteTools.Children.Add(new TextBlock{Text=favourites.Count==0?"Star tools in the Toolbox to keep them here. Use Manage & reorder to arrange your list.":"No favourites match this search.",TextWrapping=TextWrapping.Wrap,Margin=new(4,14,4,4)});
    }
    private FrameworkElement ToolShortcut(ToolSpec spec)
    {
        // The star glyph and its tooltip show the state at render time. ToggleFavourite redraws
        // afterwards, so they stay current.
        var panel=new DockPanel();var star=new Button{Content=favourites.Contains(spec.Id)?"★":"☆",ToolTip=favourites.Contains(spec.Id)?"Remove from favourites":"Add to favourites",Padding=new(6),MinWidth=30};
        DockPanel.SetDock(star,Dock.Right);panel.Children.Add(star);star.Click+=(_,_)=>ToggleFavourite(spec.Id);
        var button=new Button{Content=new TextBlock{Text=spec.Title,TextWrapping=TextWrapping.Wrap},HorizontalContentAlignment=HorizontalAlignment.Left,ToolTip=spec.Summary};
        button.Click+=(_,_)=>LaunchTool(spec);panel.Children.Add(button);
        // Menu items are rebuilt each time the menu opens, so the label reflects current
        // membership.
        var menu=new ContextMenu();menu.Opened+=(_,_)=>{menu.Items.Clear();MouseMenus.Action(menu,favourites.Contains(spec.Id)?"Remove from favourites":"Add to favourites",()=>ToggleFavourite(spec.Id));};
        button.ContextMenu=menu;
        return panel;
    }
    private void ShowSettings(string category="Workspace")
    {
        // Passes the live hints setting, favourites and numeric step rather than the last saved
        // values, so the dialog opens on what the user currently sees.
        var dialog=new PersonalisationWindow(this,programPreferences with{Hints=HintsInput.IsChecked==true,Favourites=[.. favourites],NumberStep=NumericInput.Step},category);
        dialog.ShowDialog();
    }
    internal LayoutSettings CaptureStartupLayout()=>ReadSettings();
    internal PrintCheckOptions CaptureCheckDefaults()=>ReadCheckOptions();
    internal void AcceptPreferences(Preferences preferences)
    {
        var valid=ValidatePreferences(preferences,true);
        // Any argument starting with "--verify-" skips the disk write, but the preferences are
        // still applied in memory.
        var verifying=Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify-"));
        if(!verifying)WritePreferences(preferencesPath,valid);
        programPreferences=valid;favourites.Clear();favourites.AddRange(valid.Favourites??[]);NumericInput.Step=valid.NumberStep;
        // workshopReady is cleared while the hints checkbox is set and then restored, so code that
        // tests it sees false during that change.
        var previousHintsGuard=workshopReady;workshopReady=false;HintsInput.IsChecked=valid.Hints;workshopReady=previousHintsGuard;
        ToolTipService.SetIsEnabled(this,valid.Hints);ApplyHints(this);ApplyPersonalisation();StatusText.Text="Preferences saved. Workspace appearance applied; job and output defaults apply to future sessions/exports.";
    }
    /// <summary>
    /// Names are cached against the source's Sha256 and re-read only when the hash changes. A
    /// failed read caches an empty array until then.
    /// </summary>
    private string PageTitle(PdfJob source,int page)
    {
        if(namedSourceHash!=source.Sha256){
            try{namedPages=PageNames.Read(source);}catch(LayoutException){namedPages=[];}
            namedSourceHash=source.Sha256;
        }
        var name=page<(namedPages?.Length??0)?namedPages![page]:"";
        // For example, index 1 named "2" gives "Page 2", and index 0 named "Cover" gives "1 ·
        // Cover".
        return string.IsNullOrEmpty(name)||name==(page+1).ToString()?$"Page {page+1}":$"{page+1} · {name}";
    }
    private async Task NamePagesAsync(string name)
    {
        // pageEditBusy is set before the await and cleared in finally. Failures are reported
        // through Error rather than rethrown.
        if(!CanPageEdit)return;pageEditBusy=true;
        try{await ApplyPageNameAsync(name);}catch(Exception ex){Error(ex.Message);}
        finally{pageEditBusy=false;}
    }
    internal async Task ApplyPageNameAsync(string name)
    {
        // Length is checked before trimming. An empty name is allowed and clears the selected
        // pages' names.
        if(name.Length>100||name.Any(char.IsControl))throw new LayoutException("A page name allows up to 100 printable characters.");
        var source=RequireJob();var selected=SelectedSourcePages();
        if(selected.Length==0)throw new LayoutException("Select source pages first.");
        // Every selected page gets the same trimmed name; other pages keep their existing names.
        var names=PageNames.Read(source);foreach(var p in selected)names[p]=name.Trim();
        var changes=new NavigationChanges(null,names);
        // The document edit runs off the UI thread.
        var edited=await Task.Run(()=>DocumentNavigation.Apply(source,changes));
        // The undo label uses the name as entered. The changes are serialised into the recorded
        // ToolRequest.
        await AcceptReviewedDocumentAsync(source,edited,name.Length==0?"Clear page name":"Name page · "+name,[new ToolRequest("navigation","all",0,0,0,0,JsonSerializer.Serialize(changes))]);
        // Restores the same page selection by index after the edited document is accepted.
        PageList.UnselectAll();foreach(var p in selected)PageList.SelectedItems.Add(PageList.Items[p]);
        if(SourceView)await ShowSourceAsync();
        StatusText.Text="Page names updated · Undo is available. Artwork is unchanged.";
    }
    internal void AddPageNameMenu(ItemsControl menu,bool enabled)
    {
        var named=MouseMenus.Group(menu,"Name selected source page(s)");named.IsEnabled=enabled;
        // Disabled presets are left out. Presets with an empty group go directly under the main
        // item, and the others go under a submenu per group.
        foreach(var group in (programPreferences.PageNames??DefaultPageNames()).Where(p=>p.Enabled).GroupBy(p=>p.Group)){
            var target=string.IsNullOrEmpty(group.Key)?named:MouseMenus.Group(named,group.Key);
            foreach(var preset in group)MouseMenus.Action(target,preset.Name,()=>NamePagesAsync(preset.Name));
        }
        named.Items.Add(new Separator());
        MouseMenus.Action(named,"Custom name…",ShowCustomPageName);
        MouseMenus.Action(named,"Clear name",()=>NamePagesAsync(""));
        MouseMenus.Action(named,"Manage names in Settings…",()=>ShowSettings("Page names"));
    }
    private void ShowCustomPageName()
    {
        var dialog=new Window{Owner=this,Title="Name selected source pages",Width=460,Height=235,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var panel=new StackPanel{Margin=new(20)};dialog.Content=panel;
        panel.Children.Add(new TextBlock{Text="Apply a name to the selected source pages. It will not be printed on the artwork.",TextWrapping=TextWrapping.Wrap});
        var name=new TextBox{MaxLength=100,Margin=new(0,12,0,12)};
        // Prefills the text box only when exactly one page is selected. A read failure leaves it
        // blank.
        var pages=SelectedSourcePages();try{if(pages.Length==1)name.Text=PageNames.Read(RequireJob())[pages[0]];}catch(LayoutException){}
        panel.Children.Add(name);
        var actions=new WrapPanel();panel.Children.Add(actions);
        var apply=new Button{Content="Apply name",IsDefault=true};actions.Children.Add(apply);
        var cancel=new Button{Content="Cancel",IsCancel=true};actions.Children.Add(cancel);
        apply.Click+=(_,_)=>{dialog.DialogResult=true;};
        // Only Apply sets DialogResult to true, so Cancel or closing the dialog changes nothing.
        // NamePagesAsync reports its own errors.
        name.Focus();if(dialog.ShowDialog()==true)NamePagesAsync(name.Text);
    }
}
