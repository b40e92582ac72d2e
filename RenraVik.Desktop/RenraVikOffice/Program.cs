// Starts the shared desktop program (RenraVik.Desktop) as the Office edition.
namespace RenraVik.App;

static class Program
{
    [System.STAThread]
    static void Main(string[] args) => MainWindow.StartProgram(args, DesktopProduct.Office);
}
