using AppAndSiteShared.Messaging;
using System;
using System.Threading.Tasks;

namespace ST.ControlLibrary
{
    /// <summary>
    /// Shows message and yes/no windows; the async overloads take an identifier of the caller
    /// alongside the message.
    /// </summary>
    public interface IChildWindowManager
    {

        void ShowMessageWindow(string title, string content);
        void ShowMessageWindow(string title, string content, Action onClose);

        Task ShowMessageWindowAsync(string title, string content, string uniqueIdentifierOfCaller);

        Task ShowMessageWindowAsync(string title, string content, string url, string hyperlinkText, string uniqueIdentifierOfCaller);

        Task ShowMessageFromServerAsync(ApplicationMessage msg, string uniqueIdentifierOfCaller);

        /// <summary>
        /// The question is chosen by a numeric message ID, not by text.
        /// </summary>
        Task<YesNoWindowResponse> ShowYesNoWindowAsync(ushort messageID, string uniqueIdentifierOfCaller);

    }
    /// <summary>
    /// Int32 values are stated explicitly, so keep them stable if they are stored or logged.
    /// </summary>
    public enum ProgMode : Int32
    {
        None = 0,
        /// <summary>
        /// Selecting a music_Object
        /// </summary>
        MusObjSel = 1,
        /// <summary>
        /// Selecting a bar
        /// </summary>
        BarSel = 2,
        Playback = 3,
        /// <summary>
        /// UI for selecting a beat
        /// </summary>
        BeatPicker = 4,
        /// <summary>
        /// GUI for selecting a bar after clicking OK, but without closing the pop-up dialog
        /// </summary>
        BarPicker = 5,
        TextEdit_MusObj = 6,
        TextEdit_TextBox = 7,
        Busy = 8,
        ViewingClosed = 9,
        MarkModifyingNoPreSel = 10,
        MarkModifyingWithPreSel = 11,
        Write = 12,
        // Other spellings of members above; each takes that member's value.
        Undefined = None,
        Playing = Playback,
        VoiceStaveEditingNames = TextEdit_TextBox,
        BeatSel = BeatPicker,
        BarPicking_PasteAndReplaceClick = BarPicker,
        SelectMusObjs = MusObjSel,
        SelectBars = BarSel,
        NormalMode = None,
        Selecting = BeatPicker,
        Normal = None,
        BarSelecting = BarPicker,
        DefaultMode = None
    }

    /// <summary>
    /// Ask is 0, so a default response means no answer has been given yet.
    /// </summary>
    public enum YesNoWindowResponse : byte
    {
        /// <summary>
        /// Default value, meaning the user has not chosen yet.
        /// </summary>
        Ask = 0,
        Yes = 1,
        No = 2,
        Cancel = 3,
        // Other spellings of members above; each takes that member's value.
        Undefined = Ask,
        YesClicked = Yes,
        NoClicked = No,
        CancelClicked = Cancel,
        Asking = Ask
    }
}
