using DRWPF.SydeRio;

namespace DRWPF.Templates
{
	/// <summary>
	/// Keeps a rectangle and its line-zero position together, so shifting one always shifts the
	/// other by the same amount.
	/// </summary>
	internal struct RectangleIntAOI
	{
		internal RectangleInt r;
		internal int linezero;	// Keep the linezero info with the rectangle

		internal RectangleIntAOI(RectangleInt rect, int lineZeroPosition)
		{
			this.r = rect;
			this.linezero = lineZeroPosition;
		}

		// Optionally moves the element so that it is placed against the right side of the dontmove rect
		internal static RectangleIntAOI AlignAndCombine(RectangleIntAOI dontMove, RectangleIntAOI moveDuringAlignment, bool moveSoRHSMeetsDontMovesLeft)
		{
			// align the moveable rect with the linezero of the "dontmove" rect that may already be combined with other rects
			RectangleInt aligned_rect = Align_rect(moveDuringAlignment, dontMove.linezero);
			// Then, if needed, move the element next to the right edge of the dontmove rect before combining
			if (moveSoRHSMeetsDontMovesLeft)
			{
				// Keeps the aligned top and moves the left edge to dontMove's right edge, so the
				// two rectangles sit side by side.
				aligned_rect = GenMethods.MoveRectangle(dontMove.r.Right, aligned_rect.Top, aligned_rect);
			}
			// The combined rectangle keeps dontMove's linezero, so later calls align against the
			// same line.
			return new RectangleIntAOI(RectangleInt.Union(dontMove.r, aligned_rect), dontMove.linezero);
		}

		internal static RectangleIntAOI Align(RectangleIntAOI alignMe, int lineZero2AlignWith)
		{
			return new RectangleIntAOI(Align_rect(alignMe, lineZero2AlignWith), lineZero2AlignWith);
		}

		internal static RectangleInt Align_rect(RectangleIntAOI alignMe, int lineZero2AlignWith)
		{
			int diff = lineZero2AlignWith - alignMe.linezero;
			return GenMethods.MoveRectangle(alignMe.r, diff, 0);
		}

		internal void AlignTop(int newTop)
		{
			int moveDownAmount = newTop - this.r.Top;
			this.MoveDown(moveDownAmount);
		}

		internal void AlignLineZero(int newL0)
		{
			// This moves the rectangle and its linezero together, so their offset stays the same.
			int moveDownAmount = newL0 - this.linezero;
			this.MoveDown(moveDownAmount);
		}

		// this version moves down the linezero at the same time as the associated rectangle.
		internal void MoveDown(int moveDownAmount)
		{
			this.r.Y = this.r.Y + moveDownAmount;
			this.linezero = this.linezero + moveDownAmount;
		}

	}
}
