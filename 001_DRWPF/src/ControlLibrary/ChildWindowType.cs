namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Message keys of the dialogs that code outside the control library asks
    /// IChildWindowManager to show.
    /// </summary>
    public static class ChildWindowType
    {
        public const ushort DRWPF_ConfirmAgreeTOS = 28; // Messages.MsgKey_AgreeToNewEULA
    }
}
