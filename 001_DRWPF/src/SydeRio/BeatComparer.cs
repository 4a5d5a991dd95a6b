/*
 * Exposes GenMethods' beat comparison, equality and hashing as IComparer<float> and
 * IEqualityComparer<float>, so beats can be sorted and hashed by the same rules.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class BeatComparer : IComparer<float>, IEqualityComparer<float>
    {
        public int Compare(float one, float two)
        {
            return GenMethods.BeatCompare( one, two);
        }

        public bool Equals(float one, float two)
        {
            return GenMethods.BeatsEqual(one, two);
        }

        /// <summary>
        /// Uses Beat2HashCode so beats that BeatsEqual treats as equal can hash together, as
        /// IEqualityComparer requires.
        /// </summary>
        public int GetHashCode(float one)
        {
            return GenMethods.Beat2HashCode(one);
        }
    }
}
