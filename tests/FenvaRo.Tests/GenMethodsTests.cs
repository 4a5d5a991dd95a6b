/*
 * Checks the beat helpers of GenMethods by their results. Float noise within a small tolerance
 * counts as one beat, while a 0.001 offset does not. Ordering and hashing agree with that
 * tolerance. Ranges overlap with inclusive or exclusive ends, and duration codes convert to
 * lengths in quarters. The tests share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The beat and duration rules that placing, splitting and sorting notes rest on.
    /// </summary>
    public class GenMethodsTests
    {
        [Fact]
        public void BeatComparisonsShareOneToleranceAndOrder()
        {
            // Float noise from tuplet arithmetic is the same beat.
            float third = 1f / 3f, noisyOne = third + third + third + 0.00005f;
            // Three thirds plus 0.00005 land about 0.00005 above 1, inside the tolerance, so every
            // comparison must call them equal. BeatCompare giving 0 and matching Beat2HashCode
            // values keep sorting and hashed lookups consistent with BeatEquals.
            Assert.True(noisyOne.BeatEquals(1f));
            Assert.False(noisyOne.BeatLargerThan(1f));
            Assert.False(GenMethods.BeatSmallerThan(1f, noisyOne));
            Assert.True(noisyOne.BeatSmallerThanOrEqual(1f) && noisyOne.BeatLargerThanOrEqual(1f));
            Assert.Equal(0, noisyOne.BeatCompare(1f));
            Assert.Equal(noisyOne.Beat2HashCode(), 1f.Beat2HashCode());

            // The 0.001 clef nudge and the standalone-mark shift are other beats.
            foreach (float later in new[] { 3.001f, 3f + 0.0011000001f })
            {
                // Both values lie at least 0.001 above 3, outside the tolerance, so they must
                // compare strictly larger from either side.
                Assert.False(later.BeatEquals(3f));
                Assert.True(GenMethods.BeatSmallerThan(3f, later));
                Assert.False(GenMethods.BeatLargerThanOrEqual(3f, later));
                Assert.True(later.BeatLargerThanOrEqual(3f));
                Assert.Equal(-1, GenMethods.BeatCompare(3f, later));
                Assert.Equal(1, later.BeatCompare(3f));
            }

            // 1.00004 and 1 are the same beat, so after sorting they fill positions 1 and 2 in an
            // order the test does not fix. Only the other four positions are checked exactly: 0.5,
            // 2, 3 and 3.001.
            var beats = new List<float> { 2f, 1.00004f, 0.5f, 1f, 3.001f, 3f };
            beats.Sort(GenMethods.BeatCompare);
            Assert.Equal(new[] { 0.5f, 2f, 3f, 3.001f }, new[] { beats[0], beats[3], beats[4], beats[5] });
            Assert.Equal(0, beats[1].BeatCompare(beats[2]));
        }

        [Fact]
        public void BeatRangesOverlapAtTheirEdges()
        {
            // Touching ranges overlap when both ends count, not when the end is exclusive.
            Assert.True(GenMethods.BeatRangesOverlap(1f, 2f, 2f, 3f));
            // 2.00005 is within tolerance of 2, so it only touches the end of the range 1 to 2,
            // and an exclusive end shuts it out.
            Assert.False(GenMethods.BeatRangesOverlap_ExclusiveTo(1f, 2f, 2f, 3f));
            Assert.False(GenMethods.BeatRangesOverlap_ExclusiveTo(1f, 2f, 2.00005f, 3f));
            // A single-beat range overlaps a range around it.
            Assert.True(GenMethods.BeatRangesOverlap(2f, 2f, 1f, 3f));
            // 1 to 2.5 overlaps 2 to 3 by half a beat, so the exclusive end does not matter.
            // Ranges 0.001 apart do not overlap in either argument order.
            Assert.True(GenMethods.BeatRangesOverlap_ExclusiveTo(1f, 2.5f, 2f, 3f));
            Assert.False(GenMethods.BeatRangesOverlap(1f, 2f, 2.001f, 3f));
            Assert.False(GenMethods.BeatRangesOverlap(2.001f, 3f, 1f, 2f));
            // BeatWithin counts its bounds with tolerance, so 2 lies within 1 to 2.00005.
            // BeatWithin_Exlusive rejects 2 because 2 is the same beat as the upper bound.
            Assert.True(GenMethods.BeatWithin(2f, 1f, 2.00005f));
            Assert.False(GenMethods.BeatWithin_Exlusive(2f, 1f, 2.00005f));
        }

        [Fact]
        public void DurationTypesGiveQuartersAndDivideEvenly()
        {
            // Time-signature bottoms and note types: 4 a quarter, 8 an eighth, +100 dotted.
            Assert.Equal(1f, GenMethods.DurationType2DurationTup((byte)4));
            Assert.Equal(0.5f, GenMethods.DurationType2DurationTup((byte)8));
            // 0x66 is 102, a dotted half: 2 quarters plus half again gives 3. 0x65 is 101, a
            // dotted whole, giving 6. Code 0 has no length and throws.
            Assert.Equal(3f, GenMethods.DurationType2DurationTup((DurationLengthType)0x66));
            Assert.Equal(6f, GenMethods.DurationType2DurationTup((DurationLengthType)0x65));
            Assert.Throws<NotSupportedException>(() => GenMethods.DurationType2DurationTup((DurationLengthType)0));

            // groups is written only on success: 3.00003 counts as 3 quarters, which is 6 eighths.
            // The two failures leave it at 6, because 1.25 is not a whole number of quarters and
            // 0.25 is less than one half.
            int groups = 0;
            Assert.True(GenMethods.DurationDividesByEvenly(3f + 0.00003f, (DurationLengthType)8, ref groups));
            Assert.Equal(6, groups);
            Assert.False(GenMethods.DurationDividesByEvenly(1.25f, (DurationLengthType)4, ref groups));
            Assert.False(GenMethods.DurationDividesByEvenly(0.25f, (DurationLengthType)2, ref groups));
            Assert.Equal(6, groups);
        }
    }
}
