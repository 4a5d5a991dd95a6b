/*
 * A numeric up-down that keeps its value, limits and step in pixels but shows them in a chosen
 * unit. Changing the Unit attached property rescales the limits, the value and the increment by
 * that unit's factor and picks a display format. Setting ValueInPixels clamps the input to the
 * pixel limits and then writes the shown value through FromPixels. ValueInPixelsChanged fires from
 * ValueInPixels_Private when the stored value actually changes, but not while a unit change is
 * being applied.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.Templates;

namespace DRWPF.TemplateEditor
{
	public class NumericUpDown_Units : NumericUpDown2
	{
		#region ValueInPixels

		public event EventHandler<EventArgs_ChangedGeneric<double>>	ValueInPixelsChanged;
		/// <summary>
		/// Per-unit multipliers from pixels to the shown unit; OnUnitChanged indexes this
		/// dictionary with the new unit, so every unit that is set needs an entry or the lookup
		/// throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<Unit, double>	ConversionFactors = new Dictionary<Unit, double>();
		private double _valueInPixels;
		public double ValueInPixels_Private
		{
			get { return this._valueInPixels; }
			set
			{
				// Assigning the same value again does nothing, so the event fires only on a real
				// change and carries both the old and the new value.
				if (_valueInPixels != value)
				{
					double priorValue = this._valueInPixels;
					_valueInPixels = value;
					if((ValueInPixelsChanged != null)	&& (suppressChangedEvent == false))
						ValueInPixelsChanged(this, new EventArgs_ChangedGeneric<double>(priorValue, this._valueInPixels));
				}
			}
		}

		public double ValueInPixels
		{
			get { return this.ValueInPixels_Private; }
			set
			{
				// Clamps to the pixel limits first. For example, with limits of 0 to 500, setting
				// 620 stores 500 and setting -3 stores 0.
				value = Math.Max(Math.Min(value, maxInPixels), this.minInPixels);
				this.Value = this.FromPixels(value);
			}
		}

		public double MaximumInPixels
		{
			get { return this.maxInPixels; }
			set { base.Maximum = this.FromPixels(value); }
		}
		public double MinimumInPixels
		{
			get { return this.minInPixels; }
			set { base.Minimum = this.FromPixels(value); }
		}

		/// <summary>
		/// Hides the base control's nullable Value behind a plain double; the getter unwraps it, so
		/// reading it while the base holds null throws InvalidOperationException.
		/// </summary>
		private new double Value
		{
			get { return base.Value.Value; }
			set { base.Value = value; }
		}
		#endregion

		#region UnitShown

		public static readonly DependencyProperty UnitProperty = DependencyProperty.RegisterAttached(
				"Unit", typeof(Unit), typeof(NumericUpDown_Units), new PropertyMetadata(OnUnitChanged));
		public static void		SetUnit(UIElement element, Unit value)
		{
			element.SetValue(NumericUpDown_Units.UnitProperty, value);
		}
		public static Unit		GetUnit(UIElement element)
		{
			return (Unit)element.GetValue(NumericUpDown_Units.UnitProperty);
		}

		private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is NumericUpDown_Units nud)
			{
				Unit unitNew = (Unit)e.NewValue;
				nud._unitShown = unitNew;
				// For example, a factor of 0.5 turns pixel limits of 0 to 400 into shown limits of
				// 0 to 200, and a pixel value of 100 into 50.
				double factor = nud.ConversionFactors[unitNew];
				double scaledMin = nud.minInPixels * factor;
				double scaledValue = nud.ValueInPixels_Private * factor;
				double scaledMax = nud.maxInPixels * factor;
				// Saves the suppression flag and forces it on while the limits and the value are
				// rewritten. The saved flag is restored at the end rather than cleared, so an
				// outer suppression stays in effect.
				bool suppressState = nud.suppressChangedEvent;
				nud.suppressChangedEvent = true;
				nud.Maximum = scaledMax;
				nud.Minimum = scaledMin;
				// Assigning the increment to itself recomputes the base Increment in the new unit
				// from the pixel step.
				nud.IncrementInPixels = nud.IncrementInPixels;
				// Maximum is checked and written again after Minimum and the increment have been
				// set, in case the first write did not take.
				if (nud.Maximum != scaledMax)
					nud.Maximum = scaledMax;
				nud.Value = scaledValue;

				// Inches are shown with two decimals; pixels, millimetres and any other unit are
				// shown as whole numbers.
				switch (unitNew)
				{
					case Unit.pixels: nud.FormatString = "F0"; break;
					case Unit.inches: nud.FormatString = "F2"; break;
					case Unit.mm: nud.FormatString = "F0"; break;
					default: nud.FormatString = "F0"; break;
				}
				nud.suppressChangedEvent = suppressState;
			}

		}

		private double FromPixels(double value)
		{
			throw new Exception("Not full build");
		}

		public double ValueShown
		{
			get { return this.Value_NonNull; }
		}

		private Unit _unitShown;
		public Unit UnitShown
		{
			get { return this._unitShown; }
			// Writes through the dependency property so that OnUnitChanged runs; the getter reads
			// the field that the callback caches.
			set { SetValue(UnitProperty, value); }
		}
		private double	maxInPixels;
		private double	minInPixels;
		#endregion

		private bool suppressChangedEvent;
		private double _incrementInPixels = 1.0;
		public double IncrementInPixels
		{
			get { return this._incrementInPixels; }
			set
			{
				this._incrementInPixels = value;
				// The pixel step is kept as given, while the base control receives it converted to
				// the unit being shown.
				base.Increment = FromPixels(value);
			}
		}
	}
}
