/*
 * A three-way radio choice that holds a YesNoWindowResponse, with a title above it and a public
 * extra checkbox below it. Setting Val from code moves the radios. A pick by the user goes from a
 * radio's Checked handler into Picked, which stores the value and raises SelectionChanged only
 * when the value differs from the one held.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;
using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// One row of the options window for a yes/no question: always ask, or always answer yes or
	/// no, with the question's optional extra checkbox beneath.
	/// </summary>
	public class Options_YesNoAsk : UserControl
	{
		private readonly TextBlock textBlock_title = new TextBlock { TextWrapping = TextWrapping.Wrap };
		private readonly RadioButton radio_Ask = new RadioButton { Content = "Ask", Margin = new Thickness(0, 0, 8, 0) };
		private readonly RadioButton radio_Yes = new RadioButton { Content = "Yes", Margin = new Thickness(0, 0, 8, 0) };
		private readonly RadioButton radio_No = new RadioButton { Content = "No" };
		public readonly CheckBox checkbox_optionalExtra = new CheckBox { Margin = new Thickness(16, 2, 0, 0) };
		private YesNoWindowResponse val = YesNoWindowResponse.Ask;

		public event EventHandler<EventArgs_Generic<YesNoWindowResponse>> SelectionChanged;

		public string TitleText
		{
			get { return textBlock_title.Text; }
			set { textBlock_title.Text = value; }
		}

		public YesNoWindowResponse Val
		{
			get { return val; }
			set
			{
				// val is stored before the radios change, so when their Checked handlers run,
				// Picked finds the same value and raises no event. Any value other than Yes or No
				// checks Ask.
				val = value;
				radio_Yes.IsChecked = value == YesNoWindowResponse.Yes;
				radio_No.IsChecked = value == YesNoWindowResponse.No;
				radio_Ask.IsChecked = value != YesNoWindowResponse.Yes && value != YesNoWindowResponse.No;
			}
		}

		public Options_YesNoAsk()
		{
			// A fresh group name for each instance keeps several rows in one window from
			// unchecking each other's radios.
			string group = Guid.NewGuid().ToString();
			radio_Ask.GroupName = radio_Yes.GroupName = radio_No.GroupName = group;
			StackPanel radios = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
			radios.Children.Add(radio_Ask);
			radios.Children.Add(radio_Yes);
			radios.Children.Add(radio_No);
			StackPanel all = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
			all.Children.Add(textBlock_title);
			all.Children.Add(radios);
			all.Children.Add(checkbox_optionalExtra);
			Content = all;
			// Val is set before the Checked handlers are attached, so the initial check raises no
			// SelectionChanged.
			Val = YesNoWindowResponse.Ask;
			radio_Ask.Checked += (s, e) => Picked(YesNoWindowResponse.Ask);
			radio_Yes.Checked += (s, e) => Picked(YesNoWindowResponse.Yes);
			radio_No.Checked += (s, e) => Picked(YesNoWindowResponse.No);
		}

		private void Picked(YesNoWindowResponse picked)
		{
			if (val == picked)
				return;
			val = picked;
			SelectionChanged?.Invoke(this, new EventArgs_Generic<YesNoWindowResponse>(picked));
		}
	}
}
