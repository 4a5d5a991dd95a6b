/*
 * Pairs an integer rectangle with a line-zero position so that pieces can be lined up by that line
 * rather than by their edges. The static helpers shift a rectangle by the gap between two
 * line-zero values. The instance methods move the rectangle and the line together, so the offset
 * between them is preserved.
 */
using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.Templates
{
    internal struct RectangleIntAOI
    {
        internal RectangleInt r;
        internal int linezero;

        internal RectangleIntAOI(RectangleInt rect, int lineZeroPosition)
        {
            r = rect;
            linezero = lineZeroPosition;
        }
        internal static RectangleIntAOI AlignAndCombine(RectangleIntAOI dontMove, RectangleIntAOI moveDuringAlignment, bool moveSoRHSMeetsDontMovesLeft)
        {
            // The result keeps dontMove's line zero, and its rectangle is the union covering both
            // pieces.
            RectangleInt alignedMoveMe = Align_rect(moveDuringAlignment, dontMove.linezero);
            if (moveSoRHSMeetsDontMovesLeft)
                alignedMoveMe = GenMethods.MoveRectangle(dontMove.r.Right, alignedMoveMe.Top, alignedMoveMe);
            return new RectangleIntAOI(RectangleInt.Union(dontMove.r, alignedMoveMe), dontMove.linezero);
        }

        internal static RectangleIntAOI Align(RectangleIntAOI alignMe, int lineZero2AlignWith)
        {
            return new RectangleIntAOI(Align_rect(alignMe, lineZero2AlignWith), lineZero2AlignWith);
        }

        internal static RectangleInt Align_rect(RectangleIntAOI alignMe, int lineZero2AlignWith)
        {
            // With its line zero at 30 and a target of 50, the rectangle is moved by 20.
            int alignLineZeroToThis = lineZero2AlignWith - alignMe.linezero;
            return alignMe.r.MoveRectangle(alignLineZeroToThis, 0);
        }
        

        internal void AlignTop(int newTop)
        {
            var diff = newTop - r.Top;
            MoveDown(diff);
        }

        internal void AlignLineZero(int newL0)
        {
            var diff = newL0 - linezero;
            this.MoveDown(diff);
        }

        /// <summary>
        /// As a struct, this changes only the instance it is called on.
        /// </summary>
        internal void MoveDown(int moveDownAmount)
        {
            r.Y += moveDownAmount;
            linezero += moveDownAmount;
        }
    }
}
