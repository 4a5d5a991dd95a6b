namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Ask is zero, so it is this enum's default value.
    /// </summary>
    public enum YesNoWindowResponse : byte
    {
        Ask,
        Yes,
        No,
        Cancel
    }



    public enum ProgMode : int
    {
        None, // nothing

        MusObjSel, // in bars and notes practice, includes BarSel
        BarSel, // new sub-mode

        Playback,

        /// <summary>
        /// Pinned to 5, so 4 is unused and BarPicker through Busy are 6 to 9.
        /// </summary>
        BeatPicker = 5, // used visual anvil and virtual keyboard for picking over note head location
        BarPicker, // as above

        TextEdit_MusObj,

        TextEdit_TextBox,

        Busy
    }
}
