/*
 * The view of ImportWindow, built in code: the options the captured file's kind takes (Office
 * conversion, image page size, or PDF password and layer/form resolution), then the report with
 * its page preview, then the approval that opens the document.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class ImportWindow
{
    internal ImportWindow(MainWindow host, Window owner, string path)
    {
        this.host = host; this.path = path;
        Owner = owner; Title = "Import · " + Path.GetFileName(path); Width = 1100; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Navigator = new PageNavigator();
        engine.ItemsSource = new[] { "Microsoft Office", "LibreOffice" }; engine.SelectedIndex = 0;
        orientation.ItemsSource = new[] { "As saved", "Portrait", "Landscape" }; orientation.SelectedIndex = 0;
        if (OfficeImportConverter.Supports(path))
        {
            Field(options, "Conversion engine", engine); Field(options, "Sheets (Excel)", sheets); Field(options, "Orientation", orientation);
            foreach (var box in new[] { fit, areas, markup, notes, hidden }) options.Children.Add(box);
        }
        else if (ImagePageFiles.IsImage(path))
        {
            options.Children.Add(customSize); Field(options, "Width mm", width); Field(options, "Height mm", height);
        }
        else
        {
            Field(options, "Password (only for an encrypted PDF)", password);
            resolve.Visibility = Visibility.Visible; options.Children.Add(resolve);
        }
        var prepareTab = new StackPanel { Margin = new Thickness(12) };
        prepareTab.Children.Add(options); prepareTab.Children.Add(PrepareButton);
        var review = new DockPanel { Margin = new Thickness(12) };
        var reviewTop = new StackPanel(); reviewTop.Children.Add(report); reviewTop.Children.Add(Navigator); reviewTop.Children.Add(size);
        DockPanel.SetDock(reviewTop, Dock.Top); review.Children.Add(reviewTop); review.Children.Add(image);
        var approval = new StackPanel { Margin = new Thickness(12) };
        Field(approval, "Operator", operatorName); Field(approval, "Customer (optional)", customer); Field(approval, "Reference (optional)", reference);
        var saves = new WrapPanel();
        foreach (var button in new[] { proof, saveReview, saveReport }) { button.Margin = new Thickness(0, 4, 6, 4); saves.Children.Add(button); }
        approval.Children.Add(saves); approval.Children.Add(acknowledge); approval.Children.Add(AcceptButton);
        tabs.Items.Add(new TabItem { Header = "1 · Prepare", Content = new ScrollViewer { Content = prepareTab } });
        tabs.Items.Add(new TabItem { Header = "2 · Review", Content = review });
        tabs.Items.Add(new TabItem { Header = "3 · Approve", Content = new ScrollViewer { Content = approval } });
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status); root.Children.Add(tabs);
        Content = root;

        foreach (var box in new[] { sheets, width, height }) box.TextChanged += OnOptionTextChanged;
        engine.SelectionChanged += OnOptionSelectionChanged; orientation.SelectionChanged += OnSecondOptionSelectionChanged;
        foreach (var box in new[] { fit, areas, markup, notes, hidden, customSize }) { box.Checked += OnOptionChecked; box.Unchecked += OnOptionUnchecked; }
        password.PasswordChanged += OnOptionToggled;
        foreach (var box in new[] { operatorName, customer, reference }) box.TextChanged += OnReviewTextChanged;
        acknowledge.Checked += OnReviewChecked; acknowledge.Unchecked += OnReviewUnchecked;
        PrepareButton.Click += OnPrepareClick; resolve.Click += OnResolveClick; Navigator.Changed += OnPageChanged;
        proof.Click += OnProofClick; saveReview.Click += OnSaveReviewClick; saveReport.Click += OnSaveReportClick; AcceptButton.Click += OnAcceptClick;
        Loaded += OnLoaded; Closing += OnClosing;
        Update();
    }
}
