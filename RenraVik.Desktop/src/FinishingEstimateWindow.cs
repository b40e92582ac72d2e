/*
 * Estimates finishing time for the current job and offers the result for review. Rates typed into
 * generated fields are read into a rate profile and combined with a snapshot from the capture
 * delegate. The estimate is computed off the UI thread and shown as counts, per-operation rows and
 * findings. Any input edit bumps a generation counter and drops the proposal and its
 * acknowledgment, so a calculation that finishes after an edit is discarded. Applying a proposal
 * or saving a report first recomputes from a fresh snapshot and compares basis fingerprints;
 * applying also needs the acknowledgment box. Named profiles live in the host's production store,
 * capped at 200, and closing during a calculation waits until it finishes.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.Json; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using RenraVik.Core; using RenraVik.Pdf; namespace RenraVik.App { internal sealed class FinishingEstimateWindow : Window { readonly MainWindow host;readonly Func<FinishingEstimateCapture> capture;readonly Action<FinishingTimeEstimate> apply;readonly Dictionary<string,TextBox> fields=new();readonly Dictionary<string,CheckBox> enabled=new();readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,5)},counts=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12),FontSize=15};readonly TextBox explanation=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=160,Padding=new Thickness(9)};readonly CheckBox waste=new(){Content="Finish waste as complete extra runs",Margin=new Thickness(0,8,0,5)},acknowledged=new(){Content="I reviewed quantities, machine rates, time replacements and unresolved work",Margin=new Thickness(0,7,0,7)};readonly DataGrid rows=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,MaxHeight=290};readonly ComboBox profiles=new(){DisplayMemberPath="Name"};readonly Button calculate=new(){Content="Calculate / refresh proposal",MinHeight=34},saveReport=new(){Content="Save estimate report…",MinHeight=34,Margin=new Thickness(8,0,0,0),IsEnabled=false};readonly TaskCompletionSource ready=new(TaskCreationOptions.RunContinuationsAsynchronously);bool loading,closing,closedApproved,setting;long inputGeneration;FinishingEstimateCapture? reviewedCapture;
 /// <summary>
 /// Ready completes once the first load and calculation finish, whether or not they succeed, or
 /// when the window closes before that. Callers can await it without hanging.
 /// </summary>
 internal Task Ready=>ready.Task;internal FinishingTimeEstimate? Estimate{get;private set;}internal string Status=>status.Text;internal string Explanation=>explanation.Text;internal string CountsText=>counts.Text;internal Button ApplyButton{get;}
 /// <summary>
 /// The apply delegate receives the reviewed estimate only through ApplyReviewed, after the
 /// proposal has been checked again against current inputs.
 /// </summary>
 internal FinishingEstimateWindow(MainWindow host,Window owner,Func<FinishingEstimateCapture> capture,Action<FinishingTimeEstimate> apply){this.host=host;this.capture=capture;this.apply=apply;ApplyButton=new Button{Content="Apply reviewed finishing times",MinHeight=34,IsEnabled=false,Margin=new Thickness(8,0,0,0)};Owner=owner;Title="Finishing time estimate · entered machine rates";Width=1290;Height=880;MinWidth=1020;MinHeight=690;Background=System.Windows.Media.Brushes.White;WindowStartupLocation=WindowStartupLocation.CenterOwner;
 var page=new DockPanel{Margin=new Thickness(18),Background=System.Windows.Media.Brushes.White};Content=page;var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);page.Children.Add(top);top.Children.Add(new TextBlock{Text="Plan finishing time from the actual job",FontSize=24,FontWeight=FontWeights.SemiBold});top.Children.Add(new TextBlock{Text="Enter your machine's effective rates for this stock and work method. Quantities come from the current layout, entered yield and waste choice. Review the formulas before replacing selected cost times; no machine is contacted.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,7,0,12)});
 var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);page.Children.Add(bottom);bottom.Children.Add(status);bottom.Children.Add(acknowledged);var tools=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};bottom.Children.Add(tools);tools.Children.Add(calculate);tools.Children.Add(saveReport);tools.Children.Add(ApplyButton);var close=new Button{Content="Close — keep saved costs",MinHeight=34,Margin=new Thickness(8,0,0,0)};tools.Children.Add(close);close.Click+=(_,_)=>Close();
 var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(450)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(16)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});page.Children.Add(grid);
 var panel=new StackPanel{Margin=new Thickness(0,0,12,0)};grid.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 // Load rejects a missing selection with a LayoutException, which AddButton's Guard shows in the
 // status line. A loaded profile goes through SetProfile, so it also resets any proposal.
 panel.Children.Add(new TextBlock{Text="Reusable operator-entered rates",FontSize=17,FontWeight=FontWeights.SemiBold});panel.Children.Add(profiles);Field(panel,"name","Profile name","New finishing rates");var profileButtons=new WrapPanel();panel.Children.Add(profileButtons);AddButton(profileButtons,"Load selected profile",()=>{if(profiles.SelectedItem is not FinishingRateProfile profile)throw new LayoutException("Choose a saved finishing-rate profile.");SetProfile(profile);status.Text="Rates loaded into this draft. Calculate and review before applying any time.";});AddButton(profileButtons,"Save entered rates",()=>{SaveProfile();status.Text="Named rates saved locally. Job costs have not changed.";});panel.Children.Add(waste);waste.ToolTip="Off: finish only complete good production runs. On: also finish enough whole extra runs to cover all print waste/make-ready, including binding. This is deliberately conservative and can exceed purchased paper by rounding.";Number(panel,"lift","Planned sheets per cutter lift",100,1,100000,1);Number(panel,"cuts","Operator-planned strokes per lift",0,0,1000,1);
 // Each operation gets four keyed fields: id+"machine", id+"rate", id+"setup" and id+"allow".
 // ReadProfile and SetProfile rebuild these same key strings, so the ids here must stay in step
 // with theirs.
 foreach(var(id,label,unitName)in new[]{("cut","Cutting","cutter strokes"),("fold","Folding","complete leaflet/leaf fold cycles"),("crease","Creasing","individual scored lines"),("bind","Binding / gathering","complete sets of all originals")}){enabled[id]=new CheckBox{Content="Estimate "+label,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,16,0,5)};panel.Children.Add(enabled[id]);Field(panel,id+"machine","Machine / manual work method","");Number(panel,id+"rate",unitName+" per hour",0,0,10000000,10);Number(panel,id+"setup","Total job setup for this operation · minutes",0,0,1000000,.5);Number(panel,id+"allow","Handling allowance on running time · %",0,0,1000,1);enabled[id].Checked+=(_,_)=>Changed();enabled[id].Unchecked+=(_,_)=>Changed();}
 Number(panel,"retain","Other time to retain when creasing/binding replaces Other · min",0,0,1000000,.5);panel.Children.Add(new TextBlock{Text="Off operations retain their existing cost category. Selecting creasing and/or binding replaces the whole Other time with these estimates plus the retained allowance above. Include packing, cooling, gathering or other work there if not already covered by an effective rate. Setup entered here is included within its finishing category; the separate press Setup time is retained.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)});
 var right=new DockPanel();Grid.SetColumn(right,2);grid.Children.Add(right);DockPanel.SetDock(counts,Dock.Top);right.Children.Add(counts);
 // Only the Minutes column gets a "0.###" format, so 12.3456 shows as 12.346. The Formula column
 // takes the remaining width.
 foreach(var(header,property,width)in new[]{("Operation","Operation",150.0),("Units","Units",85.0),("Minutes","TotalMinutes",85.0),("Formula","Formula",350.0)})rows.Columns.Add(new DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding(property){StringFormat=property=="TotalMinutes"?"0.###":null},Width=property=="Formula"?new DataGridLength(1,DataGridLengthUnitType.Star):new DataGridLength(width),ElementStyle=Wrapped()});DockPanel.SetDock(rows,Dock.Top);right.Children.Add(rows);right.Children.Add(explanation);
 // This wiring has to follow every Field and Number call, because it iterates the fields that
 // exist at this point; a box added later would not invalidate the proposal. Toggling
 // acknowledgment only refreshes the buttons and never discards the estimate.
 foreach(var box in fields.Values)box.TextChanged+=(_,_)=>Changed();waste.Checked+=(_,_)=>Changed();waste.Unchecked+=(_,_)=>Changed();acknowledged.Checked+=(_,_)=>UpdateActions();acknowledged.Unchecked+=(_,_)=>UpdateActions();calculate.Click+=async(_,_)=>await CalculateAsync();ApplyButton.Click+=(_,_)=>Guard(ApplyReviewed);saveReport.Click+=(_,_)=>Guard(()=>{var d=new SaveFileDialog{Filter="Finishing estimate JSON|*.json",FileName="finishing-estimate.json"};if(d.ShowDialog(this)==true)SaveReport(d.FileName);});
 // A load or first-calculation failure leaves the window usable and only reports the problem. The
 // finally block releases Ready either way.
 Loaded+=async(_,_)=>{try{ReloadProfiles();await CalculateAsync();}catch(Exception e){status.Text="Saved rates could not be loaded: "+e.Message+" Enter a new draft and Calculate; no costs have changed.";}finally{ready.TrySetResult();}};Closing+=OnClosing;Closed+=(_,_)=>ready.TrySetResult();}
 /// <summary>
 /// Cell style that wraps long formula and operation text inside the grid rows.
 /// </summary>
 static Style Wrapped(){var x=new Style(typeof(TextBlock));x.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));x.Setters.Add(new Setter(MarginProperty,new Thickness(4)));return x;}
 void Field(Panel panel,string key,string label,string value){panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,7,0,3)});var x=new TextBox{Text=value,MinHeight=27,ToolTip=label};fields[key]=x;panel.Children.Add(x);}
 /// <summary>
 /// The default is written with the current culture because N parses with the same culture.
 /// NumericInput.Wrap receives the min, max and step for the box.
 /// </summary>
 void Number(Panel panel,string key,string label,double value,double min,double max,double step){panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,6,0,3)});var x=new TextBox{Text=value.ToString(CultureInfo.CurrentCulture),ToolTip=label};fields[key]=x;panel.Children.Add(NumericInput.Wrap(x,min,max,step));}
 void AddButton(Panel p,string text,Action action){var b=new Button{Content=text,MinHeight=30,Margin=new Thickness(0,7,8,0)};p.Children.Add(b);b.Click+=(_,_)=>Guard(action);}
 double N(string key){if(!double.TryParse(fields[key].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var value)||!double.IsFinite(value))throw new LayoutException("Enter a finite number for "+fields[key].ToolTip+".");return value;}int I(string key,int min,int max)=>DocumentTools.CheckedInt(N(key),min,max,fields[key].ToolTip?.ToString()??key);
 /// <summary>
 /// Rates for a disabled operation are still parsed, so bad text in an unchecked section still
 /// blocks reading the profile. The assembled profile must pass ValidateProfile before it is
 /// returned.
 /// </summary>
 internal FinishingRateProfile ReadProfile(){FinishingOperationRate Rate(string id)=>new(enabled[id].IsChecked==true,N(id+"rate"),N(id+"setup"),N(id+"allow"),fields[id+"machine"].Text.Trim());var profile=new FinishingRateProfile{Name=fields["name"].Text.Trim(),Cutting=Rate("cut"),Folding=Rate("fold"),Creasing=Rate("crease"),Binding=Rate("bind"),SheetsPerLift=I("lift",1,100000),CutsPerLift=I("cuts",0,1000),FinishWaste=waste.IsChecked==true,OtherMinutesToRetain=N("retain")};FinishingEstimate.ValidateProfile(profile);return profile;}
 /// <summary>
 /// Validation runs before any field changes, so an invalid profile leaves the draft untouched. The
 /// setting flag stops each text change from invalidating separately, and one Changed call runs at
 /// the end. Set uses the round-trip "R" format so N reads back the same double.
 /// </summary>
 internal void SetProfile(FinishingRateProfile profile){FinishingEstimate.ValidateProfile(profile);setting=true;try{fields["name"].Text=profile.Name;waste.IsChecked=profile.FinishWaste;Set("lift",profile.SheetsPerLift);Set("cuts",profile.CutsPerLift);Set("retain",profile.OtherMinutesToRetain);foreach(var(id,rate)in new[]{("cut",profile.Cutting),("fold",profile.Folding),("crease",profile.Creasing),("bind",profile.Binding)}){enabled[id].IsChecked=rate.Enabled;fields[id+"machine"].Text=rate.Machine;Set(id+"rate",rate.UnitsPerHour);Set(id+"setup",rate.SetupMinutes);Set(id+"allow",rate.AllowancePercent);}}finally{setting=false;}Changed();}void Set(string key,double value)=>fields[key].Text=value.ToString("R",CultureInfo.CurrentCulture);
 /// <summary>
 /// Raising inputGeneration makes any calculation still running drop its result when it returns.
 /// Clearing the acknowledgment forces a fresh review.
 /// </summary>
 void Changed(){if(setting)return;inputGeneration++;Estimate=null;reviewedCapture=null;rows.ItemsSource=null;counts.Text="Inputs changed — calculate a new proposal.";explanation.Text="";acknowledged.IsChecked=false;saveReport.IsEnabled=false;ApplyButton.IsEnabled=false;status.Text="Inputs changed. Calculate and review a fresh proposal; saved costs are unchanged.";}
 /// <summary>
 /// The snapshot and profile are read on the UI thread because ReadProfile touches controls; only
 /// FinishingEstimate.Create runs on the thread pool. The early return on a changed generation
 /// still runs the finally block, which re-enables Calculate. If a close was deferred while this
 /// ran, the finally block marks it approved and closes the window. A failure clears the estimate,
 /// so neither action stays enabled.
 /// </summary>
 internal async Task CalculateAsync(){if(loading||closing)return;loading=true;calculate.IsEnabled=false;ApplyButton.IsEnabled=false;saveReport.IsEnabled=false;acknowledged.IsChecked=false;var generation=inputGeneration;try{var snapshot=capture();var profile=ReadProfile();var reviewed=await Task.Run(()=>FinishingEstimate.Create(snapshot.Plan,snapshot.Stock,snapshot.Equipment,snapshot.Costs,profile,snapshot.Source.Sha256));if(closing||generation!=inputGeneration)return;Estimate=reviewed;reviewedCapture=snapshot;rows.ItemsSource=reviewed.Operations;var c=reviewed.Counts;counts.Text=$"{c.GoodRuns} good runs × {c.PhysicalSheetsPerRun} physical sheets = {c.GoodSheets} good sheets\n{c.PrintWasteSheets} print waste sheets; {c.ExtraFinishingRuns} extra finishing runs selected\nFinish {c.FinishingSheets} sheets / {c.CompleteSets} complete sets; {c.FoldUnits?.ToString()??"unresolved"} fold units, {c.CreaseLines?.ToString()??"unresolved"} score lines\nCurrent → proposed minutes: Cut {snapshot.Costs.CutMinutes:0.###} → {reviewed.ProposedCosts.CutMinutes:0.###}; Fold {snapshot.Costs.FoldMinutes:0.###} → {reviewed.ProposedCosts.FoldMinutes:0.###}; Other {snapshot.Costs.OtherMinutes:0.###} → {reviewed.ProposedCosts.OtherMinutes:0.###}";explanation.Text=string.Join("\n\n",reviewed.Findings.Select(f=>$"{f.Level}: {f.Problem}\nSuggested action: {f.Remedy}"))+"\n\n"+string.Join("\n\n",reviewed.Operations.Where(o=>o.Enabled).Select(o=>o.Operation+": "+o.Assumptions))+"\n\n"+reviewed.Scope;status.Text=reviewed.CanApply?"Proposal ready for review. Only the selected time categories will change; other prices, quantities and colour assignments are retained. Existing quotation review will be cleared when costs change.":"Proposal is blocked. Read each problem and suggested action; no partial times will be applied.";}catch(Exception e){Estimate=null;reviewedCapture=null;status.Text="Finishing estimate could not be prepared: "+e.Message;}finally{loading=false;calculate.IsEnabled=true;UpdateActions();if(closing&&!closedApproved){closedApproved=true;Close();}}}
 /// <summary>
 /// Saving a report needs only some estimate, even a blocked one. Applying needs CanApply plus
 /// acknowledgment, and both are refused during calculation or closing. Acknowledge lets callers
 /// set the box and refresh the buttons in one step.
 /// </summary>
 void UpdateActions(){ApplyButton.IsEnabled=!loading&&!closing&&Estimate?.CanApply==true&&acknowledged.IsChecked==true;saveReport.IsEnabled=!loading&&!closing&&Estimate!=null;}internal void Acknowledge(bool value){acknowledged.IsChecked=value;UpdateActions();}
 /// <summary>
 /// The estimate is recomputed synchronously from a new capture and the current fields. A differing
 /// BasisFingerprint means something changed since review, so nothing proceeds. Applying
 /// additionally requires the acknowledgment box and a Matches check against the same inputs.
 /// </summary>
 void RequireCurrent(bool applying){if(Estimate==null||reviewedCapture==null||loading||closing)throw new LayoutException("Calculate a complete current proposal first.");var snapshot=capture();var profile=ReadProfile();var actual=FinishingEstimate.Create(snapshot.Plan,snapshot.Stock,snapshot.Equipment,snapshot.Costs,profile,snapshot.Source.Sha256);if(actual.BasisFingerprint!=Estimate.BasisFingerprint)throw new LayoutException("Artwork, layout, stock, equipment, costs or rates changed after review. Calculate again and inspect the new proposal; nothing was applied.");if(applying&&(acknowledged.IsChecked!=true||!FinishingEstimate.Matches(Estimate,snapshot.Plan,snapshot.Stock,snapshot.Equipment,snapshot.Costs,profile,snapshot.Source.Sha256)))throw new LayoutException("A complete applicable proposal and explicit review acknowledgment are required. Resolve all errors first; no partial times were applied.");}
 /// <summary>
 /// If the apply delegate throws, Close is skipped and Guard shows the message, leaving the window
 /// open.
 /// </summary>
 internal void ApplyReviewed(){RequireCurrent(true);apply(Estimate!);Close();}
 /// <summary>
 /// FileMode.CreateNew fails when the file already exists, so a report never overwrites an existing
 /// file. Flush(true) pushes the bytes through to disk before the success message. The JSON wraps
 /// the estimate with a schema tag.
 /// </summary>
 internal void SaveReport(string path){RequireCurrent(false);host.ProtectSource(path);var bytes=JsonSerializer.SerializeToUtf8Bytes(new{Schema="RenraVik.FinishingEstimate/1",Estimate},new JsonSerializerOptions{WriteIndented=true});using var stream=new System.IO.FileStream(path,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None);stream.Write(bytes);stream.Flush(true);status.Text="Finishing assumptions and proposal saved. This report is not a machine instruction or production release.";}
 /// <summary>
 /// One invalid stored profile throws before ItemsSource is replaced, so the combo keeps its
 /// previous list. Loaded reports that failure in the status line.
 /// </summary>
 void ReloadProfiles(){var items=host.productionStore.Read<FinishingRateProfile>("finishing-rates");if(items.Length>200)throw new LayoutException("The finishing-rate library exceeds 200 profiles; reduce it before loading.");foreach(var item in items)FinishingEstimate.ValidateProfile(item);profiles.ItemsSource=items;}
 /// <summary>
 /// At the 200 limit, a save still goes through when the name already exists, ignoring case. The
 /// list is reloaded afterwards, so the combo shows the stored state.
 /// </summary>
 internal void SaveProfile(){var profile=ReadProfile();var existing=host.productionStore.Read<FinishingRateProfile>("finishing-rates");if(existing.Length>=200&&!existing.Any(x=>x.Name.Equals(profile.Name,StringComparison.OrdinalIgnoreCase)))throw new LayoutException("The finishing-rate library is limited to 200 named profiles.");host.productionStore.Save("finishing-rates",profile,v=>v.Name);ReloadProfiles();
 }
 /// <summary>
 /// Any exception from a button action becomes the status text instead of escaping the click
 /// handler.
 /// </summary>
 void Guard(Action action){try{action();}catch(Exception e){status.Text=e.Message;}}
 /// <summary>
 /// While a calculation runs, the close is cancelled and closing is set; CalculateAsync's finally
 /// block then closes again with closedApproved set, which this handler lets through. With no
 /// calculation running, the close is approved at once.
 /// </summary>
 void OnClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(closedApproved)return;closing=true;if(loading){e.Cancel=true;status.Text="Finishing the current calculation before closing…";}else closedApproved=true;}
}}
