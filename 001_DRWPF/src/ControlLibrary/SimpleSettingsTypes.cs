namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Keys of on/off settings read with ControlSettingsFile.GetSimpleSetting. They share the
    /// key space of Messages, whose simple entries are settings too, so the values use keys
    /// Messages leaves free. Keys without an entry in GetSimpleOptionDefault default to true.
    /// </summary>
    public static class SimpleSettingsTypes
    {
        public const ushort LedgerLinesEnable = 3;
        public const ushort EnableStemOnMiddleLine = 4;
        /// <summary>
        /// The box drawn around the focused item is the colour-blind mode setting of the options
        /// window.
        /// </summary>
        public const ushort ShowObjectsAOI = 33; // Messages.MsgKey_ColourBlindModeOn
    }
}
