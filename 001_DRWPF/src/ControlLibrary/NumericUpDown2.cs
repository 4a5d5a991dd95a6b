using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace DRWPF.ControlLibrary
{
	/// <summary>Expanded version of NumericUpDown</summary>
	public class NumericUpDown2 : DoubleUpDown
	{
		static NumericUpDown2()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown2), new FrameworkPropertyMetadata(typeof(NumericUpDown2)));
		}


		/// <summary>
		/// Represents a field for a double in a user interface.
		/// </summary>
		public NumericUpDown2()
			: base()
		{
		}


		/// <summary>
		/// Gets or sets whether value can be null or empty.
		/// </summary>
		public bool IsAllowedNull { get; set; }

		/// <summary>
		/// Gets or sets the format string. The current <see cref="Value"/> is kept when the
		/// format string changes.
		/// </summary>
		public string FormatString
		{
			get
			{
				return base.FormatString;
			}
			set
			{
				// Setting the base format string can reformat or reparse the text, so the value is
				// cached first and restored after.
				double? cacheValue = Value;
				base.FormatString = value;
				Value = cacheValue;
			}
		}




		/// <summary>
		/// Gets or sets the value. Returns <see cref="Minimum"/>, <see cref="Maximum"/>, or 0 if the current non-null value is null.
		/// </summary>
		public double Value_NonNull
		{
			get
			{
				// Returns the current value when one is set, whether or not nulls are allowed;
				// otherwise falls back below.
				if (Value.HasValue)
					return Value.Value;
				// Falls back to Minimum, then Maximum, then zero, so a null value with no limits
				// reads as 0.
				return Minimum ?? Maximum ?? 0;
			}
			set
			{
				Value = value;
			}
		}

		public double _textBoxMinWidth = -1;

		/// <summary>
		/// Gets or sets the width of the textbox display.
		/// If not negative, the textbox MinWidth property will also be set to this value.
		/// </summary>
		public double TextBoxMinWidth
		{
			get { return _textBoxMinWidth; }
			set
			{
				_textBoxMinWidth = value;
				if (TextBox != null && value >= 0)
					TextBox.MinWidth = _textBoxMinWidth;
			}
		}

		/// <summary>
		/// Applies current style to the control.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			var textBox = GetTemplateChild("TextBox") as TextBox;
			// Assumes the template has a part named TextBox; without it this line throws.
			textBox.MaxLength = 28;

			// Reapplies a width set before the template existed, now that the text box can receive
			// it.
			this.TextBoxMinWidth = this.TextBoxMinWidth;
		}

		/// <summary>
		/// Gets or sets extra text that will be appended to the text box after the number.
		/// </summary>
		public string Units { get; set; }

		/// <summary>
		/// Converts given text to value.
		/// </summary>
		/// <param name="text">Text to convert to a value.</param>
		protected override double? ConvertTextToValue(string text)
		{
			if (text != null && Units != null) // remove units for "parsing"
			{
				// Units are only removed when they end the text exactly, so "5 kg" with Units "
				// kg" parses as 5.
				if (text.EndsWith(Units))
					text = text.Substring(0, text.Length - Units.Length);
			}
			return base.ConvertTextToValue(text);
		}

		/// <summary>
		/// Converts <see cref="Value"/> to text.
		/// </summary>
		protected override string ConvertValueToText()
		{
			string text = base.ConvertValueToText();
			if (text != null && Units != null)
			{
				text += Units; // Add units to end of text
			}
			return text;
		}
	}
}
