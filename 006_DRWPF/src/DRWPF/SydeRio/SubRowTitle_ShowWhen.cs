namespace DRWPF.SydeRio
{
    /// <summary>
    /// Members are implicit 0 to 3, so inserting one renumbers those after it.
    /// </summary>
    public enum SubRowTitle_ShowWhen : byte
    {
        Never,
        EveryRow,
        StartOfEachPageAndStartOfSection,
        StartOfSection,
        // Other spellings of members above; each takes that member's value. The publisher's
        // switch names every row PianoStaffLabel and each page or section start EndOfLineOrSection.
        Always = EveryRow,
        None = Never,
        StartOfSectionOnly = StartOfSection,
        PianoStaffLabel = EveryRow,
        EndOfLineOrSection = StartOfEachPageAndStartOfSection,
        FirstTimelessStave = StartOfEachPageAndStartOfSection
    }
}
