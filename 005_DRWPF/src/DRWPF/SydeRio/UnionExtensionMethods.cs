using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The bounding rectangle of a set of areas (a control's children, an object's AOI group).
    /// </summary>
    public static class UnionExtensionMethods
    {
        /// <summary>
        /// The smallest rectangle containing all of them; none gives Rect.Empty.
        /// </summary>
        public static Rect Union(this IEnumerable<Rect> rects)
        {
            Rect returnMe = Rect.Empty;
            foreach (Rect r in rects)
                returnMe.Union(r);
            return returnMe;
        }

        public static RectangleInt Union(this IEnumerable<RectangleInt> rects)
        {
            return RectangleInt.Union(rects.ToArray());
        }
    }
}
