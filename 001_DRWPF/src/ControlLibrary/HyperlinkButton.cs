/*
 * Turns a button into blue underlined text that opens its stored address after the usual click
 * handling. The address is kept only as a string. NavigateURL wraps that string in a
 * relative-or-absolute Uri on each read, and on write it stores the Uri's original string.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A link shown as underlined text that opens its address when clicked, as Silverlight's
	/// HyperlinkButton did.
	/// </summary>
	public class HyperlinkButton : Button
	{
		private readonly TextBlock textBlock = new TextBlock();

		public string Text
		{
			get { return textBlock.Text; }
			set { textBlock.Text = value; }
		}

		public Uri NavigateURL
		{
			get { return NavigateURL_String == null ? null : new Uri(NavigateURL_String, UriKind.RelativeOrAbsolute); }
			set { NavigateURL_String = value?.OriginalString; }
		}

		public string NavigateURL_String { get; set; }

		public HyperlinkButton()
		{
			textBlock.TextDecorations = TextDecorations.Underline;
			textBlock.Foreground = Brushes.Blue;
			Content = textBlock;
			Background = Brushes.Transparent;
			BorderThickness = new Thickness(0);
			Cursor = System.Windows.Input.Cursors.Hand;
		}

		protected override void OnClick()
		{
			base.OnClick();
			// With a null or empty address, the click raises the base Click and does nothing more.
			if (!string.IsNullOrEmpty(NavigateURL_String))
				GeneralMethods.OpenWebAddress(NavigateURL_String, true);
		}
	}
}
