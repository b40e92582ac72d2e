/*
 * Hosts a review window for a PDF's accessibility tag tree. The window loads an inspection on a
 * background thread, then builds a tree of tags and renders the matching page. Tag moves and
 * figure descriptions are kept as a draft in two dictionaries. Any edit discards the last
 * preparation, so every edit must be followed by Prepare, which diffs the draft against the
 * inspected tags, and then by the acknowledgement before Apply hands the result to the host and
 * closes. Every async step runs through RunAsync, which runs one operation at a time, tracks busy
 * state and defers closing until work ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App
{
    internal sealed partial class AccessibilityWindow : Window
    {
        private readonly MainWindow host;
        private readonly PdfJob source;
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// Admits one operation at a time, so a page render, preparation and apply never overlap.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>
        /// Counter bumped on every draft edit and on closing; PrepareAsync compares it before and
        /// after its await to discard results built from an outdated draft.
        /// </summary>
        private int generation;
        /// <summary>
        /// Inspected tags keyed by Id; assigned only once the load in WindowLoaded finishes, and
        /// holds the original child order and Alt values that drafts are compared against.
        /// </summary>
        private Dictionary<string, AccessibilityNode> nodes;
        internal readonly TreeView Tree;
        internal readonly PageNavigator Pages;
        private readonly Image artwork = new()
        {
            Width = 300,
            Height = 125,
            Stretch = Stretch.Uniform,
            Margin = new(0, 0, 0, 8)
        };
        internal readonly Button UpButton = new() { Content = "↑", FontSize = 22, Margin = new(6) };
        internal readonly Button DownButton = new() { Content = "↓", FontSize = 22, Margin = new(6) };
        internal readonly Button PrepareButton = new()
        {
            Content = "Prepare",
            Width = 130,
            Margin = new(0, 12, 0, 6),
            FontSize = 16
        };
        internal readonly Button ApplyButton = new()
        {
            Content = "Apply & save reviewed PDF",
            Width = 300,
            Margin = new(0, 6, 0, 8),
            FontSize = 16,
            IsEnabled = false
        };
        internal readonly TextBox AltInput = new() { AcceptsReturn = true, Height = 95, FontSize = 15 };
        internal readonly CheckBox Acknowledge = new()
        {
            Content = "I reviewed the actual tag and alternate-text changes",
            Margin = new(0, 8, 0, 0),
            IsEnabled = false
        };
        internal readonly TextBlock Status = new()
        {
            Margin = new(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15
        };
        internal readonly TextBlock Details = new()
        {
            Margin = new(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = RenraVik.Control.Theme.Muted
        };
        internal readonly TextBlock Dimensions = new() { Margin = new(0, 8, 0, 0), FontSize = 15 };
        internal readonly TextBlock Changes = new()
        {
            Margin = new(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        private readonly StackPanel editor = new() { Width = 300 };
        /// <summary>
        /// Draft sibling order per parent id; a parent absent here keeps its inspected ChildIds
        /// order.
        /// </summary>
        private readonly Dictionary<string, string[]> orders = new(StringComparer.Ordinal);
        /// <summary>
        /// Draft figure descriptions per node id, kept even when equal to the original Alt.
        /// </summary>
        private readonly Dictionary<string, string> altEdits = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps tag ids to the tree items built by BuildTree, so a selection can be restored after
        /// every rebuild.
        /// </summary>
        private readonly Dictionary<string, TreeViewItem> items = new(StringComparer.Ordinal);
        internal AccessibilityInspection Inspection { get; private set; }
        internal AccessibilityPreparation Prepared { get; private set; }
        internal string SelectedId { get; private set; }
        /// <summary>
        /// selecting mutes the tree and text change handlers while code changes them; closing
        /// blocks new actions; closed stops status updates once the window is gone.
        /// </summary>
        private bool selecting, closed, closing;
        /// <summary>
        /// Number of RunAsync operations started and not yet finished, including ones still waiting
        /// on the gate.
        /// </summary>
        private int active;
        internal bool HasPreview => artwork.Source is not null;
        /// <summary>
        /// Completes when the initial inspection and first page render finish.
        /// </summary>
        internal Task Ready { get; private set; }
        internal Task LastOperation { get; private set; }

        /// <summary>
        /// Called after every draft edit so that a stale preparation can never be applied, and the
        /// acknowledgement has to be given again.
        /// </summary>
        private void Invalidate()
        {
            generation++;
            Prepared = null;
            Acknowledge.IsChecked = false;
            Changes.Text = "Draft changed. Review proposed changes before applying. The working PDF has not changed.";
            Actions();
        }
        private void Actions()
        {
            // Everything is locked while any operation runs or the window is closing.
            var idle = active == 0 && !closing;
            editor.IsEnabled = Pages.IsEnabled = Tree.IsEnabled = idle;
            PrepareButton.IsEnabled = idle && Inspection?.CanEdit == true;
            Acknowledge.IsEnabled = idle && Prepared?.Changed == true;
            ApplyButton.IsEnabled = idle && Prepared?.Changed == true && Acknowledge.IsChecked == true;
            // Both arrows start disabled and are turned back on only for a selected tag whose
            // parent allows reordering.
            UpButton.IsEnabled = DownButton.IsEnabled = false;
            AltInput.IsEnabled = idle && SelectedId is not null && nodes[SelectedId].CanEditAlt;
            if (idle && SelectedId is not null)
            {
                var parent = nodes[SelectedId].ParentId;
                if (parent is not null && nodes[parent].CanReorderChildren)
                {
                    // With draft siblings [a, b, c] and b selected, index is 1, so Up (1 > 0) and
                    // Down (1 < 2) are both enabled; selecting c disables Down.
                    var siblings = orders.GetValueOrDefault(parent, nodes[parent].ChildIds);
                    var index = Array.IndexOf(siblings, SelectedId);
                    UpButton.IsEnabled = index > 0;
                    DownButton.IsEnabled = index >= 0 && index < siblings.Length - 1;
                }
            }
        }

        private void BuildTree()
        {
            // Builds items depth-first, following the draft order where one exists, and records
            // each item in items.
            TreeViewItem Make(AccessibilityNode node)
            {
                // Figures show the draft description, otherwise the stored Alt; line breaks are
                // flattened so the header stays on one line.
                var content = (node.Role == "Figure"
                    ? altEdits.GetValueOrDefault(node.Id, node.Alt ?? "No figure description")
                    : node.Text).Replace('\r', ' ').Replace('\n', ' ');
                // Leaf tags show at most 70 characters of text, so a 100-character text is cut to
                // its first 70; a tag with three children shows "3 child tags".
                var preview = node.ChildIds.Length == 0
                    ? content[..Math.Min(70, content.Length)]
                    : $"{node.ChildIds.Length} child tags";
                var item = new TreeViewItem
                {
                    Header = node.Role + (preview.Length == 0 ? "" : " · " + preview),
                    Tag = node.Id,
                    IsExpanded = node.Depth < 3,
                    ToolTip = content
                };
                items.Add(node.Id, item);
                foreach (var child in orders.GetValueOrDefault(node.Id, node.ChildIds))
                    item.Items.Add(Make(nodes[child]));
                return item;
            }
            // Suppresses TreeSelectionChanged while items are cleared and the earlier selection is
            // restored.
            selecting = true;
            try
            {
                Tree.Items.Clear(); items.Clear();
                // The tree is drawn only from the node with id "root"; without it the tree stays
                // empty.
                if (nodes.TryGetValue("root", out var root)) Tree.Items.Add(Make(root));
                if (SelectedId is not null && items.TryGetValue(SelectedId, out var selected))
                    selected.IsSelected = true;
            }
            finally { selecting = false; }
            Actions();
        }
        private void Selected(string id)
        {
            SelectedId = id; var node = nodes[id];
            // Loading the text with selecting set keeps AltChanged from recording it as an edit
            // and invalidating the preparation.
            selecting = true; AltInput.Text = altEdits.GetValueOrDefault(id, node.Alt ?? ""); selecting = false;
            Details.Text = node.Role + " · " + (node.Pages.Length == 0
                ? "no direct page content"
                : "pages " + string.Join(", ", node.Pages)) + "\n" + node.Text +
                (node.Role == "Figure" ? "\nThe description is alternate text, not a change to the visible image." : "");
            Actions();
            // Moves the preview to the first page holding the tag's content.
            if (node.Pages.Length > 0) Pages.Set(node.Pages[0], true);
        }
        internal void SelectNode(string id)
        {
            if (!items.TryGetValue(id, out var item)) throw new LayoutException("Select an existing tag.");
            item.IsSelected = true; item.BringIntoView();
        }
        internal void Move(int direction)
        {
            // Refuses moves during an operation, with no selection, or for tags whose parent does
            // not allow reordering.
            if (active > 0 || SelectedId is null || !nodes.TryGetValue(SelectedId, out var node) ||
                node.ParentId is not { } parent || !nodes[parent].CanReorderChildren)
            {
                Status.Text = "Choose a supported sibling under Root, Document, Part, Sect or Div. Other relationships stay unchanged.";
                return;
            }
            // ToArray copies the list, so the swap never alters nodes[parent].ChildIds, which
            // PrepareAsync needs as the before order.
            var siblings = orders.GetValueOrDefault(parent, nodes[parent].ChildIds).ToArray();
            // Math.Sign limits any direction to one step; moving index 0 with -1 gives j = -1 and
            // is rejected below.
            var i = Array.IndexOf(siblings, SelectedId); var j = i + Math.Sign(direction);
            if (j < 0 || j >= siblings.Length) { Status.Text = "This tag is already at that end of its sibling list."; return; }
            (siblings[i], siblings[j]) = (siblings[j], siblings[i]); orders[parent] = siblings;
            // Rebuilding after Invalidate makes the tree show the new draft order with the tag
            // still selected.
            Invalidate(); BuildTree();
            Status.Text = "Moved the draft reading position. Visible artwork and PDF history are unchanged until Apply.";
        }
        internal async Task PrepareAsync()
        {
            if (Inspection?.CanEdit != true)
                throw new LayoutException("Resolve the existing tagging holds in an appropriate authoring/accessibility editor first.");
            // Generation at the start; it changes if the draft is edited or the window closes
            // during the background work.
            var token = generation;
            var patch = new AccessibilityPatch(source.Sha256,
                orders.Select(p => new AccessibilitySiblingOrder(p.Key, p.Value)).ToArray(),
                altEdits.Select(p => new AccessibilityFigureAlt(p.Key, p.Value)).ToArray());
            // The patch carries the source hash with every draft order and description, including
            // entries equal to the original.
            var result = await Task.Run(() =>
                DocumentAccessibility.Prepare(source, patch, cancellation.Token), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (token != generation) throw new LayoutException("Draft changed while preparing. Review again.");
            Prepared = result;
            // Prepared is still kept, but with Changed false Apply stays disabled.
            if (!result.Changed)
            {
                Changes.Text = "No changes. No PDF revision or Undo step will be created.";
                return;
            }
            var checks = new List<string>();
            foreach (var order in patch.SiblingOrders)
            {
                // Only orders that differ from the inspected one are listed, so a tag moved away
                // and back again adds no entry.
                if (!order.ChildIds.SequenceEqual(nodes[order.ParentId].ChildIds))
                    checks.Add("Order under " + nodes[order.ParentId].Role +
                        "\nBefore: " + SequenceText(nodes[order.ParentId].ChildIds) + "\nAfter: " + SequenceText(order.ChildIds));
            }
            foreach (var edit in patch.FigureAltEdits)
            {
                // Same for descriptions: text typed and then restored to the original Alt is not
                // listed.
                if (edit.Alt != nodes[edit.NodeId].Alt)
                    checks.Add("Figure description: “" + nodes[edit.NodeId].Alt + "” → “" + edit.Alt + "”");
            }
            Changes.Text = string.Join("\n", checks);
            BuildTree();
            Status.Text = "Prepared tag changes preserve visible artwork. Review the proposed order/descriptions, then acknowledge and Apply. Deliver using Reading PDF · keep existing tags, and verify the actual assistive-technology reading order.";

            // Each tag is shown as its role plus at most 40 characters of its text.
            string SequenceText(IEnumerable<string> ids) =>
                string.Join(" → ", ids.Select(id =>
                    nodes[id].Role + " “" + nodes[id].Text[..Math.Min(40, nodes[id].Text.Length)] + "”"));
        }
        internal async Task ApplyAsync()
        {
            if (Prepared?.Changed != true || Acknowledge.IsChecked != true)
                throw new LayoutException("Prepare actual changes, review the proposed order/descriptions and acknowledge before applying.");
            // Hands the prepared document, not the draft, to the host, with a tool request
            // recording a manual review.
            await host.AcceptReviewedDocumentAsync(source, Prepared.Document,
                "Review tagged reading order",
                [new ToolRequest("accessibility", "all", 0, 0, 0, 0,
                    "Manually reviewed existing tag order and Figure descriptions; use the saved reviewed PDF, not blind replay.", "", 0)],
                false, null);
            // Set only after a successful save; the finally block in RunAsync then closes the
            // window once no operation is active.
            closing = true;
        }
        private async Task ShowPageAsync()
        {
            // Pages.Value is one-based and page indices are zero-based, so page 1 renders index 0.
            var page = Pages.Value - 1;
            var rendered = await host.ToolBitmapAsync(source, page, 750);
            cancellation.Token.ThrowIfCancellationRequested();
            // Drops the bitmap if the window is closing or the user moved to another page during
            // rendering, so only the latest page is shown.
            if (closed || closing || page != Pages.Value - 1) return;
            artwork.Source = rendered;
            var size = source.Pages[page].Size(BoxKind.Trim, 0);
            Dimensions.Text = $"Visible artwork · page {page + 1} · {size.Item1:0.###} × {size.Item2:0.###} mm · tag changes do not move printed objects";
        }
        private async Task RunAsync(Func<Task> operation)
        {
            // Counting before the wait disables controls at once, even while this operation queues
            // behind another.
            active++; Actions();
            try
            {
                // Waiting with the token lets queued operations give up as soon as closing cancels
                // it.
                await gate.WaitAsync(cancellation.Token);
                try { cancellation.Token.ThrowIfCancellationRequested(); await operation(); }
                finally { gate.Release(); }
            }
            catch (OperationCanceledException)
            {
                // Status is written only while the window still exists.
                if (!closed) Status.Text = "Cancelled. No tag changes were applied.";
            }
            catch (Exception exception)
            {
                if (!closed) Status.Text = exception.Message;
            }
            finally
            {
                active--;
                if (!closed)
                {
                    Actions();
                    // Finishes a close that WindowClosing postponed, or the close requested by a
                    // successful Apply.
                    if (closing && active == 0) Close();
                }
            }
        }
        private void PageChanged(int page)
        {
            // Page renders queue through the gate like other operations, so a render started while
            // another runs waits its turn.
            LastOperation = RunAsync(ShowPageAsync);
        }
        private void TreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignores selections made by BuildTree or SelectNode-driven rebuilds while selecting
            // is set.
            if (selecting) return;
            if (Tree.SelectedItem is TreeViewItem item && item.Tag is string id)
                Selected(id);
        }
        private void UpClicked(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }
        private void DownClicked(object sender, RoutedEventArgs e)
        {
            Move(1);
        }
        private void AltChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text set by Selected, so only typing records a draft description.
            if (selecting) return;
            var id = SelectedId;
            if (id is not null && nodes.TryGetValue(id, out var node) && node.CanEditAlt)
            {
                altEdits[id] = AltInput.Text;
                Invalidate();
            }
        }
        private void PrepareClicked(object sender, RoutedEventArgs e)
        {
            LastOperation = RunAsync(PrepareAsync);
        }
        private void ApplyClicked(object sender, RoutedEventArgs e)
        {
            LastOperation = RunAsync(ApplyAsync);
        }
        /// <summary>
        /// Checking or unchecking the acknowledgement changes whether Apply can be enabled.
        /// </summary>
        private void AcknowledgeChecked(object sender, RoutedEventArgs e)
        {
            Actions();
        }
        private void AcknowledgeUnchecked(object sender, RoutedEventArgs e)
        {
            Actions();
        }
        /// <summary>
        /// Keyboard or command equivalents of the arrow buttons, using the same checks in Move.
        /// </summary>
        private void MoveUp()
        {
            Move(-1);
        }
        private void MoveDown()
        {
            Move(1);
        }
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Ready and LastOperation both point to the load, so callers can await the initial
            // inspection and first render.
            Ready = LastOperation = RunAsync(async () =>
            {
                Inspection = await Task.Run(() =>
                    DocumentAccessibility.Inspect(source, cancellation.Token), cancellation.Token);
                // Ids must be unique, since ToDictionary throws on a duplicate key.
                nodes = Inspection.Nodes.ToDictionary(n => n.Id);
                BuildTree();
                // Each finding is prefixed HOLD when blocking, Review otherwise.
                Status.Text = string.Join("\n", Inspection.Findings.Select(f =>
                    (f.Blocking ? "HOLD · " : "Review · ") + f.Detail));
                await ShowPageAsync();
            });
        }
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            closing = true;
            cancellation.Cancel();
            // Bumping the generation makes any preparation still in flight reject its own result.
            generation++;
            if (active > 0)
            {
                // Keeps the window open until running operations end; RunAsync then calls Close,
                // which runs this handler again with nothing active.
                e.Cancel = true;
                Status.Text = "Finishing the active inspection or native preview before closing…";
            }
        }
        private void WindowClosed(object sender, EventArgs e)
        {
            closed = true;
            // The token source is disposed only after the window has closed.
            cancellation.Dispose();
        }
    }
}
