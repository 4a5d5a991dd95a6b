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
        FirstTimelessStave,
        PianoStaffLabel,
        EndOfLineOrSection,
        // Other spellings of members above; each takes that member's value.
        Always = EveryRow,
        None = Never,
        StartOfSectionOnly = StartOfSection
    }
}
