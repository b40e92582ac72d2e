/*
 * Keeps the speech-entry methods callable while giving them no behavior. WithButton hands back the
 * same TextBox, and the other entry points throw NotSupportedException, Whisper as an
 * already-faulted task. Verify checks that a field and its text come through WithButton untouched
 * and writes a pass file. DraftSession replaces a captured selection only while the field is still
 * unchanged.
 */
namespace SharedDesktop;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public static class SpeechDraft
{
    public static UIElement WithButton(TextBox target, string label, Func<string>? context = null) => target;
    public static void Open(TextBox target, string label, Func<string>? context = null, Action<Window, TextBox>? inspect = null)
        => throw new NotSupportedException("Speech entry has been removed. Type or paste into the field.");
    public static string FindPython() => throw new NotSupportedException("Speech entry has been removed.");
    public static Task<JsonElement> Whisper(string input, CancellationToken token) => Task.FromException<JsonElement>(new NotSupportedException("Speech entry has been removed."));

    public static void Verify(string output)
    {
        Directory.CreateDirectory(output);
        // Creating a TextBox needs a WPF STA thread, so Verify must run on one.
        var box = new TextBox { Text = "Keep typed text" };
        if (!ReferenceEquals(box, WithButton(box, "verification")) || box.Text != "Keep typed text") throw new Exception("Plain input changed.");
        File.WriteAllText(Path.Combine(output, "speech-removal-checks.txt"), "PASS: unchanged editable text field, no speech control or recording implementation.\n");
    }

    public sealed class DraftSession(TextBox target, Func<string>? context = null)
    {
        /// <summary>
        /// Text, record identity from context and the selection are captured at construction; Apply
        /// compares against the first two and writes into the captured selection.
        /// </summary>
        private readonly string original = target.Text, identity = (context ?? (() => "")).Invoke();
        private readonly int start = target.SelectionStart, length = target.SelectionLength;
        public void Apply(string words)
        {
            if (string.IsNullOrWhiteSpace(words)) throw new InvalidOperationException("Enter words before applying. The existing selection has not changed.");
            if (!target.IsEnabled || target.IsReadOnly) throw new InvalidOperationException("This field cannot currently be edited.");
            if (target.Text != original || (context ?? (() => "")).Invoke() != identity) throw new InvalidOperationException("The original field or record changed. Keep your draft, close this window and try again.");
            target.BeginChange();
            // For text "abc def" with start 4 and length 3, words "xyz" give "abc xyz" with the
            // caret at 7; BeginChange and EndChange group the edit as one change.
            try { target.Select(start, length); target.SelectedText = words; target.CaretIndex = start + words.Length; }
            finally { target.EndChange(); }
        }
    }
}
