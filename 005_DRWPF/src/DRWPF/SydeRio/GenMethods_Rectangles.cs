using System;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// GenMethods helpers on the program's own integer and float rectangles, points and sizes.
    /// </summary>
    public static partial class GenMethods
    {
        /// <summary> r shifted down, then right, by the given amounts (vertical first, as the arrangers pass them). </summary>
        public static RectangleInt MoveRectangle(this RectangleInt r, int moveDown, int moveRight)
        {
            return new RectangleInt(r.X + moveRight, r.Y + moveDown, r.Width, r.Height);
        }

        /// <summary> r with its top-left corner put at (left, top). </summary>
        public static RectangleInt MoveRectangle(int left, int top, RectangleInt r)
        {
            return new RectangleInt(left, top, r.Width, r.Height);
        }

        /// <summary> r with its top-left corner put at (left, top). </summary>
        public static RectangleF MoveRectangle(float left, float top, RectangleF r)
        {
            return new RectangleF(left, top, r.Width, r.Height);
        }

        /// <summary> True when the two share some horizontal span; touching edges do not count. </summary>
        public static bool OverlapsHorizontally(RectangleInt one, RectangleInt two)
        {
            return one.Left < two.Right && two.Left < one.Right;
        }

        /// <summary> p moved the least distance that puts it inside bounds (edges included). </summary>
        public static PointInt MoveWithinBoundaries(RectangleInt bounds, PointInt p)
        {
            return new PointInt(Math.Min(Math.Max(p.X, bounds.Left), bounds.Right), Math.Min(Math.Max(p.Y, bounds.Top), bounds.Bottom));
        }

        /// <summary>
        /// The paper name for a page canvas of that shape, either way round: "A4" (210 x 297 mm)
        /// or "Letter" (8.5 x 11 in). Only the ratio of the sides counts, since canvases are
        /// scaled with the zoom, so every A-series page (same ratio) reads as A4. Null for any
        /// other shape.
        /// </summary>
        public static string PaperSize_FromPixels(SizeInt canvasSize)
        {
            double ratio = (double)Math.Max(canvasSize.Width, canvasSize.Height) / Math.Min(canvasSize.Width, canvasSize.Height);
            if (Math.Abs(ratio - 297.0 / 210.0) < 0.01) return "A4";
            if (Math.Abs(ratio - 11.0 / 8.5) < 0.01) return "Letter";
            return null;
        }
    }
}
