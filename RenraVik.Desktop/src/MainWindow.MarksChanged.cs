/*
 * Routes a change in the mark options to Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;

namespace RenraVik.App;

public partial class MainWindow : Window
{
#if false // an earlier MarksChanged; MainWindow.ConstructorMenusAndLayoutInputs.cs holds the current one
    void MarksChanged(object sender, RoutedEventArgs e)
    {
        // No refresh while _loading is set or CurrentDocument holds nothing.
        if (!_loading && CurrentDocument.Count > 0) Refresh();
    }
#endif

}
