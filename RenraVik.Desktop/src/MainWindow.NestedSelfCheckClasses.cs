/*
 * Holds state and actions for built-in self-checks of booklet preparation and saving, licence
 * verification and the close prompt. Each checker fills a shared list of passed labels, and Record
 * throws on the first failure, ending the run. The one-line methods take no arguments and return
 * nothing, so they fit Action for ExpectError or ExpectHold; each calls the real operation with
 * one input changed. Close checks drive the real close dialog: a step scheduled on the dispatcher
 * inspects and clicks it while RequestCloseAsync is awaited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.BundleQueue;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using PdfSharp.Pdf;
using SharedRegistration;
using LicenceLease = RenraVik.Core.LicenceLease;

namespace RenraVik.App;

public partial class MainWindow
{
    sealed class BookletChecks
    {
        public List<string> checks;
        public string output;
        /// <summary>
        /// The job and options that the option variants below copy and alter.
        /// </summary>
        public (PdfJob, BookletMaker.Options) sample;
        public string advanced;

        internal void Record(bool ok, string text)
        {
            // A failed check throws with its text instead of being recorded, so checks holds only
            // passes and later checks never run.
            if (!ok) throw new Exception(text);
            checks.Add("PASS " + text);
        }

        internal void ExpectError(Action action, string text)
        {
            var blocked = false;
            try { action(); }
            catch (Exception error) when (error is LayoutException or IOException or ArgumentException or OperationCanceledException) { blocked = true; }
            // Only the four listed exception types count as blocked; any other exception
            // propagates out, and a normal return makes Record throw.
            Record(blocked, text);
        }

        /// <summary>
        /// Each prepare variant copies the sample options with one member replaced through with and
        /// passes a default token, so only that member differs from the sample.
        /// </summary>
        internal void PrepareInvalidSignature() => BookletMaker.Prepare(sample.Item1, sample.Item2 with { SignaturePages = 7 }, default);

        internal void PrepareInvalidSheet() => BookletMaker.Prepare(sample.Item1, sample.Item2 with { SheetWidth = 200 }, default);

        internal void PrepareNonFiniteCreep() => BookletMaker.Prepare(sample.Item1, sample.Item2 with { Creep = double.NaN }, default);

        internal void OpenAdvanced() => BookletMaker.OpenJob(advanced);
    }

    sealed class BookletReviewChecks
    {
        public int count;
        public BookletMaker.Review review;
        public string pdf;
        public string job;
        public CancellationToken cancelled;
        public BookletChecks booklet;

        /// <summary>
        /// Passes a fixed hash string in place of review.Source.Sha256 and writes to stale.pdf in the
        /// output folder.
        /// </summary>
        internal void SaveStale() => BookletMaker.SavePdf(review, new string('0', 64), Path.Combine(booklet.output, "stale.pdf"), default);

        internal void SavePdf() => BookletMaker.SavePdf(review, review.Source.Sha256, pdf, default);

        internal void SaveJob() => BookletMaker.SaveJob(job, review.Source, review.Options, default);

        /// <summary>
        /// These three pass the cancelled token where the other actions pass default.
        /// </summary>
        internal void PrepareCancelled() => BookletMaker.Prepare(review.Source, review.Options, cancelled);

        internal void SaveCancelledPdf() => BookletMaker.SavePdf(review, review.Source.Sha256, Path.Combine(booklet.output, "cancelled.pdf"), cancelled);

        internal void SaveCancelledJob() => BookletMaker.SaveJob(Path.Combine(booklet.output, "cancelled.renravikjob"), review.Source, review.Options, cancelled);
    }

    sealed class PageOffset
    {
        public int start;
        public BookletReviewChecks reviewChecks;

        /// <summary>
        /// Maps a position relative to start onto an absolute index, or null at or past count; with
        /// start 4 and count 6, p 1 gives 5 and p 2 gives null.
        /// </summary>
        internal int? Offset(int p)
        {
            if (p + start >= reviewChecks.count) return null;
            return p + start;
        }
    }

    sealed class LicenceChecks
    {
        public List<string> checks;
        public RSA rsa;
        public byte[] protectedToken;
        public SignedLicence valid;
        public string key;
        public string device;
        public DateTimeOffset now;
        public byte[] changed;
        public RSA other;
        public LicenceLease lease;
        public long time;
        public LicenceConfiguration config;

        internal void Record(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }

        /// <summary>
        /// Unlike ExpectError, only LayoutException counts here; another exception type propagates,
        /// and a normal return throws.
        /// </summary>
        internal void ExpectHold(Action action, string label)
        {
            try { action(); }
            catch (LayoutException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception("Expected licence hold: " + label);
        }

        internal SignedLicence Sign(LicenceLease value)
        {
            // The payload is serialized with Licensing.Json options and signed as those exact
            // bytes, then both are Base64 encoded, so the signature covers exactly what Payload
            // carries.
            var payload = JsonSerializer.SerializeToUtf8Bytes(value, Licensing.Json);
            return new SignedLicence(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }

        internal void UnprotectWithWrongEntropy() => LicenceSecret.Unprotect(protectedToken, Encoding.UTF8.GetBytes("wrong-entropy"));

        /// <summary>
        /// Picks whichever of the two fixed 64-character IDs differs from device, so verification
        /// always runs against a different device ID.
        /// </summary>
        internal void VerifyOtherDevice() => Licensing.Verify(valid, key, new string('A', 64) == device ? new string('B', 64) : new string('A', 64), now);

        /// <summary>
        /// Keeps the original signature but carries the changed bytes as payload.
        /// </summary>
        internal void VerifyChangedPayload() => Licensing.Verify(valid with { Payload = Convert.ToBase64String(changed) }, key, device, now);

        /// <summary>
        /// Verifies against the public key of other in place of key.
        /// </summary>
        internal void VerifyOtherKey() => Licensing.Verify(valid, other.ExportSubjectPublicKeyInfoPem(), device, now);

        /// <summary>
        /// Each of these re-signs lease with one field changed, so the signature stays valid and
        /// only that field is tested; the values are offsets from time.
        /// </summary>
        internal void VerifyExpiredLease() => Licensing.Verify(Sign(lease with { LeaseExpiresAt = time }), key, device, now);

        internal void VerifyExpiredLicence() => Licensing.Verify(Sign(lease with { LicenceExpiresAt = time }), key, device, now);

        internal void VerifyFutureIssue() => Licensing.Verify(Sign(lease with { IssuedAt = time + 600 }), key, device, now);

        internal void VerifyOverlongLease() => Licensing.Verify(Sign(lease with { LeaseExpiresAt = time + 262800 }), key, device, now);

        internal void VerifyLicenceExpiringSoon() => Licensing.Verify(Sign(lease with { LicenceExpiresAt = time + 3600 }), key, device, now);

        internal void VerifyWithoutLicenceExpiry() => Licensing.Verify(Sign(lease with { LicenceExpiresAt = null }), key, device, now);

        internal void VerifyUnknownTier() => Licensing.Verify(Sign(lease with { Tier = 4 }), key, device, now);

        /// <summary>
        /// Only constructs the client, with the endpoint of config replaced by a plain http address
        /// and null as the second argument.
        /// </summary>
        internal void CreateInsecureClient() => new LicenceClient(config with { Endpoint = "http://example.invalid" }, null);
    }

    sealed class CloseChecks
    {
        public MainWindow owner;
        public string output;
        public ListBox tasks;
        public string failedPath;
        public string package;

        internal async Task Choose(CloseChoice action, bool save, Func<string> path = null, bool exitOnly = false, string capture = null)
        {
            var step = new CloseChoiceStep { close = this, exitOnly = exitOnly, capture = capture, save = save, action = action, failure = null };
            // Queued at ApplicationIdle before RequestCloseAsync is awaited, so it runs once the
            // close dialog is open and can find, check and click it.
            owner.Dispatcher.BeginInvoke(new Action(step.Run), DispatcherPriority.ApplicationIdle);
            await owner.RequestCloseAsync(step.exitOnly, path);
            // A failure inside the step is stored rather than thrown on the dispatcher, and
            // rethrown here after the close request returns.
            if (step.failure != null) throw step.failure;
        }

        internal bool ShowsOutcome(TextBlock text)
        {
            // Compares against the Outcome of the GuidedTask stored as the tag of the first task
            // list item.
            return text.Text == ((GuidedTask)((ListBoxItem)tasks.Items[0]).Tag).Outcome;
        }

        /// <summary>
        /// These three supply paths through Func&lt;string&gt; for the path argument of Choose; the
        /// second points into a missing-folder subfolder under output.
        /// </summary>
        internal string FailedPath() => failedPath;

        internal string MissingFolderPath() => Path.Combine(output, "missing-folder", "cannot-save.renravikpack");

        internal string PackagePath() => package;
    }

    sealed class CloseChoiceStep
    {
        public bool exitOnly;
        public string capture;
        public bool save;
        public CloseChoice action;
        public Exception failure;
        public CloseChecks close;

        /// <summary>
        /// async void because it runs as a dispatcher Action; its exceptions are caught and kept in
        /// failure for Choose.
        /// </summary>
        internal async void Run()
        {
            CloseChoiceWindow dialog = null;
            try
            {
                // Single throws when there is no close dialog or more than one, which fails the
                // check.
                dialog = close.owner.OwnedWindows.OfType<CloseChoiceWindow>().Single();
                Require(dialog.CancelButton.IsDefault && dialog.CancelButton.IsCancel, "Keep working is not the safe default.");
                // With exitOnly the job action must be hidden; otherwise it must be shown.
                Require(dialog.JobButton.Visibility == (exitOnly ? Visibility.Collapsed : Visibility.Visible), "Exit/choice dialog has wrong job action.");
                if (capture != null)
                {
                    // The capture is taken before SaveFirst is set or any button is clicked.
                    await close.owner.CaptureWorkshopAsync((FrameworkElement)dialog.Content, Path.Combine(close.output, capture));
                }
                // Set before the click so the chosen button sees it; Job clicks JobButton, Program
                // clicks ExitButton, and any other choice clicks the cancel button.
                dialog.SaveFirst.IsChecked = save;
                (action == CloseChoice.Job ? dialog.JobButton : action == CloseChoice.Program ? dialog.ExitButton : dialog.CancelButton).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            catch (Exception error)
            {
                failure = error;
                // Closing the dialog lets the pending close request return so Choose can rethrow;
                // dialog is null when it was never found.
                dialog?.Close();
            }
        }
    }

    sealed partial class BoxMarksChecks
    {
        public List<string> checks;
        public MainWindow owner;
        public BoxMarksWindow window;
        public string output;
        public Exception error;

        internal void Record(bool ok, string what)
        {
            // Same fail-fast rule as the other checkers, but the label is stored without a PASS
            // prefix.
            if (!ok) throw new Exception(what);
            checks.Add(what);
        }
    }
}
