using System.Globalization;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// An integer point. Its text form is "x,y", as SizeInt's is "width,height", which is how
    /// template items store their position.
    /// </summary>
    public struct PointInt
    {
        public int X;
        public int Y;

        public PointInt(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads ToString's "x,y" text. Without a comma it throws.
        /// </summary>
        public static PointInt FromString(string s)
        {
            string[] split = s.Split(',');
            return new PointInt(int.Parse(split[0], CultureInfo.InvariantCulture), int.Parse(split[1], CultureInfo.InvariantCulture));
        }
    }
}
