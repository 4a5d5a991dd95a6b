using System;
using System.Windows;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// An integer rectangle laid out like System.Drawing.Rectangle: X and Y are the top-left
    /// corner, Right and Bottom are exclusive (X + Width, Y + Height). Used for areas of
    /// influence and layout bounds.
    /// </summary>
    public struct RectangleInt
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public RectangleInt(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public RectangleInt(PointInt location, SizeInt size)
            : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        public int Left { get { return X; } }
        public int Top { get { return Y; } }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }

        /// <summary>
        /// True only for the all-zero rectangle, the default value.
        /// </summary>
        public bool IsEmpty { get { return X == 0 && Y == 0 && Width == 0 && Height == 0; } }

        public static RectangleInt FromLTRB(int left, int top, int right, int bottom)
        {
            return new RectangleInt(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// The smallest integer rectangle that contains r: left and top are rounded down, right
        /// and bottom up. For example 0.5,1.2 - 3.1,4.0 gives 0,1 - 4,4.
        /// </summary>
        public static RectangleInt FromExpandedRect(Rect r)
        {
            return FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
        }

        /// <summary>
        /// The smallest rectangle containing all the given ones; none gives the empty rectangle.
        /// </summary>
        public static RectangleInt Union(params RectangleInt[] rects)
        {
            if (rects.Length == 0)
                return new RectangleInt();

            int left = rects[0].Left, top = rects[0].Top, right = rects[0].Right, bottom = rects[0].Bottom;
            for (int i = 1; i < rects.Length; i++)
            {
                left = Math.Min(left, rects[i].Left);
                top = Math.Min(top, rects[i].Top);
                right = Math.Max(right, rects[i].Right);
                bottom = Math.Max(bottom, rects[i].Bottom);
            }
            return FromLTRB(left, top, right, bottom);
        }

        public void Offset(int x, int y)
        {
            X += x;
            Y += y;
        }

        /// <summary>
        /// True when the two overlap by at least one unit both horizontally and vertically; edges
        /// that only touch do not count.
        /// </summary>
        public bool IntersectsWith(RectangleInt r)
        {
            return IntersectsWith_Horiz(r) && IntersectsWith_Vert(r.Y, r.Height);
        }

        /// <summary>
        /// True when the x ranges overlap, whatever the y ranges.
        /// </summary>
        public bool IntersectsWith_Horiz(RectangleInt r)
        {
            return r.X < Right && X < r.Right;
        }

        /// <summary>
        /// True when the band from top to top + height overlaps this rectangle's y range,
        /// whatever the x ranges.
        /// </summary>
        public bool IntersectsWith_Vert(int top, int height)
        {
            return top < Bottom && Y < top + height;
        }

        public static bool operator ==(RectangleInt left, RectangleInt right)
        {
            return left.X == right.X && left.Y == right.Y && left.Width == right.Width && left.Height == right.Height;
        }

        public static bool operator !=(RectangleInt left, RectangleInt right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is RectangleInt && this == (RectangleInt)obj;
        }

        public override int GetHashCode()
        {
            return ((X * 397 ^ Y) * 397 ^ Width) * 397 ^ Height;
        }

        public override string ToString()
        {
            return X + "," + Y + "," + Width + "," + Height;
        }
    }
}
