/*
 * Orders music objects by voice number, then bar number, then beat, then GnOrder. An object with
 * no parent bar, or a bar with no voice, gets Int32.MinValue for the missing keys, so it sorts
 * ahead of every placed object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    public class CompareByLocation : IComparer<MusObj>
    {
        //class CompareByLocation = left-to-right / top-to-bottom
        public int Compare(MusObj a, MusObj b) //Implementation of IComparer<T> (from System).
        {
            return CompareStatic(a, b);
        }
        public static int CompareStatic(MusObj a, MusObj b)
        {
            int va = a.ParentBar == null || a.ParentBar.parentVoice == null ?
                Int32.MinValue : a.ParentBar.parentVoice.VoiceNumber;
            int vb = b.ParentBar == null || b.ParentBar.parentVoice == null ?
                Int32.MinValue : b.ParentBar.parentVoice.VoiceNumber;
            int bn = va.CompareTo(vb);
            if (bn == 0)
            {
                int ba = a.ParentBar == null ? Int32.MinValue : a.ParentBar.BarNumber;
                int bb = b.ParentBar == null ? Int32.MinValue : b.ParentBar.BarNumber;
                bn = ba.CompareTo(bb);
                if (bn == 0)
                {
                    // Beats are floats, so they go through GenMethods.BeatCompare instead of a
                    // plain CompareTo.
                    bn = GenMethods.BeatCompare(a.beat, b.beat);
                    if (bn == 0)
                    {
                        bn = a.GnOrder.CompareTo(b.GnOrder);
                    }
                }
            }
            return bn;
        }
    }
}
