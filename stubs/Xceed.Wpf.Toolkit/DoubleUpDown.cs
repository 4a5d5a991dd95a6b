// Stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit), holding only what this program
// calls: an up-down control for a double that may be null, kept between Minimum and Maximum,
// stepped by Increment and shown with FormatString.
using System;
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A stub DoubleUpDown: Value is clamped to Minimum and Maximum whenever either bound or the
    /// value itself changes. Step adds or subtracts Increment, using 1 when Increment is null and
    /// treating a null value as 0. Text is parsed and printed in the current culture with
    /// FormatString.
    /// </summary>
    public class DoubleUpDown : UpDownBase<double?>
    {
        static DoubleUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
        }

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(null, (d, e) => d.CoerceValue(ValueProperty)));
        public double? Minimum
        {
            get { return (double?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(null, (d, e) => d.CoerceValue(ValueProperty)));
        public double? Maximum
        {
            get { return (double?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(1.0));
        public double? Increment
        {
            get { return (double?)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DoubleUpDown), new PropertyMetadata(string.Empty, (d, e) => ((DoubleUpDown)d).SyncTextAndValue()));
        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        protected override double? OnCoerceValue(double? value)
        {
            if (value.HasValue && Minimum.HasValue && value < Minimum)
                return Minimum;
            if (value.HasValue && Maximum.HasValue && value > Maximum)
                return Maximum;
            return value;
        }

        protected override void Step(bool up)
        {
            double step = Increment ?? 1;
            Value = (Value ?? 0) + (up ? step : -step);
        }

        /// <summary>Empty text is null; text that is no number leaves the value as it is.</summary>
        protected override double? ConvertTextToValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out double result) ? result : Value;
        }

        protected override string ConvertValueToText()
        {
            return Value.HasValue ? Value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }
    }
}
