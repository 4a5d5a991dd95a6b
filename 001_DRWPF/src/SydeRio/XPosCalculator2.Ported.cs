namespace DRWPF.SydeRio
{
    // Ported from the 005 copy of XPosCalculator2 (left out of the build): used by the publisher's row arranging.
    public partial class XPosCalculator2
    {
        internal int GetSpaceAfterRightBarline()
        {
            return GetRelativeRightOfBeat(TSOfParentBar.EndOfBar);
        }
    }
}
