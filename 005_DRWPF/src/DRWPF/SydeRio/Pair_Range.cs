/*
 * Two mutable vertical spans, one float and one double, each storing Top and Bottom. Height is
 * Bottom minus Top, so 3 to 10 gives 7, and it is negative when Bottom is less than Top.
 */
namespace DRWPF.SydeRio
{
    public class Pair_Y
    {
        public float Top;
        public float Bottom;
        public float Height { get { return Bottom - Top; } }

        public Pair_Y() { }
        public Pair_Y(float top, float bottom)
        {
            Top = top;
            Bottom = bottom;
        }
    }

    public class Pair_Y_Double
    {
        public double Top;
        public double Bottom;
        public double Height { get { return Bottom - Top; } }

        public Pair_Y_Double(double top, double bottom)
        {
            Top = top;
            Bottom = bottom;
        }
    }
}
