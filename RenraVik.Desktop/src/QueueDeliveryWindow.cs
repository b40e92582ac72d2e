/*
 * Builds in code a modal dialog that edits what a delivery queue sends: an optional watermarked
 * screen proof, a reference to a stored automation credential, and document properties. The
 * constructor lays out the controls, restores any initial proof values, then applies
 * purpose-specific overrides to the proof checkbox. Security is edited in a nested settings
 * dialog. When protection is enabled there, its passwords go to the per-account credential store,
 * and this window keeps only the returned identifier. On confirm, ReadOptions turns the controls
 * into options, and Result and Properties are exposed to the caller once the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;

namespace RenraVik.App;

internal sealed class QueueDeliveryWindow : Window
{
    /// <summary>
    /// Assigned in the constructor. UpdateEnabled and ReadOptions only test IsChecked == true, so a
    /// null state counts as unchecked.
    /// </summary>
    internal readonly CheckBox ProofInput, ReaderInput, CoverInput;
    /// <summary>
    /// Defaults of 72 DPI and 30% density apply unless the initial options carry a proof. The text
    /// is parsed only when the proof box is checked: DPI as an int, density as an invariant-culture
    /// double.
    /// </summary>
    internal readonly TextBox DpiInput = new() { Text = "72" }, DensityInput = new() { Text = "30" };
    readonly TextBlock securitySummary = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
    /// <summary>
    /// credentialId holds only a store identifier, and null means no password protection. The
    /// security buttons replace or clear it. purpose is fixed at construction and decides which
    /// checkbox states ReadOptions accepts.
    /// </summary>
    string? credentialId; readonly QueueDeliveryPurpose purpose;
    /// <summary>
    /// Stays null after a confirmed dialog when neither a proof nor a credential is chosen, so null
    /// alone does not mean the dialog was cancelled.
    /// </summary>
    internal QueueDeliveryOptions? Result { get; private set; }
    /// <summary>
    /// Starts as the passed-in properties and changes only when the security editor returns
    /// settings. Cancelling this window does not revert it.
    /// </summary>
    internal OutputProperties? Properties { get; private set; }

    public QueueDeliveryWindow(Window owner, QueueDeliveryOptions? initial, OutputProperties properties, QueueDeliveryPurpose purpose = QueueDeliveryPurpose.Individual)
    {
        ProofInput = new CheckBox { Content = "Deliver a watermarked screen proof instead of a production PDF" };
        ReaderInput = new CheckBox { Content = "Show pages in normal reading order", IsChecked = true };
        CoverInput = new CheckBox { Content = "Include a cover explaining the proof and job layout", IsChecked = true };
        Owner = owner; Title = "Automated delivery · proof, properties and security";
        Width = 760; Height = 790; MinHeight = 550; Background = Brushes.White;
        Properties = properties; credentialId = initial?.CredentialId; this.purpose = purpose;
        var root = new DockPanel { Margin = new Thickness(22), Background = Brushes.White }; Content = root;
        var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // The bottom bar is docked and added before the scroll viewer, so the viewer, as the last
        // child, fills the remaining space and the buttons stay visible while the content scrolls.
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom); bottom.Children.Add(status);
        var panel = new StackPanel(); root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = purpose switch { QueueDeliveryPurpose.PrinterOnly => "Printer PDF properties and security", QueueDeliveryPurpose.AdditionalProof => "Additional customer screen proof", _ => "Choose what this queue delivers" }, FontSize = 24, FontWeight = FontWeights.SemiBold });
        Text("These settings are captured when the queue starts. Test the saved profile using representative PDFs before leaving it unattended. No email is sent and nothing is printed automatically.");

        // PrinterOnly hides the whole proof section, but the controls still exist; the constructor
        // later also forces the proof box unchecked and disabled.
        var outputPanel = new StackPanel { Visibility = purpose == QueueDeliveryPurpose.PrinterOnly ? Visibility.Collapsed : Visibility.Visible };
        panel.Children.Add(outputPanel);
        outputPanel.Children.Add(ProofInput); outputPanel.Children.Add(ReaderInput); outputPanel.Children.Add(CoverInput);
        outputPanel.Children.Add(new TextBlock { Text = "Screen resolution · DPI" });
        // The 48 and 96 bounds match the tooltip. ReadOptions itself checks only that the text
        // parses and leaves any range check to the proof's Validate.
        outputPanel.Children.Add(NumericInput.Wrap(DpiInput, 48, 96, 1));
        outputPanel.Children.Add(new TextBlock { Text = "PROOF watermark density · %" });
        outputPanel.Children.Add(NumericInput.Wrap(DensityInput, 15, 65, 1));
        ProofInput.ToolTip = "Every artwork page becomes low-resolution pixels with repeated diagonal PROOF burned into the image. Source vectors, fonts and attachments are not included in these proof pages.";
        DpiInput.ToolTip = "48–96 DPI. Larger sheets may render at lower effective resolution to stay within the 4,096-pixel edge limit.";
        DensityInput.ToolTip = "15–65% opacity. A higher value makes the burned-in watermark darker.";
        ReaderInput.ToolTip = "Show the customer's pages in reading order. Turn off to show the actual imposed press sheets, including their page positions.";
        CoverInput.ToolTip = "Add a clearly labelled cover that explains the proof restrictions and why imposed pages may appear out of reading order.";
        if (purpose != QueueDeliveryPurpose.PrinterOnly)
        {
            Text("A screen proof discourages reuse; screenshots and other copying cannot be made impossible. Keep proof files clearly separate from production PDFs. Up to 500 proof pages/sides, 64 MiB source, 128 megapixels across the job and 192 MiB encoded raster data; larger jobs are held with an explanation.");
        }

        panel.Children.Add(new TextBlock { Text = "Document properties and password protection", FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(securitySummary);
        var chooseSecurity = new Button { Content = "Choose properties and security…", Margin = new(0, 8, 0, 4), MinWidth = 180 };
        panel.Children.Add(chooseSecurity);
        chooseSecurity.ToolTip = "Review document details, initial view and permitted operations. Passwords are kept in this Windows account's protected automation store.";
        chooseSecurity.Click += (_, _) =>
        {
            try
            {
                // A new store instance is created for each read and save. With no reference,
                // nothing is loaded, and the editor is seeded with empty properties, recipient and
                // purpose strings and the default security value below.
                AutomationCredential? existing = null; if (credentialId is not null) existing = new AutomationCredentialStore(null).Read(credentialId);
                var editor = new OutputSettingsWindow(this,
                    new DeliverySettings(Properties ?? new(), existing?.Security ?? new(false, "", "", true, true, false, false, true, true, false, true), existing?.Recipient ?? "", existing?.Purpose ?? "", true), 2000, true);
                // Cancelling the editor, or getting no Result, leaves the properties and the
                // credential reference unchanged.
                if (editor.ShowDialog() != true || editor.Result is not { } settings) return;
                // Each confirmed edit with security enabled saves a new credential and adopts its
                // new identifier, and this code never removes the previous entry. With security
                // disabled the identifier becomes null, which clears the reference.
                var newId = settings.Security.Enabled ? new AutomationCredentialStore(null).Save(settings.Security, settings.Recipient, settings.Purpose) : null;
                // Properties are taken from the editor even when security is disabled.
                Properties = settings.Properties; credentialId = newId; DescribeSecurity();
                status.Text = "Settings prepared. Use these settings, then save the hot-folder profile. Existing running queues keep their original settings.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        var clearSecurity = new Button { Content = "Remove security reference (keep document properties)" };
        // Only the reference is dropped; Properties and the stored credential are left as they
        // are.
        clearSecurity.Click += (_, _) => { credentialId = null; DescribeSecurity(); };
        panel.Children.Add(clearSecurity);
        clearSecurity.ToolTip = "Remove password protection from these draft delivery settings. Previously stored credentials and previously delivered files remain available.";
        var credentials = new Button { Content = "Automation credential backup / restore…" };
        credentials.ToolTip = "Transfer selected credentials using a separate recovery passphrase, then restore under the chosen worker account. Exact profile references are preserved; restored batches require the current worker.";
        // The summary is redrawn after the backup window closes, though credentialId itself is not
        // changed here.
        credentials.Click += (_, _) => { new AutomationCredentialsWindow(this, null).ShowDialog(); DescribeSecurity(); };
        panel.Children.Add(credentials);
        Text("Passwords are stored separately, encrypted for this Windows account. The profile contains only an immutable credential reference. To use another account or PC, restore a portable encrypted automation backup there with the current worker, keeping those references, or create a new credential and update the profile. Missing or inaccessible credentials hold the job; they never produce an unencrypted fallback. Existing credentials are retained for previously delivered files.");
        Text("Printing, copying and editing restrictions depend on the receiving PDF reader. An opening password protects access; an owner password controls allowed operations. Keep owner passwords and the Windows profile backed up appropriately. This automation store is separate from the manual delivery vault.");
        var save = new Button { Content = "Use these settings", Padding = new(14, 5, 14, 6) };
        bottom.Children.Add(save); save.Click += (_, _) => {
            try {
                // ReadOptions throws on invalid input. The message then appears in the status line
                // and the window stays open, because DialogResult, which closes the dialog, is set
                // only after parsing succeeds.
                Result = ReadOptions();
                DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        var cancel = new Button { Content = "Cancel", Padding = new(10, 5, 10, 6) };
        // Closing without setting DialogResult makes ShowDialog return false, and Result stays
        // null.
        bottom.Children.Add(cancel); cancel.Click += (_, _) => Close();
        save.ToolTip = "Return these draft settings to the workflow editor. Save its profile and restart its watcher to use them for future jobs."; cancel.ToolTip = "Close this editor without applying its draft settings to the workflow.";
        // Initial values are restored only when the initial options contain a proof. Density is
        // written with the invariant culture so ReadOptions can parse it back.
        if (initial?.ScreenProof is { } p) {
            ProofInput.IsChecked = true; ReaderInput.IsChecked = p.ReaderOrder; CoverInput.IsChecked = p.Cover;
            DpiInput.Text = p.Dpi.ToString(); DensityInput.Text = p.Density.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The purpose overrides run after the initial values are restored, so they win.
        // PrinterOnly forces no proof, AdditionalProof forces one, and disabling the box stops a
        // click from breaking ReadOptions' purpose checks.
        if (purpose == QueueDeliveryPurpose.PrinterOnly) { ProofInput.IsChecked = false; ProofInput.IsEnabled = false; }
        if (purpose == QueueDeliveryPurpose.AdditionalProof) { ProofInput.Content = "Create an additional watermarked customer proof"; ProofInput.IsChecked = true; ProofInput.IsEnabled = false; }
        // The handlers are attached after those assignments, so those assignments raise no events.
        // The explicit UpdateEnabled call below syncs the dependent inputs with the final state.
        ProofInput.Checked += (_, _) => UpdateEnabled();
        ProofInput.Unchecked += (_, _) => UpdateEnabled();
        UpdateEnabled();
        DescribeSecurity();

        // A local helper that captures panel; each earlier Text call appends a wrapped paragraph
        // in order.
        void Text(string text) => panel.Children.Add(new TextBlock
            { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 9, 0, 14) });
    }

    internal QueueDeliveryOptions? ReadOptions()
    {
        // These guards repeat the purpose rules in the method that produces the result, rather
        // than relying only on the disabled checkbox.
        if (purpose == QueueDeliveryPurpose.PrinterOnly && ProofInput.IsChecked == true)
            throw new RenraVik.Core.LayoutException("Printer delivery must retain the production PDF. Choose additional customer proof in grouped delivery settings.");
        if (purpose == QueueDeliveryPurpose.AdditionalProof && ProofInput.IsChecked != true)
            throw new RenraVik.Core.LayoutException("This editor configures an additional proof. Disable it in grouped delivery settings instead.");
        ProofOptions? proof = null;
        if (ProofInput.IsChecked == true)
        {
            // Text such as "72.5" fails the int parse, and "30,5" fails the invariant parse
            // because thousands separators are not allowed. Both give the same message.
            if (!int.TryParse(DpiInput.Text, out int dpi) ||
                !double.TryParse(DensityInput.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double density))
                throw new RenraVik.Core.LayoutException("Enter whole DPI and numeric watermark density.");
            // Example: DPI "72", density "30" and both boxes checked give a proof of 72, 30.0,
            // true, true.
            proof = new(dpi, density, ReaderInput.IsChecked == true, CoverInput.IsChecked == true);
            proof.Validate();
        }
        // The options are built and validated even when both parts are null, so validation errors
        // surface before the empty case collapses to null.
        var result = new QueueDeliveryOptions(proof, credentialId);
        result.Validate();
        // Proof unchecked with no credential returns null, meaning no proof and no password. Any
        // proof or credential returns the validated options.
        return proof is null && credentialId is null
            ? null : result;
    }

    /// <summary>
    /// A chained assignment gives all four inputs the same enabled state as the proof box; the
    /// proof box itself is not touched.
    /// </summary>
    void UpdateEnabled() =>
        ReaderInput.IsEnabled = CoverInput.IsEnabled = DpiInput.IsEnabled = DensityInput.IsEnabled = ProofInput.IsChecked == true;

    /// <summary>
    /// Shows the identifier only. It is called at construction and after every action that may
    /// change credentialId.
    /// </summary>
    void DescribeSecurity() =>
        securitySummary.Text = credentialId is null ? "No output password protection selected." : "Account-protected credential: " + credentialId + ". Passwords are excluded from saved profiles and queue reports.";
}

/// <summary>What a delivery dialog sets up: a queue's own delivery, printer PDF properties only, or an extra proof.</summary>
internal enum QueueDeliveryPurpose { Individual, PrinterOnly, AdditionalProof }
