/*
 * Draws a time signature as glyph paths in two stacked panels, with sp1 holding the upper number
 * and sp2 the lower. RefreshTimeSig first empties both panels through RefreshTimeSig_Sub. It then
 * either puts a single common-time or cut-time glyph in sp1, or builds digit glyphs for each
 * number and chooses alignments so the wider number sits left and the narrower one is centered.
 * Every glyph placed in a panel is also added to Paths, and each must be removed from Paths again
 * when its panel is cleared.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class TimeSigViewer : UserControl
    {
        /// <summary>
        /// Read at each refresh, so a change only affects glyphs built by later refreshes.
        /// </summary>
        public bool PathsBlack
        {
            get { return _pathsBlack; }
            set { _pathsBlack = value; }
        }

        private bool _pathsBlack = true;

        /// <summary>
        /// Mirrors the glyphs currently in sp1 and sp2; RefreshTimeSig_Sub takes a panel's glyphs
        /// out of it before clearing, so the list doesn't grow across refreshes.
        /// </summary>
        internal readonly List<System.Windows.Shapes.Path> Paths = new List<Path>();

        public TimeSigViewer(DRWPF.SydeRio.Session sess)
        {
            InitializeComponent();
            // Shows 4/4 at once, so the control is never empty; the session is needed because
            // digit spacing and widths come from sess.P.
            RefreshTimeSig(new TimeSignature(4, 4), sess);
        }

        public void RefreshTimeSig(TimeSignature ts, Session sess)
        {
            //set the basic black, or leave the default
            Color? brsh = PathsBlack ? (Color?)System.Windows.Media.Colors.Black : null;

            if (ts.MyType == TimeSignature.TSType.CommonTime)
            {
                // Passing null only clears the panel, leaving sp2 empty and sp1 ready for the
                // single symbol.
                RefreshTimeSig_Sub(null, sp1, sess);
                RefreshTimeSig_Sub(null, sp2, sess);

                var path = GenMethods_Silverlight.GeneratePath(PAC_Base.PathData_TSCommonTime, brsh);
                sp1.Children.Add(path);
                Paths.Add(path);
            }
            else if (ts.MyType == TimeSignature.TSType.CutCommon)
            {
                RefreshTimeSig_Sub(null, sp1, sess);
                RefreshTimeSig_Sub(null, sp2, sess);

                var path = GenMethods_Silverlight.GeneratePath(PAC_Base.PathData_TSCutCommon, brsh);
                sp1.Children.Add(path);
                Paths.Add(path);
            }
            else
            {
                RefreshTimeSig_Sub(ts.TopNumber, sp1, sess);
                RefreshTimeSig_Sub(ts.BottomNumber, sp2, sess);

                //common alignment issue
                if (ts.TopNumber >= 10 && ts.BottomNumber < 10)
                {
                    sp1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    sp2.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                }
                else if (ts.BottomNumber >= 10 && ts.TopNumber < 10)
                {
                    sp1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    sp2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }

                else
                {
                    //get the smaller one
                    int smallTopNum = ts.TopNumber >= 10 ? ts.TopNumber % 10 : ts.TopNumber;
                    var path1_AOI = sess.P.GetImageInfo_NoModifiers("Num" + smallTopNum, false);

                    int smallBottomNum = ts.BottomNumber >= 10 ? ts.BottomNumber % 10 : ts.BottomNumber;
                    var path2_AOI = sess.P.GetImageInfo_NoModifiers("Num" + smallBottomNum, false);

                    if (path1_AOI.AOIWidth >= path2_AOI.AOIWidth)
                    {
                        sp1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        sp2.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    }
                    else
                    {
                        sp1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        sp2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    }
                }
            }
        }

        private void RefreshTimeSig_Sub(byte? num, StackPanel sp, Session sess)
        {
            if (sp.Children != null
                && sp.Children.Count > 0)
            {
                // Only glyph paths are ever added to these panels, so each child can be taken as a
                // Path.
                foreach (Path p in sp.Children)
                {
                    Paths.Remove(p);
                }
                sp.Children.Clear();
            }

            Color? brsh = PathsBlack ? (Color?)System.Windows.Media.Colors.Black : null;

            if (num.HasValue)
            {
                if (num.Value >= 10)
                {
                    // E.g. 12 gives a 1 glyph with a right margin of ts_DistBetweenDigits, then a
                    // 2 glyph.
                    int tensDigit = num.Value / 10;
                    var tensPath = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + tensDigit), brsh);
                    tensPath.Margin = new Thickness(0, 0, sess.P.ts_DistBetweenDigits, 0);
                    sp.Children.Add(tensPath);
                    Paths.Add(tensPath);
                }

                int onesDigit = num.Value % 10;
                var onesPath = GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + onesDigit), brsh);
                sp.Children.Add(onesPath);
                Paths.Add(onesPath);
            }
        }
    }
}
