/*
 * Adds the automation, grouped-workflow and tool-launching parts of the main window, plus scripted
 * checks that drive real dialogs against a loaded PDF. Startup queues are kept in the production
 * store under the name "startup-queues": they are added one profile at a time, cleared wholesale,
 * and read back at launch to restart each watcher. Grouped workflow queues live in bundleSessions,
 * where at most one running session may watch a given input folder. The verification methods load
 * a fixture, drive each window, and throw on the first failed check. Only a fully passing run
 * writes its results file, and each run confirms the host artwork hash is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
using RenraVik.Workflow;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    internal void RememberHotFolder(HotFolderProfile profile)
    {
        // The record joins the same "startup-queues" list that ResumeConfiguredHotFolders reads at
        // launch.
        productionStore.Save("startup-queues", profile, p => p.Input);
    }

    internal void ForgetHotFolderStartup()
    {
        // Writes an empty JSON array rather than deleting the file, so a later read finds an empty
        // list. If the file was never created, nothing is written.
        var path = Path.Combine(productionStore.Root, "startup-queues.json");
        if (File.Exists(path)) ProductionStore.Write(path, "[]");
    }

    internal void ResumeConfiguredHotFolders()
    {
        // Any "--verify-..." argument skips resumption, so scripted checks never start saved
        // watchers alongside the test fixture.
        if (Environment.GetCommandLineArgs().Any(argument => argument.StartsWith("--verify-"))) return;
        try
        {
            // The outer try covers an unreadable list. The inner try keeps one bad profile from
            // stopping the rest. Each failure overwrites StatusText, so only the last message
            // stays visible.
            foreach (var profile in productionStore.Read<HotFolderProfile>("startup-queues"))
            {
                try
                {
                    StartHotFolder(profile);
                }
                catch (Exception error)
                {
                    StatusText.Text = "Saved queue could not resume: " + error.Message;
                }
            }
        }
        catch (Exception error)
        {
            StatusText.Text = "Startup queue list could not be read: " + error.Message;
        }
    }

    internal static void SetSignInStartup(bool enabled)
    {
        // Values under the current user's Run key are launched by Windows at that user's sign-in.
        // CreateSubKey opens the key, or creates it if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        if (enabled)
        {
            // When the process path is unknown this throws, and the automation window's button
            // handler shows the message instead of writing a broken entry.
            var executable = Environment.ProcessPath ?? throw new InvalidOperationException("The installed application path is unavailable.");
            // The executable path is quoted so folders with spaces still parse. The flag is passed
            // on every sign-in launch.
            key.SetValue("RenraVikPOC", "\"" + executable + "\" --resume-hotfolders", RegistryValueKind.String);
            return;
        }
        // Passing false makes disabling a no-op when the value was never set.
        key.DeleteValue("RenraVikPOC", false);
    }

    /// <summary>
    /// Returns the window without showing it, so the caller decides whether it is modal.
    /// </summary>
    internal Window AutomationOptionsWindow()
    {
        var window = new Window
        {
            Owner = this,
            Title = "Automation recovery & startup",
            Width = 720,
            Height = 600,
            Background = Brushes.White
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        window.Content = panel;
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(new TextBlock
        {
            Text = "Remember a tested queue to resume it whenever RenraVik starts. Interrupted jobs recover from their captured source and durable records. Start at sign-in is optional and uses this executable's current location; keep the installed folder in place. Closing RenraVik still drains and stops its queues. For service operation without a signed-in desktop, use the separate worker described in PRODUCTION-CENTRE.md.",
            TextWrapping = TextWrapping.Wrap
        });
        // The profiles are copied with ToArray when the window is built, so queues started
        // afterwards appear only after reopening.
        var list = new ListBox
        {
            Height = 160,
            ItemsSource = HotSessions.Select(s => s.Queue.Profile).ToArray(),
            DisplayMemberPath = "Name"
        };
        panel.Children.Add(list);

        // Every action runs inside the same handler, which shows "Done." on return or the
        // exception message on failure. No error from these buttons reaches the caller.
        void Add(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 8, 0, 0) };
            button.Click += (_, _) =>
            {
                try
                {
                    action();
                    message.Text = "Done.";
                }
                catch (Exception error)
                {
                    message.Text = error.Message;
                }
            };
            panel.Children.Add(button);
        }

        Add("Resume selected queue on future app starts", () =>
        {
            if (list.SelectedItem is HotFolderProfile profile) RememberHotFolder(profile);
        });
        Add("Forget all startup queues", ForgetHotFolderStartup);
        Add("Enable RenraVik at Windows sign-in", () => SetSignInStartup(true));
        Add("Disable RenraVik at Windows sign-in", () => SetSignInStartup(false));
        panel.Children.Add(message);
        return window;
    }

    internal async Task VerifyBookCoverUiAsync(string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Throws with the check's name on the first failure. Because of this, the results file is
        // only ever written with failed = 0.
        void Check(bool passed, string name)
        {
            if (!passed) throw new Exception(name);
            checks.Add(name);
        }

        ExperienceInput.SelectedIndex = 2;
        var sourcePath = Path.Combine(output, "cover-source.pdf");
        // Generates a two-page 148 × 210 sample, writes it to disk and loads it through the normal
        // path. The loaded job is then re-read so hash comparisons use what the window actually
        // holds.
        var source = DocumentTools.Sample(2, 148, 210, sourcePath);
        File.WriteAllBytes(sourcePath, source.SourceBytes());
        await LoadPdfAsync(sourcePath);
        source = RequireJob();
        var before = ReadSettings();
        var options = new BookCoverOptions(
            new BookCoverSettings(BookCoverKind.Paperback, 148, 210, 10, CoverSpineMode.Fixed, 200, 0.1, 0, 3, 7, 15, 80, 80, 5, false),
            CoverArtworkMode.Panels,
            new[]
            {
                new CoverArtwork("Back", 2, CoverArtworkFit.Fit, BoxKind.Crop, 0, 0, 100),
                new CoverArtwork("Front", 1, CoverArtworkFit.Fit, BoxKind.Crop, 0, 0, 100)
            },
            "#FFFFFF");
        var window = new BookCoverWindow(this);
        window.Show();
        try
        {
            Check(RequireJob().Sha256 == source.Sha256, "Opening cover tool preserves input");
            window.Configure(options);
            await window.PrepareAsync();
            var prepared = window.Prepared ?? throw new Exception("Cover not prepared");
            // 312 equals 2 × 148 + 10 + 2 × 3, using values from the paperback settings above. The
            // candidate must also be a single page.
            Check(prepared.Document.Pages.Count == 1 && Math.Abs(prepared.Plan.Width - 312) < 0.001, "Native preparation builds exact flat cover");
            Check(RequireJob().Sha256 == source.Sha256, "Preparing retains the old working source");
            // Applying before Acknowledge must raise LayoutException. If it succeeds instead, the
            // plain Exception thrown next escapes this catch and fails the run.
            try
            {
                await window.ApplyAsync(true);
                throw new Exception("Missing review accepted");
            }
            catch (LayoutException)
            {
                checks.Add("Apply requires explicit review");
            }
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "book-cover-review.png"));
            // Switching only the geometry to a dust jacket must discard the paperback candidate
            // before anything is prepared again.
            window.Configure(options with
            {
                Geometry = new BookCoverSettings(BookCoverKind.DustJacket, 148, 210, 10, CoverSpineMode.Fixed, 200, 0.1, 0, 3, 7, 15, 80, 80, 5, false)
            });
            Check(window.Prepared == null, "Changed preset clears previous candidate");
            await window.PrepareAsync();
            Check(window.Prepared?.Plan.Panels.Length == 5, "Dust jacket exposes two flaps, faces and spine");
            // Reconfigures to the paperback and prepares again, so the bytes applied below are the
            // candidate that was acknowledged.
            window.Configure(options);
            await window.PrepareAsync();
            prepared = window.Prepared!;
            window.Acknowledge();
            // A proof and an approval are recorded first so the check after apply can show that
            // the cover change clears both.
            CaptureProductionProof(source, before, DeliveryPdf.Information("TEST", "Generated cover verification"), "TEST");
            RecordProductionApproval("TEST", "No physical production");
            // The undo count is taken just before apply, to prove the cover and the re-imposition
            // add exactly one step.
            var undo = history.UndoCount;
            await window.ApplyAsync(true);
            Check(RequireJob().Sha256 == prepared.Document.Sha256, "Apply adopts exact reviewed cover bytes");
            Check(history.UndoCount == undo + 1, "Cover and imposed sheet are one Undo step");
            Check(ReadSettings().Scaling == Scaling.ActualSize && plan.Sheets[0].Placements.Count > 0, "Complete cover imposed at 100 percent");
            Check(!ApprovalCurrent && productionProof == null, "Cover change clears old proof and approval");
            var jobPath = Path.Combine(output, "cover.renravikjob");
            SavedJob.Save(jobPath, RequireJob(), ReadSettings(), commands, jobTimeline, true);
            Check(SavedJob.Open(jobPath, true).Item1.Sha256 == prepared.Document.Sha256, "Saved job keeps exact cover");
            Check(jobTimeline.ToRecipe("Cover repeat").Steps.Any(s => s.Kind == "book-cover"), "Reusable sequence retains typed cover settings");
            // Undo and then Redo through committed must move between the original hash and the
            // reviewed cover hash.
            await RestoreAsync(history.Undo(committed));
            Check(RequireJob().Sha256 == source.Sha256, "Undo restores original pages");
            await RestoreAsync(history.Redo(committed));
            Check(RequireJob().Sha256 == prepared.Document.Sha256, "Redo restores reviewed cover");
            File.WriteAllBytes(Path.Combine(output, "production-cover.pdf"), prepared.Document.SourceBytes());
            File.WriteAllBytes(Path.Combine(output, "cover-guide.pdf"), prepared.Guide.SourceBytes());
            window.Close();
            Check(!window.IsVisible, "Cover window closes");
            // Reached only when every Check has passed. The window was already closed above, and
            // the finally block covers the failure paths.
            File.WriteAllText(Path.Combine(output, "book-cover-ui-results.json"),
                JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            window.Close();
        }
    }

    internal void OpenBookCover()
    {
        // Modal, so the main window waits until the cover tool closes.
        new BookCoverWindow(this).ShowDialog();
    }

    internal BookletMakerWindow CreateBookletMakerWindow(Window owner)
    {
        // The window receives callbacks rather than a document, so it reads the current job and
        // renders pages at 750 whenever it needs them.
        return new BookletMakerWindow(owner, () => RequireJob(),
            (document, page) => ToolBitmapAsync(document, page, 750),
            programPreferences.AutoSavePreferences);
    }

    /// <summary>
    /// Cancelling the dialog leaves the settings untouched. Accepting also forces CropMarks on
    /// before the layout is rescheduled.
    /// </summary>
    private void BoxMarksClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = ReadSettings();
            var dialog = new BoxMarksWindow(this, settings.BoxMarks);
            if (dialog.ShowDialog() == true)
            {
                ApplySettings(settings with { BoxMarks = dialog.Result, CropMarks = true });
                Schedule();
            }
        }
        catch (Exception error)
        {
            Error(error.Message);
        }
    }

    internal async Task VerifyGroupDeliveryUiAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new Exception(name);
            checks.Add(name);
        }

        await LoadPdfAsync(fixture);
        var original = RequireJob().Sha256;
        var dialog = new BundleDeliveryWindow(this, null);
        dialog.Show();
        // The short delay and UpdateLayout let the dialog render before its background brush is
        // inspected.
        await Task.Delay(80);
        dialog.UpdateLayout();
        Check(((Panel)dialog.Content).Background == Brushes.White, "Grouped delivery redraws with an opaque background");
        // A null result stands for "no delivery options", which is how older profiles without this
        // setting are represented.
        Check(dialog.ReadOptions() == null, "Default grouped delivery preserves absent-option legacy profiles");
        dialog.AddProof.IsChecked = true;
        Check(dialog.ReadOptions()?.CustomerProof == new ProofOptions(72, 30, true, true), "Additional proof uses bounded standard reader-order settings");
        Check(dialog.ReadOptions()?.PrinterProperties == null && dialog.ReadOptions()?.PrinterCredentialId == null, "Adding a proof leaves production output settings unchanged");
        dialog.AddProof.IsChecked = false;
        Check(dialog.ReadOptions() == null, "Disabling the only extra returns to the exact legacy policy");
        // Proof is turned back on so the screenshot shows the expanded proof controls.
        dialog.AddProof.IsChecked = true;
        await CaptureWorkshopAsync((FrameworkElement)dialog.Content, Path.Combine(evidence, "90-grouped-delivery.png"));
        dialog.Close();
        Check(!dialog.IsVisible && dialog.Result == null, "Closing the draft applies no delivery settings");

        // Distinct 32-character credential ids for printer and proof let the checks tell the two
        // apart after round-tripping.
        var policy = new WorkflowDeliveryOptions(
            new OutputProperties { Title = "Printer document" },
            new string('a', 32),
            new ProofOptions(48, 60, false, true),
            new OutputProperties { Title = "Customer proof" },
            new string('b', 32));
        var editor = new BundleDeliveryWindow(this, policy);
        editor.Show();
        // The serialized JSON is compared so the nested OutputProperties and ProofOptions are
        // matched by content.
        Check(JsonSerializer.Serialize(editor.ReadOptions()) == JsonSerializer.Serialize(policy), "Separate properties, credentials and proof options round-trip through the window");
        editor.AddProof.IsChecked = false;
        var withoutProof = editor.ReadOptions();
        // Turning proof off must clear the proof options, proof properties and proof credential
        // together, while the printer credential is kept.
        Check(withoutProof is not null && withoutProof.CustomerProof is null && withoutProof.ProofProperties is null && withoutProof.ProofCredentialId == null, "Disabled proof cannot leave a credential-only ghost policy");
        Check(withoutProof?.PrinterCredentialId == policy.PrinterCredentialId, "Turning proof off preserves printer security");
        editor.Close();

        // The printer-only purpose, with no existing options, must hide and disable the proof
        // toggle and return null.
        var printer = new QueueDeliveryWindow(this, null, null, QueueDeliveryPurpose.PrinterOnly);
        printer.Show();
        printer.UpdateLayout();
        Check(!printer.ProofInput.IsVisible && !printer.ProofInput.IsEnabled, "Printer editor hides the proof replacement controls");
        Check(printer.ReadOptions() == null, "Printer editor cannot implicitly turn production into a proof");
        printer.Close();

        var proof = new QueueDeliveryWindow(this, new QueueDeliveryOptions(new ProofOptions(48, 60, false, true), null), null, QueueDeliveryPurpose.AdditionalProof);
        proof.Show();
        Check(proof.ProofInput.IsChecked == true && !proof.ProofInput.IsEnabled, "Additional-proof editor keeps its output purpose fixed");
        Check(proof.ReadOptions()?.ScreenProof == new ProofOptions(48, 60, false, true), "Additional-proof editor preserves chosen resolution, density, order and cover");
        await CaptureWorkshopAsync((FrameworkElement)proof.Content, Path.Combine(evidence, "91-grouped-proof-options.png"));
        proof.Close();

        // The stock, press and cost numbers only need to form a valid profile. The delivery policy
        // under test is set on the window below.
        var workflow = new WorkflowProfile("Generated UI workflow",
            new Recipe("UI layout", Array.Empty<ToolRequest>(), CurrentLayout(), 1, 2000),
            new PrintCheckOptions(0, false, 0),
            new ProductionDetails("", "", "", "",
                new StockProfile("UI stock", 450, 320, 100, 0.1, GrainDirection.AlongWidth, 0.04m, null),
                new EquipmentProfile("UI press", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000),
                new RunCosts(10, 1, 0, 3, 0, 0.01m, 0.05m, 0m, 0, 20m, 10, 0, 0, 0, "GBP"),
                null, null),
            new WorkflowPolicy(null, null, false, false, ""));
        // The queue folders sit under the evidence folder and are never created, which the folder
        // check further down depends on.
        var queueProfile = new BundleQueueProfile("Generated UI queue",
            Path.Combine(evidence, "Input"), Path.Combine(evidence, "Output"), Path.Combine(evidence, "Attention"), workflow, 2);
        var setup = new BundleWorkflowsWindow(this);
        setup.SetProfile(queueProfile);
        setup.SetDelivery(policy);
        Check(JsonSerializer.Serialize(setup.ReadProfile().Workflow.Delivery) == JsonSerializer.Serialize(policy), "Grouped setup captures the explicit delivery policy");
        var profilePath = Path.Combine(evidence, "delivery.renravikbundle");
        BundleWorkflowsWindow.SaveProfile(profilePath, setup.ReadProfile());
        var reopened = new BundleWorkflowsWindow(this);
        reopened.LoadProfile(profilePath);
        Check(JsonSerializer.Serialize(reopened.ReadProfile().Workflow.Delivery) == JsonSerializer.Serialize(policy), "Saved grouped profile reopens with exact delivery choices");
        // The saved file is searched as text for password field names, so only credential ids may
        // appear in it.
        Check(!File.ReadAllText(profilePath).Contains("OwnerPassword") && !File.ReadAllText(profilePath).Contains("OpenPassword"), "Profile stores credential references without password fields");
        // Saving must not create the input or output folders, since that would mean a watcher was
        // started.
        Check(!Directory.Exists(queueProfile.Input) && !Directory.Exists(queueProfile.Output), "Profile editing and saving do not start a watcher or create output folders");
        setup.Close();
        reopened.Close();
        Check(RequireJob().Sha256 == original, "All delivery setup leaves the current artwork unchanged");
        File.WriteAllText(Path.Combine(evidence, "group-delivery-ui-results.json"),
            JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal IReadOnlyList<BundleSession> BundleSessions => bundleSessions;

    /// <summary>
    /// Keeps a single grouped-workflow window. The Closed handler clears the field so the next
    /// click builds a new one.
    /// </summary>
    private void BundleWorkflowsClick(object sender, RoutedEventArgs e)
    {
        if (bundleWindow is not null)
        {
            bundleWindow.Activate();
            return;
        }
        bundleWindow = new BundleWorkflowsWindow(this);
        bundleWindow.Closed += (_, _) => bundleWindow = null;
        bundleWindow.Show();
    }

    internal WorkflowProfile CaptureBundleWorkflow(string name, WorkflowPolicy policy)
    {
        // The current layout and checks are copied into the profile. Approval, job number and
        // customer are blanked so no single job's details are stamped onto every queued job.
        return new WorkflowProfile(name, HotLayoutRecipe(), ProductionCheckOptions(),
            productionDetails with { Approval = null, JobNumber = "", Customer = "", Checks = ProductionCheckOptions() },
            policy);
    }

    internal BundleSession StartBundleWorkflow(BundleQueueProfile profile)
    {
        // Validation runs before the duplicate check, and the duplicate check compares the
        // canonical input folder case-insensitively.
        RenraVik.BundleQueue.BundleQueue.ValidateProfile(profile);
        var input = HotFolderQueue.CanonicalFolder(profile.Input);
        if (bundleSessions.Any(s => s.Running && string.Equals(s.Profile.Input, input, StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("This grouped workflow input is already running. Select it in the monitor or stop it before changing the profile.");
        // If Start throws, the queue is disposed and the error rethrown, so no half-started queue
        // is left holding resources.
        var queue = new RenraVik.BundleQueue.BundleQueue(profile, new WindowsQueueDelivery(null));
        try
        {
            queue.Start();
            var session = new BundleSession(queue);
            // A stopped session for the same input is replaced, so each input keeps at most one
            // entry besides other folders' sessions.
            bundleSessions.RemoveAll(s => !s.Running && string.Equals(s.Profile.Input, input, StringComparison.OrdinalIgnoreCase));
            bundleSessions.Add(session);
            return session;
        }
        catch
        {
            queue.Dispose();
            throw;
        }
    }

    internal async Task StopBundleWorkflowAsync(BundleSession session)
    {
        // Stopping an already stopped session does nothing.
        if (!session.Running) return;
        // The records are snapshotted after the stop but before disposal, so the monitor can still
        // show them. Running becomes false only after both awaits complete, so a failed stop
        // leaves the session marked as running.
        await session.Queue.StopAsync();
        session.LastRecords = session.Queue.Snapshot();
        await session.Queue.DisposeAsync();
        session.Running = false;
    }

    internal BusinessCardWindow CreateBusinessCardWindow(Window owner, string? profile = null, bool testing = false)
    {
        // The job is passed along with sourceRevision so the window can detect host changes. The
        // Professional licence check is handed over as a callback instead of being enforced here,
        // and the profile folder defaults to BusinessCards under the data root.
        return new BusinessCardWindow(owner,
            () => (RequireJob(), sourceRevision),
            (document, side) => ToolBitmapAsync(document, side, 750),
            () => Licensing.Require(LicenceTier.Professional, "Business card imposition export"),
            profile ?? Path.Combine(ProductContext.DataRoot, "BusinessCards"),
            programPreferences.AutoSavePreferences,
            testing,
            ProtectSource);
    }

    public async Task VerifyBusinessCardsAsync(string fixture, string output)
    {
        // Refuses to run in commercial builds.
        if (Licensing.Commercial) throw new Exception("Positive module verification requires an explicit development build.");
        Directory.CreateDirectory(output);
        await LoadPdfAsync(fixture);
        var original = RequireJob().Sha256;
        // Testing mode with a profile folder under the output keeps this run away from the user's
        // saved card profiles.
        var window = CreateBusinessCardWindow(this, Path.Combine(output, "profile"), true);
        window.Show();
        await window.VerifyAsync(output);
        window.Close();
        // The host's job hash must be identical after the module's own checks.
        if (RequireJob().Sha256 != original) throw new Exception("Card module changed host artwork.");
        File.WriteAllText(Path.Combine(output, "host-checks.txt"), "PASS Integrated native callbacks and original source preservation\n");
    }
}
