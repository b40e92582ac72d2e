/*
 * Holds the interface language for the whole app as static state and translates English source
 * strings through a phrase table loaded from embedded tab-separated resources. Initialize must run
 * first. It fills the table, restores the saved choice and hooks every element's Loaded event, so
 * windows and controls are translated as they appear. Bind records each translated property with
 * its English source in a weak list. Set uses that list to re-translate on-screen text after a
 * switch, then notifies the combo template and Changed listeners. Menu and Options build controls
 * that call Set and follow these notifications.
 */
namespace SharedDesktop;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

public static class DesktopLanguage
{
    /// <summary>
    /// Codes, Names and CultureCodes are parallel: one index picks a language's code, display name
    /// and formatting culture, and every phrase array uses the same order.
    /// </summary>
    public static readonly string[] Codes = { "en", "de", "fr", "es", "it", "pt" };
    public static readonly string[] Names = { "English", "Deutsch", "Français", "Español", "Italiano", "Português" };
    private static readonly string[] CultureCodes = { "en-GB", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-PT" };
    /// <summary>
    /// Only ever assigned a member of Codes (Initialize and Set both check), so
    /// Array.IndexOf(Codes, Language) elsewhere never returns -1.
    /// </summary>
    public static string Language { get; private set; } = "en";
    /// <summary>
    /// When assigned, Menu clicks call this with the chosen code instead of Set, leaving it to the
    /// hook whether and how Set runs.
    /// </summary>
    public static Action<string>? Choose;
    /// <summary>
    /// Keyed by the English source text; each value holds one string per language in Codes order,
    /// English first, and a later row with the same key replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, string[]> phrases = new();
    private static readonly Notifier notifier = new();
    /// <summary>
    /// Each entry keeps the text a property held before translation; weak references let closed
    /// windows be collected, and Set prunes dead entries.
    /// </summary>
    private static readonly List<(WeakReference<DependencyObject> Target, DependencyProperty Property, string Source)> targets = new();
    /// <summary>
    /// Empty until Initialize sets it, so saving a choice in Set needs Initialize to have run.
    /// </summary>
    private static string path = "";

    /// <summary>
    /// Tables load in this fixed order, so a key found in several tables ends with the row read
    /// last; the first four resources must exist, while the later ones are skipped when absent.
    /// </summary>
    public static void Initialize(string profile)
    {
        path = Path.Combine(profile, "language.json");
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.Languages"))
        using (StreamReader reader = new(source!))
            for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                // Rows of this first table need ten cells; the reorder maps column 0 to English, 3
                // to German, 2 to French, 1 to Spanish, 5 to Italian and 4 to Portuguese, ignores
                // columns 6 to 9 and keeps cells as written.
                String[] fields = line.Split('\t');
                if (fields.Length == 10)
                    phrases[fields[0]] = new[] { fields[0], fields[3], fields[2], fields[1], fields[5], fields[4] };
            }

        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.AdditionalLanguages"))
        using (var reader = new StreamReader(source!))
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                // These tables have six cells already in Codes order; a literal backslash-n in a
                // cell becomes a real line break, and rows with any other cell count are skipped.
                string[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                if (fields.Length == 6) phrases[fields[0]] = fields;
            }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.RegistrationLanguages"))
        using (StreamReader reader = new(source!))
            for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                if (fields.Length == 6) phrases[fields[0]] = fields;
            }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.ProductLanguages"))
        using (StreamReader reader = new(source!))
            for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                if (fields.Length == 6) phrases[fields[0]] = fields;
            }
        // From here on a missing resource gives a null stream and that table is simply skipped.
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Batch.Languages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Batch.FoundationLanguages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SharedDesktop.DomainLanguages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("OcrSearch.Languages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ScanBatchLanguages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        String[] fields = line.Split('\t').Select(cell => cell.Replace("\\n", "\n")).ToArray();
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        using (Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ReceiptLanguages"))
            if (source is not null) using (StreamReader reader = new(source))
                    for (String? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                    {
                        // Cells here are stored as written, with backslash-n sequences left
                        // unconverted.
                        String[] fields = line.Split('\t');
                        if (fields.Length == 6) phrases[fields[0]] = fields;
                    }
        try
        {
            // The choice is stored as a JSON string such as "de"; a missing or unreadable file,
            // bad JSON or an unknown code leaves Language unchanged, which is English on first
            // start.
            string? file = JsonSerializer.Deserialize<string>(File.ReadAllText(path));
            if (file is not null && Codes.Contains(file)) Language = file;
        }
        catch { }

        // Translate every newly loaded window and row set without relying on each screen rendering again.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, (RoutedEventHandler)((__, _) =>
        {
            // A window gets its whole logical tree registered, including context menus; any other
            // element binds only itself, since its children raise Loaded on their own.
            if (__ is Window window) RegisterTree(window);
            else if (__ is FrameworkElement element) Attach(element);
        }));
    }

    /// <summary>
    /// Translates a template and interpolates the arguments using the current language's culture.
    /// </summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.GetCultureInfo(CultureCodes[Array.IndexOf(Codes, Language)]), Translate(key), values);

    public static string Translate(string source) => TranslateIn(source, Language);

    public static string TranslateIn(string source, string language)
    {
        // An unknown language code falls back to index 0, the English column, which equals the key
        // itself.
        int item = Math.Max(0, Array.IndexOf(Codes, language));
        // An exact match wins; the steps below only run for text that is not a key.
        if (phrases.TryGetValue(source, out var items)) return items[item];
        // One trailing marker is peeled off and re-appended, so with a row for "Open", "Open…"
        // becomes that row's text plus "…"; the remaining base must be an exact key.
        foreach (string suffix in new[] { "…", "...", " / F1", " *" })
            if (source.EndsWith(suffix) && phrases.TryGetValue(source[..^suffix.Length], out var suffixed))
                return suffixed[item] + suffix;
        // This closing sentence is translated on its own: the front part runs through the full
        // lookup again and the two results are joined with one space.
        if (source.EndsWith(" Current work is unchanged."))
            return TranslateIn(source[..^" Current work is unchanged.".Length], language) + " " + TranslateIn(" Current work is unchanged.".TrimStart(), language);

        // Translate recognizable English sub-parts inside composed messages (outcome and reason/next-step sentences).
        foreach(var known in phrases.Where(p => p.Key.EndsWith(": ")).OrderByDescending(p => p.Key.Length))
            if (source.StartsWith(known.Key, StringComparison.Ordinal))
                return known.Value[item] + source[known.Key.Length..];
        // Failing the longest-first prefix match above, text is split at the first ": " and each
        // side recurses when either side is a key; for example "Saved: disk full" with only
        // "Saved" known yields the translated label, ": " and "disk full" unchanged.
        int separator = source.IndexOf(": ", StringComparison.Ordinal);
        // A ": " at position 0 is not treated as a separator.
        if (separator > 0)
        {
            var left = source[..separator]; var right = source[(separator + 2)..];
            if (phrases.ContainsKey(left) || phrases.ContainsKey(right))
                return TranslateIn(left, language) + ": " + TranslateIn(right, language);
        }
        // Text with no known part comes back unchanged, so it stays in English.
        return source;
    }

    /// <summary>
    /// Walks from the node itself up to the root, using visual parents for visuals and logical
    /// parents otherwise, and reports whether any of them is a data or input control.
    /// </summary>
    private static bool DataContent(DependencyObject node)
    {
        // Do not translate content supplied from workflow data or lookup values.
        while (node is not null)
        {
            if (node is DataGrid or TextBox or PasswordBox or ComboBox or ListBox) return true;
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }
    private static void Bind(DependencyObject target, DependencyProperty property)
    {
        // Only string values are taken, so panels or images as content are left alone; a target
        // already tracked for this property is skipped, which keeps the first English source when
        // Loaded fires again after translation.
        if (target.GetValue(property) is not string source || targets.Any(t => t.Property == property && t.Target.TryGetTarget(out var existing) && existing == target)) return;
        targets.Add((new WeakReference<DependencyObject>(target), property, source));
        // The list keeps the English source while the property shows the current language.
        target.SetValue(property, Translate(source));
    }

    private static void Attach(FrameworkElement element)
    {
        if (DataContent(element)) return;
        // TextBlock Text is bound independently; MenuItem Header and button Content are exclusive
        // branches, and every element's ToolTip is bound when it holds a string.
        if (element is TextBlock) Bind(element, TextBlock.TextProperty);
        if (element is MenuItem) Bind(element, HeaderedItemsControl.HeaderProperty);
        else if (element is System.Windows.Controls.Primitives.ButtonBase) Bind(element, ContentControl.ContentProperty);
        Bind(element, FrameworkElement.ToolTipProperty);
    }
    public static void RegisterTree(DependencyObject root)
    {
        if (root is FrameworkElement element)
        {
            // Input and data controls get only their tooltip translated and their children are not
            // walked, matching what DataContent excludes.
            if (root is TextBox or PasswordBox or DataGrid or ComboBox or ListBox) { Bind(element, FrameworkElement.ToolTipProperty); return; }
            Attach(element);
            // Context menus sit outside the logical tree, so they are walked explicitly.
            var menu = element.ContextMenu; if (menu is not null) RegisterTree(menu);
        }
        // Logical children that are plain strings rather than DependencyObjects are skipped; their
        // text is reached through the owning control's bound property.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) RegisterTree(child);
    }

    public static void Set(string code, bool save = true)
    {
        // Include ContextMenu and other existing visuals before applying the new setting.
        if (Application.Current is not null) foreach (Window w in Application.Current.Windows) RegisterTree(w);
        // An unsupported code throws here, after open windows are registered but before anything
        // is saved or switched.
        if (!Codes.Contains(code)) throw new ArgumentException("Unsupported language.");
        if (save)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The new file is written beside the old one and moved over it with overwrite, so
            // language.json is replaced in one move rather than rewritten in place.
            string temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(code));
            File.Move(temp, path, true);
        }
        // Captured before Language changes: only targets still showing their source translated
        // into the old language are re-translated, so text a screen replaced stays. A TextBlock
        // from "Save" still showing "Save" qualifies; one later set to "Saved 3 files" does not.
        var directed = targets.Where(t => t.Target.TryGetTarget(out var d) && Equals(d.GetValue(t.Property), Translate(t.Source))).ToArray();
        Language = code;
        string cultureName = CultureCodes[Array.IndexOf(Codes, code)];
        // Each window's XmlLanguage gives bindings that format numbers and dates the new culture,
        // for example de-DE for "de".
        if (Application.Current is not null) foreach (Window w in Application.Current.Windows) w.Language = XmlLanguage.GetLanguage(cultureName);
        // Makes the combo items built by Options re-run their MultiBinding, which watches Key.
        notifier.Notify();
        foreach (var d in directed) if(d.Target.TryGetTarget(out var target)) target.SetValue(d.Property, Translate(d.Source));
        // Drops entries whose element has been collected.
        targets.RemoveAll(t => !t.Target.TryGetTarget(out _));
        Changed?.Invoke();
    }

    public static event Action? Changed;

    /// <summary>
    /// Opens the bundled HTML guide through the shell with language and product as query values;
    /// with French and product 2 the file URI gets ?lang=fr&amp;product=2. A missing file throws
    /// before anything opens.
    /// </summary>
    public static void Guide(int product)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Guides", "POC-Operator-Guide.html");
        if (!File.Exists(file)) throw new FileNotFoundException("The operator guide is missing. Extract the complete release folder.", file);
        Process.Start(new ProcessStartInfo(new Uri(file).AbsoluteUri + "?lang=" + Language + "&product=" + product) { UseShellExecute = true });
    }

    /// <summary>
    /// The converter ignores Key's value; binding to it only makes each item re-run and
    /// re-translate when Set calls Notify.
    /// </summary>
    public static void Options(ComboBox choice)
    {
        choice.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TextBlock)) };
        var text = new MultiBinding { Converter = new Converter() }; text.Bindings.Add(new Binding()); text.Bindings.Add(new Binding(nameof(notifier.Key)) { Source = notifier });
        choice.ItemTemplate.VisualTree.SetBinding(TextBlock.TextProperty, text);
    }

    public static MenuItem Menu(Window owner)
    {
        // These English header and tooltip strings are translated like other controls when the
        // menu loads, since MenuItem Header and ToolTip are bound.
        var root = new MenuItem { Header = "Language", ToolTip = "Choose the interface language. Untranslated content remains explicitly in English." };
        foreach (var item in Codes.Zip(Names))
        {
            string code = item.First;
            // A checkable option toggles itself on click, so the handler recomputes every mark
            // from the name of the current Language and the marks follow the language rather than
            // the click.
            var option = new MenuItem { Header = item.Second, IsCheckable = true, IsChecked = Language == code };
            option.Click += (_, _) =>
            {
                // Errors from Choose or Set, such as an unsupported code or a failed save, are
                // shown in a translated dialog instead of propagating.
                try { if (Choose is not null) Choose(code); else Set(code); foreach (var checkedOption in root.Items.OfType<MenuItem>()) checkedOption.IsChecked = checkedOption.Header?.ToString() == Names[Array.IndexOf(Codes, Language)]; }
                catch (Exception ex) { LocalizedDialogs.Show(owner, ex.Message, "Language"); }
            };
            root.Items.Add(option);
        }
        // Keeps the marks in step when the language changes elsewhere, for example through another
        // menu or a Choose hook.
        Changed += () => { foreach (var checkedOption in root.Items.OfType<MenuItem>()) checkedOption.IsChecked = checkedOption.Header?.ToString() == Names[Array.IndexOf(Codes, Language)]; };
        root.Items.Add(new Separator());
        // The coverage note goes through LocalizedDialogs, so it appears translated only when its
        // full text is a phrase key.
        var coverage = new MenuItem { Header = "Translation coverage…" };
        coverage.Click += (_, _) => LocalizedDialogs.Show(owner, "Common and primary controls have translations in six languages. Untranslated product text, some hover help, errors and detailed guides currently fall back to English. Native-speaker review and complete coverage are still pending; this build is not fully multilingual yet.", "Translation coverage");
        root.Items.Add(coverage);
        return root;
    }

    /// <summary>
    /// A single shared instance whose Key mirrors Language; Notify raises PropertyChanged for Key
    /// so bound combo items refresh.
    /// </summary>
    private sealed class Notifier : INotifyPropertyChanged { public string Key => Language; public event PropertyChangedEventHandler? PropertyChanged; public void Notify() => PropertyChanged?.Invoke(this, new(nameof(Key))); }
    /// <summary>
    /// Translates the first bound value, the combo item, treating null as empty text; the second
    /// value only triggers re-evaluation. Conversion is one-way, so ConvertBack throws.
    /// </summary>
    private sealed class Converter : IMultiValueConverter
    {
        public object Convert(object[] values, Type type, object parameter, CultureInfo culture) => Translate(values[0]?.ToString() ?? "");
        public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
