/*
 * Holds the user-facing text for the editor's prompts, notices and busy indicators, plus the
 * detail records behind its confirmation, yes/no and options-window-only prompts. Each prompt has
 * a ushort key, and three static dictionaries map keys to detail records. The first getter that
 * finds its field null calls SetUp, which builds all three dictionaries together. SetUp also
 * subscribes to ControlSettings.ControlSettingsChanged, so every settings change rebuilds the
 * dictionaries and re-reads the confirm settings. The two SetDoWithoutAsking methods write a
 * changed value into the settings maps, raise the settings notification and rebuild; everything
 * else is plain constants.
 */
namespace DRWPF.ControlLibrary {
	public static class Messages {

		/// <summary>
		/// Each key value in this class is used once: 0 to 34 with 3, 4 and 10 unused, then 300 and
		/// 301. The same ushort indexes both the detail dictionaries and the per-key settings maps,
		/// so a new key must take a value no other constant holds.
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

		/// <summary>
		/// These two keys sit apart from the 0 to 34 block, and both are registered only in the
		/// yes/no dictionary.
		/// </summary>
		public const ushort MsgKey_LicenseInUse_Bump = 300;
		public const ushort MsgKey_ConfirmUpdatePritezoNow = 301;


		/// <summary>
		/// The embedded \n puts the instruction and its Esc hint on separate lines; joining const
		/// strings with + still yields a const.
		/// </summary>
		public const string InsertClef = "Click on a location to insert clef\n" + "Esc to cancel";
		public const string InsertBar = "Select where to insert bar(s)\n" + "Esc to cancel";
		public const string InsertKS = "Select where to insert key signature\n" + "Esc to cancel";
		public const string ChangeBarline = "Click to change barlines to new type\n" + "Esc to end";
		public const string InsertStandAloneMark = "Click on a location to insert mark\n" + "Esc to cancel";
		public const string AddNonStandAloneMark = "Select a note/rest to apply the mark to\n" + "Esc to cancel";
		public const string InsertTextMark = "Select a beat to insert text on\n" + "Esc to cancel";
		public const string Paste = "Select a location to paste\n" + "Esc to cancel";
		public const string ChangeTimeSig_SelectBar1 = "Click the first bar to change time signature in\n" + "Esc to cancel";
		public const string ChangeTimeSig_SelectBar2 = "Click the last bar to change time signature in\n" + "Esc to cancel";
		public const string RemoveBar_SelectBar = "Select a bar to delete\n" + "Esc to cancel";
		public const string ClearBar_SelectBar = "Select a bar to clear\n" + "Esc to cancel";
		/// <summary>
		/// Each Step1/Step2 pair gives the text for the first and second pick of a two-pick action;
		/// the crescendo and slur/bracket steps use identical wording.
		/// </summary>
		public const string AddCrescendo_Step1 = "Select the first beat of the mark";
		public const string AddCrescendo_Step2 = "Select the second beat of the mark";
		public const string AddSlurOrBracket_Step1 = "Select the first beat of the mark";
		public const string AddSlurOrBracket_Step2 = "Select the second beat of the mark";
		public const string AddVoltaOrMMR_Step1 = "Select the first bar of the mark";
		public const string AddVoltaOrMMR_Step2 = "Select the second bar of the mark";
		public const string PlayBackPickBars_Step1 = "Select the first bar to play";
		public const string PlayBackPickBars_Step2 = "Select the last bar to play";
		public const string ExportMIDILoopPickBars_Step1 = "Select the first bar of the loop";
		public const string ExportMIDILoopPickBars_Step2 = "Select the last bar of the loop";

		#region LanguageSkeleton

		#region MessageBox_Confirm_-_details

		/// <summary>
		/// A null value means not yet built, and the getter below then runs SetUp.
		/// </summary>
		static private System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_Confirm> _messageDetails_Confirmation;
		/// <summary>
		/// The setter only replaces the field. Assigning null makes the next get call SetUp, which
		/// rebuilds all three dictionaries, not just this one.
		/// </summary>
		static public System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_Confirm> MessageDetails_Confirmation {
			set {
				_messageDetails_Confirmation = value;
			}
			get {
				if (_messageDetails_Confirmation == null)
					SetUp();
				return _messageDetails_Confirmation;
			}
		}
		#endregion

		#region MessageBox_YesNo_-_details
		static private System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo> _messageDetails_YesNo;
		/// <summary>
		/// Built lazily the same way as the confirmation details, by the same shared SetUp call.
		/// </summary>
		static public System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo> MessageDetails_YesNo {
			set {
				_messageDetails_YesNo = value;
			}
			get {
				if (_messageDetails_YesNo == null)
					SetUp();
				return _messageDetails_YesNo;
			}
		}
		#endregion

		#region MessageBox_YesNo_SimpleOnlyOptionsWindow_-_details
		static private System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo> _messageDetails_Simple;
		/// <summary>
		/// Holds entries that exist only as options-window settings. They reuse the yes/no record
		/// type but carry no prompt text.
		/// </summary>
		static public System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo> MessageDetails_Simple {
			set {
				_messageDetails_Simple = value;
			}
			get {
				if (_messageDetails_Simple == null)
					SetUp();
				return _messageDetails_Simple;
			}
		}
		#endregion

		/// <summary>
		/// Creates new dictionary instances on every call, so a caller still holding a previously
		/// returned dictionary keeps the old entries and the old DoWithoutAsking values.
		/// Dictionary.Add throws ArgumentException on a repeated key, so each key may be added only
		/// once per dictionary.
		/// </summary>
		static private void SetUp() {
			// Removing before adding stops repeated SetUp calls from stacking duplicate handlers
			// on the settings event.
			ControlSettings.ControlSettingsChanged -= SessionCurrent_ControlSettingsFileChanged;
			ControlSettings.ControlSettingsChanged += SessionCurrent_ControlSettingsFileChanged;


			#region MessageBox_Confirm_-_details

			// Every DoWithoutAsking value taken from GetConfirmSetting is read at build time. It
			// is a snapshot that changes only when SetUp runs again.
			_messageDetails_Confirmation = new System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_Confirm>();
			_messageDetails_Confirmation.Add(MsgKey_DeleteVoice, new MessageBoxDetail_Confirm("Confirm Delete", "Delete voice?", "Delete", null, ControlSettings.S.GetConfirmSetting(MsgKey_DeleteVoice), "delete voice", true, false, true));
			_messageDetails_Confirmation.Add(MsgKey_DeleteVoiceAndMuso, new MessageBoxDetail_Confirm("Confirm Delete", "Delete voice and stave?", "Delete", null, ControlSettings.S.GetConfirmSetting(MsgKey_DeleteVoiceAndMuso), "delete voice (last in stave)", true, false, true));
			_messageDetails_Confirmation.Add(MsgKey_DeleteMuso, new MessageBoxDetail_Confirm("Confirm Delete", "Delete this stave?", "Delete", null, ControlSettings.S.GetConfirmSetting(MsgKey_DeleteMuso), "delete stave", true, false, true));
			_messageDetails_Confirmation.Add(MsgKey_DeleteBar, new MessageBoxDetail_Confirm("Confirm Delete", "Delete selected bar/s?", "Delete", null, ControlSettings.S.GetConfirmSetting(MsgKey_DeleteBar), "delete bars", true, false, true));

			// Unlike the delete prompts, both unsaved-changes prompts fix DoWithoutAsking and
			// ShowDoNotAskAgain at false instead of reading GetConfirmSetting, so no stored
			// setting for these keys feeds into them.
			_messageDetails_Confirmation.Add(MsgKey_LoseUnsavedChanges,
				new MessageBoxDetail_Confirm() {
					Title = "Discard unsaved changes?",
					Content = "Unsaved changes will be lost. Continue anyway?",
					ShowDoNotAskAgain = false,
					OK_Content = "Continue",
					ShowCancel = true,
					DoWithoutAsking = false,
					PressEnterConfirmsDialog = false
				});
			_messageDetails_Confirmation.Add(MsgKey_LoseUnsavedChanges_Exit,
				new MessageBoxDetail_Confirm() {
					Title = "Discard unsaved changes?",
					Content = "Unsaved changes will be lost. Exit anyway?",
					ShowDoNotAskAgain = false,
					OK_Content = "Exit",
					ShowCancel = true,
					DoWithoutAsking = false,
					PressEnterConfirmsDialog = false
				});
			// Both beat-picker notices set ShowCancel false and leave Title and OK_Content at
			// their defaults; only Enter handling is switched on.
			_messageDetails_Confirmation.Add(MsgKey_NoLegalVisibleBeatPickerPos,
				new MessageBoxDetail_Confirm() {
					Content = "This item cannot be added anywhere that is currently visible. \n Scroll to where you wish to insert the item, then try again",
					ShowDoNotAskAgain = false,
					ShowCancel = false,
					DoWithoutAsking = false,
					PressEnterConfirmsDialog = true
				});
			_messageDetails_Confirmation.Add(MsgKey_NoLegalBeatPickerPos,
				new MessageBoxDetail_Confirm() {
					Content = "This item cannot currently be added anywhere in the score",
					ShowDoNotAskAgain = false,
					ShowCancel = false,
					DoWithoutAsking = false,
					PressEnterConfirmsDialog = true
				});

			// Every initializer entry in this dictionary that sets ShowDoNotAskAgain true also
			// reads DoWithoutAsking from GetConfirmSetting and supplies a
			// DescriptionForOptionsWindow.
			_messageDetails_Confirmation.Add(MsgKey_DeleteSection,
				new MessageBoxDetail_Confirm() {
					Content = "Delete this section?",
					OK_Content = "Delete",
					DescriptionForOptionsWindow = "delete section",
					DoWithoutAsking = ControlSettings.S.GetConfirmSetting(MsgKey_DeleteSection),
					ShowCancel = true,
					ShowDoNotAskAgain = true,
					Title = "Confirm Delete",
					PressEnterConfirmsDialog = true
				});

			_messageDetails_Confirmation.Add(MsgKey_IllegalToDeleteSection,
				new MessageBoxDetail_Confirm() {
					Content = "Cannot delete: documents must have at least one section",
					ShowDoNotAskAgain = false,
					ShowCancel = false,
					DoWithoutAsking = false,
					PressEnterConfirmsDialog = true
				});

			// Sets neither Title nor Content, so both stay at the record's default values; only
			// the button texts are fixed here.
			_messageDetails_Confirmation.Add(MsgKey_PublishWarnings,
				new MessageBoxDetail_Confirm() {
					ShowDoNotAskAgain = false,
					ShowCancel = true,
					DoWithoutAsking = false,
					OK_Content = "Publish",
					Cancel_Content = "Go Back",
					PressEnterConfirmsDialog = true
				});

			// Cancel_Content uses the shared Cancel constant declared further down; a const may be
			// referenced before its position in the class.
			_messageDetails_Confirmation.Add(MsgKey_WarnAboutAccidentalsBeingRemovedWhenMarrying,
				new MessageBoxDetail_Confirm() {
					Content = "Accidentals will be deleted from all voices of this group number. Continue?",
					Cancel_Content = Cancel,
					DescriptionForOptionsWindow = "marrying voices when accidentals exist",
					DoWithoutAsking = ControlSettings.S.GetConfirmSetting(MsgKey_WarnAboutAccidentalsBeingRemovedWhenMarrying),
					OK_Content = "Continue",
					ShowCancel = true,
					ShowDoNotAskAgain = true,
					Title = "Confirm Marry Voices",
					PressEnterConfirmsDialog = true
				});

			_messageDetails_Confirmation.Add(MsgKey_CreateVeryLongMidiFile,
				new MessageBoxDetail_Confirm() {
					Content = "You are about to create a very long MIDI file. Generation may take several minutes. Do you wish to continue?",
					Cancel_Content = Cancel,
					DescriptionForOptionsWindow = "before creating very long midi file",
					DoWithoutAsking = ControlSettings.S.GetConfirmSetting(MsgKey_CreateVeryLongMidiFile),
					OK_Content = "Continue",
					ShowCancel = true,
					ShowDoNotAskAgain = true,
					Title = "Confirm Create MIDI File",
					PressEnterConfirmsDialog = true
				});

			// The "\n" splits the question and the warning onto two lines.
			_messageDetails_Confirmation.Add(MsgKey_DeleteTemplate, new MessageBoxDetail_Confirm("Confirm Delete", "Delete this template?" + "\n" + "This action cannot be undone", "Delete", null, ControlSettings.S.GetConfirmSetting(MsgKey_DeleteTemplate), "delete template", true, false, false));

			// PressEnterConfirmsDialog is false here while the large-import entry below sets it
			// true; FullOnly is set on this entry and the next two.
			_messageDetails_Confirmation.Add(MsgKey_ConfirmDeleteFile,
				new MessageBoxDetail_Confirm() {
					Content = "Are you sure you wish to delete this file?",
					OK_Content = "Delete",
					ShowDoNotAskAgain = true,
					ShowCancel = true,
					Title = "Delete?",
					DescriptionForOptionsWindow = "before deleting file",
					DoWithoutAsking = ControlSettings.S.GetConfirmSetting(MsgKey_ConfirmDeleteFile),
					FullOnly = true,
					PressEnterConfirmsDialog = false
				});

			// Content holds {0} and {1} placeholders, so it must go through string.Format with the
			// bar count and the voice count. For example, 120 and 4 give "Importing 120 bars in 4
			// voices..."; shown unformatted, the braces appear literally.
			_messageDetails_Confirmation.Add(MsgKey_ConfirmImportHugeFileOrRecording,
				new MessageBoxDetail_Confirm() {
					Content = "Importing {0} bars in {1} voices. Import operation may take several minutes. Do you wish to continue?",
					OK_Content = "Continue",
					Title = "Large import operation",
					ShowCancel = true,
					ShowDoNotAskAgain = true,
					DoWithoutAsking = ControlSettings.S.GetConfirmSetting(MsgKey_ConfirmImportHugeFileOrRecording),
					DescriptionForOptionsWindow = "before large import operation",
					FullOnly = true,
					PressEnterConfirmsDialog = true
				});

			// ShowDoNotAskAgain and DoWithoutAsking are fixed at false and the options-window
			// description is explicitly null, so no stored setting applies to this prompt.
			_messageDetails_Confirmation.Add(MsgKey_ConfirmContinueToLicenseWindow,
				new MessageBoxDetail_Confirm() {
					Content = "Setting this information incorrectly may lock you out of Pritezo until this information is corrected.\n\rDo you wish to continue?",
					OK_Content = "Continue",
					Title = FontIsNotInstalled_Arial_Title,
					ShowCancel = true,
					ShowDoNotAskAgain = false,
					DoWithoutAsking = false,
					DescriptionForOptionsWindow = null,
					FullOnly = true,
					PressEnterConfirmsDialog = false
				});
			#endregion

			#region MessageBox_YesNo_-_details
			// The positional constructor takes, in order: title, content, yes text, no text,
			// showCancelButton, optional checkbox text and its default, the options-window
			// description, extra info, the parent treeview name and enterPressesYesButton. It also
			// forces ShowDoNotAskAgain to true.
			_messageDetails_YesNo = new System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo>();
			// Here showCancelButton is true, unlike the two tuplet-setting entries that follow.
			// The null checkbox text leaves ShowOptionalExtra false.
			_messageDetails_YesNo.Add(MsgKey_MoveMarkOrSplitNoteType, new MessageBoxDetail_YesNo("Mark inserted: Split notes/rests?", "Specified location requires splitting a note or rest in at least one bar", "Split notes/rests", "Insert mark later", true, null, false, "Automatically split notes/rests when inserting marks", null, "treeviewItem_Other", true));

			_messageDetails_YesNo.Add(MsgKey_ApplyNewForceSplitDefToExistingTups, new MessageBoxDetail_YesNo("Apply setting to existing tuplets?", "Apply new force-split setting to existing tuplets?", "Yes", "No", false, null, false, "Apply force-split to existing tuplets when setting changed", null, "treeviewItem_Other", true));

			_messageDetails_YesNo.Add(MsgKey_ApplyNewStemDirectionDefToExistingTups, new MessageBoxDetail_YesNo("Apply setting to existing notes?", "Apply new stem direction setting to existing notes?", "Yes", "No", false, null, false, "Apply default stem direction to existing notes when setting changed", null, "treeviewItem_Other", true));

			// Initializer-built entries start from the struct's default, so any field not named
			// stays false or null. ShowYesButton and ShowNoButton still return true because the
			// stored flags are inverted. ShowDoNotAskAgain is false unless named, the reverse of
			// the positional constructor.
			_messageDetails_YesNo.Add(MsgKey_AddCodaAfterCodaMarkAdded,
				new MessageBoxDetail_YesNo() {
					Content = "Would you like to add a section for this coda?",
					DescriptionForOptionsWindow_Ask = "Add section after adding coda mark",
					DescriptionForOptionsWindow_ExtraInfo = null,
					No_Content = "No",
					Yes_Content = "Add Section",
					Title = "Add coda section?",
					OptionsWindow_ParentTreeviewName = "treeviewItem_Other",
					ShowCancelButton = false,
					ShowDoNotAskAgain = true,
					PaysAttentionToEnterButton = true
				});

			_messageDetails_YesNo.Add(MsgKey_TemplateImportAllowOverwrite,
				new MessageBoxDetail_YesNo() {
					Content = "Template of same name already exists. Overwrite?",
					DescriptionForOptionsWindow_Ask = "Overwrite existing files when importing templates",
					DescriptionForOptionsWindow_ExtraInfo = null,
					No_Content = "Cancel import",
					Yes_Content = "Overwrite",
					Title = "Overwrite existing?",
					OptionsWindow_ParentTreeviewName = "treeviewItem_Other",
					ShowCancelButton = false,
					ShowDoNotAskAgain = true,
					PaysAttentionToEnterButton = true
				});

			_messageDetails_YesNo.Add(MsgKey_TemplateImportChangeAuthorID,
				new MessageBoxDetail_YesNo() {
					Content = "Would you like to set yourself as the author of this template?",
					DescriptionForOptionsWindow_Ask = "Set author of imported templates as yourself",
					DescriptionForOptionsWindow_ExtraInfo = null,
					No_Content = "No",
					Yes_Content = "Yes",
					Title = "Set yourself as author?",
					OptionsWindow_ParentTreeviewName = "treeviewItem_Other",
					ShowCancelButton = false,
					ShowDoNotAskAgain = true,
					PaysAttentionToEnterButton = true
				});

			_messageDetails_YesNo.Add(MsgKey_UpdatePritezo,
				new MessageBoxDetail_YesNo() {
					Content = "An update is available. Restart application and update?",
					DescriptionForOptionsWindow_Ask = "Restart application and update when update found",
					DescriptionForOptionsWindow_ExtraInfo = null,
					No_Content = "No",
					Yes_Content = "Update",
					Title = "Apply update?",
					OptionsWindow_ParentTreeviewName = "treeviewItem_Other",
					ShowCancelButton = false,
					ShowDoNotAskAgain = true,
					PaysAttentionToEnterButton = false
				});

			// No OptionsWindow_ParentTreeviewName is given, so ExcludeFromOptionsWindow is true
			// for this entry, as it is for each later entry in this dictionary.
			_messageDetails_YesNo.Add(MsgKey_OpenBackup,
				new MessageBoxDetail_YesNo() {
					Content = "Pritezo did not close properly when last run." + "\n" + "Open backed-up project?",
					No_Content = "Discard",
					Yes_Content = "Open",
					Title = "Open Backup",
					ShowCancelButton = false,
					ShowDoNotAskAgain = false,
					PaysAttentionToEnterButton = false
				});

			_messageDetails_YesNo.Add(MsgKey_AgreeToNewEULA,
				new MessageBoxDetail_YesNo() {
					Content = "The EULA has changed since you last used Pritezo." + "\n" + "The EULA can be found where you installed Pritezo or at http://support.example." + "\n" + "Do you agree to be bound by new EULA?",
					No_Content = "Do Not Agree",
					Yes_Content = "I Agree",
					ShowCancelButton = false,
					ShowDoNotAskAgain = false,
					Title = "New EULA",
					PaysAttentionToEnterButton = false
				});



			// Sets ShowDoNotAskAgain and an options-window question but passes a null parent
			// treeview name, so ExcludeFromOptionsWindow still reports true.
			_messageDetails_YesNo.Add(MsgKey_StartMidiEntryModeAfterCalibration,
				new MessageBoxDetail_YesNo() {
					Content = "Turn MIDI Step Entry on now?",
					ShowCancelButton = false,
					ShowDoNotAskAgain = true,
					Title = "Turn on MIDI Entry",
					OptionsWindow_ParentTreeviewName = null,
					DescriptionForOptionsWindow_Ask = "Turn MIDI Step Entry on after setting up MIDI Input Device?",
					PaysAttentionToEnterButton = true
				});

			_messageDetails_YesNo.Add(MsgKey_LicenseInUse_Bump,
				new MessageBoxDetail_YesNo() {
					Content = "Another computer is using your license.\nWhat do you want to do? If you quit, any unsaved work will be lost.",
					No_Content = "Quit Pritezo",
					Yes_Content = "Keep working here",
					ShowCancelButton = false,
					ShowDoNotAskAgain = false,
					Title = "License in use",
					PaysAttentionToEnterButton = false
				});

			// No_Content reuses the shared Cancel constant rather than a literal.
			_messageDetails_YesNo.Add(MsgKey_ConfirmUpdatePritezoNow,
				new MessageBoxDetail_YesNo() {
					Content = "An update is available. Updating now may shut all open Pritezo windows. Any unsaved work will be lost. What do you want to do?",
					No_Content = Cancel,
					Yes_Content = "Update Pritezo",
					ShowCancelButton = false,
					ShowDoNotAskAgain = false,
					Title = "Update available",
					PaysAttentionToEnterButton = false
				});
			#endregion

			#region MessageBox_YesNo_SimpleOnlyOptionsWindow_-_details
			// Every entry here has empty or null prompt text. The first three use the positional
			// constructor, which sets ShowDoNotAskAgain true; the last two use initializers and
			// leave it false.
			_messageDetails_Simple = new System.Collections.Generic.Dictionary<ushort, MessageBoxDetail_YesNo>();
			_messageDetails_Simple.Add(MsgKey_ShowMarksHiddenDuringPublish_Auto, new MessageBoxDetail_YesNo("", null, null, null, false, null, false, "Show automatically-hidden items that will not be published (Does not affect published score; drop-lines and bar-links remain visible)", null, "treeviewItem_Appearance", true));

			_messageDetails_Simple.Add(MsgKey_ShowMarksHiddenDuringPublish_User, new MessageBoxDetail_YesNo("", null, null, null, false, null, false, "Show manually-hidden items that will not be published (Does not affect published score)", null, "treeviewItem_Appearance", true));

			// Passes a null parent treeview name, so ExcludeFromOptionsWindow is true for this
			// entry even though it is in the options-only dictionary.
			_messageDetails_Simple.Add(MsgKey_PlaySoundsWhileWriting, new MessageBoxDetail_YesNo("", null, null, null, false, null, false, "Play notes as they are edited", null, null, true));

			_messageDetails_Simple.Add(MsgKey_MIDI_SendVolumeInfo,
				new MessageBoxDetail_YesNo() {
					OptionsWindow_ParentTreeviewName = "treeviewItem_Playback",
					DescriptionForOptionsWindow_Ask = "Send channel volume messages"
				});

			// This is the only entry that sets DescriptionForOptionsWindow_ToolTip. The positional
			// constructor always nulls that field, so initializer syntax is the only way to give
			// one.
			_messageDetails_Simple.Add(MsgKey_ColourBlindModeOn,
				new MessageBoxDetail_YesNo() {
					DescriptionForOptionsWindow_Ask = "Use colour-blind mode (Does not affect published score)",
					DescriptionForOptionsWindow_ToolTip = "Surrounds selected items with boxes to help users with colour blindness",
					OptionsWindow_ParentTreeviewName = "treeviewItem_Appearance"
				});

			#endregion

		}

		/// <summary>
		/// Rebuilds everything on any ControlSettings change so each DoWithoutAsking snapshot is
		/// re-read; sender and arguments are ignored.
		/// </summary>
		static private void SessionCurrent_ControlSettingsFileChanged(object sender, System.EventArgs e) {
			SetUp();
		}

		/// <summary>
		/// There are three cases: if the key is absent it is added; if it is present with a
		/// different value it is overwritten; if it is present with the same value nothing happens.
		/// Only the first two notify and rebuild. Example: key 14 stored false and called with true
		/// is overwritten to true, then NotifySettingsChanged(null) and SetUp refresh the cached
		/// details.
		/// </summary>
		public static void SetDoWithoutAsking_Confirm(ushort msgID, bool dontAsk) {
			bool needsUpdating = false;

			if (!ControlSettings.S.DoWithoutAsking_Confirm.ContainsKey(msgID)) {
				needsUpdating = true;
				ControlSettings.S.DoWithoutAsking_Confirm.Add(msgID, dontAsk);
			} else {
				if (ControlSettings.S.DoWithoutAsking_Confirm[msgID] != dontAsk) {
					ControlSettings.S.DoWithoutAsking_Confirm[msgID] = dontAsk;
					needsUpdating = true;
				} else {
					needsUpdating = false;
				}
			}

			if (needsUpdating) {
				// SetUp is called directly after the notification, so the dictionaries are rebuilt
				// here even if no settings-event handler runs.
				ControlSettings.NotifySettingsChanged(null);
				SetUp();
			}
		}

		/// <summary>
		/// Permanently sets whether a "do you want to..." window will always have a certain response by default (Yes, No, Cancel), and what the default value of the optional additional checkbox is.<br />
		/// WARNING: This requires changing settings. Please check that this is what the user wants.
		/// </summary>
		public static void SetDoWithoutAsking_YesNo(ushort msgID, ST.ControlLibrary.YesNoWindowResponse defDiagloResult, bool? optionalExtra) {
			// DoWithoutAsking_YesNo is read with the indexer, so msgID must already be a key there
			// or KeyNotFoundException is thrown. Because || short-circuits, the checkbox map is
			// read only when the response is unchanged and optionalExtra has a value. Example: an
			// unchanged response with a null optionalExtra changes nothing; an unchanged response
			// with true against a stored false rewrites both maps and rebuilds.
			if (ControlSettings.S.DoWithoutAsking_YesNo[msgID] != defDiagloResult
				|| (optionalExtra.HasValue && (ControlSettings.S.YesNoMessageBox_OptionalExtraCheckboxDef[msgID] != optionalExtra.Value))) {

				ControlSettings.S.DoWithoutAsking_YesNo[msgID] = defDiagloResult;
				// A null optionalExtra leaves the stored checkbox default as it was. The indexer
				// set adds the key if it is absent rather than throwing.
				if (optionalExtra.HasValue) {
					ControlSettings.S.YesNoMessageBox_OptionalExtraCheckboxDef[msgID] = optionalExtra.Value;
				}
				ControlSettings.NotifySettingsChanged(null);
				SetUp();
			}
		}


		/// <summary>
		/// Recomputed on every get by appending the result of GetAssemblyProductVersion, which is
		/// why this is a property and not a const.
		/// </summary>
		public static string UpdateOK_Content {
			get {
				return "Pritezo was updated to version " + DRWPF.HighLevel.GeneralMethods.GetAssemblyProductVersion();
			}
		}

		/// <summary>
		/// Loading progress rises through 0, 5, 10, 20, 70 and 80, each step paired with its busy
		/// text. The preparing step therefore covers the span from 20 to 70.
		/// </summary>
		public const string BusyMsg_LoadingDoc = "Loading project...";
		public const int LoadingDocPercent_Start = 0;

		public const string BusyMsg_LoadingDoc_Step_0_OpeningFile = "Opening File...";
		public const int LoadingDocPercent_Step0_OpeningFile = 5;

		public const string BusyMsg_LoadingDoc_Step_1_Deserialising = "Reading File...";
		public const int LoadingDocPercent_Step1_Deserialising = 10;

		public const string BusyMsg_LoadingDoc_Step_2_PostDeser = "Preparing Project...";
		public const int LoadingDocPercent_Step2_PostDeser1 = 20;

		public const string BusyMsg_LoadingDoc_Step_3_SetDoc = "Finalising...";
		public const int LoadingDocPercent_Step3_SetDoc = 70;

		/// <summary>
		/// Steps 3 and 4 share the same text and differ only in their percentage.
		/// </summary>
		public const string BusyMsg_LoadingDoc_Step_4_EndSafeAction = "Finalising...";
		public const int LoadingDocPercent_Step4_EndSafeAction = 80;

		/// <summary>
		/// Several detail entries above use this as their Cancel_Content or No_Content.
		/// </summary>
		public const string Cancel = "Cancel";

		public const string BusyMsg_LoadingSettings = "Loading Settings...";
		public const string NewDocumentWindowTitle_NewDoc = "New Project";
		public const string NewDocumentWindowTitle_NewSection = "New Section";


		public const string PublishWindow_Warning_StartMessage = "Warning:";
		public const string PublishWindow_Warning_EndMessage = "Publish anyway?";
		public const string PublishWindow_Warning_NoHashInPageFeild = "The 'Page' field should contain a '#' character";

		public const string PublishComplete_Warning_Title = "Publish Completed";
		/// <summary>
		/// Ends with a newline so any appended warning text starts on its own line.
		/// </summary>
		public const string PublishComplete_Warning_StartMessage = "Warning:" + "\n";

		public const string CantFindFileOrTemplate = "Sorry, but the requested file could not be found";

		public const string CantDeleteLastSection_Title = "Cannot delete";
		public const string CantDeleteLastSection_Content = "Cannot delete: projects must have at least one section";

		public const string TupletChangeIllegal_KS_Title = "Tuplet Cannot Be Changed";
		public const string TupletChangeIllegal_KS_Content = "Please delete any clefs and key signatures in the tuplet and try again";

		public const string BusyMsg_Publishing = "Publishing project...";
		public const string MultimeasureRestsInfo = "Multiple measure rests are generated automatically during publishing";
		public const string PlayFromCursorInfo = "To play from a specific position, hold your cursor over a guide note, then press spacebar." + "\n" + "Guide notes must be showing to use this functionality";
		public const string FontIsNotInstalled_Arial_Title = "Warning";
		public const string FontIsNotInstalled_Arial = "Arial (a font) is not installed on your system. This may cause Pritezo to become unstable." + "\n" + "It is strongly recommended you reinstall Arial on your system";
		public const string FontsInLoadedFile_FontIsNotInstalled = "This file contains fonts that your computer does not have installed. These have been converted to Arial. " + "\n" + "If you save this template, these changes will be permanent.";
		/// <summary>
		/// *Voice2Change* and *NewGroupNumber* are literal markers, not {0}-style placeholders, so
		/// string.Format leaves them untouched; filling them takes a text replacement.
		/// </summary>
		public const string VoicesToGroupMismatch = "*Voice2Change* and Group *NewGroupNumber* mismatch with respect to tuplets, stem directions, gracenotes, and/or settings." + "\n" + "Grouped voices must match so that they can be merged during publishing";

		public const string MidiDeviceError_Generic_Title = "";
		public const string MidiDeviceError_InErrorState = "MIDI device is disconnected or malfunctioning." + "\n" + "Refresh devices and try again";
		public const string MidiDeviceConnectionFailed_Content_Start = "Could not connect to MIDI device.";
		public const string MidiDeviceSendDataFailed_Content_Start = "Sending MIDI data failed.";
		/// <summary>
		/// Built from the _Start constant so both strings open with exactly the same sentence.
		/// </summary>
		public const string MidiDeviceConnectionFailed_Content = MidiDeviceConnectionFailed_Content_Start + "\n" + "Please select another device to enable playback";
		public const string MidiDevice_NoneConnected_Title = "No MIDI device output connection";
		public const string MidiDevice_NoneConnected_Content = "No MIDI device is selected for playback. Connect to a MIDI device to enable playback";

		public const string MidiDeviceRefresh_Title = "";
		public const string MidiDeviceRefresh_Pass_Content = "MIDI devices were refreshed";
		public const string MidiDeviceRefresh_Failed_Content = "Could not refresh MIDI devices";

		public const string BusyMsg_CreatingMIDIFile = "Creating MIDI file";
		public const string MidiNotAvailable_Title = "MIDI not available";
		public const string MidiNotAvailable_Content = "MIDI playback is not available";

		public const string NoMidiDevicesFound_Title = "MIDI not available";
		public const string NoMidiDevicesFound_Content = "No MIDI devices were found on, or attached to, your computer";

		public const string BadInstall = "Pritezo does not appear to be correctly installed and so cannot start. Please Reinstall Pritezo.";

		public const string ExportMIDI_Success_Title = "Finished";
		public const string ExportMIDI_Success_Content = "Your MIDI file has successfully been created. Press OK to save";
		public const string ExportMIDI_Fail_Title = "Create MIDI Failed";
		public const string ExportMIDI_Fail_Content = "A MIDI file could not be created";

		public const string FileOrWebOpenFail_Title = "";
		/// <summary>
		/// Needs string.Format with the location as argument {0}.
		/// </summary>
		public const string FileOrWebOpenFail_Content_RequiresFormatting = "Location could not be launched." + "\n" + "Address: {0}";

		public const string WebAddressOpenFail = "";
		/// <summary>
		/// Needs string.Format with the web address as argument {0}.
		/// </summary>
		public const string WebAddressOpenFail_Content_RequiresFormatting = "Your default web browser could not be launched." + "\n" + "Web Address: {0}";

		public const string FileOpenError_Title = "";
		public const string FileOpenError_Content = "File could not be opened";

		public const string PublishWarning_CouldNotSkipPage = "One or more pages were not skipped to ensure that at least one page held music.";


		public const string ReadFile_FileVersionIsNewerThanReadable = "This file was created with a newer version of Pritezo and so cannot be opened.";
		public const string ReadFile_Failed = "File could not be read";
		public const string ExportTemplate_Failed = "Template Export failed";
		public const string ExportTemplate_OK = "Template export complete";
		public const string ImportTemplate_OK = "Template import complete";
		public const string ImportTemplate_Failed = "Template import failed";
		public const string SaveFailed = "Save failed. Please try again";
		public const string SaveFailed_AccessWasDenied = "Save failed because permission was denied. The file may be read-only or in a location you do not have permission to save to.\n" + "Please try again with a different file name.";
		public const string SavedOK = "Saved OK";
		public const string UpdateOK_Title = "Update Successful";
		public const string DeleteFailed_Title = "Delete failed";
		public const string DeleteFailed = "Delete failed. Please try again";
		public const string PublishFailedTitle = "Publishing Failed";

		public const string GenericeError_Recoverable_Title = "Uh Oh...";
		public const string GenericeError_Recoverable_Content = "A problem has occurred. It is safe to continue, but you should save your work as soon as possible";

		public const string CheckingForUpdatesFailed = "Checking for updates failed." + "\n" + "If you were not connected to the internet, connect and try again.";
		public const string CheckingForUpdates_MoreRecentVersionAvailable = "A more recent version is available for download";
		public const string CheckingForUpdates_MoreRecentVersionAvailable_LinkText = "Download";
		public const string CheckingForUpdates_UpToDate = "No updates are available";


		/// <summary>
		/// Part2 begins with a newline, so appending it to Part1 starts it on a new line, and it
		/// ends with a label after which error text can be appended.
		/// </summary>
		public const string ErrorInErrorLogger_Part1 = "A problem has occurred. It is safe to continue, but you should save your work as soon as possible.";
		public const string ErrorInErrorLogger_Part2 = "\n" + "Please report the following text to support.example " +
				" so this can be fixed:" + "\n" + "Meta Error: ";

		public const string PauseDur_NoPause = "No Pause";
		public const string PauseDur_MinPause = "Minimum Pause";
		public const string PauseDur_MaxPause = "Maximum Pause";

		public const string BusyMsg_DefaultBusyText = "Please wait...";
		public const string BusyMsg_DeletingBars = "Deleting bars...";
		public const string BusyMsg_AddingSection = "Adding section...";
		public const string BusyMsg_AddingBars = "Adding bars...";
		public const string BusyMsg_NewDocument = "Please wait...";
		public const string BusyMsg_AddingMusician = "Adding Stave...";
		public const string BusyMsg_AddingVoice = "Adding Voice...";
		public const string BusyMsg_Saving = "Saving...";
		public const string BusyMsg_Opening = "Opening...";

		public const string TE_ChangeTextMarkFont_Title = "Change text mark font";
		public const string ToolTip_ProFeatureOnly = "This feature is available only in Pritezo Pro";
		public const string MenuItemKeyboardShortcut_ProOnly = "(Pro)";
		public const string Comm_EditMidiData = "Edit MIDI Mark Data";
		public const string Comm_EditPauseDuration = "Edit Pause Duration";
		public const string Comm_UpdateLicense = "Update License";




		#endregion
	}

	/// <summary>
	/// Value type: reading an entry from a dictionary yields a copy, so changing a field on that
	/// copy does not alter the stored entry. The change has to be written back or rebuilt through
	/// SetUp.
	/// </summary>
	public struct MessageBoxDetail_YesNo {
		public string Title;

		#region To_be_put_into_content_control
		/// <summary>
		/// These four are typed object, so they accept content other than strings.
		/// </summary>
		public object Content;
		public object Yes_Content;
		public object No_Content;
		public object Cancel_Content;
		#endregion

		/// <summary>
		/// Stored inverted so that a default-initialised struct, whose bools are all false, shows
		/// both buttons; ShowYesButton and ShowNoButton flip them back.
		/// </summary>
		private bool hideYesButton;
		private bool hideNoButton;
		public bool ShowCancelButton;
		public bool ShowDoNotAskAgain;

		public bool PaysAttentionToEnterButton;


		/// <summary>
		/// A null text means no extra checkbox, which is what ShowOptionalExtra reports.
		/// </summary>
		public string OptionalExtraContent;
		public bool OptionalExtraDefault;

		#region For_Options_Window
		public string DescriptionForOptionsWindow_Ask;
		public string DescriptionForOptionsWindow_ExtraInfo;
		public string OptionsWindow_ParentTreeviewName;
		public string DescriptionForOptionsWindow_ToolTip;
		#endregion

		public bool ShowYesButton {
			get {
				return !hideYesButton;
			}
		}

		public bool ShowNoButton {
			get {
				return !hideNoButton;
			}
		}

		public bool ShowOptionalExtra {
			get {
				return (OptionalExtraContent != null);
			}
		}



		/// <summary>
		/// True whenever the parent treeview name is null, whether or not
		/// DescriptionForOptionsWindow_Ask is set.
		/// </summary>
		public bool ExcludeFromOptionsWindow {
			get {
				return OptionsWindow_ParentTreeviewName == null;
			}
		}

		/// <summary>
		/// enterPressesYesButton feeds PaysAttentionToEnterButton. The optional trailing arguments
		/// default to both buttons shown and no cancel content.
		/// </summary>
		public MessageBoxDetail_YesNo(string title, object content, object yes_Content, object no_Content, bool showCancelButton, string optionalExtraCheckboxText, bool optionalExtraDefault
		, string descriptionForOptionsWindow
		, string descriptionForOptionsWindow_ExtraInfo
		, string optionsWindow_ParentTreeviewName
		, bool enterPressesYesButton
		, bool showYesButton = true, bool showNoButton = true, object cancelContent = null) {
			// string.Copy throws ArgumentNullException on null, so title must not be null;
			// options-only entries pass an empty string.
			this.Title = string.Copy(title);
			this.Content = content;
			this.Yes_Content = yes_Content;
			this.No_Content = no_Content;
			this.Cancel_Content = cancelContent;
			this.hideYesButton = !showYesButton;
			this.hideNoButton = !showNoButton;
			this.ShowCancelButton = showCancelButton;
			this.OptionalExtraContent = optionalExtraCheckboxText;
			this.OptionalExtraDefault = optionalExtraDefault;
			this.DescriptionForOptionsWindow_Ask = descriptionForOptionsWindow;
			this.DescriptionForOptionsWindow_ExtraInfo = descriptionForOptionsWindow_ExtraInfo;
			this.OptionsWindow_ParentTreeviewName = optionsWindow_ParentTreeviewName;
			// There is no parameter for this, so entries that need it false must use initializer
			// syntax instead.
			this.ShowDoNotAskAgain = true;
			this.DescriptionForOptionsWindow_ToolTip = null;
			this.PaysAttentionToEnterButton = enterPressesYesButton;
		}

	}
}
