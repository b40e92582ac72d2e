/*
 * Hosts a training gallery that builds sample imposition proofs, previews each sheet and saves a
 * proof package. Clicking prepare runs PrepareAsync, which makes the example and its exported PDF
 * bytes off the UI thread, then fills the sheet list and preview. Source, Plan and Bytes form one
 * shared state that any example change clears and only a completed prepare sets, and SavePackage
 * refuses to run without all three. Translate relabels every control from the Words table, and a
 * translating flag keeps that relabelling from discarding a prepared proof. ShowHelp keeps at most
 * one searchable help window open.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Pdf = RenraVik.Pdf;
namespace RenraVik.App;
sealed class ImpositionProofWindow:Window{
/// <summary>
/// Language entries follow the same order as the rows of Words, so the selected index doubles as
/// the row index.
/// </summary>
readonly ComboBox examples=new(){SelectedIndex=0};readonly ComboBox language=new(){ItemsSource=new[]{"English","Deutsch","Français","Español","Italiano","Português"},SelectedIndex=0};readonly Image preview=new(){Stretch=System.Windows.Media.Stretch.Uniform};
readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};readonly TextBlock guide=new(){TextWrapping=TextWrapping.Wrap};readonly Button prepare=new(),save=new();readonly TextBlock header=new();readonly ListBox forms=new();internal Pdf.PdfJob? Source;
/// <summary>
/// Source, Plan and Bytes are always assigned together after a successful prepare and cleared
/// together on an example change. busy blocks a second prepare while one is running, translating
/// suppresses the example-reset handler, and help holds the single open help window or null.
/// </summary>
internal Core.LayoutPlan? Plan;internal byte[]? Bytes;int lang;bool busy,translating;Window? help;
readonly ProgressBar progress=new(){Height=6,Visibility=Visibility.Collapsed};
/// <summary>
/// Appended after the localized paragraphs in the help text, so the help search also filters its
/// sentences.
/// </summary>
const string Technical="Technical detail (English fallback): Generated examples are independent snapshots; your current job, calibration and original files are unchanged. Prepare uses the existing Imposer and PDF renderer. Saved .renravikjob embeds PDF and settings and reopens in the full host without the source path. Edit there using Advanced layout; this gallery does not import customer jobs. CSV and XLSX are output-only literal page maps, not artwork imports. No Word, Access, Project or Visio conversion is promised. New output folders only; a failed package write removes its own temporary folder. Preview/export retain identical layout and source. These small bounded examples have no cancellable long job; rendering progress is indeterminate. Print at 100% and verify a physical cutting proof. Shared host commercial terms stay seven initial days followed by a fresh thirty after registration. No physical printer, PDF/X, colour management or complete baseline certification is implied.";
/// <summary>True after a proof has actually rendered.</summary>
internal bool Rendered=>preview.Source!=null;
/// <summary>
/// One row per language, in combo order: 0 title, 1 prepare label, 2 save label, 3 help label, 4–6
/// the three example names (their index is the value passed to Prepare), 7 audience note, 8–9 the
/// two scenarios. Help and README use entries 7 onward.
/// </summary>
static readonly string[][] Words=[["Imposition proof gallery — DG095","Prepare selected example","Save proof package…","Help","23-page sequential proof","7-design repeat proof","37-page cut-stack proof","For print operators learning N-up, repeat and cutting order. Synthetic examples do not replace a physical print proof.",
"Scenario 1: prepare 23 sequential pages. Inspect three 9-up sheets and four blank slots. Save and reopen the editable job, then adjust gutters in Advanced layout.","Scenario 2: prepare 37 cut-stack pages. Inspect five 9-up sheets; cut each position into a pile and combine piles in slot order. Check the numbered sequence before production."],
["Ausschieß-Proofgalerie — DG095","Gewähltes Beispiel vorbereiten","Proof-Paket speichern…","Hilfe","23 Seiten fortlaufend","7 Motive wiederholen","37 Seiten schneiden und stapeln","Für Druckpersonal: Mehrfachnutzen, Wiederholung und Schnittfolge. Synthetische Beispiele ersetzen keinen gedruckten Probeabzug.",
"Szenario 1: 23 fortlaufende Seiten vorbereiten. Drei Bogen mit je neun Nutzen und vier Leerfeldern prüfen. Den editierbaren Auftrag speichern, öffnen und die Abstände im erweiterten Layout ändern.","Szenario 2: 37 Seiten zum Schneiden und Stapeln vorbereiten. Fünf Bogen mit neun Nutzen prüfen; jede Position als Stapel schneiden und die Stapel in Positionsreihenfolge zusammenlegen. Vor der Produktion die Nummernfolge prüfen."],
["Galerie d’épreuves d’imposition — DG095","Préparer l’exemple sélectionné","Enregistrer le dossier d’épreuve…","Aide","23 pages consécutives","Répétition de 7 modèles","37 pages à couper et empiler","Pour les opérateurs d’impression : poses multiples, répétition et ordre de coupe. Les exemples synthétiques ne remplacent pas une épreuve imprimée.",
"Scénario 1 : préparer 23 pages consécutives. Examiner trois feuilles de neuf poses et quatre cases vides. Enregistrer et rouvrir le travail modifiable, puis régler les gouttières dans la mise en page avancée.","Scénario 2 : préparer 37 pages à couper et empiler. Examiner cinq feuilles de neuf poses ; couper chaque position en pile et assembler les piles dans l’ordre des positions. Vérifier la numérotation avant production."],
["Galería de pruebas de imposición — DG095","Preparar el ejemplo seleccionado","Guardar el paquete de prueba…","Ayuda","23 páginas consecutivas","Repetición de 7 diseños","37 páginas para cortar y apilar","Para operadores de impresión: varias páginas por hoja, repetición y orden de corte. Los ejemplos sintéticos no sustituyen una prueba impresa.",
"Escenario 1: preparar 23 páginas consecutivas. Revisar tres hojas de nueve posiciones y cuatro espacios vacíos. Guardar y abrir el trabajo editable; ajustar después las separaciones en el diseño avanzado.","Escenario 2: preparar 37 páginas para cortar y apilar. Revisar cinco hojas de nueve posiciones; cortar cada posición en una pila y reunir las pilas por orden de posición. Comprobar la numeración antes de producir."],
["Galleria prove di imposizione — DG095","Prepara l’esempio selezionato","Salva il pacchetto di prova…","Guida","23 pagine consecutive","Ripetizione di 7 disegni","37 pagine da tagliare e impilare","Per operatori di stampa: più pose, ripetizione e ordine di taglio. Gli esempi sintetici non sostituiscono una prova stampata.",
"Scenario 1: preparare 23 pagine consecutive. Controllare tre fogli da nove pose e quattro celle vuote. Salvare e riaprire il lavoro modificabile, poi regolare gli spazi nel layout avanzato.","Scenario 2: preparare 37 pagine da tagliare e impilare. Controllare cinque fogli da nove pose; tagliare ogni posizione in una pila e riunire le pile nell’ordine delle posizioni. Verificare la numerazione prima della produzione."],
["Galeria de provas de imposição — DG095","Preparar o exemplo selecionado","Guardar o pacote de prova…","Ajuda","23 páginas consecutivas","Repetição de 7 modelos","37 páginas para cortar e empilhar","Para operadores de impressão: várias posições, repetição e ordem de corte. Os exemplos sintéticos não substituem uma prova impressa.",
"Cenário 1: preparar 23 páginas consecutivas. Rever três folhas de nove posições e quatro espaços vazios. Guardar e reabrir o trabalho editável e ajustar os intervalos no esquema avançado.","Cenário 2: preparar 37 páginas para cortar e empilhar. Rever cinco folhas de nove posições; cortar cada posição numa pilha e juntar as pilhas por ordem de posição. Confirmar a numeração antes da produção."]];
/// <summary>Build the gallery window and wire its controls.</summary>
public ImpositionProofWindow(MainWindow owner){Owner=owner;Width=1060;Height=800;MinWidth=740;MinHeight=580;Background=System.Windows.Media.Brushes.White;
// Dock order matters: tools at top, status at bottom and forms at left are added before preview,
// which as the last child fills the remaining space.
var panel=new DockPanel{Margin=new Thickness(16)};Content=panel;var tools=new StackPanel{};
DockPanel.SetDock(tools,Dock.Top);panel.Children.Add(tools);header.FontSize=24;tools.Children.Add(header);
tools.Children.Add(progress);tools.Children.Add(language);tools.Children.Add(examples);var actions=new WrapPanel{};tools.Children.Add(actions);actions.Children.Add(prepare);actions.Children.Add(save);
var helpButton=new Button();actions.Children.Add(helpButton);guide.Margin=new Thickness(0,8,0,8);tools.Children.Add(guide);DockPanel.SetDock(status,Dock.Bottom);panel.Children.Add(status);
forms.Width=170;DockPanel.SetDock(forms,Dock.Left);panel.Children.Add(forms);panel.Children.Add(preview);
// Any real example change discards the prepared proof and disables save, so a package can never
// pair one example's label with another's output. Selection changes caused by Translate are
// skipped through the translating flag.
examples.SelectionChanged+=(_,_)=>{if(!translating){Source=null;Plan=null;Bytes=null;preview.Source=null;forms.ItemsSource=null;save.IsEnabled=false;status.Text="Prepare the selected example before saving.";}};
language.SelectionChanged+=(_,_)=>{lang=language.SelectedIndex;Translate();helpButton.Content=Words[lang][3];};
// Prepare errors are shown in the status line instead of escaping the async handler. Save writes
// into a fresh timestamped subfolder of the chosen folder, because SavePackage rejects any
// existing path; on success the status shows the parent folder.
prepare.Click+=async(_,_)=>{try{await PrepareAsync(examples.SelectedIndex);}catch(Exception error){status.Text=error.Message;}};save.Click+=(_,_)=>{var f=new OpenFolderDialog{Title=Words[lang][2]};if(f.ShowDialog(this).GetValueOrDefault()){try{SavePackage(Path.Combine(f.FolderName,"DG095-proof-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")));status.Text=f.FolderName;}catch(Exception error){status.Text=error.Message;}}};
// Renders the chosen sheet on demand; the null checks keep clicks before a prepare, or after a
// reset, from rendering anything.
forms.SelectionChanged+=async(_,_)=>{if(Source!=null&&Plan!=null&&forms.SelectedIndex>=0)preview.Source=await owner.PreviewLayoutPageAsync(Source,Plan,forms.SelectedIndex);};
// The initial language comes from the shared desktop language; an unknown code gives IndexOf −1,
// which Math.Max turns into English. Translate is also called directly because setting index 0
// when it is already 0 raises no SelectionChanged.
helpButton.Click+=(_,_)=>ShowHelp();KeyDown+=(_,e)=>{if(e.Key==Key.F1)ShowHelp();};Closed+=(_,_)=>help?.Close();save.IsEnabled=false;language.SelectedIndex=Math.Max(0,Array.IndexOf(SharedDesktop.DesktopLanguage.Codes,SharedDesktop.DesktopLanguage.Language));Translate();helpButton.Content=Words[lang][3];}
/// <summary>Keep chrome mirrored while example rows use positions 0-2 regardless of display language.</summary>
void Translate(){translating=true;Title=header.Text=Words[lang][0];prepare.Content=Words[lang][1];save.Content=Words[lang][2];var index=examples.SelectedIndex;examples.ItemsSource=Words[lang].Skip(4).Take(3).ToArray();examples.SelectedIndex=Math.Max(index,0);translating=false;guide.Text=Words[lang][7];prepare.ToolTip=Words[lang][1];save.ToolTip=Words[lang][2];examples.ToolTip=Words[lang][0];if(help!=null){help.Close();ShowHelp();}}
/// <summary>Tests the display mirror against a translated option without rendering a proof.</summary>
internal void LanguageForCheck(int index){language.SelectedIndex=index;UpdateLayout();if(header.Text!=Words[index][0]||Words[index].Any(string.IsNullOrWhiteSpace))throw new Exception("Translation missing");}
/// <summary>Render the chosen proof on a background task and show its first form.</summary>
internal async Task PrepareAsync(int index){if(busy)return;examples.SelectedIndex=index;busy=true;progress.IsIndeterminate=true;progress.Visibility=Visibility.Visible;prepare.IsEnabled=save.IsEnabled=examples.IsEnabled=false;
// Example creation and PDF export both run on a worker thread. Controls are touched only after the
// await returns, and the exported bytes come from the same preview and layout that are later
// saved.
try{var ready=await Task.Run(()=>{var made=Pdf.ImpositionProofExamples.Prepare(index);return(Preview:made.Document,Layout:made.Plan,bytes:made.Document.Export(made.Plan));});
// Setting forms.SelectedIndex also raises the forms handler, which renders sheet 0 as well. Save
// is enabled only here, at the end of a successful try, so a failed prepare leaves it disabled.
Source=ready.Preview;Plan=ready.Layout;Bytes=ready.bytes;forms.ItemsSource=Plan.Sheets.Select(s=>s.Label).ToArray();forms.SelectedIndex=0;preview.Source=await((MainWindow)Owner).PreviewLayoutPageAsync(Source,Plan,0);status.Text=$"{Source.Pages.Count} source pages; {Plan.Sheets.Count} forms; {Plan.BlankCount} blank slots. 100%.";save.IsEnabled=true;}
finally{prepare.IsEnabled=examples.IsEnabled=true;busy=false;progress.IsIndeterminate=false;progress.Visibility=Visibility.Collapsed;}}
/// <summary>Create deterministic, honest page-map rows using literal layout order.</summary>
internal static DesktopInterchange.Table Map(Core.LayoutPlan p)=>new(new[]{"Form","Slot","SourcePage","Blank","Xmm","Ymm","Scale"},p.Sheets.SelectMany(s=>s.Placements.Select(x=>new[]{(s.Index+1).ToString(),(x.Slot+1).ToString(),x.SourceIndex is {}v?(v+1).ToString():"",(x.SourceIndex==null).ToString(),x.X.ToString(System.Globalization.CultureInfo.InvariantCulture),x.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),x.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture)})).ToList());
/// <summary>Write the prepared proof into a new folder through a temporary staging folder.</summary>
internal void SavePackage(string folder){Core.Licensing.Require(Core.LicenceTier.Starter,"Imposition proof package export");if(Source==null||Plan==null||Bytes==null)throw new Core.LayoutException("Prepare an example first.");if(Directory.Exists(folder)||File.Exists(folder))throw new IOException("Choose a new folder; existing outputs are protected.");var stage=folder+".partial-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(stage);try{Source.SaveNew(Path.Combine(stage,"proof.pdf"),Bytes);Pdf.SavedJob.Save(Path.Combine(stage,"editable.renravikjob"),Source,Plan.Settings,Array.Empty<Pdf.ToolRequest>(),null,true);DesktopInterchange.Tabular.WriteCsv(Path.Combine(stage,"page-map.csv"),Map(Plan));DesktopInterchange.Tabular.WriteXlsx(Path.Combine(stage,"page-map.xlsx"),Map(Plan));File.WriteAllText(Path.Combine(stage,"README.txt"),string.Join("\n\n",Words[lang].Skip(7))+"\n\nTechnical detail (English fallback): Generated examples are independent snapshots; your current job, calibration and original files are unchanged. Prepare uses the existing Imposer and PDF renderer. Saved .renravikjob embeds PDF and settings and reopens in the full host without the source path. Edit there using Advanced layout; this gallery does not import customer jobs. CSV and XLSX are output-only literal page maps, not artwork imports. No Word, Access, Project or Visio conversion is promised. New output folders only; a failed package write removes its own temporary folder. Preview/export retain identical layout and source. These small bounded examples have no cancellable long job; rendering progress is indeterminate. Print at 100% and verify a physical cutting proof. Shared host commercial terms stay seven initial days followed by a fresh thirty after registration. No physical printer, PDF/X, colour management or complete baseline certification is implied.");
// Retries the final rename up to five times, sleeping 100, 200, 300, 400 and 500 ms, but only
// while the target still does not exist. A sixth failure, or a target that appeared meanwhile,
// reaches the outer catch, which deletes the staging folder and rethrows, so the target is created
// only by a completed move.
for(var attempt=0;;){try{Directory.Move(stage,folder);break;}catch(IOException)when(attempt<5&&!Directory.Exists(folder)){Thread.Sleep(100*(attempt+1));attempt++;}}}catch{if(Directory.Exists(stage))Directory.Delete(stage,true);throw;}}
/// <summary>
/// Reports true only after a completed prepare, since save is enabled solely at the end of
/// PrepareAsync.
/// </summary>
internal bool ReviewedForCheck=>save.IsEnabled&&Plan!=null&&Bytes!=null;internal void SelectForCheck(int n)=>examples.SelectedIndex=n;
/// <summary>Expose the non-modal topic list without changing output generation.</summary>
internal void ShowHelp(){if(help!=null){help.Activate();return;}Window h;help=h=new Window{Owner=this,Title=Words[lang][3],Width=800,Height=650};
// A second call only brings the existing help window forward; the Closed handler below resets help
// to null so the next call builds a new one.
var browse=new DockPanel{Margin=new Thickness(15)};var query=new TextBox{ToolTip="Search help"};var queryRow=SharedDesktop.SpeechDraft.WithButton(query,"imposition help search");DockPanel.SetDock(queryRow,Dock.Top);browse.Children.Add(queryRow);
// Drives the body's font size between 12 and 28 points, starting at the body's 18.
var zoom=new Slider{Minimum=12,Maximum=28,Value=18};DockPanel.SetDock(zoom,Dock.Top);browse.Children.Add(zoom);
// The help text is fixed at open time in the current language. Translate closes and reopens the
// window so that a language switch refreshes this text.
var text=string.Join("\n\n",Words[lang].Skip(7))+"\n\n"+Technical;var body=new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=18};browse.Children.Add(body);
// Filters whole blank-line-separated paragraphs, case-insensitively; an empty query matches every
// paragraph and so restores the full text.
query.TextChanged+=(_,_)=>body.Text=string.Join("\n\n",text.Split("\n\n").Where(x=>x.Contains(query.Text,StringComparison.OrdinalIgnoreCase)));
zoom.ValueChanged+=(_,_)=>body.FontSize=zoom.Value;h.Content=browse;h.Closed+=(_,_)=>help=null;h.Show();}
}
