/*
 * Fixed values for user-facing messages. Numeric keys identify prompts, while paired texts and
 * percentages drive the busy display while a project loads. There are also constant texts for
 * errors, publish warnings, tooltips, menu suffixes and command names.
 */
namespace DRWPF.ControlLibrary {
    public static class Messages {
        /// <summary>
        /// Each key is a distinct ushort, but the numbers are not contiguous: no constant here
        /// takes 3, 4 or 10, and the last two sit apart at 300 and 301. A new key must use a number
        /// not already taken, or two prompts would share one key.
        /// </summary>
        public const ushort MsgKey_DeleteVoice = 0;
        public const ushort MsgKey_DeleteVoiceAndMuso = 1;
        public const ushort MsgKey_DeleteMuso = 2;
        public const ushort MsgKey_MoveMarkOrSplitNoteType = 5;
        public const ushort MsgKey_ApplyNewForceSplitDefToExistingTups = 6;
        public const ushort MsgKey_ShowMarksHiddenDuringPublish_Auto = 7;
        public const ushort MsgKey_ApplyNewStemDirectionDefToExistingTups = 8;
        public const ushort MsgKey_DeleteBar = 9;
        public const ushort MsgKey_LoseUnsavedChanges = 11;
        public const ushort MsgKey_NoLegalVisibleBeatPickerPos = 12;
        public const ushort MsgKey_NoLegalBeatPickerPos = 13;
        public const ushort MsgKey_DeleteSection = 14;
        public const ushort MsgKey_IllegalToDeleteSection = 15;
        public const ushort MsgKey_PublishWarnings = 16;
        public const ushort MsgKey_AddCodaAfterCodaMarkAdded = 17;
        public const ushort MsgKey_WarnAboutAccidentalsBeingRemovedWhenMarrying = 18;
        public const ushort MsgKey_ShowMarksHiddenDuringPublish_User = 19;
        public const ushort MsgKey_LoseUnsavedChanges_Exit = 20;
        public const ushort MsgKey_TemplateImportAllowOverwrite = 21;
        public const ushort MsgKey_TemplateImportChangeAuthorID = 22;
        public const ushort MsgKey_CreateVeryLongMidiFile = 23;
        public const ushort MsgKey_UpdatePritezo = 24;
        public const ushort MsgKey_DeleteTemplate = 25;
        public const ushort MsgKey_OpenBackup = 26;
        public const ushort MsgKey_PlaySoundsWhileWriting = 27;
        public const ushort MsgKey_AgreeToNewEULA = 28;
        public const ushort MsgKey_MIDI_SendVolumeInfo = 29;
        public const ushort MsgKey_StartMidiEntryModeAfterCalibration = 30;
        public const ushort MsgKey_ConfirmDeleteFile = 31;
        public const ushort MsgKey_ConfirmImportHugeFileOrRecording = 32;
        public const ushort MsgKey_ColourBlindModeOn = 33;
        public const ushort MsgKey_ConfirmContinueToLicenseWindow = 34;
        public const ushort MsgKey_LicenseInUse_Bump = 300;
        public const ushort MsgKey_ConfirmUpdatePritezoNow = 301;

        /// <summary>
        /// Each loading step pairs a busy text with a percentage. The percentages rise with the
        /// step number (0, 5, 10, 20, 70, 80), so a new step needs a value between its neighbours
        /// to keep the progress moving forward.
        /// </summary>
        public const string BusyMsg_LoadingDoc = "Loading project...";
        public const int LoadingDocPercent_Start = 0;
        public const string BusyMsg_LoadingDoc_Step_0_OpeningFile = "Opening File...";
        public const int LoadingDocPercent_Step0_OpeningFile = 5;
        public const string BusyMsg_LoadingDoc_Step_1_Deserialising = "Reading File...";
        public const int LoadingDocPercent_Step1_Deserialising = 10;
        public const string BusyMsg_LoadingDoc_Step_2_PostDeser = "Preparing Project...";
        public const int LoadingDocPercent_Step2_PostDeser1 = 20;
        /// <summary>
        /// Steps 3 and 4 show the same text, so only the percentage changes between them (70 to
        /// 80).
        /// </summary>
        public const string BusyMsg_LoadingDoc_Step_3_SetDoc = "Finalising...";
        public const int LoadingDocPercent_Step3_SetDoc = 70;
        public const string BusyMsg_LoadingDoc_Step_4_EndSafeAction = "Finalising...";
        public const int LoadingDocPercent_Step4_EndSafeAction = 80;

        /// <summary>
        /// Texts for failed opens and reads and for the publish warning when a page could not be
        /// skipped.
        /// </summary>
        public const string FileOpenError_Content = "File could not be opened";
        public const string PublishWarning_CouldNotSkipPage = "One or more pages were not skipped to ensure that at least one page held music.";
        public const string ReadFile_FileVersionIsNewerThanReadable = "This file was created with a newer version of Pritezo and so cannot be opened.";
        public const string ReadFile_Failed = "File could not be read";
        public const string TE_ChangeTextMarkFont_Title = "Change text mark font";
        public const string ToolTip_ProFeatureOnly = "This feature is available only in Pritezo Pro";
        /// <summary>
        /// A short marker added beside menu shortcuts for features limited to the Pro edition,
        /// matching the tooltip above.
        /// </summary>
        public const string MenuItemKeyboardShortcut_ProOnly = "(Pro)";
        public const string Comm_EditMidiData = "Edit MIDI Mark Data";
        public const string Comm_EditPauseDuration = "Edit Pause Duration";
        public const string Comm_UpdateLicense = "Update License";
    }
}
