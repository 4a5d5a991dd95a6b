/*
 * Sorts placeholders by AutoArrangePriority, then breaks ties in stages until the UID decides.
 * Pairs of Noteheads are compared by stem-dependant count, stem direction, line and pitch. Any
 * other pair is compared by its LocationY line. Because UID is the last key, two distinct objects
 * with distinct UIDs never compare equal, which keeps sorts with this comparer deterministic.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    public class CompareByAAPEtc : IComparer<IMusObjPlaceHolder>
    {
        internal bool useCachedPitch;

        public int Compare(IMusObjPlaceHolder a, IMusObjPlaceHolder b)
        {
            return CompareStatic(a, b, useCachedPitch);
        }
        public static int CompareStatic(IMusObjPlaceHolder a, IMusObjPlaceHolder b, bool useCachedPitches)
        {
            int retval = a.AutoArrangePriority.CompareTo(b.AutoArrangePriority);
            if (retval == 0)
            {
                if (a is Notehead && b is Notehead)
                {
                    Notehead an = a as Notehead;
                    Notehead bn = b as Notehead;
                    // Negating the count puts noteheads with more stem dependants first; for
                    // example, 3 stems sort before 1.
                    retval = -an.AOIDeps_Stems.Count().CompareTo(bn.AOIDeps_Stems.Count()); //should help fix issues with a notehead next to a crowded tremolo.
                    if (retval == 0)
                    {
                        retval = an.StemDirection.CompareTo(bn.StemDirection);
                        if (retval == 0)
                        {
                            retval = an.line.CompareTo(bn.line);
                            // Flipping the sign whenever the first notehead's stem points down
                            // reverses the line order for down-stemmed notes.
                            if (an.StemDirection == StemDirection.Down)
                            {
                                retval *= -1;
                            }
                            if (retval == 0)
                            {
                                if (useCachedPitches)
                                {
                                    retval = an.GetPitch_Cached().CompareTo(bn.GetPitch_Cached());
                                }
                                else
                                {
                                    retval = PitchMethods.GetPitch(an).CompareTo(PitchMethods.GetPitch(bn));
                                }
                                // Negating the pitch comparison puts the higher pitch first.
                                retval *= -1;
                            }
                            if (retval == 0)
                            {
                                retval = a.UID.CompareTo(b.UID);
                            }
                        }
                    }
                }
                else
                {
                    // This branch covers mixed pairs and non-notehead pairs; they skip the stem
                    // and pitch stages and go straight to their Y line.
                    LocationY l = a.GetLocationY();
                    retval = l.Line.CompareTo(b.GetLocationY().Line);
                    if (retval == 0)
                    {
                        retval = a.UID.CompareTo(b.UID);
                    }
                }
            }
            return retval;
        }
        public void Recycle()
        {
        }
    }
}
