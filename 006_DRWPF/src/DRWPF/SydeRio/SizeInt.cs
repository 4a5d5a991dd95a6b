/*
 * Holds an integer width and height, serialized by protobuf as fields 1 and 2. It converts to and
 * from comma-separated text and to and from a WPF Size.
 */
using System.Windows;
using ProtoBuf;
namespace DRWPF.SydeRio
{
    [ProtoContract]
    public struct SizeInt
    {
        [ProtoMember(1)]
        public int Width;
        [ProtoMember(2)]
        public int Height;

        public SizeInt(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString()
        {
            return Width.ToString() + "," + Height.ToString();
        }
        public static SizeInt FromString(string s)
        {
            string[] split = s.Split(',');
            // Needs at least two comma-separated integers and ignores any extra parts. A missing
            // part throws IndexOutOfRangeException and non-numeric text throws FormatException;
            // for example, "640,480" gives Width 640 and Height 480.
            return new SizeInt(int.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Also true when the dimensions are swapped, so 640,480 matches 480,640.
        /// </summary>
        public bool EqualsOrEqualsRotated(SizeInt s)
        {
            return (this == s || ((s.Width == Height) && (s.Height == Width)));
        }

        public static bool operator ==(SizeInt left, SizeInt right)
        {
            return ((left.Width == right.Width) && (left.Height == right.Height));
        }


        public static bool operator !=(SizeInt left, SizeInt right)
        {
            return !(left == right);
        }


        /// <summary>
        /// Rounds each dimension up, so 10.2 by 3.0 becomes 11 by 3.
        /// </summary>
        public static SizeInt ExpandedSize(Size size)
        {
            return new SizeInt((int)System.Math.Ceiling(size.Width), (int)System.Math.Ceiling(size.Height));
        }
        public static explicit operator Size(SizeInt s)
        {
            return new Size(s.Width, s.Height);
        }
    }
}
