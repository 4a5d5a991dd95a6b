using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// Interaction logic for NumberViewer.xaml
	/// </summary>
	public partial class NumberViewer : UserControl
	{
		/// <summary>
		/// Holds the digit paths currently shown, so a fill colour change can recolour every one of
		/// them.
		/// </summary>
		private readonly List<Path> _paths = new List<Path>();

		public List<Path> Paths
		{
			get
			{
				return _paths;
			}
		}

		/// <summary>
		/// Registered as attached, but the change callback only acts when the target is a
		/// NumberViewer; on any other element the value is stored and nothing is recoloured.
		/// </summary>
		public static readonly DependencyProperty FillProperty = DependencyProperty.RegisterAttached("Fill", typeof(Color), typeof(NumberViewer), new PropertyMetadata(new PropertyChangedCallback(OnFillChanged)));

		public static void SetFill(UIElement element, Color value)
		{
			element.SetValue(FillProperty, value);
		}
		public static Color GetFill(UIElement element)
		{
			return (Color)element.GetValue(FillProperty);
		}
		private static void OnFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NumberViewer nView = d as NumberViewer;
			if (nView != null)
			{
				// Existing paths take the new colour; digits made later by SetNumber take it too.
				foreach (Path path in nView._paths)
					path.Fill.SetValue(SolidColorBrush.ColorProperty, e.NewValue);
			}
		}

		public NumberViewer()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Initializes a <see cref="NumberViewer"/> to display the given number using the
		/// given control parameters.
		/// </summary>
		/// <param name="number">Number to display. Must be between 0 and 59.</param>
		/// <param name="P">Control parameters to use.</param>
		public NumberViewer(byte number, DrawingParamsHolder_Control P)
		{
			InitializeComponent();
			SetNumber(number, P);
		}

		private Color DigitFill()
		{
			Color fill = GetFill(this);
			return fill == default(Color) ? Colors.Black : fill;
		}

		/// <summary>
		/// Changes the number to display.
		/// </summary>
		/// <param name="num">New number to display. Must be between 0 and 59.</param>
		/// <param name="P">Control parameters to use.</param>
		public void SetNumber(byte? num, DrawingParamsHolder_Control P)
		{
			// Remove the paths we've created so far.
			if (sp.Children != null && sp.Children.Count > 0)
			{
				// Every child is a Path added below, so the cast holds; each one leaves the list
				// before the panel is emptied.
				foreach (Path path in sp.Children)
					_paths.Remove(path);
				sp.Children.Clear();
			}

			if (num == null)
				return;                 // No number to display.
			// For 10 to 59, 47 gives a tens digit of 4 with a right margin, then a units digit of
			// 7; below 10 only one digit is drawn.
			if (num >= 10)
			{
				// Add in the tens digit.
				int tensPlace = num.Value / 10;
				Path path = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + tensPlace), DigitFill());
				path.Margin = new Thickness(0, 0, P.ts_DistBetweenDigits, 0);
				sp.Children.Add(path);
				_paths.Add(path);
			}
			// Add the non-tens digit.
			int digit = num.Value % 10;
			// Nothing checks the upper bound, so a value of 100 or more would look up a tens key
			// of two digits.
			Path path2 = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + digit), DigitFill());
			sp.Children.Add(path2);
			_paths.Add(path2);
			return;
		}
	}
}
