/*
 * Previews pages of the host's current job and saves its source bytes as a PDF copy. If the user
 * confirmed the properties dialog, the bytes first go through DocumentDelivery.Apply. The job is
 * captured once, and its Sha256 is compared with the host's current job both before and after that
 * background step. A shared working flag blocks a second save, the properties dialog and closing
 * the window while a save is running. Optionally, the passwords are stored in PasswordVault after
 * the file is written.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;

internal sealed class OfficeExportWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly Image image = new() { MaxWidth = 570, MaxHeight = 700, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly PageNavigator pages = new();
    private readonly TextBlock status = new() { Opacity = 0.8, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Each preview request takes the next number, and only the latest one may set the image or
    /// status. For example, if requests 3 and 4 overlap and 3 finishes last, the counter reads 4
    /// and the result of 3 is dropped.
    /// </summary>
    private int previewGeneration;
    private readonly Button save;
    private DeliverySettings settings;
    private bool propertiesChanged;
    /// <summary>
    /// Set only while SaveToAsync runs. It guards the save and properties buttons and the Closing
    /// handler.
    /// </summary>
    private bool working;
    /// <summary>
    /// Already completed until Loaded starts the first preview. After that it holds that preview
    /// task, so callers can await the initial render.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal OfficeExportWindow(MainWindow host, PdfJob source)
    {
        // The job is fixed for the window's lifetime, and its hash is later checked against
        // whatever the host holds at save time.
        this.host = host; this.source = source;
        Owner = host; Title = "Office · Save PDF"; Width = 760; Height = 700;
        Background = System.Windows.Media.Brushes.White;
        settings = new DeliverySettings(DocumentDelivery.ReadProperties(source.SourceBytes()),
            new OutputSecurity(false, "", "", true, true, false, false, true, true, false, true), "", "", true);
        pages.SetRange(source.Pages.Count);
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = source.SourcePath, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        // The handler ignores the index it receives and re-reads pages.Value inside ShowPageAsync.
        panel.Children.Add(pages.Panel(async i => { await ShowPageAsync(); }, new Thickness(0, 12, 0, 0)));
        panel.Children.Add(new Border { Background = System.Windows.Media.Brushes.Black, Height = 735, Margin = new Thickness(0, 12, 0, 0), Child = image });
        panel.Children.Add(status);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(18, 9, 18, 9), IsCancel = true };
        cancel.Click += (_, _) => Close();
        var properties = new Button { Content = "Document properties…", Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(10, 0, 0, 0) };
        properties.Click += (_, _) =>
        {
            if (working) return;
            var configure = new OutputSettingsWindow(this, settings, source.Pages.Count);
            if (configure.ShowDialog() == true && configure.Result != null)
            {
                settings = configure.Result;
                // Set only when the dialog returns true with a result. Without it, the source
                // bytes are saved unchanged.
                propertiesChanged = true;
                status.Text = "Reviewed properties/security will be applied to the delivered copy.";
            }
        };
        save = new Button { Content = "Save as PDF…", Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(10, 0, 0, 0), IsDefault = true };
        save.Click += async (_, _) =>
        {
            if (working) return;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", InitialDirectory = host.PreferredOutputFolder, FileName = Path.GetFileNameWithoutExtension(source.SourcePath) + host.PrintFileSuffix + ".pdf" };
            if (dialog.ShowDialog(this) == true) await SaveToAsync(dialog.FileName);
        };
        actions.Children.Add(cancel); actions.Children.Add(properties); actions.Children.Add(save);
        panel.Children.Add(actions);
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Wait for the current save to finish."; } };
        Loaded += (_, _) => Ready = ShowPageAsync();
    }
    private async Task ShowPageAsync()
    {
        int request = ++previewGeneration;
        try
        {
            // pages.Value is one-based and the host call takes a zero-based index, so page 1
            // becomes index 0.
            var bitmap = await host.ToolBitmapAsync(source, pages.Value - 1, 750);
            if (request == previewGeneration) image.Source = bitmap;
        }
        catch (Exception exception)
        {
            if (request == previewGeneration) status.Text = exception.Message;
        }
    }
    internal async Task<bool> SaveToAsync(string path)
    {
        if (working) return false;
        working = true; save.IsEnabled = false;
        try
        {
            // The hash is checked again after the awaited Apply because the host's job can change
            // during the await. Either mismatch throws before anything is written.
            if (host.RequireJob().Sha256 != source.Sha256)
                throw new LayoutException("The document changed. Reopen Save PDF on the current revision.");
            var bytes = source.SourceBytes();
            if (propertiesChanged) bytes = await Task.Run(() => DocumentDelivery.Apply(bytes, settings.Properties, settings.Security));
            if (host.RequireJob().Sha256 != source.Sha256)
                throw new LayoutException("The document changed while preparing this copy. Nothing was saved.");
            // The vault is opened and read before the file is written, so if either call throws,
            // the save fails with no file written.
            if (propertiesChanged && settings.Security.Enabled && settings.Remember)
            {
                PasswordVault.EnsureAvailable();
                new PasswordVault().Read();
            }
            host.SaveDeliveryFile(path, bytes, source, false);
            if (propertiesChanged && settings.Security.Enabled && settings.Remember)
            {
                // Hex SHA-256 of exactly the bytes handed to SaveDeliveryFile, tying the vault
                // entry to the delivered content.
                string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                new PasswordVault().Save(new VaultEntry(Guid.NewGuid().ToString("N"), Path.GetFullPath(path), fingerprint, settings.Recipient, settings.Purpose, DateTime.UtcNow, settings.Security.UserPassword, settings.Security.OwnerPassword));
            }
            status.Text = "Saved document: " + path;
            return true;
        }
        catch (Exception exception) { status.Text = "Save could not complete: " + exception.Message; return false; }
        finally { working = false; save.IsEnabled = true; }
    }
}
