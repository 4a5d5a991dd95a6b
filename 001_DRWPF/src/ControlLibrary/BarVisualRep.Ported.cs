/*
 * Computes bar extents as integer rectangles: a bar spans x 0 to its right position, between its
 * Top and Bottom. CalcAOI_Bars joins every bar's extent into one rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    // Ported from the 005 copy of BarVisualRep (left out of the build): bar extents used by the publisher.
    public partial class BarVisualRep
    {
        public static RectangleInt CalcAOI_Bars(Bar[] allMusic, bool ignoreFreeText)
        {
            List<RectangleInt> arr = new List<RectangleInt>(allMusic.Length);
            for (int i = 0; i < allMusic.Length; i++)
            {
                RectangleInt add2Stack = allMusic[i].VR.GetAOI_Bar(ignoreFreeText);
                // Bars whose extent is empty are left out of the union.
                if (!add2Stack.IsEmpty)
                {
                    arr.Add(add2Stack);
                }
            }// end_loop

            if (arr.Any())
            {
                // Top is the smallest Top and bottom the largest Bottom, e.g. bars spanning 10–50
                // and 30–80 give 10–80.
                int t = GenMethods.Min(a => true, arr, a => a.Top).Top;
                int b = GenMethods.Max(a => true, arr, a => a.Bottom).Bottom;

                // The right edge comes from the first bar's position only.
                int r = allMusic[0].PosX.RightLastSentOut;
                return RectangleInt.FromLTRB(0, t, r, b);
            }
            else
            {
                // With no bar having an extent, the default rectangle is returned.
                return new RectangleInt();
            }
        }

        public RectangleInt GetAOI_Bar(bool ignoreFreeTextWidth, int alignWithLineZ)
        {
            // The bar's rectangle moved down by alignWithLineZ, e.g. Top 10 with 40 becomes 50.
            RectangleInt ret = GetAOI_Bar(ignoreFreeTextWidth);
            // updated to work in WPf version based off LineZeroPos
            ret.Offset(0, alignWithLineZ);
            return ret;
        }

        public RectangleInt GetAOI_Bar(bool ignoreFreeTextWidth)
        {
            if (!ignoreFreeTextWidth)
            {
                throw new NotImplementedException("Not implimented in wpf version - assumes no textmark stuff and returns the left/right pos positions- but code below may work (untested)");
            }

            return RectangleInt.FromLTRB(0, Top, (int)(b.PosX.RightLastSentOut), Bottom);
        }
    }
}
