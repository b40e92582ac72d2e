/*
 * A window for fold-layout proofs. An operator picks one of three example folds or edits the
 * settings in an embedded editor, prepares an imposed proof on a worker thread, previews each form
 * and writes a package folder. Source, Plan and Bytes are filled together by PrepareAsync. Any
 * example change or editor edit clears all three, empties the form list and disables Save, so a
 * package always matches the last prepared layout. The busy and translating flags stop handlers
 * from reacting to changes the window makes to its own controls. A language change retranslates
 * the window, the editor and any open help window.
 */
using DesktopInterchange;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Path = System.IO.Path;
using Table = DesktopInterchange.Table;
namespace RenraVik.App;

internal sealed class FoldLayoutProofWindow : Window
{
    /// <summary>
    /// PrepareAsync reads the fold settings from this editor. Each edit raises Changed, which
    /// discards a prepared proof unless busy is set.
    /// </summary>
    internal readonly FoldEditor foldEditor = new();
    /// <summary>
    /// Translate fills the items from Words entries 4 to 6, and each index maps to the same
    /// position in FoldLayoutProof.Examples.
    /// </summary>
    private readonly ComboBox examples = new() { SelectedIndex = 0 };
    /// <summary>
    /// The order must match the rows of Words and DesktopLanguage.Codes, because lang indexes both
    /// and the constructor picks the start index from Codes.
    /// </summary>
    private readonly ComboBox language = new()
    {
        ItemsSource = new[] { "English", "Deutsch", "Français", "Español", "Italiano", "Português" },
        SelectedIndex = 0
    };
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock guide = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button prepare = new(), save = new();
    private readonly TextBlock header = new();
    private readonly ListBox forms = new();
    /// <summary>
    /// Source, Plan and Bytes are always set and cleared together. SavePackage refuses to run
    /// unless all three are present.
    /// </summary>
    internal PdfJob? Source;
    internal LayoutPlan? Plan;
    internal byte[]? Bytes;
    /// <summary>
    /// Row index into Words, and position in DesktopLanguage.Codes for translating the editor.
    /// </summary>
    private int lang;
    /// <summary>
    /// busy covers preparation and editor translation, so editor Changed events are ignored.
    /// translating covers swapping the example list, so the example handler ignores it.
    /// </summary>
    private bool busy, translating;
    /// <summary>
    /// Counts example changes, so a preparation can tell that its result is no longer wanted.
    /// </summary>
    private int generation;
    /// <summary>
    /// Holds the open help window or null. The help window's Closed handler resets it.
    /// </summary>
    private Window? help;
    private readonly ProgressBar progress = new() { Height = 6, Visibility = Visibility.Collapsed };

    /// <summary>
    /// Added after the localised help paragraphs in both the help window and README.txt. It is the
    /// same in every language.
    /// </summary>
    private const string Technical = "Technical detail (English fallback): This proof workspace uses the seven existing Folding templates. Panel widths are derived from complete flat dimensions and, where supported, tuck compensation. Z and cross folds use equal panels; unsupported nonzero tuck is rejected. CrossEight means two perpendicular folds/eight pages, not a 16-page double-cross signature. The labelled flat view and instructions explain orientation; there is no animated 3-D folded simulation. Customer artwork uses existing host Open PDF and Easy/Advanced folding; the gallery regenerates synthetic proof panels when dimensions change. Generated examples are independent snapshots; your current job, calibration and original files are unchanged. Prepare uses the existing Imposer and PDF renderer. Saved .renravikjob embeds PDF and settings and reopens in the full host without the source path. Edit there using Advanced layout; this gallery does not import customer jobs. CSV and XLSX are output-only literal page maps, not artwork imports. No Word, Access, Project or Visio conversion is promised. New output folders only; a failed package write removes its own temporary folder. Preview/export retain identical layout and source. These small bounded examples have no cancellable long job; rendering progress is indeterminate. Print at 100% and verify a physical cutting proof. Shared host commercial terms stay seven initial days followed by a fresh thirty after registration. No physical printer, PDF/X, colour management or complete baseline certification is implied.";

    public FoldLayoutProofWindow(MainWindow owner)
    {
        Owner = owner;
        Width = 1180;
        Height = 930;
        MinWidth = 740;
        MinHeight = 580;
        Background = Brushes.White;
        // DockPanel places children in order: the top panel spans the full width, then the editor
        // and the form list take the left, status takes the bottom, and preview, added last, fills
        // what remains.
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var side = new StackPanel();
        DockPanel.SetDock(side, Dock.Top);
        root.Children.Add(side);
        header.FontSize = 24;
        side.Children.Add(header);
        side.Children.Add(progress);
        side.Children.Add(language);
        side.Children.Add(examples);
        var editorScroll = new ScrollViewer
        {
            Content = foldEditor,
            Width = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 12, 0)
        };
        DockPanel.SetDock(editorScroll, Dock.Left);
        root.Children.Add(editorScroll);
        var buttons = new WrapPanel(); side.Children.Add(buttons);
        buttons.Children.Add(prepare); buttons.Children.Add(save);
        var helpButton = new Button();
        buttons.Children.Add(helpButton);
        guide.Margin = new Thickness(0, 8, 0, 8); side.Children.Add(guide);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        forms.Width = 170;
        DockPanel.SetDock(forms, Dock.Left); root.Children.Add(forms);
        root.Children.Add(preview);

        examples.SelectionChanged += (_, _) =>
        {
            // Translate replaces the item list and restores the selection. Reacting to that would
            // reload the example and overwrite the user's edits.
            if (translating) return;
            generation++;
            // The index is -1 while the list is cleared, and then there is nothing to load.
            if (examples.SelectedIndex >= 0)
                foldEditor.Load(FoldLayoutProof.Examples[examples.SelectedIndex]);
            Source = null; Plan = null; Bytes = null; preview.Source = null;
            forms.ItemsSource = null;
            save.IsEnabled = false;
            status.Text = "Prepare the selected example before saving.";
        };
        foldEditor.Changed += () =>
        {
            // Changes made during preparation or translation must not throw away the proof being
            // built or shown.
            if (busy) return;
            Source = null; Plan = null; Bytes = null; preview.Source = null;
            forms.ItemsSource = null;
            save.IsEnabled = false;
            status.Text = "Prepare after changing fold settings.";
        };
        language.SelectionChanged += (_, _) =>
        {
            lang = language.SelectedIndex;
            Translate();
            // The help button is a local that Translate cannot reach, so its caption is set here
            // after each language change.
            helpButton.Content = Words[lang][3];
        };
        prepare.Click += async (_, _) =>
        {
            // An async void handler must catch here, or a failure in preparation would escape to
            // the dispatcher. PrepareAsync's finally has already re-enabled Prepare.
            try { await PrepareAsync(examples.SelectedIndex); }
            catch (Exception error) { status.Text = error.Message; }
        };
        save.Click += (_, _) =>
        {
            // The dialog picks a parent folder. The package goes into a new subfolder named with
            // the prefix and the local time to the second, so a second save into the same parent
            // within one second hits an existing path and SavePackage rejects it.
            var dialog = new OpenFolderDialog { Title = Words[lang][2] };
            if (dialog.ShowDialog(this) == true) try
            {
                SavePackage(Path.Combine(dialog.FolderName,
                    "DG101-proof-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                // Reports the chosen parent folder, not the package subfolder.
                status.Text = dialog.FolderName;
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        forms.SelectionChanged += async (_, _) =>
        {
            // List positions follow Plan.Sheets order, because PrepareAsync builds the list from
            // it. The check skips the moment the list is cleared and the index is -1.
            if (Source is not null && Plan is not null && forms.SelectedIndex >= 0)
                preview.Source = await owner.PreviewLayoutPageAsync(Source, Plan, forms.SelectedIndex);
        };
        helpButton.Click += (_, _) => ShowHelp();
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.F1) ShowHelp(); };
        // Help is owned by this window and is closed with it.
        Closed += (_, _) => help?.Close();

        save.IsEnabled = false;
        // Loads example 0 before the language is set. Translate then runs with examples still
        // unselected and selects index 0 while translating is set, so it does not load again.
        foldEditor.Load(FoldLayoutProof.Examples[0]);
        // An unknown language code gives -1, and Math.Max turns it into English. Changing the
        // index fires the language handler, which translates.
        language.SelectedIndex = Math.Max(0, Array.IndexOf(DesktopLanguage.Codes, DesktopLanguage.Language));
        // Runs again in case the index stays 0: then SelectionChanged does not fire, and without
        // this call the texts would stay empty.
        Translate();
        helpButton.Content = Words[lang][3];
    }

    internal bool Rendered => preview.Source is not null;
    /// <summary>
    /// One row per language, in the order of the language list. Columns: 0 title, 1 prepare, 2
    /// save, 3 help, 4 to 6 example names, 7 audience note, 8 and 9 scenarios. Help and README use
    /// entry 7 and later.
    /// </summary>
    private static readonly string[][] Words =
    [
        ["Fold layout proofs — DG101", "Prepare fold proof", "Save fold proof package…", "Help",
            "Z-fold leaflet", "Roll fold with 3 mm tuck", "Eight-page crossfold",
            "For print operators checking panel geometry and folding order. Use a numbered physical dummy before production.",
            "Scenario 1: choose Z-fold. Prepare and inspect outside 5,4,1 and inside 2,3,6. Change the complete flat width to 300 mm, prepare again, then save and reopen the editable job.",
            "Scenario 2: choose the eight-page crossfold. Prepare and inspect the upper panels rotated 180 degrees. Follow the panel map: horizontal fold first, vertical second. Print at 100% and confirm the physical dummy."],
        ["Falzlayout-Proofs — DG101", "Falzproof vorbereiten", "Falzproof-Paket speichern…", "Hilfe",
            "Zickzackfalz-Faltblatt", "Wickelfalz mit 3 mm Einschlag", "Achtseitiger Kreuzfalz",
            "Für Druckpersonal zur Prüfung von Feldern und Falzreihenfolge. Vor der Produktion ein nummeriertes Papiermuster falzen.",
            "Szenario 1: Zickzackfalz wählen. Außen 5,4,1 und innen 2,3,6 prüfen. Die gesamte flache Breite auf 300 mm ändern, neu vorbereiten und den editierbaren Auftrag speichern und öffnen.",
            "Szenario 2: achtseitigen Kreuzfalz wählen. Die oberen Felder sind um 180 Grad gedreht. Laut Feldplan zuerst waagerecht, dann senkrecht falzen. Bei 100 % drucken und das Papiermuster prüfen."],
        ["Épreuves de pliage — DG101", "Préparer l’épreuve de pliage", "Enregistrer l’épreuve de pliage…", "Aide",
            "Dépliant en Z", "Pli roulé avec retrait de 3 mm", "Pli croisé de huit pages",
            "Pour les opérateurs vérifiant les panneaux et l’ordre des plis. Réaliser une maquette papier numérotée avant production.",
            "Scénario 1 : choisir le pli en Z. Examiner l’extérieur 5,4,1 et l’intérieur 2,3,6. Passer la largeur totale à plat à 300 mm, préparer à nouveau, puis enregistrer et rouvrir le travail modifiable.",
            "Scénario 2 : choisir le pli croisé de huit pages. Les panneaux supérieurs tournent de 180 degrés. Suivre le plan : pli horizontal puis vertical. Imprimer à 100 % et vérifier la maquette."],
        ["Pruebas de plegado — DG101", "Preparar prueba de plegado", "Guardar prueba de plegado…", "Ayuda",
            "Folleto plegado en Z", "Plegado envolvente con ajuste de 3 mm", "Plegado cruzado de ocho páginas",
            "Para operadores que revisan paneles y orden de plegado. Hacer una maqueta física numerada antes de producir.",
            "Escenario 1: elegir plegado en Z. Revisar exterior 5,4,1 e interior 2,3,6. Cambiar el ancho total desplegado a 300 mm, preparar de nuevo, guardar y abrir el trabajo editable.",
            "Escenario 2: elegir plegado cruzado de ocho páginas. Los paneles superiores giran 180 grados. Seguir el mapa: pliegue horizontal y después vertical. Imprimir al 100 % y comprobar la maqueta."],
        ["Prove di piegatura — DG101", "Prepara la prova di piegatura", "Salva la prova di piegatura…", "Guida",
            "Pieghevole a Z", "Piega avvolta con rientro di 3 mm", "Piega incrociata di otto pagine",
            "Per operatori che verificano pannelli e ordine delle pieghe. Preparare un modello cartaceo numerato prima della produzione.",
            "Scenario 1: scegliere la piega a Z. Controllare esterno 5,4,1 e interno 2,3,6. Cambiare la larghezza totale aperta a 300 mm, preparare di nuovo, salvare e riaprire il lavoro modificabile.",
            "Scenario 2: scegliere la piega incrociata di otto pagine. I pannelli superiori ruotano di 180 gradi. Seguire la mappa: prima piega orizzontale, poi verticale. Stampare al 100% e verificare il modello."],
        ["Provas de dobragem — DG101", "Preparar prova de dobragem", "Guardar prova de dobragem…", "Ajuda",
            "Folheto dobrado em Z", "Dobra enrolada com ajuste de 3 mm", "Dobra cruzada de oito páginas",
            "Para operadores que verificam painéis e ordem das dobras. Fazer uma maquete física numerada antes da produção.",
            "Cenário 1: escolher a dobra em Z. Rever exterior 5,4,1 e interior 2,3,6. Alterar a largura total aberta para 300 mm, preparar de novo, guardar e reabrir o trabalho editável.",
            "Cenário 2: escolher a dobra cruzada de oito páginas. Os painéis superiores rodam 180 graus. Seguir o mapa: dobra horizontal e depois vertical. Imprimir a 100% e confirmar a maquete."],
    ];

    private void Translate()
    {
        translating = true;
        Title = header.Text = Words[lang][0];
        prepare.Content = Words[lang][1]; save.Content = Words[lang][2];
        // Rewrites the editor first. The captions it needs depend only on lang, not on the example
        // list.
        TranslateEditor();
        var current = examples.SelectedIndex;
        // Replacing ItemsSource clears the selection. The index saved above is restored, and
        // nothing selected becomes the first example.
        examples.ItemsSource = Words[lang].Skip(4).Take(3).ToArray();
        examples.SelectedIndex = Math.Max(current, 0);
        translating = false;
        guide.Text = Words[lang][7];
        prepare.ToolTip = Words[lang][1]; save.ToolTip = Words[lang][2]; examples.ToolTip = Words[lang][0];
        // Close raises Closed, which sets help to null, so ShowHelp builds a new window in the new
        // language instead of just activating the old one.
        if (help != null) { help.Close(); ShowHelp(); }
    }

    /// <summary>
    /// Sets the language through the combo box so the real handler runs. It throws if the header
    /// did not change or if that language has an empty entry.
    /// </summary>
    internal void LanguageForCheck(int index)
    {
        language.SelectedIndex = index; UpdateLayout();
        // UpdateLayout forces the pending layout so the check sees the updated controls.
        if (header.Text != Words[index][0] || Words[index].Any(string.IsNullOrWhiteSpace)) throw new Exception("Translation missing");
    }

    internal async Task PrepareAsync(int index)
    {
        // A second click or call during preparation is ignored.
        if (busy) return;
        // The selection is set before busy. If the index changes, the example handler still loads
        // that example and clears old results.
        examples.SelectedIndex = index; busy = true;
        var started = generation;
        progress.IsIndeterminate = true; progress.Visibility = Visibility.Visible;
        // Save stays disabled if preparation fails. Only the finally re-enables Prepare.
        prepare.IsEnabled = save.IsEnabled = false;
        try
        {
            // The settings are read on the UI thread, because WPF controls cannot be touched from
            // the worker thread.
            var selectedFold = foldEditor.Read();
            // Both preparation and PDF export run off the UI thread. The exported bytes are kept
            // so the saved PDF is the same output that was previewed.
            var made = await Task.Run(() =>
            {
                var item = FoldLayoutProof.Prepare(selectedFold);
                return (item.Item1, item.Item2, Bytes: item.Item1.Export(item.Item2));
            });
            if (started != generation) return;
            Source = made.Item1; Plan = made.Item2; Bytes = made.Bytes;
            // Setting the list's index to 0 also fires the form-list handler, so form 0 is
            // rendered twice.
            forms.ItemsSource = Plan.Sheets.Select(s => s.Label).ToArray(); forms.SelectedIndex = 0;
            var shown = await ((MainWindow)Owner).PreviewLayoutPageAsync(Source, Plan, 0);
            if (started != generation) return;
            preview.Source = shown;
            status.Text = $"{Source.Pages.Count} source pages; {Plan.Sheets.Count} forms; {Plan.BlankCount} blank slots. 100%.";
            save.IsEnabled = true;
        }
        finally { prepare.IsEnabled = true; busy = false; progress.IsIndeterminate = false; progress.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Builds the page map from the fold template for the plan's fold, not from the imposed sheets.
    /// It has one row per panel, outside panels first, then inside.
    /// </summary>
    internal static Table Map(LayoutPlan plan)
    {
        var fold = Folding.Template(plan.Settings.Fold);
        // Coordinates and sizes use the invariant culture, so a value such as 98.5 is written as
        // 98.5 even under a German locale, which would otherwise give 98,5.
        return new(new[] { "Face", "Page", "Xmm", "Ymm", "WidthMm", "HeightMm", "RotationDegrees" },
            (from face in new (string, IReadOnlyList<FoldPanel>)[] { ("Outside", fold.Outside), ("Inside", fold.Inside) }
             from p in face.Item2 select new[] { face.Item1, p.PageNumber.ToString(), p.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.Height.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Rotation.ToString() }).ToList());
    }

    private void TranslateEditor()
    {
        // The earlier value is restored instead of cleared, so the call does not end a busy period
        // that its caller may have started.
        var was = busy;
        busy = true;
        try
        {
            var code = DesktopLanguage.Codes[lang];
            foreach (var label in MouseMenus.Walk<TextBlock>(foldEditor))
            {
                // The first pass keeps the original text in Tag. Later passes always translate
                // from that source text, not from an earlier translation.
                label.Tag ??= label.Text;
                label.Text = DesktopLanguage.TranslateIn(label.Tag?.ToString() ?? "", code);
            }
            foreach (var button in MouseMenus.Walk<Button>(foldEditor))
            {
                button.Tag ??= button.Content?.ToString();
                button.Content = DesktopLanguage.TranslateIn(button.Tag?.ToString() ?? "", code);
            }
            // Replacing ItemsSource loses the selection, so the index is saved and restored. This
            // depends on Folding.Catalogue keeping its order.
            var selected = foldEditor.Scheme.SelectedIndex;
            foldEditor.Scheme.ItemsSource = Folding.Catalogue.Select(x => new { Name = DesktopLanguage.TranslateIn(x.Name, code) }).ToArray();
            foldEditor.Scheme.SelectedIndex = selected;
            // The same save-and-restore for the input mode, whose two items are rebuilt in the
            // current language.
            var mode = foldEditor.Input.SelectedIndex;
            foldEditor.Input.ItemsSource = new[] { "Individual numbered panels", "Two complete flat faces" }
                .Select(x => DesktopLanguage.TranslateIn(x, code)).ToArray();
            foldEditor.Input.SelectedIndex = mode;
            foldEditor.Marks.Content = DesktopLanguage.TranslateIn("Print fold ticks outside the leaflet", code);
        }
        finally { busy = was; }
    }

    internal void SavePackage(string folder)
    {
        // The licence check comes before the try, so a refusal leaves no temporary folder.
        Licensing.Require(LicenceTier.Studio, "Fold layout proof package export");
        if (Source is null || Plan is null || Bytes is null) throw new LayoutException("Prepare an example first.");
        // Only a new path is accepted, so an existing file or folder is never overwritten.
        if (Directory.Exists(folder) || File.Exists(folder)) throw new IOException("Choose a new folder; existing outputs are protected.");
        // Files are written to a sibling folder with a unique suffix first, so the final name only
        // appears once every file is complete.
        string invisible = $"{folder}.partial-{Guid.NewGuid():N}";
        Directory.CreateDirectory(invisible);
        try
        {
            // Writes the bytes exported during preparation, not a new render.
            Source.SaveNew(Path.Combine(invisible, "proof.pdf"), Bytes);
            SavedJob.Save(Path.Combine(invisible, "editable.renravikjob"), Source, Plan.Settings, Array.Empty<ToolRequest>());
            Tabular.WriteCsv(Path.Combine(invisible, "page-map.csv"), Map(Plan));
            Tabular.WriteXlsx(Path.Combine(invisible, "page-map.xlsx"), Map(Plan));
            // The README text is the same as the help window's text in the current language.
            File.WriteAllText(Path.Combine(invisible, "README.txt"), string.Join("\n\n", Words[lang].Skip(7)) + "\n\n" + Technical);
            int tries = 0;
            // A failed move is retried up to five times, waiting 100, 200, 300, 400 and 500 ms,
            // while the target still does not exist. If the target appears or the retries run out,
            // the exception is passed on.
            while (true) try { Directory.Move(invisible, folder); break; }
                catch (IOException) when (tries < 5 && !Directory.Exists(folder)) { Thread.Sleep(100 * (++tries)); }
        }
        catch { if (Directory.Exists(invisible)) Directory.Delete(invisible, true); throw; }
    }
    /// <summary>
    /// True only after a successful preparation that has not been cleared since.
    /// </summary>
    internal bool ReviewedForCheck => save.IsEnabled && Plan is not null && Bytes is not null;
    /// <summary>
    /// Goes through the example handler, so it loads that example and clears any prepared proof.
    /// </summary>
    internal void SelectForCheck(int n) => examples.SelectedIndex = n;

    internal void ShowHelp()
    {
        // Only one help window is open at a time. A second request brings it to the front.
        if (help is not null) { help.Activate(); return; }
        help = new Window { Owner = this, Title = Words[lang][3], Width = 800, Height = 650 };
        var panel = new DockPanel { Margin = new Thickness(15) };
        var query = new TextBox { ToolTip = "Search help" };
        var search = SpeechDraft.WithButton(query, "fold layout help search");
        DockPanel.SetDock(search, Dock.Top);
        panel.Children.Add(search);
        var zoom = new Slider { Minimum = 12, Maximum = 28, Value = 18 };
        DockPanel.SetDock(zoom, Dock.Top); panel.Children.Add(zoom);
        // Paragraphs are separated by blank lines, which the search filter below relies on.
        string text = string.Join("\n\n", Words[lang].Skip(7)) + "\n\n" + Technical;
        var body = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 18
        };
        panel.Children.Add(body);
        // Shows only the paragraphs that contain the query, ignoring case. An empty query matches
        // every paragraph and restores the full text.
        query.TextChanged += (_,_) => body.Text = string.Join("\n\n", text.Split("\n\n").Where(x => x.Contains(query.Text, StringComparison.OrdinalIgnoreCase)));
        // The slider sets the help text size between 12 and 28.
        zoom.ValueChanged += (_,_) => body.FontSize = zoom.Value;
        help.Content = panel;
        // Resetting the field lets ShowHelp and Translate open a fresh window later.
        help.Closed += (_,_) => help = null;
        help.Show();
    }
}
