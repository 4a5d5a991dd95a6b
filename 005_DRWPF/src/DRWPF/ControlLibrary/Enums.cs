/*
 * Enumerations for the control library's modes and states. They cover bar and beat picking, drag
 * and selection rules, which guides to show, the start action, focus state, toolbar manager kinds
 * and families of visual-rep state.
 */
using System;

namespace DRWPF.ControlLibrary {
    public enum ActionRequestType {
        GenericFunc
    }

    public enum BarPickerMode {
        Off,
        Individual,
        AllOfSameNumber_SameMusicianOnly,
        AllOfSameNumber
    }

    public enum BeatPickerMode {
        Off,
        Beats_Before,
        Beats_On,
        Beats_InvisibleBeatPicker,
        StartAndEndOfBars_BeforeAndAfterBarlines,
        StartAndEndOfBars_BarlinePicking
    }

    public enum Draggability {
        Never,
        WhenAlone,
        AllOfSameType,
        Always
    }

    /// <summary>
    /// This is a bit-flag set, so single options combine with bitwise OR. All is -1, which has
    /// every bit set, so it contains each flag here.
    /// </summary>
    [Flags]
    public enum Selectability {
        None = 0,
        Clickable = 1,
        Control = 2,
        Shift_RangeSelect = 4,
        Shift_ClickSelect = 8,
        All = -1
    }

    /// <summary>
    /// The underlying type is byte, so values must stay within 0 to 255.
    /// </summary>
    public enum ShowGuidesType : byte {
        OneTuplet,
        TwoTuplets,
        Bar,
        All
    }

    public enum StartAction {
        NewProject,
        OpenProject
    }

    /// <summary>
    /// The numbers rise from NotActivated (0) through ActivatedAndNotFocussed (50) and DoNotPublish
    /// (100) to ActivatedAndFocussed (200). Gaps are left between them.
    /// </summary>
    public enum State_Focus {
        NotActivated = 0,
        ActivatedAndNotFocussed = 50,
        DoNotPublish = 100,
        ActivatedAndFocussed = 200
    }

    public enum ToolStripManagerType {
        None = 0,
        Playback = 1,
        EditPause = 3
    }

    /// <summary>
    /// The underlying type is short, and the members number from 0 in the order listed.
    /// </summary>
    public enum VR_StateFamily : short {
        Selected,
        MarkType,
        StemDir,
        AssocTailType,
        TailType,
        Duration,
        NoteheadType
    }
}
