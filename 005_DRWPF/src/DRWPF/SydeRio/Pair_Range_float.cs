/*
 * Mutable float interval whose Length is To minus From, so From 2 and To 5 give 3, and a reversed
 * pair gives a negative length.
 */
namespace DRWPF.SydeRio
{
    public class Pair_Range_float
    {
        public float From;
        public float To;

        public Pair_Range_float() { }

        public Pair_Range_float(float from,float to)
        {
            From = from;
            To = to;
        }

        public float Length { get { return To - From; } }
    }
}
