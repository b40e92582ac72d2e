/*
 * Supports accepting shared repeat packages with two WPF windows and two records.
 * SharedPackageReviewWindow shows a read-only package summary and lets the user accept only while
 * the acknowledgement box is ticked; callers read IsAccepted once it closes. SharedPdfPreview
 * renders pages on demand through the host's ToolBitmapAsync, always catching up to the most
 * recently requested page, and holds off closing until a render in progress finishes.
 * SharedPending carries one pending shared request, and SharedPendingEnvelope pairs it with a
 * version number and a SHA-256 string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Threading.Tasks;

namespace RenraVik.App;

internal sealed class SharedPackageReviewWindow : Window
{
    private readonly CheckBox acknowledgment;
    private readonly Button accept;

    /// <summary>
    /// Only the accept button sets this, so closing through Cancel or the title bar leaves it
    /// false.
    /// </summary>
    internal bool IsAccepted { get; private set; }
    /// <summary>
    /// Mirrors the acknowledgement box, because the Checked and Unchecked handlers are the only
    /// code that toggles the button.
    /// </summary>
    internal bool CanAccept => accept.IsEnabled;

    internal SharedPackageReviewWindow(
        Window owner,
        RepeatPackageSummary package,
        string action,
        string context
    )
    {
        Owner = owner;
        Title = "Review complete shared package";
        Width = 900;
        Height = 720;
        MinWidth = 760;
        MinHeight = 570;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel
        {
            Margin = new Thickness(20),
            Background = Brushes.White,
        };
        Content = root;
        var heading = new TextBlock
        {
            Text = action,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        // The footer is added before the detail box, so the detail box becomes the DockPanel's
        // last child and fills the remaining space.
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        acknowledgment = new CheckBox
        {
            Content = "I reviewed the exact package, private production records and approval scope",
            Margin = new Thickness(0, 12, 0, 8),
        };
        footer.Children.Add(acknowledgment);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(actions);
        // The button starts disabled, and only ticking the acknowledgement enables it.
        accept = new Button
        {
            Content = action,
            IsEnabled = false,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 10, 0),
        };
        actions.Children.Add(accept);
        var cancel = new Button { Content = "Cancel — keep current work", MinHeight = 34 };
        actions.Children.Add(cancel);
        cancel.Click += (_, _) => Close();
        accept.Click += (_, _) =>
        {
            IsAccepted = true;
            Close();
        };
        acknowledgment.Checked += (_, _) => accept.IsEnabled = true;
        acknowledgment.Unchecked += (_, _) => accept.IsEnabled = false;
        // Byte counts are divided by 1048576 and shown with up to two decimals, so 3145728 bytes
        // appears as 3 MiB. A null original or proof hash is shown as "not included". Notices are
        // separated by blank lines.
        string detail =
            context
            + $"\n\nJob: {package.JobNumber}\nCustomer: {package.Customer}\n{package.Pages} artwork pages · {package.Forms} forms · {package.AssetCount} verified assets · {package.RecipeSteps} recorded recipe steps\n"
            + $"Compressed package: {package.PackageBytes / 1048576.0:0.##} MiB; expanded assets: {package.AssetBytes / 1048576.0:0.##} MiB\n"
            + $"Original: {(package.OriginalSha256 == null ? "not included" : "verified captured PDF")}\nProof: {(package.ProofSha256 == null ? "not included" : "verified exact PDF")}\nApproval: {package.ApprovalStatement}\n\n"
            + package.ProductionDescription
            + "\n\n"
            + string.Join("\n\n", package.Notices)
            + "\n\nPackage SHA-256: "
            + package.PackageSha256
            + "\nWorking artwork SHA-256: "
            + package.WorkingSha256
            + "\nLayout SHA-256: "
            + package.LayoutSha256
            + "\nManifest SHA-256: "
            + package.ManifestSha256;
        root.Children.Add(
            new TextBox
            {
                Text = detail,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12),
            }
        );
    }

    /// <summary>
    /// Changing IsChecked raises Checked or Unchecked, so this also enables or disables the accept
    /// button.
    /// </summary>
    internal void Acknowledge(bool value) => acknowledgment.IsChecked = value;
}

internal sealed class SharedPdfPreview : Window
{
    private readonly MainWindow host;
    private readonly PdfJob document;
    private readonly Image image = new();
    private readonly TextBlock dimensions = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 6),
    };
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ready never runs inline inside
    /// RenderLatest's finally block.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool rendering;
    /// <summary>
    /// This starts at -1, so the first pass always renders page 0 even though desired also starts
    /// at 0.
    /// </summary>
    private int rendered = -1;
    private int desired;
    private bool closeRequested;
    private bool closeApproved;

    internal PageNavigator Navigator { get; } = new();
    internal Task Ready => ready.Task;
    internal string? Failure { get; private set; }
    internal string Dimensions => dimensions.Text;

    internal SharedPdfPreview(MainWindow host, Window owner, PdfJob document, string title)
    {
        this.host = host;
        this.document = document;
        Owner = owner;
        Title = title;
        Width = 920;
        Height = 780;
        MinWidth = 650; MinHeight = 500;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14), Background = Brushes.White };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, FontSize = 18, FontWeight = FontWeights.SemiBold });
        header.Children.Add(Navigator);
        header.Children.Add(dimensions);
        root.Children.Add(new PreviewZoom(image));
        Navigator.SetRange(document.Pages.Count);
        Navigator.Changed += value =>
        {
            // The navigator reports one-based page numbers, while desired and rendered are
            // zero-based indexes.
            desired = value - 1;
            RenderLatest();
        };
        Loaded += (_, _) => RenderLatest();
        Closing += OnClosing;
    }

    /// <summary>
    /// Rendering is async void, and the rendering flag keeps a single loop alive. A request made
    /// mid-render only updates desired, and the running loop picks it up. For example, moving to
    /// page 3 while page 1 renders discards page 1's bitmap, because 0 is not equal to desired, and
    /// the loop then renders index 2.
    /// </summary>
    private async void RenderLatest()
    {
        if (rendering || closeApproved) return;
        rendering = true;
        try
        {
            while (!closeRequested && desired != rendered)
            {
                int index = desired;
                var value = await host.ToolBitmapAsync(document, index, 750U);
                // Once a close has been requested, the finished bitmap is dropped and the loop
                // stops.
                if (closeRequested) break;
                if (index == desired)
                {
                    image.Source = value;
                    rendered = index;
                    // The sheet size comes from the MediaBox and the trim size from the TrimBox,
                    // both in millimetres.
                    var page = document.Pages[index];
                    (double sw, double sh) = page.Size(BoxKind.MediaBox);
                    (double tw, double th) = page.Size(BoxKind.TrimBox);
                    dimensions.Text = $"Page {index + 1} / {document.Pages.Count} · PDF sheet {sw:0.##} × {sh:0.##} mm · trim {tw:0.##} × {th:0.##} mm\nPreview only. Zoom is relative to fit; the saved PDF is unchanged.";
                }
            }
        }
        catch (Exception error)
        {
            // Any failure ends the loop, and the message is kept on both Failure and the
            // dimensions line.
            Failure = error.Message;
            dimensions.Text = "Preview could not be rendered: " + error.Message;
        }
        finally
        {
            rendering = false;
            // Ready completes after the first pass, whether it succeeded or failed. TrySetResult
            // tolerates the later passes that reach this line again.
            ready.TrySetResult();
            if (closeRequested)
            {
                // closeApproved is set before Close so that OnClosing lets this second close go
                // through.
                closeApproved = true;
                Close();
            }
        }
    }

    /// <summary>
    /// A close attempt during a render is cancelled and only marks closeRequested. RenderLatest
    /// then closes the window itself once its current await returns.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeApproved) return;
        closeRequested = true;
        if (rendering)
        {
            e.Cancel = true;
            dimensions.Text = "Finishing the active preview before closing…";
        }
        else closeApproved = true;
    }
}

/// <summary>
/// TargetRevision defaults to 0 when it is not supplied.
/// </summary>
internal sealed record SharedPending(
    string Kind,
    string Key,
    string WorkspaceId,
    string JobId,
    int ExpectedRevision,
    string Title,
    string Name,
    string PdfBase64,
    LayoutSettings Layout,
    string Note,
    int TargetRevision = 0
)
{
    /// <summary>
    /// The fingerprint is left out of the serialized JSON whenever it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? PackageReviewFingerprint { get; init; }
}

/// <summary>
/// Wraps a pending request together with a version number and a SHA-256 string.
/// </summary>
internal sealed record SharedPendingEnvelope(int Version, SharedPending Request, string Sha256);
