/*
 * Pairs a display label with a speech synthesis voice, so lists show the label.
 */
using System.Windows;
using System.Windows.Controls;
using Windows.Media.SpeechSynthesis;
using Windows.UI.Text;
using RenraVik.Pdf;
using RenraVik.Core;

namespace RenraVik.App;

internal record VoiceOption(string Label, VoiceInformation Voice)
{
    public override string ToString() => Label;
}
