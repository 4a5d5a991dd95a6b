namespace DRWPF.SydeRio
{
    /// <summary>
    /// BeamOverRests is 2 here but 1 in BeamingRule, so a cast between them changes meaning.
    /// </summary>
    public enum TupletPasteRule
    {
        None,
        Full,
        BeamOverRests,
        // The names the paste (CopyHelper) and the copied item (CopyItem) use for the three: the
        // target tuplet stays, becomes the copied automatic one, or takes the copied beaming.
        NothingToDo = None,
        Default = None,
        ShouldBeOrdinary = Full,
        CreateNoCollide = Full,
        MustMatch = BeamOverRests,
        CreateWithCollide = BeamOverRests
    }
}
