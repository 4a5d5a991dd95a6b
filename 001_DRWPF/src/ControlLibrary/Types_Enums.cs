/*
 * Enumerations shared by the control library: action requests, bar and beat picker modes, drag and
 * selection rules, program-mode properties, guide and focus states, and related options. Two of
 * them are bit flags to combine with |; the rest are single choices, several with alias members.
 */
namespace DRWPF.ControlLibrary
{
    public enum ActionRequestType
    {
        SelectMe,
        SelectMeOnly,
        SelectMeAdd,
        GenericFunc,
        SetMouseToolHint,
        SetMouseToolHint_DrawTo,
        AutoDefocus_ShowBlocker,
        AutoDefocus_CollapseBlocker,
        SetBusyIndicator,
        DeselectAll,
        EditMIDIData,
    }
    public enum BarPickerMode
	{
		Off = 0,
		Individual = 1,
		AllOfSameNumber_SameMusicianOnly = 2,
		AllOfSameNumber = 3,
		// Other spellings of members above; each takes that member's value.
		None = Off,
		BarPickerMode_DoNothing = Off
	}
    public enum BeatPickerMode
	{
		Off = 0,
		Beats_Before = 1,
		Beats_On = 2,
		Beats_InvisibleBeatPicker = 3,
		StartAndEndOfBars_BeforeAndAfterBarlines = 4,
		StartAndEndOfBars_BarlinePicking = 5,
		// Other spellings of members above; each takes that member's value.
		None = Off,
		BeatPicker_DoNothing = Off
	}
    public enum Draggability
    {
        Never,
        WhenAlone,
        AllOfSameType,
        Always
    }
    /// <summary>
    /// Each property owns one bit, so a mode can carry several at once; for example, BlocksKeyboard
    /// | DisablesControls is 3.
    /// </summary>
    [System.Flags]
    public enum ProgModeProperty
    {
        None = 0b0000_0000,
        BlocksKeyboard = 0b0000_0001,
        DisablesControls = 0b0000_0010,
        AllowsMusObjsToBeSelected = 0b0000_0100,
        AllowsBarsToBeSelected = 0b0000_1000,
        NormalMode = 0b0001_0000,
        PlaybackMode = 0b0010_0000,
        SupressesGuideClick = 0b0100_0000,
        HidesGuides = 0b1000_0000
    }
    [System.Flags]
    public enum Selectability
	{
		None = 0b0000_0000,
		Clickable = 0b0000_0001,
		Control = 0b0000_0010,
		Shift_RangeSelect = 0b0000_0100,
		Shift_ClickSelect = 0b0000_1000,
		/// <summary>
		/// -1 sets every bit, so All also covers Seperators and PZWithSeperators, which are
		/// declared after it.
		/// </summary>
		All = -1,
		Seperators = 0b0001_0000,
		PZWithSeperators = 0b0010_0000
	}
    public enum ShowGuidesType : byte
	{
		OneTuplet,
		TwoTuplets,
		Bar,
		All,
		// The guides' name for showing the hovered tuplet alone.
		Nothing = OneTuplet
	}
    public enum StartAction
    {
        NewProject,
        OpenProject
    }
    /// <summary>
    /// Values rise in declaration order, so comparing them numerically ranks the states in that
    /// order.
    /// </summary>
    public enum State_Focus
	{
		NotActivated = 0,
		ActivatedAndNotFocussed = 50,
		DoNotPublish = 100,
		ActivatedAndFocussed = 200
	}
    /// <summary>
    /// Values are explicit and skip 2, so an int cast names a member only for 0, 1, 3 or 4.
    /// </summary>
    public enum ToolStripManagerType
    {
        None = 0,
        Playback = 1,
        EditPause = 3,
        General = 4
    }
    public enum VR_StateFamily : short
    {
        Selected = 0,
        MarkType = 1,
        StemDir = 2,
        AssocTailType = 3,
        TailType = 4,
        Duration = 5,
        NoteheadType = 6
    }
}
