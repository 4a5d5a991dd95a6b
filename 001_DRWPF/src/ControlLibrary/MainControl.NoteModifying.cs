/*
 * Removes, clears, deletes and pastes bars, marks and notes, and opens the settings, bar numbering
 * and go-to-bar dialogs. Clearing runs ClearBars into ClearBar, then ClearBar_Unsafe, and ends in
 * DeleteItems, which acts only on items that Legal2Delete accepts. Each bulk change is wrapped in
 * a RegisterSafeAction and DeRegisterSafeAction pair on the global helper, or in StartSafeAction
 * and EndSafeAction on a bar's visual rep, and each pair opens and closes around the same object.
 * With nothing selected, clear and paste store callbacks in the picker fields and start a picker
 * mode; the chosen bar or beat then completes the action.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
	partial class MainControl
	{
		#region remove bars
		public static void RemoveBars_SafeUndoable(Bar[] bvrsToChange)
		{
			// Gives distinct bar numbers in ascending order; bars numbered 3, 1, 3 give 1, 3.
			IOrderedEnumerable<int> barNumbers = bvrsToChange.Select(a => a.BarNumber).Distinct().OrderBy(a => a);
			List<Bar[]> barsByNumber = new List<Bar[]>();
			Voice[] allVoices = Session.SessionCurrent.LoadedSection.GetAllVoices();
			// Builds one column per bar number by indexing each voice's Bars with that number, and
			// every Bar object is gathered before any removal starts.
			foreach (int barNo in barNumbers)
			{
				barsByNumber.Add(allVoices.Select(a => a.Bars[barNo]).ToArray());
			}
			// An empty input array leaves barsByNumber empty, and First then throws
			// InvalidOperationException.
			Voice firstVoice = barsByNumber.First().First().parentVoice;

			// The undo state opens before the outer safe action, which is registered on the first
			// voice and only deregistered after every column is handled.
			UndoHelper.StartUndoState_HigherLevel_AllVoices(SafeActionType.RemoveBars);
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(firstVoice, null, SafeActionType.RemoveBars);
			foreach (Bar[] bars in barsByNumber)
			{
				Voice voice = bars.First().parentVoice;
				Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(voice, null, SafeActionType.AddMarkEvent);
				// Only the first bar's voice is checked: if it has more than one bar, the whole
				// column is removed, and otherwise each bar is only cleared. A voice with one bar
				// therefore keeps that bar, emptied.
				if (Legal2Delete(bars.First()))
				{
					Session.SessionCurrent.LoadedSection.RemoveBars(bars);
				}
				else
				{
					foreach (Bar bar in bars)
					{
						// extraCleanupIfLastBar is true here, so an emptied sole bar also gets its
						// time signature, final barline and tuplets reset.
						ClearBar_Unsafe(bar, true, false, false, false, false);
					}
				}
				Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(voice);
			}
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(firstVoice);
		}

		/// <returns>True if the voice keeps at least one bar after removing this one</returns>
		public static bool Legal2Delete(Bar b)
		{
			return b.parentVoice.Bars.Count > 1;
		}
		#endregion

        #region clear
		public void ClearBars()
		{
			// Nothing is selected when the panel's bar list is empty, and in that case the user
			// picks a bar instead.
			Bar[] toClear = NoteModifyingPanel.NMP.Item2Modify_Bars.Select(a => a.Item2).ToArray();
			if (toClear == null || !toClear.Any())
			{
				barPickerModeToDo_onBarPicked_StartSafeAction = false;
				// The picked bars are cleared first and the picker mode is cancelled afterwards.
				barPickerModeToDo_onBarPicked = (selectedBar) => {
					ClearBars(selectedBar.Select(a => a.b).ToArray());
					CancelBarPickerMode();
				};
				barPickerModeToDo_onModeEnded_SAT = SafeActionType.ChangeNote2Yield;
				barPickerModeToDo_onModeEnded = (selectedBar) => {
					SetToolTip(null);
				};
				SetToolTip("Select a bar to clear\nEsc to cancel");
				// Starts the bar picker in Individual mode with one undo level; the mode-ended
				// callback above clears the tooltip.
				StartBarPickerMode(BarPickerMode.Individual, false, UndoLevel.One);
			}
			else
			{
				ClearBars(toClear);
			}
		}
		public void ClearBars(Bar[] bs)
		{
			if (bs == null || !bs.Any())
			{
				return;
			}

			// A single safe action on this control covers the whole loop and is deregistered once
			// every bar has been cleared.
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, 0, SafeActionType.ChangeNote2Yield);
			for (int i = 0; i < bs.Length; i++)
			{
				Bar loopBar = bs[i];
				// True unless bs also holds this bar number in every voice of the same stave.
				// Clearing only voice 1 of a two-voice stave therefore keeps the marks and text
				// that appear in every voice of that stave.
				bool ignoreMarksAndTextAppearingInEveryVoiceOfThisStave = !GenMethods.ContainsAll(bs, loopBar.parentVoice.ParentMuso.Music.Select(a => a.Bars[loopBar.BarNumber]));
				// Tuplets are reset only when every bar to be married to this one is also being
				// cleared.
				bool forceChangeTupletsToDefault = GenMethods.ContainsAll(bs, loopBar.GetBarsToBeMarried());
				// Marks that appear in every stave survive unless this bar number is cleared in
				// every stave of the section.
				bool ignoreMarksAppearingInEveryStave = !GenMethods.ContainsAll(bs, loopBar.GetParentSection().GetAllBarsOfNumber(loopBar.BarNumber));
				ClearBar(loopBar, false, forceChangeTupletsToDefault,
					true, //deleteSiblingsToo
					ignoreMarksAppearingInEveryStave,
					ignoreMarksAndTextAppearingInEveryVoiceOfThisStave);
			}
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
		}

		/// <summary>
		/// To clear more than one bar at a time, call ClearBars(Bar[]) instead
		/// </summary>
		public static void ClearBar(Bar b, bool extraCleanupIfLastBar, bool forceChangeTupletsToDefault, bool deleteSiblingsToo, bool ignoreMarksAppearingInEveryStave, bool ignoreMarksAndTextAppearingInEveryVoiceOfThisStave)
		{
			// Level 0 and ChangeNote2Yield wrap the unsafe clear, and EndSafeAction closes it
			// afterwards.
			b.VR.StartSafeAction(0, SafeActionType.ChangeNote2Yield);
			ClearBar_Unsafe(b, extraCleanupIfLastBar, forceChangeTupletsToDefault, deleteSiblingsToo, ignoreMarksAppearingInEveryStave, ignoreMarksAndTextAppearingInEveryVoiceOfThisStave);
			b.VR.EndSafeAction();
		}

		/// <summary>
		/// To clear a whole bar, use ClearBar (that has the same parameters and signature) instead
		/// </summary>
		public static void ClearBar_Unsafe(Bar b, bool extraCleanupIfLastBar, bool forceChangeTupletsToDefault, bool deleteSiblingsToo, bool ignoreMarksAppearingInEveryStave, bool ignoreMarksAndTextAppearingInEveryVoiceOfThisStave)
		{
			// Works on a copy so that the RemoveAll filters below leave the bar's own mark list
			// untouched.
			List<Mark> toClear = new List<Mark>(b.MyMarks.Marks);

			if (ignoreMarksAppearingInEveryStave)
			{
				toClear.RemoveAll(a => SymbolAndEnumMethods.ShouldAppearInEveryStave(a.Marktype));
			}
			if (ignoreMarksAndTextAppearingInEveryVoiceOfThisStave)
			{
				toClear.RemoveAll(a => SymbolAndEnumMethods.ShouldAppearInEveryStave_OfThisMusoOnly(a.Marktype));
			}
			
			List<MusObj> marksAndNotes = new List<MusObj>(toClear);
			// Text marks are left out together with per-stave marks when that flag is set; notes
			// are always included.
			if (!ignoreMarksAndTextAppearingInEveryVoiceOfThisStave)
			{
				marksAndNotes.AddRange(b.MyMarks.TextMarks);
			}
			marksAndNotes.AddRange(b.MyNotes);

			if (deleteSiblingsToo)
			{
				// Replaces the list with the siblings of every item's visual rep, mapped back to
				// their music objects.
				marksAndNotes = NoteModifyingPanel.GetSiblings(marksAndNotes.Select(a => a.VR)).Select(a => a.MusicRepresentation as MusObj).ToList();
			}

			// The legality and selectability filters run here, so DeleteItems gets false and does
			// not search for siblings again.
			DeleteItems(marksAndNotes.Where(a => Legal2Delete(a)).Where(a => a.VR.IsSelectable != Selectability.None).ToArray(), false);

			//Last bar clear cleanup
			if (extraCleanupIfLastBar && b.PrevBar == null && b.NextBar == null)
			{
				BarVisualRep[] bvrs = Session.SessionCurrent.LoadedSection.GetAllBarsOfNumber(0).Select(a => a.VR).ToArray();
				// Bar 0 of every voice gets the document's default time signature first, so the
				// EndOfBar used for the barline below already reflects it.
				ChangeTimeSignature(bvrs, new TimeSignature(Session.SessionCurrent.Doc.S.defTimeSig), true);
				ChangeBarline_BeatPicked(Session.SessionCurrent.LoadedSection.DefLastBarlineType, new Tuple<BarVisualRep, float>(bvrs[0], bvrs[0].b.TimeSig.EndOfBar));

				b.VR.ChangeAllTupletsToDefault();
			}
			else if (forceChangeTupletsToDefault)
			{
				b.VR.ChangeAllTupletsToDefault();
			}
		}
		#endregion

		#region delete
		/// <returns>True if NoteType, False if mark indicates items cannot be deleted</returns>
		public static bool Legal2Delete(MusObj m)
		{
			// Returns false for a clef or a KSType 0 key signature in bar 0 before beat 1, for
			// normal and RepStartFwd barlines, and for volta text marks. A clef at beat 0 of bar 0
			// is kept, while the same clef at beat 2 may be deleted. The casts to Mark are
			// evaluated only after m is Mark has passed.
			if ((m is Mark && ((m.ParentBar.BarNumber == 0 && SymbolAndEnumMethods.IsClef((m as Mark).Marktype) && GenMethods.BeatSmallerThan(m.beat, 1))
				|| (m as Mark).Marktype == MarkType.NormalBarline || (m as Mark).Marktype == MarkType.RepStartFwd
				|| ((m as Mark).Marktype == MarkType.KS && m.ParentBar.BarNumber == 0 && GenMethods.BeatSmallerThan(m.beat, 1)
					&& (m as KeySignature).KSType == 0))) || (m is TextMark && (m as TextMark).AdditionalAttribute == TMAttribute.Voltas))
			{
				return false;
			}
			return true;
		}
		public static void DeleteItems(MusObj items2Delete, bool findSiblingsAndCheckLegality)
		{
			DeleteItems(new MusObj[] { items2Delete }, findSiblingsAndCheckLegality);
		}
		public static void DeleteItems(MusObj[] items2Delete, bool findSiblingsAndCheckLegality)
		{
			if (findSiblingsAndCheckLegality)
			{
				// Expands the items to their siblings and then drops the illegal ones; the other
				// overload skips this step.
				items2Delete = NoteModifyingPanel.GetSiblings(items2Delete.Select(a => a.VR)).Select(a => a.MusicRepresentation as MusObj).Where(a => Legal2Delete(a)).ToArray();
			}
			// Returns before any safe action is registered, so no registration is left open.
			if (!items2Delete.Any())
			{
				return;
			}
			Bar[] affectedBars = items2Delete.Select(a => a.ParentBar).Distinct().ToArray();
			// Every distinct parent bar is registered for BarRefreshEvts here and deregistered at
			// the end of the method.
			affectedBars.ForEach(a => Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(a, 0, SafeActionType.BarRefreshEvts));
			// This setting is passed to the clef and key signature removals so that they can keep
			// the sounding pitches.
			bool retainPitches = Session.SessionCurrent.Doc.S.retainPitches_AlsoMoveRests;

			//Chords
			MusObj[] notes2Delete = items2Delete.Where(a => a is MusObj_NoteType).ToArray();
			if (notes2Delete.Any())
			{
				// One note goes through RemoveNoteheadAndControl_Safe; several notes are grouped
				// by their bar container and removed with one MassDelete call per bar.
				if (notes2Delete.Length == 1)
				{
					notes2Delete[0].VR.ParentContainer.RemoveNoteheadAndControl_Safe(notes2Delete[0].VR as VR_Notehead);
				}
				else
				{
					foreach (IGrouping<BarVisualRep, MusObj> group in notes2Delete.GroupBy(a => a.VR.ParentContainer).ToArray())
					{
						group.Key.MassDelete(group.Select(a => a.VR as VR_Notehead).ToArray());
					}
				}
			}

			//Mark
			MusObj[] marks2Delete = items2Delete.Where(a => a is MusObj_MarkType).ToArray();
			// Collects the bar numbers of deleted voltas so that the voltas are refreshed once
			// after the loop.
			List<int> deletedBarsWithVolta = new List<int>();
			for (int i = 0; i < marks2Delete.Length; i++)
			{
				MusObj m = marks2Delete[i];
				// An earlier removal in this loop, such as breaking a hairpin group, can dispose a
				// mark further on in the array.
				if (m.IsDisposed)
				{
					continue;
				}
				BarVisualRep bvr = marks2Delete[i].VR.ParentContainer;
				// Each mark is removed inside its own safe action on its bar's container, with one
				// undo level.
				bvr.StartSafeAction(UndoLevel.One, SafeActionType.AddMarkEvent);
				if (m is Mark)
				{
					Mark mark = m as Mark;
					if (SymbolAndEnumMethods.IsClef(mark.Marktype))
					{
						m.ParentBar.RemoveClefAndRetainPitches(mark, true, retainPitches);
					}
					else if (mark.Marktype == MarkType.KS)
					{
						m.ParentBar.RemoveKSAndRetainPitches(mark as KeySignature, retainPitches);
					}
					else if (SymbolAndEnumMethods.IsBarline(mark.Marktype) && GenMethods.BeatEquals(mark.beat, mark.ParentBar.TimeSig.EndOfBar))
					{
						//Normal barline
						mark.Marktype = MarkType.NormalBarline;
					}
					else if (mark.IsCresOrDecres()) //hairpin
					{
						MusObj_MarkType.BreakMutuallyDependentGroup_Safe(mark);
						//Note that BreakMutuallyDependentGroup may have deleted the mark to delete... be wary
						mark.ParentBar.RemoveMark(mark, true);
					}
					else
					{
						if (SymbolAndEnumMethods.MarkTypesAreRelated(mark.Marktype, MarkType.RepEndFwd))
						{
							//Volta
							deletedBarsWithVolta.Add(mark.ParentBar.BarNumber);
						}
						m.ParentBar.RemoveMark(mark, true);
					}
				}
				else
				{
					// Items that are not Mark are treated as text marks.
					m.ParentBar.RemoveTextMark(m as TextMark, true);
				}
				bvr.EndSafeAction();
			}
			if (deletedBarsWithVolta.Any())
			{
				Session.SessionCurrent.LoadedSection.RefreshVoltas_VoltaDeleted(deletedBarsWithVolta);
			}

			affectedBars.ForEach(a => Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(a));
		}
		#endregion

		#region paste
		public void Paste()
		{
			if (!Session.SessionCurrent.CopyHelper_Global.Clipboard.Any())
			{
				return;
			}
			// A copied modification is pasted directly only when it is a single mark placeholder
			// that AddMark handles; if AddMark returns false, the code falls through to the normal
			// beat-picked paste.
			if (Session.SessionCurrent.CopyHelper_Global.Clipboard[0].Type == CopyRule.CopyModifications)
			{
				if (Session.SessionCurrent.CopyHelper_Global.Clipboard.Count > 1)
				{
					return;
				}
				if (!(Session.SessionCurrent.CopyHelper_Global.Clipboard[0].Item is MusObjPlaceHolder_Mark))
				{
					return;
				}
				if(Paste_UseSpecial())
				{
					return;
				}
			}

			beatPickerModeToDo_onbeatPicked_UndoLevel = 0;
			beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.NoActivityIndependent;

			beatPickerModeToDo_onbeatPicked = (timing) => {
				Paste_BeatPicked(timing.Item1.b, timing.Item2);
			};
			BeatPickerMode_SetOnModeEndedToClearToolTip();

			float[] allowedBeats = null;
			// allowedBeats is captured by the lambda and serves as the cache between calls.
			beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
			{
				if(old != newBc)
				{
					allowedBeats = Paste_GetLegalBeats(newBc);
				}
				return allowedBeats;
			};
			SetToolTip("Select a location to paste\nEsc to cancel");
			// The picked bar and beat reach Paste_BeatPicked through the callback set above.
			StartBeatPickerMode(BeatPickerMode.Beats_On, false);
		}
		/// <summary>
		/// Logic for paste with the "use special" check
		/// </summary>
		/// <returns>True if use special used</returns>
		bool Paste_UseSpecial()
		{
			MusObjPlaceHolder_Mark template = Session.SessionCurrent.CopyHelper_Global.Clipboard[0].Item as MusObjPlaceHolder_Mark;
			MarkType markType = template.Marktype;
			KeySigType kst = template.ksType;
			// The template's MIDI data and key signature type are forwarded, so the pasted mark
			// keeps them.
			return AddMark(markType, new NullableOrDefault<int>(template.MidiData), kst);
		}

		/// <summary>
		/// No 'use special' stuff for the AddMark method
		/// </summary>
		/// <returns>True if useSpecial was valid</returns>
		public bool AddMark(MarkType mt, NullableOrDefault<int> midiExtras, KeySigType? kst = null)
		{
			// The branches are tested in order, so a type accepted for a standalone mark never
			// reaches the clef or barline branches. False is returned only when no branch matches.
			if (MarkIsLegalForAddStandaloneMark(mt))
			{
				AddStandAloneMark(mt, midiExtras);
			}
			else if (SymbolAndEnumMethods.IsClef(mt))
			{
				AddClef(mt);
			}
			else if (mt == MarkType.KS)
			{
				if(!kst.HasValue)
				{
					AddKS();
				}
				else
				{
					AddKS(kst.Value);
				}
			}
			else if (SymbolAndEnumMethods.MarkTypesAreRelated(mt, MarkType.RepEndFwd))
			{
				AddVolta();
			}
			else if (SymbolAndEnumMethods.IsBarline(mt))
			{
				ChangeBarline(mt);
			}
			else if (mt == MarkType.fermata)
			{
				AddFermata(midiExtras);
			}
			else if (SymbolAndEnumMethods.MarkTypesAreRelated(mt, MarkType._8va))
			{
				AddSlurBracketCresc(mt);
			}
			else
			{
				return false;
			}
			return true;
		}
		public static float[] Paste_GetLegalBeats(BarVisualRep newBc)
		{
			// Concatenates the legal real timings of every tuplet in the bar.
			return newBc.GetTuplets(false).SelectMany(a => a.GetLegalTimings_Real(false)).ToArray();
		}
		void Paste_BeatPicked(Bar b, float timing)
		{
			// The picker mode is ended before the clipboard is pasted at the chosen bar and
			// timing.
			CancelBeatPickerMode();
			Session.SessionCurrent.CopyHelper_Global.Paste(b, timing);
		}
		#endregion

		#region misc
		public static OptionsWindow LaunchSettingsWindow()
		{
			OptionsWindow ow = new OptionsWindow();
			// Show returns before the dialog closes; the settings are applied in the callback only
			// when DialogResult is true.
			ChildWindowHelper.Show(ow, () =>
			{
				if (ow.DialogResult == true)
				{
					Automation.ChangeSettings(ow.options, ow.options_Control);
				}
			});
			return ow;
		}
		public static BarNumberingWindow ChangeBarNumbering()
		{
			BarNumberingWindow bnw = new BarNumberingWindow(Session.SessionCurrent.LoadedSection);
			ChildWindowHelper.Show(bnw, () =>
			{
				ChangeBarNumbering_Step2(bnw);
			});
			return bnw;
		}
		static void ChangeBarNumbering_Step2(BarNumberingWindow bnw)
		{
			Section sect = Session.SessionCurrent.LoadedSection;
			if (bnw.DialogResult == true)
			{
				// The refresh runs only if the bar numbering checkbox or any of the three
				// numbering values differs from the section's current setting.
				if (sect.NumberBars != (bool)bnw.cb_NumberBars.IsChecked || bnw.firstNumberToWrite != sect.Numbering_StartCountingFrom
					|| bnw.every != sect.Numbering_Every || bnw.startFromBar != sect.Numbering_StartLabellingInBar)
				{
					Session.SessionCurrent.IO.BusyIndicator1.DoWork(() =>
					{
						sect.RefreshBarNumbers(bnw.cb_NumberBars.IsChecked == true, bnw.startFromBar, bnw.firstNumberToWrite, bnw.every);
					}, null, false, bnw);
				}
			}
		}
		/// <summary>
		/// For less ambiguity about this method calling an action that sets the busy indicator. To use the long-running methods, just call them directly.
		/// </summary>
		void PerformLongRunningTask_ASync(string busyTextOrNull4Def, ChildWindow openCWOrNull, Action task)
		{
			// Sends a SetBusyIndicator request up the element tree with the busy text, the task,
			// false and the open child window, leaving an ancestor to run the task.
			RoutedEventArgsCustom<FrameworkElement, ActionRequest> e =
				new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(this, new ActionRequest(ActionRequestType.SetBusyIndicator,
				new Tuple<string, Action, bool, ChildWindow>(busyTextOrNull4Def, task, false, openCWOrNull)));
			CustomRoutedEventBubblerHelper.BubbleEvent(this, e);
		}
		public Window_GoToBar GoToBar()
		{
			Window_GoToBar gtb = new Window_GoToBar();
			ChildWindowHelper.Show(gtb, () => { ScrollToBar(gtb); });
			return gtb;
		}
		public void ScrollToBar(Window_GoToBar gtb)
		{
			try
			{
				if (gtb.DialogResult == true)
				{
					// The combo box's selected index is used directly as the bar number.
					int barNumber = gtb.cb_barNumbers.SelectedIndex;
					ScrollToBar(barNumber, true);
				}
			}
			catch (Exception ex)
			{
				// Any failure while scrolling is reported through the layout warning and, when a
				// logger is set, logged as non-fatal.
				EmergencyNotifyOfLayoutIssue();
				errorLogger?.LogError_NonFatal_Async(ex);
			}
		}
		#endregion
	}
}
