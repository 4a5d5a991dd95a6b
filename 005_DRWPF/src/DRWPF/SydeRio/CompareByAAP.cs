/*
 * Orders a MusObj against a bare float by its AutoArrangePriority, and returns that priority as
 * the key being compared.
 */
namespace DRWPF.SydeRio
{
    public class CompareByAAP : IComparerMixed<MusObj, float>
    {
        public int Compare(MusObj a, float b)
        {
            return a.AutoArrangePriority.CompareTo(b);
        }

        public float GetComparedValue(MusObj a)
        {
            return a.AutoArrangePriority;
        }
    }
}
