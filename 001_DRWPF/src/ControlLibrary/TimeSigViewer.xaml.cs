/*
 * Draws a time signature as vector paths in two stack panels, sp1 for the top number and sp2 for
 * the bottom. A common or cut-common symbol goes only into sp1. Each redraw clears both panels and
 * removes their paths from the Paths list before adding new ones, so Paths tracks what is on
 * screen. Digit shapes come from PAC_Base keys of the form "Num" plus a digit, and the session's
 * image widths decide horizontal alignment.
 */
using DRWPF.SydeRio;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
	public partial class TimeSigViewer : UserControl
	{
		#region Properties
		/// <summary>
		/// This is read on each refresh; changing it does not recolour paths already drawn. True
		/// passes Colors.Black to GeneratePath and false passes null.
		/// </summary>
		private bool _pathsBlack = true;
		public bool PathsBlack
		{
			get
			{
				return _pathsBlack;
			}
			set
			{
				_pathsBlack = value;
			}
		}

		/// <summary>
		/// Holds every path this control has added and not yet removed; RefreshTimeSig_Sub removes
		/// a panel's paths from it when it clears that panel.
		/// </summary>
		internal readonly List<Path> Paths = new List<Path>();
		#endregion
		/// <summary>
		/// Both constructors draw 4/4 at once; this one uses Session.SessionCurrent and the other
		/// uses the session it is given.
		/// </summary>
		public TimeSigViewer()
		{
			this.InitializeComponent();

			RefreshTimeSig(new TimeSignature(4, 4), Session.SessionCurrent);
		}
		public TimeSigViewer(Session sess)
		{
			this.InitializeComponent();

			RefreshTimeSig(new TimeSignature(4, 4), sess);
		}

		public void RefreshTimeSig(TimeSignature ts, Session sess)
		{
			Color? showPaths = (PathsBlack == true ? Colors.Black : (Color?)null);

			if (ts.MyType == TimeSignature.TSType.CommonTime)
			{
				// A null number only clears the panel and draws no digits.
				RefreshTimeSig_Sub(null, this.sp1, sess);
				RefreshTimeSig_Sub(null, this.sp2, sess);

				Path path = GenMethods_Silverlight.GeneratePath(PAC_Base.PathData_TSCommonTime, showPaths);
				this.sp1.Children.Add(path);
				Paths.Add(path);
			}
			else if (ts.MyType == TimeSignature.TSType.CutCommon)
			{
				RefreshTimeSig_Sub(null, this.sp1, sess);
				RefreshTimeSig_Sub(null, this.sp2, sess);

				Path path = GenMethods_Silverlight.GeneratePath(PAC_Base.PathData_TSCutCommon, showPaths);
				this.sp1.Children.Add(path);
				Paths.Add(path);
			}
			else
			{
				RefreshTimeSig_Sub(ts.TopNumber, this.sp1, sess);
				RefreshTimeSig_Sub(ts.BottomNumber, this.sp2, sess);

				// When exactly one number has two digits, that line is left-aligned and the other
				// line is centred.
				if (ts.TopNumber >= 10 && ts.BottomNumber < 10)
				{
					this.sp1.HorizontalAlignment = HorizontalAlignment.Left;
					this.sp2.HorizontalAlignment = HorizontalAlignment.Center;
				}
				else if (ts.BottomNumber >= 10 && ts.TopNumber < 10)
				{
					this.sp1.HorizontalAlignment = HorizontalAlignment.Center;
					this.sp2.HorizontalAlignment = HorizontalAlignment.Left;
				}
				else
				{
					// When both numbers have the same digit count, the widths of their ones digits
					// are compared; for 12/16 that compares the "Num2" and "Num6" image infos. A
					// top digit at least as wide as the bottom one makes the top line
					// left-aligned.
					int top = (ts.TopNumber >= 10 ? ts.TopNumber % 10 : ts.TopNumber);
					ImageInfo_Control topControl = sess.P.GetImageInfo_NoModifiers("Num" + top.ToString(), false);

					int bottom = (ts.BottomNumber >= 10 ? ts.BottomNumber % 10 : ts.BottomNumber);
					ImageInfo_Control bottomControl = sess.P.GetImageInfo_NoModifiers("Num" + bottom.ToString(), false);

					if (topControl.AOIWidth >= bottomControl.AOIWidth)
					{
						this.sp1.HorizontalAlignment = HorizontalAlignment.Left;
						this.sp2.HorizontalAlignment = HorizontalAlignment.Center;
					}
					else
					{
						this.sp1.HorizontalAlignment = HorizontalAlignment.Center;
						this.sp2.HorizontalAlignment = HorizontalAlignment.Left;
					}
				}
			}
		}
		/// <summary>
		/// A null num only clears the panel. For 12, tmp is 1, so "Num1" is drawn with a right
		/// margin and then "Num2" follows.
		/// </summary>
		private void RefreshTimeSig_Sub(byte? num, StackPanel sp, Session sess)
		{
			Color? showPaths = (this.PathsBlack == true ? Colors.Black : (Color?)null);

			#region Clear StackPanel
			if (sp.Children != null && sp.Children.Count > 0)
			{
				// The typed foreach casts each child to Path, so a non-Path child would throw;
				// this code only ever adds paths to these panels.
				foreach (Path pa in sp.Children)
				{
					this.Paths.Remove(pa);
				}
				sp.Children.Clear();
			}
			#endregion
			if (num != null)
			{
				if (num >= 10)
				{
					int tmp = num.Value / (byte)10;
					Path path = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + tmp.ToString()), showPaths);
					// The right margin on the tens digit sets the gap before the ones digit.
					path.Margin = new Thickness(0, 0, sess.P.ts_DistBetweenDigits, 0);
					sp.Children.Add(path);
					this.Paths.Add(path);
				}

				int num2 = num.Value % 10;
				Path path2 = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + num2.ToString()), showPaths);
				sp.Children.Add(path2);
				this.Paths.Add(path2);
			}
		}
	}
}
