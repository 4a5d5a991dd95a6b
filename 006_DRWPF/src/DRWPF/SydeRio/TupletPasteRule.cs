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
        NothingToDo,
        ShouldBeOrdinary,
        MustMatch,
        CreateNoCollide,
        CreateWithCollide,
        Default
    }
}
