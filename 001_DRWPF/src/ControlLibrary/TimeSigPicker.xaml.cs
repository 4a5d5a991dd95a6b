/*
 * Lets the user pick a time signature in one of three modes: common time, cut common, or a
 * numbered top/bottom pair. The mode is kept only as which of rect_Common, rect_CutCommon and
 * rect_Numbered is visible, and GetTimeSig reads it back from that visibility. The two numbers
 * live in byte fields that start at 4. The up/down buttons first switch to numbered mode and then
 * step a number through TimeSignature.allowedTop or allowedBottom, and each number change redraws
 * timeSigViewer1 and raises SelectionChanged.
 */
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace DRWPF.ControlLibrary
{
	public partial class TimeSigPicker : UserControl
	{
		#region Properties
		private byte topNumber = 4;
		/// <summary>
		/// The setter does nothing when the value is unchanged. Otherwise it redraws the viewer and
		/// raises SelectionChanged with null event args.
		/// </summary>
		public byte TopNumber
		{
			get
			{
				return topNumber;
			}
			set
			{
				if (topNumber != value)
				{
					topNumber = value;
					// GetTimeSig goes by the visible rectangle, so while common or cut common is
					// showing, the viewer draws that symbol and not the new number.
					timeSigViewer1.RefreshTimeSig(GetTimeSig(), Session.SessionCurrent);

					if (this.SelectionChanged != null)
					{
						this.SelectionChanged(this, null);
					}
				}
			}
		}
		private byte bottomNumber = 4;
		public byte BottomNumber
		{
			get
			{
				return this.bottomNumber;
			}
			set
			{
				if (this.bottomNumber != value)
				{
					this.bottomNumber = value;
					timeSigViewer1.RefreshTimeSig(GetTimeSig(), Session.SessionCurrent);

					if (SelectionChanged != null)
					{
						SelectionChanged(this, null);
					}
				}
			}
		}
		#endregion
		public event EventHandler SelectionChanged;

		public TimeSigPicker()
		{
			this.InitializeComponent();

			timeSigViewer1.RefreshTimeSig(GetTimeSig(), Session.SessionCurrent);
		}

		/// <summary>
		/// Calling the numbered handler with null args first forces numbered mode and raises
		/// SelectionChanged, so one click that also changes the number raises the event twice.
		/// </summary>
		private void button_Top_Up_Click(object sender, RoutedEventArgs e)
		{
			rect_NumberedClickable_MouseLeftButtonUp(null, null);

			// The Any check guards First, which throws when no entry is larger; at the top of the
			// list the click only switches mode. First takes the earliest larger entry in list
			// order.
			if (TimeSignature.allowedTop.Any(a => a > this.TopNumber))
			{
				this.TopNumber = TimeSignature.allowedTop.First(a => a > this.TopNumber);
			}
		}
		private void button_Top_Down_Click(object sender, RoutedEventArgs e)
		{
			rect_NumberedClickable_MouseLeftButtonUp(null, null);

			// Last takes the final entry in list order that is smaller than the current value;
			// with no smaller entry the value stays put.
			if (TimeSignature.allowedTop.Any(a => a < this.TopNumber))
			{
				this.TopNumber = TimeSignature.allowedTop.Last(a => a < this.TopNumber);
			}
		}
		private void button_Bottom_Up_Click(object sender, RoutedEventArgs e)
		{
			rect_NumberedClickable_MouseLeftButtonUp(null, null);

			// This compares against the backing field, which holds the same value the property
			// returns.
			if (TimeSignature.allowedBottom.Any(a => a > this.bottomNumber))
			{
				this.BottomNumber = TimeSignature.allowedBottom.First(a => a > this.bottomNumber);
			}
		}
		private void button_Bottom_Down_Click(object sender, RoutedEventArgs e)
		{
			rect_NumberedClickable_MouseLeftButtonUp(null, null);

			if (TimeSignature.allowedBottom.Any(a => a < this.bottomNumber))
			{
				this.BottomNumber = TimeSignature.allowedBottom.Last(a => a < this.bottomNumber);
			}
		}

		/// <summary>
		/// Cut common is checked before common, so if both rectangles were visible cut common would
		/// win; numbered mode reads the two fields.
		/// </summary>
		public TimeSignature GetTimeSig()
		{
			if (this.rect_CutCommon.Visibility == Visibility.Visible)
			{
				return new TimeSignature(TimeSignature.TSType.CutCommon);
			}
			else if (this.rect_Common.Visibility == Visibility.Visible)
			{
				return new TimeSignature(TimeSignature.TSType.CommonTime);
			}
			else
			{
				return new TimeSignature(this.topNumber, this.bottomNumber);
			}
		}
		/// <summary>
		/// This reuses the click handlers, so the mode switch and the event follow the same path as
		/// a mouse click.
		/// </summary>
		public void SetTimeSig(TimeSignature ts)
		{
			if (ts.MyType == TimeSignature.TSType.CommonTime)
			{
				rect_CommonClickable_MouseLeftButtonUp(null, null);
			}
			else if (ts.MyType == TimeSignature.TSType.CutCommon)
			{
				rect_CutCommon_Clickable_MouseLeftButtonUp(null, null);
			}
			else
			{
				rect_NumberedClickable_MouseLeftButtonUp(null, null);
				// The mode switch comes first so that the redraws done by these setters see
				// numbered mode. Setting top and then bottom can redraw once with the new top and
				// the old bottom.
				this.TopNumber = ts.TopNumber;
				this.BottomNumber = ts.BottomNumber;
			}
		}

		private void rect_CommonClickable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The event is raised only when the mode actually changes, unlike the numbered
			// handler, which raises it on every call.
			bool FireEvent = this.rect_Common.Visibility != Visibility.Visible;

			this.rect_Common.Visibility = Visibility.Visible;
			this.rect_CutCommon.Visibility = Visibility.Collapsed;
			this.rect_Numbered.Visibility = Visibility.Collapsed;

			if (FireEvent == true && SelectionChanged != null)
			{
				SelectionChanged(this, null);
			}
		}
		/// <summary>
		/// This always raises SelectionChanged, even when numbered mode was already showing.
		/// </summary>
		private void rect_NumberedClickable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.rect_Common.Visibility = Visibility.Collapsed;
			this.rect_CutCommon.Visibility = Visibility.Collapsed;
			this.rect_Numbered.Visibility = Visibility.Visible;

			if (SelectionChanged != null)
			{
				SelectionChanged(this, null);
			}
		}
		private void rect_CutCommon_Clickable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			bool FireEvent = this.rect_CutCommon.Visibility != System.Windows.Visibility.Visible;

			this.rect_Common.Visibility = Visibility.Collapsed;
			this.rect_CutCommon.Visibility = Visibility.Visible;
			this.rect_Numbered.Visibility = Visibility.Collapsed;

			if (FireEvent == true && SelectionChanged != null)
			{
				SelectionChanged(this, null);
			}
		}

		/// <summary>
		/// Keeps the common-time viewbox as wide as the rendered cut-common one, so both symbols
		/// take the same width.
		/// </summary>
		private void viewbox_CutCommon_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.viewbox_Common.Width = this.viewbox_CutCommon.ActualWidth;
		}
	}
}
