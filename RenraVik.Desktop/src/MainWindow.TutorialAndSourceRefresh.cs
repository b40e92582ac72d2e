/*
 * Two async routines of the main window. The first drives the real sample, imposition and export
 * windows through a narrated tutorial. Each scene writes a spoken WAV cue and adds a record;
 * between scenes the code clicks real buttons, waits for windows to close and throws when an
 * expected result is missing. At the end it saves the proof and printer PDFs, a scenes JSON file
 * and a results note. The second reloads the working PDF, drops results tied to the old file,
 * rebinds the page list and renders thumbnails while its revision stays current.
 */
using System.IO;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using System.Windows;
using Windows.Media.SpeechSynthesis;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Control;
using RenraVik.Intake;
using System.Windows.Controls; using Microsoft.Win32;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes every file into output, creating the folder if needed; files of the same name are
    /// overwritten. Any failed step throws, and no scenes.json is written.
    /// </summary>
    async Task RunTutorialSceneAsync(string output)
    {
        Directory.CreateDirectory(output);
        // Starts each run from the same window size, the second experience option and default
        // layout settings, so the scenes match from run to run.
        Width = 1480;Height=950;ExperienceInput.SelectedIndex=1;ApplySettings(new LayoutSettings());
        var scenes=new List<object>();
        // The synthesizer is disposed in the finally block, so it is released even when a scene
        // throws.
        var speech=new SpeechSynthesizer();
        try
        {
            // Uses the first installed voice whose language matches en-GB, ignoring case. If none
            // matches, the default voice is kept. A rate of 0.95 makes speech slightly slower than
            // normal.
            var voice=SpeechSynthesizer.AllVoices.FirstOrDefault(v=>v.Language.Equals("en-GB",StringComparison.OrdinalIgnoreCase)); if(voice!=null)speech.Voice=voice;speech.Options.SpeakingRate=.95;
            // Both cue names are built from scenes.Count+1 before the Add, so the WAV file and its
            // record share a number: the first scene writes cue-1.wav. The audio is copied into
            // memory before it is written. Each scene ends with a 900 ms pause.
            async Task scene(FrameworkElement target,string title,string evidence,string script){using var voiceStream=await speech.SynthesizeTextToStreamAsync(script);using var audio=new MemoryStream();await voiceStream.AsStreamForRead().CopyToAsync(audio);File.WriteAllBytes(Path.Combine(output,$"cue-{scenes.Count+1}.wav"),audio.ToArray()); scenes.Add(new{cue=$"cue-{scenes.Count+1}.wav",title,evidence,script});await Task.Delay(900);}
            // Polls up to 200 times at 50 ms, about ten seconds, for the sample window to close.
            // The check throws if the window is still open, if there is no job, or if the job does
            // not have exactly eight pages.
            var sample=new SampleWindow(this);sample.Show();sample.CountInput.Text="8";sample.Paper.SelectedItem="A5";sample.Orientation.SelectedIndex=0;await scene((FrameworkElement)sample.Content,"1 · Start with pages in reading order","Sample PDF → 8 pages → A5 → Portrait","Let's make an A five booklet in RenraVik. Your PDF should contain individual pages in normal reading order. To practise, choose Sample PDF, eight pages, A five, portrait, then Create sample and open it.");sample.CreateButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));for(int i=0;i<200&&sample.IsVisible;i++)await Task.Delay(50);if(sample.IsVisible||job?.Pages.Count!=8)throw new Exception("Tutorial sample creation failed.");await RefreshPreviewAsync();await scene((FrameworkElement)Content,"2 · Check the source pages","The source remains in reading order. RenraVik calculates the print order.","The source thumbnails stay in reading order. You do not need to shuffle pages yourself. Choose Easy imposition to select the booklet arrangement and the paper for your printer.");
            // Paper is selected only after Ready completes.
            var ez=new EasyImpositionWindow(this);ez.Show();await ez.Ready;await ez.SelectPaperAsync("SRA3");
            // Single throws unless exactly one button has that caption. After the same ten-second
            // wait, the plan must be in standard booklet mode. Side 0 is then shown and fitted to
            // the view.
            await scene((FrameworkElement)ez.Content,"3 · Choose booklet and paper","Booklet → Standard → SRA3 → Use this imposition","Select Booklet and Standard for an ordinary digital printer. This example uses S R A three stock, with crop marks. Auto fit places two booklet copies on each sheet at one hundred percent. Confirm your printer accepts the stock, then choose Use this imposition.");Descendants<Button>(ez).Single(b=>b.Content?.ToString()=="Use this imposition").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));for(int i=0;i<200&&ez.IsVisible;i++)await Task.Delay(50);if(ez.IsVisible||plan?.Settings.Mode!=LayoutMode.Booklet)throw new Exception("Tutorial easy layout was not applied.");sideIndex=0;await ShowSideAsync();FitClick(this,new RoutedEventArgs());
            // Switches to side 1 before the next scene, so the narration about the reverse matches
            // the display.
            await scene((FrameworkElement)Content,"4 · Inspect the outside pair","Page 8 beside page 1 is intentional: they form the outside of the booklet.","The first sheet places page eight beside page one, twice. Each pair is the outside of one booklet. The two repeated copies will be cut apart before folding. RenraVik calculates the pairs for you. Use Next to inspect the other sides.");sideIndex=1;await ShowSideAsync();
            await scene((FrameworkElement)Content,"5 · Inspect the reverse","Check front/back orientation before a full run.","The reverse has the next pair. Check every side and the page head arrows. Your printer's duplex and feed settings must match the layout. A numbered folded test is the quickest way to catch an upside-down reverse.");
            // Selects the grouped checks and requires embedded fonts, runs the checks, then shows
            // the check tab for the scene.
            LoadCheckOptions(new PrintCheckOptions(0,false,0){Selected=PrintInspection.Groups,RequireEmbeddedFonts=true});await RunPrintChecksAsync();InspectorTabs.SelectedItem=checkTab;
            await scene((FrameworkElement)Content,"6 · Run the checks this job needs","Select a finding to read its explanation and any available repair.","Run Check before print. Choose the checks your job requires and read the findings. This sample needs no bleed because its artwork stays away from the cut edge. A skipped or unsupported check is not a pass. Cost and equipment checks are available in Production centre.");
            // Waits for the first build. The proof bytes are saved before the scene, so a missing
            // proof stops the run before narration.
            var export=new ExportWindow(this,RequireJob(),plan,ReadCheckOptions(),new ProofOptions(72,30,true,true));export.Show();await export.InitialBuild;if(export.PreparedProof==null)throw new Exception("Tutorial customer proof did not build.");File.WriteAllBytes(Path.Combine(output,"booklet-customer-proof.pdf"),export.PreparedProof);await scene((FrameworkElement)export.Content,"7 · Send a reading-order proof","Customer screen proof → reading order → explanatory cover","For approval, choose Customer screen proof. Reading order lets the customer read normally, and the cover explains the print layout. The low resolution and visible proof watermark discourage reuse. Keep this proof separate from the production PDF.");
            // Index 1 switches the export to the printer PDF, which is then rebuilt. The manifest
            // records the voice name and every scene in order.
            export.ModeInput.SelectedIndex=1;await export.BuildAsync();await scene((FrameworkElement)export.Content,"8 · Export the printer PDF","Printer PDF → review findings → Save selected export","For printing, switch to Printer PDF, which preserves vector artwork. This preview still has findings to review. Resolve them, or explicitly accept only limitations suitable for your job, before saving. Print at actual size with the tested duplex setting. Cut the repeated copies apart, fold and staple a numbered test. Save a job package to repeat the setup.");if(export.PreparedPrinter==null)throw new Exception("Tutorial printer preview did not build.");File.WriteAllBytes(Path.Combine(output,"booklet-printer-preview.pdf"),export.PreparedPrinter.Pdf);export.Close();File.WriteAllText(Path.Combine(output,"scenes.json"),JsonSerializer.Serialize(new{Product="RenraVik 0.8.1",Tutorial="A5 booklet on SRA3",Voice=speech.Voice.DisplayName,Scenes=scenes},new JsonSerializerOptions{WriteIndented=true}));File.WriteAllText(Path.Combine(output,"tutorial-results.txt"),"PASS: actual sample Create and Easy-imposition Apply controls; eight A5 pages; SRA3 booklet preview; front/back inspection; checks; raster customer proof and vector printer preview. Narration generated locally with an installed Windows voice. No physical print or public website upload.\n");
        }finally{speech.Dispose();}
    }

    /// <summary>
    /// Does nothing when no job is loaded.
    /// </summary>
    async Task RefreshSourceAsync()
    {
        if (job is not null)
        {
            // Plan, preview and imposed output all belong to the previous PDF and are cleared
            // before the reload.
            plan = null; previewDocument = null;imposed=null;
            // The stale-report notice appears only when the report's hash differs from the current
            // job's hash.
            Guides.Children.Clear();CheckTapeDocument();ClearChecksForChangedPdf(); if(printReport!=null&&printReport.SourceSha256!=job.Sha256)checkSummary.Text="The PDF changed. Run checks again to refresh this report.";
            // The job is captured in current, and the counter is incremented. A later refresh
            // increments it again, which stops this call's thumbnail loop.
            var current = job;int revision=++sourceRevision; using var stream = new MemoryStream(current.SourceBytes());
            var doc = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            DocumentName.Text = Path.GetFileName(current.SourcePath);
            DocumentSummary.Text = $"{current.Pages.Count} pages · working copy\n{commands.Length} recorded editing commands";
            var items = current.Pages.Select(ToPageItem).ToArray();
            // Updating is true only while the list is rebound and selected. The saved page is
            // clamped into range: 12 with eight pages selects index 7.
            updating = true;PageList.ItemsSource = items;PageList.SelectedIndex = Math.Clamp(extras.SelectedPage, 0, items.Length - 1);updating = false;
            await RefreshPreviewAsync();
            // Renders at most 200 thumbnails. The loop checks the revision before each page, and a
            // newer refresh leaves the remaining pages without thumbnails.
            for (int i = 0; i < Math.Min(items.Length, 200); i++){if(revision!=sourceRevision)return;var page=items[i];page.Thumbnail=await RenderAsync(doc,i,180,12_000_000);}
        }
    }
}
