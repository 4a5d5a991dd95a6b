/*
 * Groups stems into ordered lists that carry two byte counts, groupsOf and groupedIn, which are
 * stored as given and not used by these classes. The generic StemGroup<T> pairs each stem with a
 * tuplet duration. FromOld turns a plain StemGroup of Stem into that form by asking each stem's
 * parent bar for its limited tuplet duration. Both variants offer AllBeatsAreIdentical to test
 * whether every member shares one beat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    internal class StemDurPair<T>
    {
        /// <summary>
        /// Tuplet duration for the paired stem, kept beside it so callers need not ask the parent
        /// bar again.
        /// </summary>
        public float Duration_tup;
        public T Stemm;

        public StemDurPair(float tupletDuration, T theStem)
        {
            this.Stemm = theStem;
            this.Duration_tup = tupletDuration;
        }
    }
    internal class StemGroup<T> : List<StemDurPair<T>> where T : IMusObjPlaceHolder, IMusObjPlaceHolder_StemExtension
    {
        public byte groupedIn, groupsOf;

        public StemGroup(byte groupOf, byte groupdIn)
        {
            this.groupsOf = groupOf;
            this.groupedIn = groupdIn;
        }

        /// <summary>
        /// A group of zero or one members is always identical. For larger groups, a grace-size
        /// first stem makes the result false even when the beats match. Otherwise beats are
        /// compared through Comparers.BeatComparer, and more than one distinct beat means false.
        /// </summary>
        public bool AllBeatsAreIdentical()
        {
            bool rv = true;
            if (this.Count > 1)
            {
                if (this.First().Stemm.IsGraceNoteSize || this.Select(a=>a.Stemm.beat).Distinct(Comparers.BeatComparer).Count() > 1) 
                {
                    rv = false;                
                }
            }
            return rv;
        }
        public static StemGroup<Stem> FromOld(StemGroup s)
        {
            StemGroup<Stem> rv = new StemGroup<Stem>(s.groupsOf, s.groupedIn);
            // Stem order and both counts are carried across, and each duration comes from the
            // stem's own parent bar.
            rv.AddRange(s.Select(a => new StemDurPair<Stem>(a.ParentBar.GetDuration_Tup_TupLimited(a), a)));
            return rv;
        }
    }

    public class StemGroup : List<Stem>
    {
        public byte groupedIn, groupsOf;
        /// <summary>
        /// Returns -1 as a sentinel for an empty group, otherwise the horizontal centre of the
        /// first stem.
        /// </summary>
        public float firstTripletBeatPosX
        {
            get
            {
                if (this.Count > 0)
                {
                    return this[0].X_centre;
                }
                else { return -1f; }
            }
        }
        public float lastTripletBeatPosX
        {
            get
            {
                if (this.Count > 0)
                {
                    return this[this.Count - 1].X_centre;
                }
                else { return -1f; }
            }
        }
        public StemGroup(byte groupOf, byte groupdIn)
        {
            this.groupsOf = groupOf;
            this.groupedIn = groupdIn;
        }
        public bool AllBeatsAreIdentical()
        {
            bool rv = true;
            if (this.Count > 1)
            {
                // Counts the members whose beat BeatsEqual the first member's beat, and any
                // shortfall against Count means some beat differs.
                if (this.Where(a => a.beat.BeatsEqual(this[0].beat)).Count() < this.Count)
                { rv = false; }//these two beats are not equal
            }
            return rv;
        }
    }
}
