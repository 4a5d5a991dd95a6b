using System;
using System.Diagnostics.CodeAnalysis;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Unlike a built in, ProtoContracts can be instantiated without calling the constructor, which can give you a nonsense
    /// instance. i.e. To instantiate an int is to instantiate a 0.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Pair_Range_int
    {
        [ProtoBuf.ProtoMember(1)]
        public int From;
        [ProtoBuf.ProtoMember(2)]
        public int To;


        public Pair_Range_int() //for Serialiser, but should not be called.
        {

        }
        public Pair_Range_int(int from, int to)
        {
            From = from;
            To = to;
        }
        /// <summary>
        /// To minus From, so the number of integers in the range is one more: 3..5 gives 2.
        /// </summary>
        public int Length_Exclusive => To - From;
        /// <summary>
        /// Both ends are inclusive: 3..5 contains 3, 4 and 5.
        /// </summary>
        public bool WithinRange_Incl(int i)
        {
            return From <= i && i <= To;
        }
        public int[] GetRange()
        {
            // Inclusive values From..To: 3..5 gives {3,4,5}. If To is less than From, the size is
            // 0 or negative and the array allocation throws.
            int[] retVal = new int[Length_Exclusive + 1];

            for (int i = 0; i <= Length_Exclusive; i++)
            {
                retVal[i] = From + i;
            }

            return retVal;
        }
        public override bool Equals(object obj)
        {
            // Equal when both endpoints match. GetHashCode is not overridden, so it is not
            // value-based.
            if(obj is Pair_Range_int)
            {
                Pair_Range_int range = obj as Pair_Range_int;

                return this.From == range.From && this.To == range.To;
            }

            return base.Equals(obj);
        }
    }
}
