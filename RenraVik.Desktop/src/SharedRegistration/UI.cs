/*
 * Small factory helpers for registration forms that give each control the same spacing and
 * wrapping. Field and Check also append their control to the given panel and return it, so the
 * caller can read the value later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SharedDesktop;

namespace SharedRegistration;

internal static class UI
{
	public static TextBlock Text(string text, double size = 14, bool bold = false) => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) };
	public static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	/// <summary>
	/// Exceptions from the action are caught and shown through LocalizedDialogs with Brand.Name as
	/// the title.
	/// </summary>
	public static Button Button(string caption, Action action) { var button = new Button { Content = caption, Margin = new Thickness(0,5,0,5), Padding = new Thickness(10,7,10,7), ToolTip = DesktopLanguage.Translate("Choose this action explicitly. Opening registration never starts a trial or a purchase.") }; button.Click += (_,_)=>{try{action();}catch(Exception exception){LocalizedDialogs.Show(exception.Message, Brand.Name);}}; return button; }
	/// <summary>
	/// Only these exact label strings get the SpeechDraft wrapper; any other label adds the bare
	/// box. The box itself is always returned.
	/// </summary>
	public static TextBox Field(Panel p, string label, string value) { p.Children.Add(Text(label,12,true)); var box=new TextBox{Text=value,MinHeight=30,Margin=new Thickness(0,0,0,8),ToolTip=DesktopLanguage.Translate("Enter your registration details. Project contents are not sent to the registration service.")}; if(label is "Full name" or "Company / organisation (optional)" or "Postal address" or "Town / city" or "Country") p.Children.Add(SpeechDraft.WithButton(box,label)); else p.Children.Add(box); return box; }
	public static CheckBox Check(Panel p, string label, bool value) { var b=new CheckBox{Content=label,IsChecked=value,Margin=new Thickness(0,10,0,10)}; p.Children.Add(b); return b; }
}
