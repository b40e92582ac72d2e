/*
 * Runs end-to-end self-checks against live windows, edits saved page-geometry sequence steps, and
 * manages hot-folder queue sessions for the main window. Each verification method loads a fixture
 * PDF through LoadPdfAsync, opens the real window, drives it, and writes PASS text, screenshots or
 * JSON into an output folder. The first failed condition throws, so nothing later runs. Geometry
 * editing reflects over an options type to build one input per property, then round-trips the
 * edited values through JSON into a new ToolRequest. Hot-folder sessions live in hotSessions:
 * StartHotFolder launches a queue on a background task and StopHotFolderAsync cancels, awaits and
 * disposes it.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.BundleQueue;
using RenraVik.WindowsDelivery;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Printing;
using System.Windows.Markup;
using IoPath = System.IO.Path;

namespace RenraVik.App;

public partial class MainWindow : Window, IComponentConnector
{
/// <summary>
/// Records the loaded job's SHA-256 before the forms window runs and compares it afterwards.
/// host-checks.txt is written only when the hash is unchanged, and the window is closed even when
/// Verify or the comparison throws.
/// </summary>
public async Task VerifyFormsAsync(string fixture, string output)
{
    // Each call configures registration under a new GUID-based name, so no two verification runs
    // share one.
    if (Licensing.Commercial) SharedRegistration.Brand.Configure("isolated-forms-" + Guid.NewGuid().ToString("N"), ProductContext.Name, ProductContext.Version);
    Directory.CreateDirectory(output);
    var source = Path.Combine(output, "host-source.pdf");
    File.WriteAllBytes(source, FormCaptureExamples.Bytes(0));
    await LoadPdfAsync(source);
    var hash = RequireJob().Sha256;
    var window = CreateFormsWindow(Path.Combine(output, "profile"), true);
    window.Show();
    try
    {
        await window.Verify(output);
        if (RequireJob().Sha256 != hash) throw new Exception("Form capture changed host PDF.");
        File.WriteAllText(Path.Combine(output, "host-checks.txt"), "PASS Actual host PDF source remains unchanged.");
    }
    finally { window.Close(); }
}

/// <summary>
/// Check throws on the first false condition, so the later steps never run, and
/// gang-ui-results.json with passed=true is written only when every check passed.
/// </summary>
internal async Task VerifyGangPlannerAsync(string output)
{
    Directory.CreateDirectory(output);
    var checks = new List<string>();
    void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
        checks.Add("PASS " + message);
    }

    Check(!ProductContext.IsOffice && ToolCatalog.Available.Any(t => t.Id == "gang-planner"), "Gang planner belongs to RenraVik");
    // The sample's bytes must be on disk before LoadPdfAsync opens that path as the working job.
    var source = DocumentTools.Sample(2, 85, 55, IoPath.Combine(output, "cards.pdf"));
    File.WriteAllBytes(source.SourcePath, source.SourceBytes());
    await LoadPdfAsync(source.SourcePath);
    var planner = new GangPlannerWindow(this, source, GangProduct.Postcard, IoPath.Combine(output, "queue"));
    planner.Show();
    await Task.Delay(100);
    var store = planner.Store;
    // Page 0 becomes the order's front artwork and page 1 its back.
    var front = store.Capture(source, 0);
    var back = store.Capture(source, 1);
    var hot = new GangOrder
    {
        Reference = "EXPRESS-A", Customer = "Native fixture", Product = GangProduct.Postcard,
        Quantity = 5, Ready = true, HoldReason = "", Stock = "350gsm uncoated", Back = back, Front = front,
        Service = GangService.SameDay, Due = DateTimeOffset.UtcNow.AddDays(3),
        Numbers = new() { Enabled = true, Sequence = "fixture-cards", Start = 101, X = 5, Y = 5 }
    };
    store.Add(hot);
    // The `with` copy needs a fresh Id so the store holds two distinct orders. Back=null makes the
    // filler single-sided, and an empty Numbers turns numbering off.
    store.Add(hot with
    {
        Id = Guid.NewGuid().ToString("N"), Reference = "FILLER-B", Back = null, Quantity = 2,
        Service = GangService.Economy, Numbers = new()
    });
    planner.Refresh();
    planner.UpdateLayout();
    await CaptureWorkshopAsync((FrameworkElement)planner.Content, IoPath.Combine(output, "01-order-pool.png"));
    var editor = new GangOrderEditor(planner, store, GangProduct.Ncr, source);
    editor.Show();
    await Task.Delay(100);
    await CaptureWorkshopAsync((FrameworkElement)editor.Content, IoPath.Combine(output, "02-ncr-order-editor.png"));
    editor.Close();
    // Plans are computed from the persisted orders and handed to the planner before Preview, which
    // renders the proof from those plans.
    var plans = GangPlanning.Compare(store.Read(), new() { Width = 210, Height = 148, Cycles = 3 });
    planner.SetPlans(plans);
    await planner.Preview();
    Check(planner.HasProof, "Actual first/last cycle PDF opens and renders in native preview");
    // Single() throws unless Preview opened exactly one preview window.
    var viewer = Application.Current.Windows.OfType<SharedPdfPreview>().Single();
    await viewer.Ready;
    await CaptureWorkshopAsync((FrameworkElement)viewer.Content, IoPath.Combine(output, "03-imposed-proof.png"));
    viewer.Close();
    await CaptureWorkshopAsync((FrameworkElement)planner.Content, IoPath.Combine(output, "04-compare.png"));
    planner.ReleaseReviewed("Native test operator", "Exact fixture proof checked");
    Check(planner.SelectedRun is not null, "Reviewed proposal releases through the planner UI");
    // The null check above guards this dereference, and the run's plan drives the outcome records
    // below.
    var run = planner.SelectedRun!;
    Check(store.Read().Runs.Length == 1, "Release persisted once");
    Check(File.Exists(IoPath.Combine(output, "kit", "press-0001.pdf")) && File.Exists(IoPath.Combine(output, "kit", "master-traveller.pdf")), "Production kit contains press PDF, master traveller and order records");
    // Each allocation is recorded as fully accepted. The later check expects every order's
    // accepted count to equal its Quantity, which holds only if an order's allocations add up to its
    // quantity.
    foreach (var a in run.Plan.Allocations)
        store.RecordOutcome(run.Plan.Id, a.OrderId, 0, a.Quantity, true, "Native test operator", "All fixture units accepted", false);
    store.Stage(run.Plan.Id, GangStage.Packed, "Native test operator", "Identified piles packed");
    planner.Refresh();
    await CaptureWorkshopAsync((FrameworkElement)planner.Content, IoPath.Combine(output, "05-released-actuals.png"));
    Check(store.Read().Runs[0].Stage == GangStage.Packed && store.Read() is var pool && pool.Orders.All(o => GangPlanning.Accepted(pool, o.Id) == o.Quantity), "Accepted actuals and packing history persist without advancing unresolved serials");
    planner.Close();
    // The planner is reopened with no source PDF over the same queue folder, so the run can only
    // come from what the store persisted.
    var reopened = new GangPlannerWindow(this, null, GangProduct.Postcard, IoPath.Combine(output, "queue"));
    reopened.Show();
    await Task.Delay(100);
    Check(reopened.Store.Read().Runs[0].Plan.Id == run.Plan.Id, "Reopening the planner retains the same frozen job bag");
    reopened.Close();
    // Compares the open job with the sample's own hash, confirming that release and staging left
    // the working PDF untouched.
    Check(RequireJob().Sha256 == source.Sha256, "Queue processing leaves the open working PDF unchanged");
    File.WriteAllText(IoPath.Combine(output, "gang-ui-results.json"), JsonSerializer.Serialize(new { passed = true, checks }, GangOrderStore.Json));
}

internal void OpenGangPlanner(GangProduct product = GangProduct.Postcard)
{
    // Failures while constructing or showing the planner are reported through Error rather than
    // propagating to the caller.
    try { new GangPlannerWindow(this, job, product).Show(); }
    catch (Exception e) { Error(e.Message); }
}

/// <summary>
/// Maps option property names to display labels, and any unlisted name is shown unchanged.
/// </summary>
static string GeometryLabel(string name) => name switch
{
    "Pages" => "Source pages", "XMm" => "Trim position X / centre offset · mm", "YMm" => "Trim position Y / centre offset · mm",
    "WidthMm" => "Width · mm", "HeightMm" => "Height · mm", "BleedLeftMm" => "Bleed left · mm",
    "BleedTopMm" => "Bleed top · mm", "BleedRightMm" => "Bleed right · mm", "BleedBottomMm" => "Bleed bottom · mm",
    "MissingPolicy" => "Missing source area", "SquareToleranceMm" => "Square tolerance · mm",
    "Size" => "Paper size", "Artwork" => "Artwork size", _ => name
};

/// <summary>
/// Text over 32,768 characters is never parsed. Otherwise each top-level property except Version
/// becomes "label: raw JSON value". For example, {"Version":1,"WidthMm":90} yields "TARGET: SOURCE
/// PAGES\nWidth · mm: 90" followed by the fixed explanation, and malformed JSON yields the fallback
/// message.
/// </summary>
static string GeometryStepDescription(ToolRequest request)
{
    if (request.Text.Length > 32_768) return "Source-page settings exceed the supported size. The complete record remains retained.";
    try
    {
        using var parsed = JsonDocument.Parse(request.Text);
        return "TARGET: SOURCE PAGES\n" + string.Join("\n", parsed.RootElement.EnumerateObject().Where(p => p.Name != "Version")
            .Select(p => GeometryLabel(p.Name) + ": " + p.Value)) +
            "\n\nThis step runs before the sequence's final sheet layout. Replaying uses the chosen page selection against that input. Edit changes this sequence draft; Play applies the complete sequence to the current input.";
    }
    catch (JsonException) { return "Incomplete geometry settings. Recreate this operation in its page tool."; }
}

/// <summary>
/// Returns null unless Save succeeds. Kind "draw-page" selects DrawPageOptions, and every other
/// kind is treated as StandardisationOptions.
/// </summary>
RenraVik.Pdf.ToolRequest? EditGeometrySequenceStep(Window owner, RenraVik.Pdf.ToolRequest request)
{
    if (request.Text.Length > 32_768) throw new RenraVik.Core.LayoutException("Geometry settings exceed the supported size.");
    Type settingsType = request.Kind == "draw-page" ? typeof(RenraVik.Pdf.DrawPageOptions) : typeof(RenraVik.Pdf.StandardisationOptions);
    object value = System.Text.Json.JsonSerializer.Deserialize(request.Text, settingsType, GeometryJson) ?? throw new RenraVik.Core.LayoutException("Geometry settings are missing.");
    var window = new Window { Owner = owner, Title = "Edit source-page sequence settings", Width = 575, Height = 750, Background = Brushes.White };
    var panel = new StackPanel { Margin = new Thickness(20) };
    window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    panel.Children.Add(new TextBlock { Text = "Edit this saved sequence step. These settings affect source pages before the final sheet layout. This changes the sequence draft; review its complete result when you Play it. For draw-page Centred placement, X/Y are offsets from each page centre; AbsoluteTopLeft uses distances from its top-left. AllowBlankExtension adds blank paper and does not create bleed artwork.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
    var controls = new Dictionary<string, FrameworkElement>();
    // Enum properties get a ComboBox of their names. Everything else gets a TextBox formatted with
    // the invariant culture, so decimals show a dot, as the Save parser expects.
    foreach (var p in settingsType.GetProperties().Where(p => p.Name != "Version"))
    {
        panel.Children.Add(new TextBlock { Text = GeometryLabel(p.Name), FontWeight = FontWeights.SemiBold });
        var item = p.GetValue(value);
        FrameworkElement input;
        if (p.PropertyType.IsEnum)
        {
            input = new ComboBox { ItemsSource = Enum.GetNames(p.PropertyType), SelectedItem = item?.ToString() };
        }
        else input = new TextBox { Text = Convert.ToString(item, CultureInfo.InvariantCulture) ?? "" };
        input.Margin = new Thickness(0, 3, 0, 10);
        // Controls are keyed by property name so the Save handler finds the same input for each
        // property it reflects again.
        controls[p.Name] = input;
        panel.Children.Add(input);
    }
    var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed };
    var save = new Button { Content = "Save sequence step" };
    panel.Children.Add(save);
    panel.Children.Add(status);
    RenraVik.Pdf.ToolRequest? result = null;
    save.Click += (_, _) =>
    {
        try
        {
            // Starting from the serialised original keeps Version and any other property without a
            // control at its existing value; only edited properties are overwritten.
            var node = System.Text.Json.JsonSerializer.SerializeToNode(value, settingsType, GeometryJson)!.AsObject();
            foreach (var p in settingsType.GetProperties().Where(p => p.Name != "Version"))
            {
                var input = controls[p.Name];
                string entered = input is ComboBox combo ? (string)combo.SelectedItem! : ((TextBox)input).Text;
                // Enums and strings take the text as entered. A blank nullable field becomes null.
                // Anything else must parse as a finite invariant-culture number: "3.5" gives 3.5,
                // while "3,5" fails (Float excludes thousands separators) and "NaN" parses but is
                // rejected by IsFinite.
                if (p.PropertyType.IsEnum || p.PropertyType == typeof(string)) node[p.Name] = entered;
                else if (Nullable.GetUnderlyingType(p.PropertyType) is not null && string.IsNullOrWhiteSpace(entered)) node[p.Name] = null;
                else if (!double.TryParse(entered, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new RenraVik.Core.LayoutException("Enter a finite number for " + GeometryLabel(p.Name));
                else node[p.Name] = number;
            }
            // The edited node is deserialised back into the options type and rebuilt through that
            // kind's own request builder. Any exception here or above is shown in the status text
            // and leaves the dialog open.
            result = request.Kind == "draw-page"
                ? RenraVik.Pdf.DrawPage.ToToolRequest(System.Text.Json.JsonSerializer.Deserialize<RenraVik.Pdf.DrawPageOptions>(node, GeometryJson)!)
                : RenraVik.Pdf.PageStandardisation.RecipeRequest(System.Text.Json.JsonSerializer.Deserialize<RenraVik.Pdf.StandardisationOptions>(node, GeometryJson)!);
            // Setting DialogResult closes the dialog, so result is only ever set on this success
            // path before ShowDialog returns.
            window.DialogResult = true;
        }
        catch (Exception e) { status.Text = e.Message; }
    };
    window.ShowDialog();
    return result;
}

/// <summary>
/// Shown modally, so this returns only after the retention window closes.
/// </summary>
internal void ShowGroupedRetentionWindow(RenraVik.BundleQueue.BundleQueue queue) => new GroupedRetentionWindow(this, queue).ShowDialog();

internal async Task VerifyHotFolderExamplesAsync(string folder)
{
    // The path is made absolute before the folder is created and passed to the window, so relative
    // input resolves against the current directory once.
    folder = IoPath.GetFullPath(folder);
    Directory.CreateDirectory(folder);
    var window = new HotFoldersWindow(this);
    window.Show();
    try { await window.VerifyExamples(folder); }
    finally { window.Close(); }
}


    /// <summary>
    /// Subscribing adds a handler each call, so calling this twice would run WindowClosing twice.
    /// </summary>
    private void InitializeHotFolders() => Closing += WindowClosing;

    /// <summary>
    /// Only one hot-folder window exists at a time: a second click activates it, and Closed clears
    /// the field so the next click creates a fresh one.
    /// </summary>
    private void HotFoldersClick(object sender, RoutedEventArgs e)
    {
        if (hotWindow is not null) { hotWindow.Activate(); return; }
        hotWindow = new HotFoldersWindow(this);
        hotWindow.Closed += delegate { hotWindow = null; };
        hotWindow.Show();
    }

    internal IReadOnlyList<HotSession> HotSessions => hotSessions;

    internal Recipe HotLayoutRecipe() => RecipeFiles.WithCompatibilityGuard(new(
        "Current layout", [], ReadSettings(), 1, 2_000));

    /// <summary>
    /// Requires the Workshop licence tier. Running queues are compared by canonical input folder
    /// ignoring case, so two spellings of one folder cannot both run.
    /// </summary>
    internal HotSession StartHotFolder(HotFolderProfile profile)
    {
        Licensing.Require(LicenceTier.Workshop, "starting hot folders");
        if (hotSessions.Any(s => s.Running && HotFolderQueue.CanonicalFolder(s.Queue.Profile.Input)
            .Equals(HotFolderQueue.CanonicalFolder(profile.Input), StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("This input folder already has a running queue.");
        var queue = new HotFolderQueue(profile, new WindowsQueueDelivery(null));
        var session = new HotSession(queue, new CancellationTokenSource());
        // Stopped sessions whose Input string matches ignoring case are dropped before the new one
        // is added, so finished entries for that folder do not accumulate.
        hotSessions.RemoveAll(s => !s.Running && s.Queue.Profile.Input.Equals(profile.Input, StringComparison.OrdinalIgnoreCase));
        hotSessions.Add(session);
        // The queue runs off the UI thread. Work is stored so StopHotFolderAsync can await it, and
        // the session's own token is what stops it.
        session.Work = Task.Run(() => queue.RunAsync(session.Stop.Token));
        return session;
    }

    /// <summary>
    /// Stopping a session that is not running does nothing. Otherwise it cancels, then awaits the
    /// work, and any exception from the work still propagates. Running is cleared and the queue
    /// disposed regardless, and the token source is disposed even if DisposeAsync throws.
    /// </summary>
    internal async Task StopHotFolderAsync(HotSession session)
    {
        if (!session.Running) return;
        session.Stop.Cancel();
        try { await session.Work; }
        finally
        {
            session.Running = false;
            try { await session.Queue.DisposeAsync(); }
            finally { session.Stop.Dispose(); }
        }
    }
}
