using System;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// GenMethods duration helpers that use Voice's list of legal note and rest durations.
    /// </summary>
    public static partial class GenMethods
    {
        /// <summary> Voice's legal note and rest durations in quarters, shortest first (0.125 to 6). </summary>
        public static float[] LegalDurations_Tup { get { return Voice.GetAllLegalDurations_Tup(); } }

        /// <summary>
        /// The longest legal duration that is no longer than either argument, e.g. a note of 2
        /// with 1.5 left before the next must-split break gives 1.5. Throws when both are shorter
        /// than a thirty-second (0.125).
        /// </summary>
        public static float ClosestNoteDuration_Floor_SplitRules(this float duration_tup, float maxDuration_tup)
        {
            return Voice.ClosestNoteDuration_Floor(Math.Min(duration_tup, maxDuration_tup));
        }
    }
}
