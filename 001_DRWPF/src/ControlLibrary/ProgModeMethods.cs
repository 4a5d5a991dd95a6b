using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// What each program mode allows, as ModeManager applies it on entering the mode and rolls it
	/// back on leaving.
	/// </summary>
	public static class ProgModeMethods
	{
		public static ProgModeProperty Properties(this ProgMode m)
		{
			switch (m)
			{
				case ProgMode.MusObjSel:
				case ProgMode.BarSel:
				case ProgMode.None:
				case ProgMode.ViewingClosed:
				case ProgMode.Write:
					return ProgModeProperty.NormalMode | ProgModeProperty.AllowsMusObjsToBeSelected | ProgModeProperty.AllowsBarsToBeSelected;
				case ProgMode.Playback:
					return ProgModeProperty.PlaybackMode | ProgModeProperty.BlocksKeyboard | ProgModeProperty.DisablesControls | ProgModeProperty.SupressesGuideClick | ProgModeProperty.HidesGuides;
				case ProgMode.BeatPicker:
				case ProgMode.BarPicker:
					return ProgModeProperty.BlocksKeyboard | ProgModeProperty.DisablesControls | ProgModeProperty.SupressesGuideClick | ProgModeProperty.HidesGuides;
				case ProgMode.Busy:
					return ProgModeProperty.BlocksKeyboard | ProgModeProperty.DisablesControls | ProgModeProperty.SupressesGuideClick;
				default:
					// Editing text (a mark's or a voice or stave name): typing goes to the text box.
					return ProgModeProperty.BlocksKeyboard | ProgModeProperty.SupressesGuideClick;
			}
		}

		public static bool IsAPlaybackMode(this ProgMode m)
		{
			return m.Properties().HasFlag(ProgModeProperty.PlaybackMode);
		}

		public static bool DisablesControls(this ProgMode m)
		{
			return m.Properties().HasFlag(ProgModeProperty.DisablesControls);
		}

		/// <summary>
		/// Editing the text of a text mark, which is selected while it is edited.
		/// </summary>
		public static bool IsTextMarkEditing(this ProgMode m)
		{
			return m == ProgMode.TextEdit_MusObj || m == ProgMode.MarkModifyingWithPreSel;
		}
	}
}
