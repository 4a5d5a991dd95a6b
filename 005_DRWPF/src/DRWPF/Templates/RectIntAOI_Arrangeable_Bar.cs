using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.Templates
{
    /// <summary>
    /// The bars of one music entry that the publisher places together on a row (every voice's bar
    /// of each bar number in the run), with the area they take up around line zero.
    /// </summary>
    internal class RectIntAOI_Arrangeable_Bar
    {
        internal Bar[] bars;
        internal RectangleIntAOI AOI;
        internal bool IsFirstInSection;
        internal bool StartsOnNewPage;
        internal string MusoName;
        internal SubRowTitle_ShowWhen TitleOption;

        internal RectIntAOI_Arrangeable_Bar(Bar[] barsOfTheSameNo, RectangleIntAOI aoi, bool isFirstInSection, bool startsOnNewPage, string musoName, SubRowTitle_ShowWhen titleOption)
        {
            bars = barsOfTheSameNo;
            AOI = aoi;
            IsFirstInSection = isFirstInSection;
            StartsOnNewPage = startsOnNewPage;
            MusoName = musoName;
            TitleOption = titleOption;
        }

        /// <summary>
        /// Appends the next bar number's bars; their area is lined up on this one's line zero and,
        /// when asked, placed after its right-hand side.
        /// </summary>
        internal void AddBar(Bar[] barsOfTheSameNo, RectangleIntAOI aoi, bool moveSoRHSMeetsDontMovesLeft)
        {
            bars = bars.Concat(barsOfTheSameNo).ToArray();
            AOI = RectangleIntAOI.AlignAndCombine(AOI, aoi, moveSoRHSMeetsDontMovesLeft);
        }

        /// <summary>
        /// The bars array is shared; the area is a copy, so setting it on the clone leaves this one.
        /// </summary>
        internal RectIntAOI_Arrangeable_Bar ShallowClone()
        {
            return (RectIntAOI_Arrangeable_Bar)MemberwiseClone();
        }
    }
}
