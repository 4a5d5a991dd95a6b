using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A horizontal panel that reports, while measuring, the children that don't fit in the width
	/// it is given, so its owner can move them elsewhere (the tool strip's overflow list).
	/// </summary>
	public class OverflowPanel : StackPanel
	{
		public event EventHandler<EventArgs_Generic<UIElement[]>> ItemsInOverFlowDuringMeasure;

		public OverflowPanel()
		{
			Orientation = Orientation.Horizontal;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			Size desired = base.MeasureOverride(new Size(double.PositiveInfinity, constraint.Height));
			if (double.IsInfinity(constraint.Width) || desired.Width <= constraint.Width)
				return desired;
			List<UIElement> overflow = new List<UIElement>();
			double used = 0;
			foreach (UIElement child in Children)
			{
				used += child.DesiredSize.Width;
				if (used > constraint.Width)
					overflow.Add(child);
			}
			if (overflow.Count > 0)
				ItemsInOverFlowDuringMeasure?.Invoke(this, new EventArgs_Generic<UIElement[]>(overflow.ToArray()));
			return base.MeasureOverride(new Size(double.PositiveInfinity, constraint.Height));
		}
	}
}
