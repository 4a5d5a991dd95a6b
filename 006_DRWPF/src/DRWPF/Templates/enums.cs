using System;

namespace DRWPF.Templates
{
    #region Template enums

    /// <summary>
    /// Bit flags, so page types can be combined; the bits are 1, 2 and 8, so 4 is unused and
    /// OddPages alone equals 8.
    /// </summary>
    [Flags]
    public enum Template_PageType_Flaggable : byte
    {
        None = 0b0,
        FirstPage = 0b01,
        EvenPages = 0b10,
        OddPages = 0b1000,

    }

    /// <summary>
    /// Single page type, not combinable; values differ from the flag bits, so convert explicitly
    /// rather than casting.
    /// </summary>
    public enum Template_PageType : byte
    {
        //Tr: Will need to change here, if ever PDFInfo and PDFPage get a new page type!
        FirstPage = 0,
        EvenPages = 1,
        OddPages = 2,
        // Other spellings of members above; each takes that member's value.
        FIRSTPAGE = FirstPage,
        ODDPAGE = OddPages,
        EVENPAGE = EvenPages,
        First = FirstPage,
        Odd = OddPages,
        Even = EvenPages
    }

    /// <summary>
    /// Used to choose unit of length & area when importing
    /// </summary>
    public enum Unit
    {
        /// <summary>
        /// Pixels is first, so it is the default value.
        /// </summary>
        Pixels, Inches, Millimeters,
        // Other spellings of members above; each takes that member's value.
        pixels = Pixels,
        inches = Inches,
        mm = Millimeters
    }

    #endregion Template enums

}
