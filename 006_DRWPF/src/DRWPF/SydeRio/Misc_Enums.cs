namespace DRWPF.SydeRio
{
    public enum IOResult
    {
        Success,
        AccessDenied,
        FileNotFound,
        Failed
    }

    public enum ScrollDirection
    {
        None,
        Up,
        Down
    }

    /// <summary>
    /// This is byte-backed, and None is 0 and so the default context.
    /// </summary>
    public enum SerialisationContext : byte
    {
        None,
        Voice_CopyIntoSameMuso,
        Voice_CopyIntoNewMuso,
        Publish,
        BlankSection
    }
}
