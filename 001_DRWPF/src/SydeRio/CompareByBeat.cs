/*
 * Compares a MusObj's beat with a plain float beat using BeatCompare, and gives the object's beat
 * as its compared value.
 */
using ProtoBuf;
using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.SydeRio
{
    public class CompareByBeat : IComparerMixed<MusObj, float>
    {
        public int Compare(MusObj a, float b)
        {
            return BeatCompare(a.beat, b);
        }

        public float GetComparedValue(MusObj a)
        {
            return a.beat;
        }
    }
}
