/*
 * Orders placeholders by beat, using GnOrder to break ties, so grace notes at one beat sort among
 * themselves.
 */
using ProtoBuf;
using System;
using System.Collections;
using System.Collections.Generic;
using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.SydeRio
{
    public class CompareByBeat_I : IComparer<IMusObjPlaceHolder>
    {
        public int Compare(IMusObjPlaceHolder a, IMusObjPlaceHolder b)
        {
            var result = BeatCompare(a.beat, b.beat);
            // Example: two items at beat 2 with GnOrder 1 and 0 give a positive result, which
            // places GnOrder 0 first.
            if (result == 0)
                result = a.GnOrder.CompareTo(b.GnOrder);
            return result;
        }
    }
}
