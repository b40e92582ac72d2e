// Starts the shared desktop program (RenraVik.Desktop) as the Office edition.
using System.Windows;
namespace RenraVik.App;

static class Program
{
    [System.STAThread]
    static void Main(string[] args)
    {
        if (OfficeImportConverter.RunWorkerIfRequested(args)) return;
        var app = new Application();
        WindowPresentation.Initialize();
        ProductContext.Initialize(DesktopProduct.Office);
        SharedDesktop.DesktopLanguage.Initialize(ProductContext.DataRoot);
        var window = new MainWindow();
        app.MainWindow = window;
        window.Show();
        window.Dispatcher.InvokeAsync(() => window.StartAsync(args));
        app.Run();
    }
}
