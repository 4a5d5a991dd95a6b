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
        BlankSection,
        OGTfile_MUSELEM,
        ReloadedFromFile,
        CopyPaste,
        // Other spellings of members above; each takes that member's value.
        Unknown = None,
        other = None,
        // The serialisation helpers name the five contexts ALL (everything), CLIPBOARD (publish:
        // notes too), UNDOSNAPSHOT (a voice for its own stave), FOREXPORT (a voice for a new stave)
        // and DURATECALC (a blank section); the copies that set them use the names below.
        ALL = None,
        CLIPBOARD = Publish,
        UNDOSNAPSHOT = Voice_CopyIntoSameMuso,
        FOREXPORT = Voice_CopyIntoNewMuso,
        DURATECALC = BlankSection,
        XamlPublication = Publish,
        CrossDocCopyPaste = BlankSection,
        NewUndoBase_NewEXstingStaveAdded = Voice_CopyIntoSameMuso,
        NewStaveType = Voice_CopyIntoNewMuso,
        IntraSesssion_UndoSystem = None,
        OGTfile = None,
        Undo = None,
        PureDeserialise = None
    }
}
