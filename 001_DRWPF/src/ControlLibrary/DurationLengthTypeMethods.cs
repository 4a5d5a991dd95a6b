using System;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Steps and comparisons of the lengths a tuplet can be split into.
    /// </summary>
    public static class DurationLengthTypeMethods
    {
        /// <summary>
        /// The split lengths from shortest to longest.
        /// </summary>
        static readonly DurationLengthType[] byLength =
        {
            DurationLengthType.f_ThirtySecond, DurationLengthType.e_Sixteenth, DurationLengthType.d_Eighth,
            DurationLengthType.c_Quarter, DurationLengthType.b_Minim, DurationLengthType.b_MinimDot,
            DurationLengthType.a_Whole, DurationLengthType.a_WholeDot
        };

        public static bool DurationIsLongerThan(this DurationLengthType d, DurationLengthType than)
        {
            return GenMethods.DurationType2DurationTup(d).BeatLargerThan(GenMethods.DurationType2DurationTup(than));
        }

        /// <summary>
        /// The next shorter length; the shortest (or a length not in the list) is returned as it is.
        /// </summary>
        public static DurationLengthType ToNextShortestDuration_Safe(this DurationLengthType d)
        {
            int i = Array.IndexOf(byLength, d);
            return i > 0 ? byLength[i - 1] : d;
        }

        /// <summary>
        /// The next longer length; the longest (or a length not in the list) is returned as it is.
        /// </summary>
        public static DurationLengthType ToNextLongestDuration_Safe(this DurationLengthType d)
        {
            int i = Array.IndexOf(byLength, d);
            return i >= 0 && i < byLength.Length - 1 ? byLength[i + 1] : d;
        }
    }
}
