using System.Windows;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// A float rectangle laid out like System.Drawing.RectangleF: X and Y are the top-left corner,
    /// Right is X + Width and Bottom is Y + Height.
    /// </summary>
    public struct RectangleF
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float Left { get { return X; } }
        public float Top { get { return Y; } }
        public float Right { get { return X + Width; } }
        public float Bottom { get { return Y + Height; } }

        public static RectangleF FromLTRB(float left, float top, float right, float bottom)
        {
            return new RectangleF(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// WPF Rect rejects negative sizes, so a negative Width or Height throws here.
        /// </summary>
        public static explicit operator Rect(RectangleF r)
        {
            return new Rect(r.X, r.Y, r.Width, r.Height);
        }
    }
}
