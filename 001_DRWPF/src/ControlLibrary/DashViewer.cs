using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A vertical dashed line: On long dashes separated by Off long gaps, from top to bottom.
	/// </summary>
	public class DashViewer : FrameworkElement
	{
		private double on = 1, off = 1;

		public double On
		{
			get { return on; }
			set { on = value; InvalidateVisual(); }
		}

		public double Off
		{
			get { return off; }
			set { off = value; InvalidateVisual(); }
		}

		public Brush Stroke { get; set; } = Brushes.Black;

		public DashViewer()
		{
			Width = 1;
		}

		protected override void OnRender(DrawingContext dc)
		{
			double h = double.IsNaN(Height) ? ActualHeight : Height;
			double w = double.IsNaN(Width) ? ActualWidth : Width;
			if (on <= 0)
				return;
			for (double y = 0; y < h; y += on + off)
				dc.DrawRectangle(Stroke, null, new Rect(0, y, w, System.Math.Min(on, h - y)));
		}
	}
}
