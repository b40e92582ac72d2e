/*
 * Builds a modal editor for a printer's imprint record. The constructor lays out labelled controls
 * in one scrolling stack, fills them from the passed PrinterImprint, and wires every text change
 * and checkbox toggle to a preview refresh. Read copies Result with the current control values, so
 * the preview, the save button and Apply all go through the same parsing. A bad number makes Read
 * throw; the preview turns that into a prompt and the buttons turn it into a message box. About
 * shows bundled guidance text plus links opened in the system browser.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedPrinting;

/// <summary>Product-specific printer's imprint editor with guidance and local printer profile persistence.</summary>
public sealed class ImprintWindow : Window
{
	private readonly CheckBox enabled;
	private readonly CheckBox legacyMode;
	private readonly TextBox name, address, legacy, band, inset, size;
	private readonly ComboBox placement;
	private readonly TextBlock preview = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };

	/// <summary>
	/// Starts as the value passed in and is replaced only by Apply; Read uses it as the base, so
	/// fields the dialog does not edit carry over unchanged.
	/// </summary>
	public PrinterImprint Result { get; private set; }
	/// <summary>
	/// The legacy box is shown only when existing wording is passed, but its text is still read
	/// here for the preview and for Validate.
	/// </summary>
	public string LegacyText => legacy.Text;

	public ImprintWindow(PrinterImprint value, string product, string? existing = null)
	{
		enabled = new CheckBox { Content = "Include printer's imprint" };
		legacyMode = new CheckBox { Content = "Keep the existing Printed by wording" };
		name = new TextBox(); address = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65 };
		legacy = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 50 };
		band = new TextBox(); inset = new TextBox(); size = new TextBox();
		placement = new ComboBox();
		Result = value;
		Title = "Printer's imprint"; Width = 600; Height = 780; MinHeight = 550; WindowStartupLocation = WindowStartupLocation.CenterOwner; FontSize = 14; Foreground = Brushes.Black;
		var panel = new StackPanel { Margin = new Thickness(22) }; Content = new ScrollViewer { Content = panel, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		panel.Children.Add(enabled); enabled.IsChecked = value.Enabled;
		panel.Children.Add(new TextBlock { Text = "Identify the actual printer. Lottery promoter and funeral director details are separate.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
		AddFieldPair("Actual printer name", name, ref panel); name.Text = value.Name;
		AddFieldPair("Full postal address (usual home or business address)", address, ref panel); address.Text = value.Address;
		// Without existing wording the legacy checkbox is never shown and stays unchecked, so Read
		// reports UseLegacyText as false.
		if (existing is not null) { panel.Children.Add(legacyMode); legacyMode.IsChecked = value.UseLegacyText; AddFieldPair("Existing wording — retained when opening older jobs", legacy, ref panel); legacy.Text = existing; }
		// Raffle allows only every page, Booklet only first or last, and any other product all
		// three.
		placement.ItemsSource = product == "Raffle" ? new[] { "Every page" } : product == "Booklet" ? new[] { "First page", "Last page" } : new[] { "Every page", "First page", "Last page" };
		// Raffle always forces its single choice; for other products a saved placement that is not
		// in the list leaves nothing selected, and Read then falls back to "Last page".
		placement.SelectedItem = product == "Raffle" ? "Every page" : value.Placement;
		AddFieldPair(product == "Raffle" ? "On every main ticket, front face" : "Finished page placement", placement, ref panel);
		// Numbers are written and parsed with the invariant culture, so a value such as 12.5
		// round-trips with a dot whatever the user's locale.
		AddFieldPair("Space for imprint / footer band (mm)", band, ref panel); band.Text = value.BandMm.ToString(CultureInfo.InvariantCulture);
		AddFieldPair("Inset from finished edge (mm)", inset, ref panel); inset.Text = value.InsetMm.ToString(CultureInfo.InvariantCulture);
		AddFieldPair("Imprint type size (pt, minimum 8)", size, ref panel); size.Text = value.FontSize.ToString(CultureInfo.InvariantCulture);
		panel.Children.Add(new TextBlock { Text = product == "RenraVik"
			? "Overlays the bottom of the chosen finished pages inside TrimBox (CropBox/MediaBox fallback). Check for existing artwork there in the renravik preview. Source view shows the original. Inset moves the imprint upwards as well as inwards."
			: "Reserves a footer band on the chosen page or main ticket. Existing raffle wording retains its original zone until you switch to name and address. Check the final page preview.",
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
		panel.Children.Add(preview);
		panel.Children.Add(new TextBlock { Text = "The imprint has a white backing for readable black text. Review the area it occupies in the final preview.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });
		WrapPanel buttons = new();
		panel.Children.Add(buttons);
		// Takes only name and address from the stored profile and clears legacy mode so the loaded
		// details drive the wording.
		AddSecondary("Use saved printer", () => { PrinterImprint saved = PrinterProfile.Load(null); name.Text = saved.Name; address.Text = saved.Address; legacyMode.IsChecked = false; }, ref buttons);
		// Saving always stores UseLegacyText as false and refuses a blank name or address; the
		// thrown message reaches the user through AddSecondary's handler.
		AddSecondary("Save printer locally", () => { PrinterImprint printer = Read() with { UseLegacyText = false }; if (string.IsNullOrWhiteSpace(printer.Name) || string.IsNullOrWhiteSpace(printer.Address)) throw new ArgumentException("Enter a printer name and address to save for reuse."); PrinterProfile.Save(printer, null); preview.Text = "Printer saved on this computer. " + printer.Text(""); }, ref buttons);
		AddSecondary("About printer's imprints", () => About(this), ref buttons);
		// Read and Validate run before DialogResult is set, so a parse or validation failure keeps
		// the dialog open; Result is assigned before Validate runs.
		AddSecondary("Apply", () => { Result = Read(); Result.Validate(LegacyText); DialogResult = true; }, ref buttons);
		AddSecondary("Cancel", () => DialogResult = false, ref buttons);
		// One bubbling handler on the panel catches TextChanged from every text box, including the
		// legacy box, so no box needs its own subscription.
		panel.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdatePreview()));
		enabled.Checked += (_, _) => UpdatePreview(); enabled.Unchecked += (_, _) => UpdatePreview(); legacyMode.Checked += (_, _) => UpdatePreview(); legacyMode.Unchecked += (_, _) => UpdatePreview();
		UpdatePreview();
	}

	/// <summary>
	/// double.Parse throws on empty or non-numeric text; UpdatePreview and the button handler both
	/// catch this.
	/// </summary>
	private PrinterImprint Read() => Result with
	{
		Enabled = enabled.IsChecked == true, Name = name.Text, Address = address.Text, UseLegacyText = legacyMode.IsChecked == true,
		Placement = placement.SelectedItem?.ToString() ?? "Last page",
		BandMm = double.Parse(band.Text, CultureInfo.InvariantCulture), InsetMm = double.Parse(inset.Text, CultureInfo.InvariantCulture), FontSize = double.Parse(size.Text, CultureInfo.InvariantCulture)
	};

	private void UpdatePreview()
	{
		// Any exception from Read or Text, not only a parse failure, shows the numbers prompt
		// instead of the wording.
		try { preview.Text = enabled.IsChecked == true ? "Wording: " + Read().Text(LegacyText) : "Imprint is off for this job."; } catch { preview.Text = "Enter numbers for the imprint dimensions."; }
	}

	public static void About(Window owner)
	{
		// The guidance file is read from the Guidance folder beside the application; if it is
		// missing this throws, and from the button that becomes a message box.
		string source = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Guidance", "printers-imprints.txt"));
		StackPanel panel = new() { Margin = new Thickness(22) };
		panel.Children.Add(new TextBlock { Text = source, TextWrapping = TextWrapping.Wrap });
		var sources = new[]
		{
			("1869 Act — preserved provisions", "https://www.legislation.gov.uk/ukpga/Vict/32-33/24"),
			("1961 Act — exemptions", "https://www.legislation.gov.uk/ukpga/Eliz2/9-10/31"),
			("Electoral Commission — separate printed election guidance", "https://www.electoralcommission.org.uk/full-guidance/imprints-printed-material-candidates")
		};
		foreach ((string label, string url) in sources)
		{
			TextBlock link = new() { Margin = new Thickness(0, 12, 0, 0) };
			var hyperlink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(label));
			// UseShellExecute must be true for a URL to open in the default browser, because on
			// .NET it defaults to false.
			hyperlink.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			link.Inlines.Add(hyperlink);
			panel.Children.Add(link);
		}
		// Setting Owner centres the window on the caller and keeps it above it while ShowDialog
		// blocks.
		Window host = new() { Title = "About printer's imprints — reviewed 14 September 2026", Owner = owner, Width = 650, Height = 680, Content = new ScrollViewer { Content = panel, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		host.ShowDialog();
	}

	/// <summary>
	/// The label goes directly above its control, so the form's order follows the order of calls.
	/// </summary>
	private static void AddFieldPair(string label, Control control, ref StackPanel panel)
	{
		panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 3) });
		panel.Children.Add(control);
	}

	private void AddSecondary(string caption, Action action, ref WrapPanel buttons)
	{
		var button = new Button { Content = caption, Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 4, 6, 4) };
		// Any exception from an action, including validation and parse failures, is shown as a
		// message box owned by this window instead of escaping the click handler.
		button.Click += (_, _) => { try { action(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Printer's imprint"); } };
		buttons.Children.Add(button);
	}
}
