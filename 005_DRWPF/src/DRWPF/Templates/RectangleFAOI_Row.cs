using System.Linq;
using DRWPF.SydeRio;
using Publisher;

namespace DRWPF.Templates
{
    /// <summary>
    /// The area a row of the publication takes up while bars are fitted onto it: r covers the
    /// whole row, and each sub-row keeps its own area with its line zero.
    /// </summary>
    internal struct RectangleFAOI_Row
    {
        internal RectangleInt r;
        internal RectangleIntAOI[] subRows;
        internal int distanceBetweenSubRows;

        internal RectangleFAOI_Row(RectangleIntAOI[] subRowAreas, int distBetweenSubRows)
        {
            subRows = subRowAreas;
            distanceBetweenSubRows = distBetweenSubRows;
            r = RectangleInt.Union(subRowAreas.Select(a => a.r).ToArray());
        }

        /// <summary>
        /// The row as it is before any music is counted: each sub-row's bounds, ending where its
        /// music starts, so bars are fitted from the left music margin on.
        /// </summary>
        internal static RectangleFAOI_Row FromRow_MusicWidthZero(Row row)
        {
            var areas = row.SubRows.Select(a => new RectangleIntAOI(
                RectangleInt.FromLTRB(System.Math.Min(a.Bounds.Left, a.MarginLMusic), a.Bounds.Top, a.MarginLMusic, a.Bounds.Bottom), a.LineZeroPos)).ToArray();
            return new RectangleFAOI_Row(areas, row.distanceBetweenSubRows);
        }

        /// <summary>
        /// Puts each music entry's bars on its sub-row, lined up on the sub-row's line zero and
        /// (when asked) after the row's right-hand side, so bars of one number stay in line. A
        /// sub-row that grows upward into the one above is pushed down, with those below it.
        /// </summary>
        internal static RectangleFAOI_Row AlignAndCombine(RectangleFAOI_Row dontMove, RectIntAOI_Arrangeable_Bar[] moveDuringAlignment, bool moveSoRHSMeetsDontMovesLeft)
        {
            var areas = new RectangleIntAOI[dontMove.subRows.Length];
            for (int i = 0; i < areas.Length; i++)
            {
                var sub = dontMove.subRows[i];
                if (i < moveDuringAlignment.Length)
                {
                    RectangleInt aligned = RectangleIntAOI.Align_rect(moveDuringAlignment[i].AOI, sub.linezero);
                    if (moveSoRHSMeetsDontMovesLeft)
                        aligned = GenMethods.MoveRectangle(dontMove.r.Right, aligned.Top, aligned);
                    sub = new RectangleIntAOI(RectangleInt.Union(sub.r, aligned), sub.linezero);
                }
                // The sub-row keeps its gap below the one above it.
                if (i > 0)
                {
                    int overlap = areas[i - 1].r.Bottom + dontMove.distanceBetweenSubRows - sub.r.Top;
                    if (overlap > 0)
                        sub.MoveDown(overlap);
                }
                areas[i] = sub;
            }
            return new RectangleFAOI_Row(areas, dontMove.distanceBetweenSubRows);
        }
    }
}
