/*
 * What the launchers run: their Main (StartProgram), then, once the main window shows, the start-up
 * calls and the command line.
 * Saved queues resume on every launch, the Windows sign-in one (--resume-hotfolders) included;
 * --verify-import <fixtures> <output> runs the import self-check and ends the process; one file
 * argument opens as at a companion hand-off.
 */
namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// A launcher's Main: the Office import worker when asked for, else the application with this
    /// edition's main window, whose start-up runs once it shows.
    /// </summary>
    internal static void StartProgram(string[] args, DesktopProduct edition)
    {
        if (OfficeImportConverter.RunWorkerIfRequested(args)) return;
        var app = new Application();
        WindowPresentation.Initialize();
        ProductContext.Initialize(edition);
        SharedDesktop.DesktopLanguage.Initialize(ProductContext.DataRoot);
        var window = new MainWindow();
        app.MainWindow = window;
        window.Show();
        window.Dispatcher.InvokeAsync(() => window.StartAsync(args));
        app.Run();
    }

    internal async Task StartAsync(string[] args)
    {
        ResumeConfiguredHotFolders();
        // The timer's first quiet refresh is dropped while the start-up refresh runs.
        _ = RefreshLicenceAtStartupAsync();
        _ = StartLicenceRefreshAsync();
        InitializeProductionCentre();
        if (args is ["--verify-import", var fixtures, var output])
        {
            try { await CheckImportReviewAsync(output, fixtures); Environment.Exit(0); }
            catch (Exception error) { File.WriteAllText(Path.Combine(output, "ui-error.txt"), error.ToString()); Environment.Exit(1); }
        }
        else if (args is [var file] && file != "--resume-hotfolders")
        {
            try { await OpenStartupDocumentAsync(Path.GetFullPath(file)); }
            catch (Exception error) { Error(error.Message); }
        }
    }
}
