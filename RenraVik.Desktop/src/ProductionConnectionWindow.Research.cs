/*
 * Gathers recipient, hosting and reference choices plus an optional finishing-rate profile, builds
 * a production exchange record from the host's current capture on a background task, shows it as
 * text for review, and writes it to a new JSON file only after the user acknowledges it. Each user
 * edit increments a generation counter and clears the reviewed record and the acknowledgement, so
 * a calculation that started before the edit is thrown away. Saving rebuilds the record on the UI
 * thread and compares review fingerprints, and it refuses to save if anything differs. The busy,
 * closing and changing flags coordinate the async preview, a close that has to wait, and input
 * changes made from code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using FontWeights = System.Windows.FontWeights;
using Window = System.Windows.Window;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

/// <summary>
/// A deliberate, calculation-only private planning record.
/// Destination and account references are user-entered internal labels;
/// this window performs no network, queue, device or printer work.
/// </summary>
internal sealed class ProductionConnectionWindow : Window
{
    /// <summary>
    /// Supplies the stored finishing-rate profiles on load and checks the output path before a
    /// save.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// Called again at every preview and every save, so each record is built from a fresh snapshot
    /// of plan, source, stock, equipment and costs.
    /// </summary>
    private readonly Func<FinishingEstimateCapture> capture;
    private readonly Func<string> reference;
    private readonly ComboBox target;
    private readonly ComboBox location;
    private readonly TextBox destination;
    private readonly TextBox account;
    private readonly TextBox queue;
    private readonly ComboBox rates;
    private readonly CheckBox includeRates;
    private readonly CheckBox acknowledged;
    private readonly TextBox detail;
    private readonly TextBlock status;
    private readonly Button preview;
    private readonly Button save;
    /// <summary>
    /// Completed once the Loaded handler ends, whether it succeeds or fails; asynchronous
    /// continuations stop awaiting code from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// True while PreviewAsync runs; it blocks a second preview, disables both buttons and
    /// postpones closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set when a close is requested during a preview, so the preview's finally block can close the
    /// window afterwards.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Suppresses Changed while inputs are set from code, so those updates do not count as user
    /// edits.
    /// </summary>
    private bool changing;
    /// <summary>
    /// PreviewAsync records this value when it starts; if the user edits while it runs (say 3
    /// becomes 4), the finished record no longer matches and is discarded.
    /// </summary>
    private long generation;
    internal Task Ready => ready.Task;
    /// <summary>
    /// Holds only the record computed for the current generation; it is null after any edit and
    /// while a preview runs.
    /// </summary>
    internal ProductionExchangeRecord? Reviewed { get; private set; }
    internal string ReviewText => detail.Text;
    internal bool SaveEnabled => save.IsEnabled;

    internal ProductionConnectionWindow(
        MainWindow host, Window owner,
        Func<FinishingEstimateCapture> capture,
        Func<string> reference)
    {
        // Starting with the first enum value selected means the casts in Inputs have a selection
        // from the start.
        target = new()
        {
            ItemsSource = Enum.GetValues<ProductionExchangeTarget>(),
            SelectedIndex = 0
        };
        location = new()
        {
            ItemsSource = Enum.GetValues<ProductionHostKind>(),
            SelectedIndex = 0
        };
        destination = new();
        account = new();
        queue = new();
        // Items are filled in by the Loaded handler; the list shows each profile's Name.
        rates = new() { DisplayMemberPath = nameof(FinishingRateProfile.Name) };
        includeRates = new() { Content = "Include selected finishing-rate proposal" };
        acknowledged = new() { Content = "I reviewed the assumptions and agree this private record may disclose our internal costs",
            Margin = new(0, 10, 0, 8) };
        detail = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(12) };
        status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 7, 0, 5) };
        preview = new() { Content = "Review / refresh record", MinHeight = 34 };
        // Starts disabled; only Update enables it, once an exportable reviewed record exists and
        // the acknowledgement is ticked.
        save = new()
        {
            Content = "Save integration record…",
            MinHeight = 34,
            Margin = new(10, 0, 0, 0),
            IsEnabled = false
        };
        (this.host, this.capture, this.reference) =
            (host, capture, reference);
        Owner = owner;
        Title = "Production connections · private planning record";
        Width = 1100;
        Height = 800;
        MinWidth = 900;
        MinHeight = 650;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(20),
            Background = Brushes.White };
        Content = root;
        var heading = new StackPanel();
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        heading.Children.Add(new TextBlock
        {
            Text = "Prepare a ClickSafe / SetFlow connection record",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        heading.Children.Add(new TextBlock
        {
            Text = "Choose the future recipient and your own local/network host, account and queue references, or leave them unconfigured. No connection is made. Never enter passwords, tokens or other credentials.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 8, 0, 15)
        });
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(status);
        footer.Children.Add(acknowledged);
        var buttons = new WrapPanel { HorizontalAlignment =
            HorizontalAlignment.Right };
        footer.Children.Add(buttons);
        buttons.Children.Add(preview);
        buttons.Children.Add(save);
        var close = new Button { Content = "Close", MinHeight = 34, Margin = new(10, 0, 0, 0) };
        buttons.Children.Add(close);
        // The Closing handler may cancel this close while a preview is running.
        close.Click += (_, _) => Close();

        // Three columns: 310 for the input fields, an 18-wide gap, and the rest for the review
        // text. Because the grid is added last, the DockPanel gives it the remaining space.
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(310) });
        body.ColumnDefinitions.Add(new() { Width = new(18) });
        body.ColumnDefinitions.Add(new());
        root.Children.Add(body);
        var fields = new StackPanel();
        body.Children.Add(new ScrollViewer
        {
            Content = fields,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // Adds a wrapped label followed by its control to the left-hand column, keeping the two in
        // order.
        void AddField(string text, Control control)
        {
            fields.Children.Add(new TextBlock { Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 9, 0, 4) });
            fields.Children.Add(control);
        }
        AddField("Recipient module", target);
        AddField("Intended hosting", location);
        AddField("Host reference · optional, not an address we contact", destination);
        AddField("Account reference · optional, no credentials", account);
        AddField("Queue / workflow reference · optional", queue);
        fields.Children.Add(new TextBlock { Text = "Finishing assumptions",
            FontWeight = FontWeights.SemiBold, Margin = new(0, 20, 0, 7) });
        fields.Children.Add(includeRates);
        fields.Children.Add(rates);
        fields.Children.Add(new TextBlock
        {
            Text = "Optional rates are saved local profiles from Estimate finishing times. The proposal is included for review; current saved cost times remain the price basis. Applying new times is a separate action.\n\nThis manual record is planned only / no retained printer output. The API can bind an existing checked printer artifact. No PDF or original files are embedded here.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 12, 0, 0)
        });
        Grid.SetColumn(detail, 2);
        body.Children.Add(detail);

        // Every input that feeds the record goes through Changed, which invalidates the review.
        // The acknowledgement box calls only Update, so ticking it never discards the review it
        // refers to.
        foreach (TextBox box in new[] { destination, account, queue })
            box.TextChanged += (_, _) => Changed();
        foreach (ComboBox box in new[] { target, location, rates })
            box.SelectionChanged += (_, _) => Changed();
        includeRates.Checked += (_, _) => Changed();
        includeRates.Unchecked += (_, _) => Changed();
        acknowledged.Checked += (_, _) => Update();
        acknowledged.Unchecked += (_, _) => Update();
        preview.Click += async (_, _) => await PreviewAsync();
        // Errors from SaveReviewed, such as a failed guard, a fingerprint mismatch or a file that
        // already exists, appear in the status line rather than escaping the handler.
        save.Click += (_, _) =>
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Private production exchange|*.json",
                    FileName = "production-exchange-internal.json"
                };
                if (dialog.ShowDialog(this) == true)
                    SaveReviewed(dialog.FileName);
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
        };
        Loaded += async (_, _) =>
        {
            try
            {
                // Assigning ItemsSource can raise SelectionChanged; the flag stops that from
                // counting as a user edit before the first preview.
                changing = true;
                rates.ItemsSource = host.productionStore
                    .Read<FinishingRateProfile>("finishing-rates");
                changing = false;
                await PreviewAsync();
            }
            catch (Exception exception)
            {
                // Reset here as well, because an exception from Read would skip the reset above.
                changing = false;
                status.Text = exception.Message;
            }
            finally
            {
                ready.TrySetResult();
            }
        };
        Closing += (_, e) =>
        {
            // The close is cancelled while a calculation runs; PreviewAsync closes the window
            // itself once the calculation finishes.
            if (busy)
            {
                closing = true;
                e.Cancel = true;
                status.Text = "Finishing the current local calculation before closing…";
            }
        };
    }

    private void Changed()
    {
        // Recipient/source changes make any prior approval stale.
        if (changing) return;
        // Incrementing first means any preview still in flight will see a different value and drop
        // its result.
        generation++;
        Reviewed = null;
        acknowledged.IsChecked = false;
        detail.Text = "Inputs changed. Review again before saving a record.";
        Update();
    }

    private void Update()
    {
        // Save needs three things at once: the window must be idle, the record must be exportable,
        // and the disclosure must be acknowledged. A null Reviewed fails the CanExport comparison.
        preview.IsEnabled = !busy;
        save.IsEnabled = !busy && Reviewed?.CanExport == true &&
            acknowledged.IsChecked == true;
    }

    // Runs on the UI thread.
    private ProductionExchangeInputs Inputs(FinishingEstimateCapture c)
    {
        var connection = new ProductionConnection(
            (ProductionExchangeTarget)target.SelectedItem,
            (ProductionHostKind)location.SelectedItem,
            destination.Text.Trim(),
            account.Text.Trim(),
            queue.Text.Trim());
        var stock = c.Stock;
        var equipment = c.Equipment;
        var costs = c.Costs;
        // With the option ticked but no profile chosen, this throws LayoutException; PreviewAsync
        // and SaveReviewed pass that message to the user.
        var rate = includeRates.IsChecked == true
            ? (rates.SelectedItem as FinishingRateProfile ??
                throw new LayoutException(
                    "Select a saved finishing-rate profile or turn that option off."))
            : null;
        return new(connection, stock, equipment, costs, rate, reference());
    }

    internal void SetConnection(ProductionConnection connection)
    {
        // Setting the five inputs with the flag on, then calling Changed once, leads to one
        // invalidation instead of one for each control.
        changing = true;
        target.SelectedItem = connection.Target;
        location.SelectedItem = connection.HostKind;
        destination.Text = connection.Host;
        account.Text = connection.AccountReference;
        queue.Text = connection.QueueReference;
        changing = false;
        Changed();
    }

    internal async Task PreviewAsync()
    {
        // A second call while a preview is running returns at once and does not queue another
        // preview.
        if (busy) return;
        // Clears the previous approval before calculating, so Save stays disabled even if this
        // calculation fails.
        Reviewed = null;
        acknowledged.IsChecked = false;
        busy = true;
        Update();
        var version = generation;
        try
        {
            var current = capture();
            // Capture and Inputs read WPF controls, so they run here on the UI thread before the
            // background work starts.
            var inputs = Inputs(current);
            // Only the record calculation runs on the thread pool; execution returns to the UI
            // thread after the await.
            var record = await Task.Run(() => ProductionExchange.Create(
                current.Plan, current.Source.Sha256, inputs));
            // If the user edited while this ran, the result is not stored and Reviewed stays null.
            if (version != generation)
            {
                status.Text = "Inputs changed during calculation. Review the current values again.";
                return;
            }
            Reviewed = record;
            // Lists at most 30 physical sheet types, each with its passes in order; the text notes
            // when more are in the JSON. An empty host is shown as unconfigured.
            detail.Text =
$@"PRIVATE / INTERNAL — planned only / no retained printer output

{record.Assumptions.Connection.Target} · {record.Assumptions.Connection.HostKind} host: {(record.Assumptions.Connection.Host.Length == 0 ? "unconfigured" : record.Assumptions.Connection.Host)}
{record.Forms.Length} PDF forms · {record.PhysicalSheetTypes.Length} physical sheet types per run
Good runs {record.Runs.FirstGoodRun}–{record.Runs.LastGoodRun} · {record.Runs.CompleteSetsPerRun} complete sets/run · {record.Runs.PlannedCompleteSets} planned sets
{record.Runs.GoodSheets} good sheets + {record.Runs.UnallocatedWasteSheets} unallocated waste/make-ready

Current production estimate: {record.Estimate.Total:0.00} {record.Estimate.Currency}
Cut {record.Assumptions.Costs.CutMinutes:0.###} min · fold {record.Assumptions.Costs.FoldMinutes:0.###} min · other {record.Assumptions.Costs.OtherMinutes:0.###} min
{(record.FinishingProposal == null
    ? "No separate finishing-rate proposal included.\n"
    : "Separate finishing-rate proposal included; it has not replaced these current cost times.\n")}
{string.Join("\n", record.PhysicalSheetTypes.Take(30).Select(s =>
  $"Sheet type {s.PhysicalSheetNumber}: " +
  string.Join(" → ", s.Passes.Select(p =>
      $"pass {p.PassNumber}, {p.Face}, PDF form {p.FormNumber}"))))}{(record.PhysicalSheetTypes.Length > 30 ? "\nFurther sheet types are included in the JSON record." : "")}

{string.Join("\n\n", record.Findings.Select(f => $"{f.Level}: {f.Problem}\n{f.Remedy}"))}

PRIVATE / INTERNAL planning exchange for ClickSafe or SetFlow. Contains entered costs, machine limits, host/account/queue references and optional finishing assumptions. No credentials, network request, queue submission, device discovery, measured billing, production release, physical-sheet completion or recipient acknowledgement. The named target has not accepted this contract.

Actual artwork SHA-256: {record.Binding.ArtworkSha256}
Plan fingerprint: {record.Binding.PlanFingerprint}";
            // A record that cannot be exported stays in Reviewed, but Update keeps Save disabled
            // for it.
            status.Text = record.CanExport
                ? "Review the recipient references, private costs and findings, then acknowledge to save a new JSON file."
                : "This record is held. Resolve each Error above and review again.";
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            // Replaces any partial text, so nothing from a failed attempt can be mistaken for a
            // reviewed record.
            detail.Text = "A complete record could not be prepared. No job or output was changed.";
        }
        finally
        {
            // Always runs, even after a discarded or failed calculation, so the buttons come back
            // and a postponed close goes ahead.
            busy = false;
            Update();
            if (closing) Close();
        }
    }

    // A deliberate, explicit representation of the disclosure checkbox.
    internal void Acknowledge(bool value) => acknowledged.IsChecked = value;

    // UI thread only. Recalculates from the approved source/settings, checks
    // that nothing drifted, and then writes the record to a new file.
    internal void SaveReviewed(string path)
    {
        // Repeats the button's conditions here, so a direct call from code cannot skip review or
        // acknowledgement.
        if (busy || Reviewed?.CanExport != true || acknowledged.IsChecked != true)
            throw new LayoutException(
                "Review the complete exchange and acknowledge disclosure of private costs before saving.");
        var current = capture();
        // Rebuilds the record from a fresh capture instead of writing the stored one, so the bytes
        // saved reflect the current state.
        var record = ProductionExchange.Create(current.Plan, current.Source.Sha256,
            Inputs(current));
        // Any change in the artwork, plan, costs, references or rate profile since review gives a
        // different fingerprint, and the save stops before the file is touched.
        if (record.ReviewFingerprint != Reviewed.ReviewFingerprint)
            throw new LayoutException(
                "Artwork, layout, costs, destination or assumptions changed. Refresh and review before saving.");
        // The host's path check runs before any bytes are written.
        host.ProtectSource(path);
        var bytes = ProductionExchange.Bytes(record);
        // CreateNew throws if the file already exists, so an existing record is never overwritten;
        // each save produces a new file.
        using (var stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flush(true) also asks the operating system to write its buffers to disk before the
            // success message is shown.
            stream.Flush(true);
        }
        // Set only after the stream is closed; any earlier exception leaves the previous status
        // text for the click handler to replace.
        status.Text = "Private planning record saved. No job changes, network connection, queue submission or printing took place.";
    }
}
