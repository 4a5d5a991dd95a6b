/*
 * Runs two interactive picking modes on the main panel: one picks a beat position inside a bar,
 * the other picks one bar or a range of bars. Starting a mode sets the global program mode,
 * subscribes mouse-move and left-button-up handlers, and targets the first legal realised bar;
 * hovering moves the target and clicking runs the caller's callback fields inside a registered
 * safe action with the configured undo level. Cancelling unsubscribes the handlers, runs the
 * mode-ended callback, resets every callback, undo-level and action-type field, and removes the
 * highlights. Both modes share the current-target field, the legality predicate, a re-entrancy
 * flag for cancellation and a fired-since-start flag that allows only one click unless multiple
 * picks are enabled. Testing entry points simulate a hover and a click without a mouse.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using System.Windows.Media.Media3D;
using ST.ControlLibrary;
using PdfSharp.Pdf;
using PdfSharp.Xps;

namespace DRWPF.ControlLibrary
{
	public partial class MainControl : System.Windows.Controls.Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent,ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
	{
		/// <summary>
		/// This function is used to first enter "beat select mode".
		/// 
		/// Returns a Bool indicating success.
		/// </summary>
		private bool StartBeatPickerMode(BeatPickerMode bpm, bool multipleClicksAreAllowed, string noLegalPositionMessageOverride_Title = null, string noLegalPositionMessageOverride_Content = null)
		{
			// The guide-line push is paired with the rollback in CancelBeatPickerMode, so every
			// start, including a failed one, must reach that cancel.
			BarVisualRep.GuidePicking_Line_Push(false);
			// The hover and click handlers ignore events unless the program mode is Selecting, so
			// it is set before any target is linked.
			ModeManager.SetMode(ProgMode.Selecting, null);
			BarControl firstLegalBar;
			try
			{
				// Null means there are no voice controls or no realised bar that passes the
				// legality predicate.
				firstLegalBar = BeatOrBarPickerMode_GetFirstLegalBar();
				if (firstLegalBar != null)
				{
					//Sometimes null
					if (firstLegalBar.b == null || firstLegalBar.b.IsDisposed || firstLegalBar.b.b == null || firstLegalBar.b.b.IsDisposed)
					{
						// A bar control whose bar representation, or that representation's own
						// inner object, is null or disposed counts as having no legal bar. The
						// message names only the first link that failed, checked in this order.
						string msg = "KNOWN ISSUE #190880";
						if (firstLegalBar.b == null)
						{
							msg += "bc_bNull ";
						}
						else if (firstLegalBar.b.IsDisposed)
						{
							msg += "bc.b.IsDisposed ";
						}
						else if (firstLegalBar.b.b == null)
						{
							msg += "bc.b.bNull ";
						}
						else if (firstLegalBar.b.b.IsDisposed) //(why is it possible at some point that bc.b.b can appear disposed even if not?)
						{
							msg += "bc.b.b.IsDisposed ";
						}
						EmergencyNotifyOfLayoutIssue();
						errorLogger?.LogError_NonFatal_Async(null, true, msg);
						firstLegalBar = null;
					}
				}
			}
			catch (Exception ex)
			{
				EmergencyNotifyOfLayoutIssue();
				errorLogger?.LogError_NonFatal_Async(ex, true);
				firstLegalBar = null;
			}
			// Any callback that is not set gets NotUndoable. The beat-changed path reads the undo
			// level with .Value, which needs a value. A callback that is set keeps the level the
			// caller assigned.
			if (beatPickerModeToDo_onBeatChanged == null)
			{
				this.beatPickerModeToDo_onBeatChanged_UndoLevel = UndoLevel.NotUndoable;
			}
			if (this.beatPickerModeToDo_onbeatPicked == null)
			{
				this.beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.NotUndoable;
			}
			if (this.beatPickerModeToDo_onModeEnded == null)
			{
				this.beatPickerModeToDo_onModeEnded_UndoLevel = UndoLevel.NotUndoable;
			}
			// The mode must be non-Off before the failure branch below. Otherwise
			// CancelBeatPickerMode would return at once and leave the handlers subscribed and the
			// guide line pushed.
			this._beatPickerModeCurrent = bpm;
			this.beatOrBarPicker_MultiplePicksAllowed = multipleClicksAreAllowed;
			this.beatOrBarPicker_hasFiredSinceStart = false;
			this.MouseMove += MainControl_MouseMoveDuringBeatPickerMode;
			this.MouseLeftButtonUp += MainControl_MouseLeftButtonUpDuringBeatPickerMode;
			// With no legal bar the user is shown a window: message window 12 by default, or a
			// message window when override content is given. The title override is used only
			// together with content. The mode is then cancelled and false is returned.
			if (firstLegalBar == null)
			{
				ChildWindow errWin;
				if (noLegalPositionMessageOverride_Content == null)
				{
					errWin = new ConfirmationWindow(12);
				}
				else
				{
					errWin = new MessageWindow(noLegalPositionMessageOverride_Title, noLegalPositionMessageOverride_Content);
				}
				ChildWindowHelper.Show(errWin, "StartBarPickerMode");
				CancelBeatPickerMode();
				return false;
			}
			// Links the first legal bar's panel as the hover target. The panel's own start result
			// decides success, and OnSpecialModeStarted runs only when it is true.
			bool b = BeatPickerMode_SetXLinked(null, firstLegalBar.LayoutRoot as UIElement);
			if (b)
			{
				OnSpecialModeStarted();
			}
			return b;
		}
		/// <summary>
		/// Without a legality predicate, returns the first realised bar of the first voice. With
		/// one, scans the voices in order and returns the first realised bar whose representation
		/// passes. An empty or null voice list, or any exception, yields null.
		/// </summary>
		private BarControl BeatOrBarPickerMode_GetFirstLegalBar()
		{
			try
			{
				if (this.VoiceControls == null || VoiceControls.Count == 0)
				{
					// Requests a new measure pass and reports no bar.
					this.InvalidateMeasure();
					return null;
				}
				if (BeatOrBarPickerMode_barIsLegal == null)
				{
					return VoiceControls[0].RealisedBarControls.FirstOrDefault();
				}
				else
				{
					BarControl firstLegalBar = null;
					foreach (var vpv in VoiceControls)
					{
						firstLegalBar = vpv.RealisedBarControls.FirstOrDefault(curB => BeatOrBarPickerMode_barIsLegal(curB.b));
						if (firstLegalBar != null)
						{
							break;
						}
					}
					return firstLegalBar;
				}
			}
			catch (Exception ex)
			{
				errorLogger?.LogError_NonFatal(ex, false, true, "This crash indicates that BUG #169731 is not understood!");
				return null;
			}
		}
		/// <summary>
		/// The suppress flag makes a nested call, such as one from a callback run below, return at
		/// once. A call when the mode is already Off does nothing.
		/// </summary>
		public void CancelBeatPickerMode()
		{
			if (this.suppress_CancelBeatOrBarPickerMode)
			{
				return;
			}
			if (_beatPickerModeCurrent == BeatPickerMode.Off)
			{
				return;
			}
			this.suppress_CancelBeatOrBarPickerMode = true;
			if (!this.beatPickerModeToDo_onModeEnded_UndoLevel.HasValue)
			{
				beatPickerModeToDo_onModeEnded_UndoLevel = UndoLevel.NotUndoable;
			}
			// The mode-ended callback runs inside this safe action, with its undo level and action
			// type. It is deregistered near the end of this method.
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, this.beatPickerModeToDo_onModeEnded_UndoLevel.Value, beatPickerModeToDo_onModeEnded_SAT);
			MouseMove -= MainControl_MouseMoveDuringBeatPickerMode;
			MouseLeftButtonUp -= MainControl_MouseLeftButtonUpDuringBeatPickerMode;
			_beatPickerModeCurrent = BeatPickerMode.Off;
			ModeManager.SetMode(ProgMode.Normal, null);
			// Records whether a target existed when cancelling. It chooses the callback's argument
			// and decides whether OnSpecialModeEnded fires.
			bool pwAndSnHvalue = beatorBarPickerMode_currOver != null;
			if (pwAndSnHvalue && beatorBarPickerMode_currOver.control != null && beatorBarPickerMode_currOver.control.LayoutRoot != null)
			{
				// Panel-level picking on the hovered bar ends before the callback sees that bar.
				beatorBarPickerMode_currOver.control.LayoutRoot.EndBeatPickerMode();
			}
			if (this.beatPickerModeToDo_onModeEnded != null)
			{
				if (pwAndSnHvalue)
				{
					beatPickerModeToDo_onModeEnded(beatorBarPickerMode_currOver);
				}
				else
				{
					beatPickerModeToDo_onModeEnded(null);
				}
				beatPickerModeToDo_onModeEnded = null;
			}
			// Restores the defaults for the next start. The beat-changed action type resets to
			// SingularActionOrFinalInSeries, while the other action types reset to Normal.
			this.beatPickerModeToDo_onbeatPicked = null;
			this.beatPickerModeToDo_onModeEnded = null;
			this.beatPickerModeToDo_onBeatChanged = null;
			this.BeatOrBarPickerMode_barIsLegal = null;
			beatPickerModeToDo_onbeatPicked_UndoLevel = null;
			beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.Normal;
			beatPickerModeToDo_onModeEnded_UndoLevel = null;
			beatPickerModeToDo_onModeEnded_SAT = SafeActionType.Normal;
			beatPickerModeToDo_onBeatChanged_UndoLevel = null;
			beatPickerModeToDo_onBeatChanged_SAT = SafeActionType.SingularActionOrFinalInSeries;
			// A null element detaches the current target panel without linking a new one.
			BeatPickerMode_SetXLinked(null, null);
			this.beatPicker_ItemClosestToCursor = null;
			// NaN marks that no beat has been drawn to yet.
			this.beatPicker_lastBeatDrawnTo = float.NaN;
			this.beatPickerMode_GetBeatsToRestrictTo = null;
			this.beatOrBarPicker_MultiplePicksAllowed = false;
			if (pwAndSnHvalue)
			{
				OnSpecialModeEnded();
			}
			// Undoes the guide-line push made in StartBeatPickerMode.
			BarVisualRep.GuidePicking_Line_Rollback();
			DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
			this.suppress_CancelBeatOrBarPickerMode = false;
		}
		private void BeatOrBarPickerMode_OnVirtualisation()
		{
			// Runs when a bar's control has been removed by virtualisation. The target is moved to
			// the first legal bar, in beat mode when bar mode is Off and in bar mode otherwise. A
			// null first bar clears the target.
			if (beatorBarPickerMode_currOver != null && beatorBarPickerMode_currOver.control == null)
			{
				//The old bar has been taken out of the visual tree.
				BarControl firstLegal = this.BeatOrBarPickerMode_GetFirstLegalBar();
				switch (this._barPickerMode)
				{
					case BarPickerMode.Off:
						this.BeatPickerMode_SetXLinked(null, firstLegal?.LayoutRoot);
						break;
					default:
						this.BarPickerMode_SetCurrOver(firstLegal?.b);
						break;
				}
			}
		}
		private void MainControl_MouseMoveDuringBeatPickerMode(object sender, MouseEventArgs e)
		{
			// Does nothing after a failed or cancelled start, because the target is null then.
			if (ModeManager.Mode != ProgMode.Selecting || beatorBarPickerMode_currOver == null)
			{
				return;
			}
			XLinkedPanel uiFrag = ControlHelperMethods.GetObjectsUnderCursor(e).OfType<XLinkedPanel>().FirstOrDefault();
			if (uiFrag != null)
			{
				// The object casts compare references directly. The target switches only when the
				// panel under the cursor differs from the current target's panel and its bar
				// passes the legality predicate.
				if ((object)beatorBarPickerMode_currOver.control == null || (object)uiFrag != (object)beatorBarPickerMode_currOver.control.LayoutRoot)
				{
					//That is, the BarControl represents a new BarVisualRep,
					if (BeatOrBarPickerMode_barIsLegal == null || BeatOrBarPickerMode_barIsLegal(uiFrag.GetFirstParentOfType<BarControl>(true).b))
					{
						BeatPickerMode_SetXLinked(e, uiFrag);
					}
				}
			}
		}
		private void MainControl_MouseLeftButtonUpDuringBeatPickerMode (object ignored, MouseButtonEventArgs e)
		{
			// NaN tells the inner method to read the beat from the target panel rather than use an
			// explicit value.
			this.MainControl_MouseLeftButtonUpDuringBeatPickerMode_Inner(float.NaN);
			if (e != null)
			{
				// The click is marked handled so it is not processed further once it has been used
				// for picking.
				e.Handled = true;
			}
		}
		private void MainControl_MouseLeftButtonUpDuringBeatPickerMode_Inner(float overrideBeat)
		{
			// Clicks outside Selecting, or when beat mode is Off, are ignored before the click
			// gate, so they do not count as a fired pick.
			if (ModeManager.Mode != ProgMode.Selecting || _beatPickerModeCurrent == BeatPickerMode.Off)
			{
				return;
			}
			if (!BarOrBeatPickerMode_Click_CheckOkToContinue())
			{
				return;
			}
			// float.Equals treats NaN as equal to NaN, unlike ==. A NaN override therefore takes
			// the panel's beat, and any other value is passed straight through.
			if (beatorBarPickerMode_currOver != null)
			{
				//A null beatorBarPickerMode_currOver should indicate that a CancelBeatPickerMode has been called and that
				//MainControl_MouseLeftButtonUpDuringBeatPickerMode will be called by ModeOmanager.ProgModeChanged.
				//(Try clicking the button to go into beatpicker mode twice without resetting mode between the two)
				if (overrideBeat.Equals(float.NaN))
				{
					BeatPickerMode_BeatPicked();
				}
				else
				{
					BeatPickerMode_BeatPicked_Inner(overrideBeat);
				}
			}
		}
		/// <summary>
		/// The first click after a start always passes. Later clicks pass only when multiple picks
		/// are allowed. The fired flag is set in every case, so with single picks the first click
		/// returns true and the second returns false.
		/// </summary>
		private bool BarOrBeatPickerMode_Click_CheckOkToContinue()
		{
			bool returnValue;
			if (this.beatOrBarPicker_hasFiredSinceStart && !this.beatOrBarPicker_MultiplePicksAllowed)
			{
				returnValue = false;
			}
			else
			{
				returnValue = true;
			}
			this.beatOrBarPicker_hasFiredSinceStart = true;
			return returnValue;
		}
		/// <summary>
		/// Ends panel picking on the old target; the target field is cleared only when the old
		/// target still has a control. The old representation is kept for the restriction callback.
		/// Returns the new panel's start result, or true when only unlinking.
		/// </summary>
		private bool BeatPickerMode_SetXLinked(MouseEventArgs e, UIElement x)
		{
			BarVisualRep oldCurrOver;
			if (beatorBarPickerMode_currOver != null)
			{
				oldCurrOver = beatorBarPickerMode_currOver;
				if (beatorBarPickerMode_currOver.control != null)
				{
					beatorBarPickerMode_currOver.control.LayoutRoot.EndBeatPickerMode();
					this.beatorBarPickerMode_currOver = null;
				}
			}
			else
			{
				oldCurrOver = null;
			}
			if (x != null)
			{
				XLinkedPanel xlp = x as XLinkedPanel;
				// The element must be an XLinkedPanel inside a BarControl. The target becomes that
				// bar control's representation.
				this.beatorBarPickerMode_currOver = xlp.GetFirstParentOfType<BarControl>(true).b;
				xlp.BeatPicker_BeatChanged += beatPickerMode_currOver_BeatPicker_BeatChanged;
				IEnumerable<float> restrictTo = null;
				if (this.beatPickerMode_GetBeatsToRestrictTo != null)
				{
					// The restriction callback gets the previous and the new target and returns
					// the beats the panel may offer. Null leaves the beats unrestricted.
					restrictTo = beatPickerMode_GetBeatsToRestrictTo(oldCurrOver, this.beatorBarPickerMode_currOver);
				}
				return xlp.StartBeatPickerMode(this.BeatPickerModeCurrent, e, restrictTo);
			}
			return true;
		}
		private void beatPickerMode_currOver_BeatPicker_BeatChanged(object sender, EventArgs_Generic<float> e)
		{
			// The safe action is registered even when no callback is set, and it requires the
			// beat-changed undo level to have a value.
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, this.beatPickerModeToDo_onBeatChanged_UndoLevel.Value, this.beatPickerModeToDo_onBeatChanged_SAT);
			if (this.beatPickerModeToDo_onBeatChanged != null)
			{
				this.beatPickerModeToDo_onBeatChanged(e);
			}
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
		}
		private void BeatPickerMode_BeatPicked()
		{
			// Needs a current target with a live control. The picked beat is the panel's
			// beat-after value.
			BeatPickerMode_BeatPicked_Inner(this.beatorBarPickerMode_currOver.control.LayoutRoot.beatPicker_BeatAfter);
		}
		private void BeatPickerMode_BeatPicked_Inner(float beatPickedOverride)
		{
			// A safe action wraps the pick only when an undo level was supplied. Otherwise the
			// callback runs without one.
			bool startSafeAction = this.beatPickerModeToDo_onbeatPicked_UndoLevel.HasValue;
			if (startSafeAction)
			{
				DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, this.beatPickerModeToDo_onbeatPicked_UndoLevel.Value, this.beatPickerModeToDo_onbeatPicked_SAT);
			}
			OnSpecialMode_Pos_Picked();
			if (this.beatPickerModeToDo_onbeatPicked != null)
			{
				// The callback receives the current target and the picked beat as a pair.
				this.beatPickerModeToDo_onbeatPicked(new Tuple<BarVisualRep,float>(this.beatorBarPickerMode_currOver, beatPickedOverride));
			}
			if (startSafeAction) { DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this); }
		}
		private void BeatPickerMode_SetOnModeEndedToClearToolTip()
		{
			// Makes the end of beat mode clear the tooltip as a non-undoable, auto-undo helper
			// action.
			this.beatPickerModeToDo_onModeEnded_UndoLevel = UndoLevel.NotUndoable;
			this.beatPickerModeToDo_onModeEnded_SAT = SafeActionType.Helper_AutoUndo;
			this.beatPickerModeToDo_onModeEnded = bvr => this.SetToolTip(null);
		}
		private void BarPickerMode_SetOnModeEndedToClearToolTip()
		{
			// Makes the end of bar mode clear the tooltip as a non-undoable, auto-undo helper
			// action.
			this.barPickerModeToDo_onModeEnded_UndoLevel = UndoLevel.NotUndoable;
			this.barPickerModeToDo_onModeEnded_SAT = SafeActionType.Helper_AutoUndo;
			this.barPickerModeToDo_onModeEnded = selectedBar => this.SetToolTip(null);
		}
		public void Testing_BeatPicker_FakeClick(BarVisualRep bvr, float beat)
		{
			// Detaches any panel, then sets the representation directly, so the explicit beat
			// below is used without reading a panel. The click still passes the mode check and the
			// click gate.
			BeatPickerMode_SetXLinked(null, null);
			this.beatorBarPickerMode_currOver = bvr;
			this.beatPickerMode_currOver_BeatPicker_BeatChanged(null, new EventArgs_Generic<float>(beat));
			MainControl_MouseLeftButtonUpDuringBeatPickerMode_Inner(beat);
		}
		public void Testing_BarPicker_FakeClick(BarVisualRep bvr)
		{
			// Null event arguments skip the Handled assignment. The mode check and the click gate
			// still apply.
			BarPickerMode_SetCurrOver(bvr);
			MainControl_MouseLeftButtonUpDuringBarPickerMode(null, null);
		}
		private bool StartBarPickerMode(BarPickerMode newMode, bool multipleClicksAllowed, UndoLevel ul_for_bar_picker_mode_ended)
		{
			// Stored before anything else so cancellation has an undo level for the mode-ended
			// callback.
			this.barPickerModeToDo_onModeEnded_UndoLevel = ul_for_bar_picker_mode_ended;
			//Default bar picking behaviour includes deselecting any bars currently selected.
			CustomRoutedEventBubblerHelper.BubbleEvent(this, new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(null, new ActionRequest(ActionRequestType.DeselectAll))); //This line needs to execute before the next one
			ModeManager.SetMode(ProgMode.BarSelecting, null);
			BarControl firstLegalBar = this.BeatOrBarPickerMode_GetFirstLegalBar();
			// _barPickerMode is still Off here, so CancelBarPickerMode returns at once. That is
			// why the program mode is reset to Normal explicitly.
			if (firstLegalBar == null)
			{
				ChildWindowHelper.Show(new ConfirmationWindow(12), "StartBarPickerMode");
				CancelBarPickerMode();
				ModeManager.SetMode(ProgMode.Normal, null);
				return false;
			}
			this._barPickerMode = newMode;
			this.beatOrBarPicker_hasFiredSinceStart = false;
			this.beatOrBarPicker_MultiplePicksAllowed = multipleClicksAllowed;
			this.MouseMove += MainControl_MouseMoveDuringBarPickerMode;
			this.MouseLeftButtonUp += MainControl_MouseLeftButtonUpDuringBarPickerMode;
			// Only the highlighted list is set here; the shared single-target field stays
			// unchanged until the first hover.
			this.BarPickerMode_SetCurrOver(firstLegalBar.b);
			this.OnSpecialModeStarted();
			return true;
		}
		public void CancelBarPickerMode()
		{
			if (this.suppress_CancelBeatOrBarPickerMode)
			{
				return;
			}
			if (_barPickerMode == BarPickerMode.Off)
			{
				return;
			}
			this.suppress_CancelBeatOrBarPickerMode = true;
			// A missing level is replaced with NotUndoable and logged, so the .Value read below
			// cannot fail.
			if (!this.barPickerModeToDo_onModeEnded_UndoLevel.HasValue)
			{
				this.barPickerModeToDo_onModeEnded_UndoLevel = UndoLevel.NotUndoable;
				errorLogger?.LogError_NonFatal(null, false, true, "KNOWN ISSUE #196405 PREVENTED; barPickerModeToDo_onModeEnded_UndoLevel was null");
			}
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, this.barPickerModeToDo_onModeEnded_UndoLevel.Value, this.barPickerModeToDo_onModeEnded_SAT);
			this.MouseMove -= MainControl_MouseMoveDuringBarPickerMode;
			this.MouseLeftButtonUp -= MainControl_MouseLeftButtonUpDuringBarPickerMode;
			_barPickerMode = BarPickerMode.Off;
			ModeManager.SetMode(ProgMode.Normal, null);
			if (this.barPickerModeToDo_onModeEnded != null)
			{
				// The callback receives the bars still highlighted, before the list is cleared
				// below.
				this.barPickerModeToDo_onModeEnded(this.barPickerMode_currOver);
				this.barPickerModeToDo_onModeEnded = null;
			}
			this.barPickerModeToDo_onBarPicked_StartSafeAction = true;
			this.barPickerModeToDo_onBarPicked_UndoLevel = null;
			this.barPickerModeToDo_onBarPicked_SAT = SafeActionType.Normal;
			this.barPickerModeToDo_onBarPicked = null;
			this.barPickerModeToDo_onModeEnded_UndoLevel = null;
			this.barPickerModeToDo_onModeEnded_SAT = SafeActionType.Normal;
			this.barPickerModeToDo_onModeEnded = null;
			this.BeatOrBarPickerMode_barIsLegal = null;
			this.barPickerMode_SelectFrom = null;
			this.beatorBarPickerMode_currOver = null;
			this.barPickerModeToDo_additionalSelectionLogic = null;
			this.beatOrBarPicker_MultiplePicksAllowed = false;
			// With a null bar this only removes the highlights and empties the list.
			this.BarPickerMode_SetCurrOver(null);
			OnSpecialModeEnded();
			DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
			this.suppress_CancelBeatOrBarPickerMode = false;
		}
		private void MainControl_MouseMoveDuringBarPickerMode(object sender, MouseEventArgs e)
		{
			if (_barPickerMode == BarPickerMode.Off || ModeManager.Mode != ProgMode.BarSelecting)
			{
				return;
			}
			// Takes the first XLinkedPanel among the objects under the cursor.
			XLinkedPanel uiFrag = ControlHelperMethods.GetObjectsUnderCursor(e).FirstOrDefault(o => o is XLinkedPanel) as XLinkedPanel;
			if (uiFrag != null)
			{
				BarVisualRep bvr = uiFrag.GetFirstParentOfType<BarControl>(true).b;
				// Comparing against the single-target field skips rebuilding the selection while
				// the cursor stays on the same bar.
				if (this.beatorBarPickerMode_currOver != bvr)
				{
					this.BarPickerMode_SetCurrOver(bvr);
					this.beatorBarPickerMode_currOver = bvr;
				}
			}
		}
		private void MainControl_MouseLeftButtonUpDuringBarPickerMode(object sender, MouseButtonEventArgs e)
		{
			if (_barPickerMode == BarPickerMode.Off || ModeManager.Mode != ProgMode.BarSelecting)
			{
				// A click outside bar mode is logged and otherwise ignored.
				this.errorLogger?.LogError_NonFatal_Async(null, true, "Barpicker mode mouse click event fired but mode should have already ended. BPMode is " + this._barPickerMode.ToString() + " ModeManagerMode is " + ModeManager.Mode.ToString());
				return;
			}
			if (!this.BarOrBeatPickerMode_Click_CheckOkToContinue())
			{
				return;
			}
			// A selection that the legality filter left empty produces no pick, although the click
			// still counts against the click gate.
			if (barPickerMode_currOver.Any())
			{
				BarPickerMode_BarPicked();
			}
			if (e != null)
			{
				e.Handled = true;
			}
		}
		private void BarPickerMode_SetCurrOver(BarVisualRep newBc)
		{
			// Removes the old highlights from a copy of the list. Bars without a control get their
			// selected flag cleared, and the others have their voice-level highlight removed. The
			// new selection is then built and highlighted in the same two ways.
			if (barPickerMode_currOver.Any())
			{
				List<BarVisualRep> barsToDeHiglight = new List<BarVisualRep>();
				barsToDeHiglight.AddRange(barPickerMode_currOver);
				foreach (var newToDeHigh in barsToDeHiglight)
				{
					if (newToDeHigh.control == null)
					{
						newToDeHigh.IsSelected = false;
					}
					else
					{
						newToDeHigh.b.parentVoice.VR_Display.Control.RemoveBarHighlight(newToDeHigh.b.BarNumber);
					}
				}
				this.barPickerMode_currOver.Clear();
			}
			if (newBc != null)
			{
				this.BarPickerMode_SetCurrOver_Sub(newBc);
				foreach (var bvr in barPickerMode_currOver)
				{
					if (bvr.control == null)
					{
						bvr.IsSelected = true;
					}
					else
					{
						bvr.b.parentVoice.VR_Display.Control.HighlightBar(bvr.b.BarNumber);
					}
				}
			}
		}
		private void BarPickerMode_SetCurrOver_Sub(BarVisualRep newBc)
		{
			int fromBarNo;
			int toBarNo;
			// Without an anchor, the range is the single hovered bar. With one, it runs from the
			// lower to the higher of the anchor's bar number and the hovered one, so anchor 7 and
			// hover 3 give bars 3 to 7 inclusive.
			if (this.barPickerMode_SelectFrom == null)
			{
				fromBarNo = newBc.b.BarNumber;
				toBarNo = fromBarNo;
			}
			else
			{
				fromBarNo = Math.Min(this.barPickerMode_SelectFrom[0].b.BarNumber, newBc.b.BarNumber);
				toBarNo = Math.Max(this.barPickerMode_SelectFrom[0].b.BarNumber, newBc.b.BarNumber);
			}
			switch (this._barPickerMode)
			{
				case BarPickerMode.AllOfSameNumber:
					if (this.barPickerMode_SelectFrom != null)
					{
						for (int barNo = fromBarNo; barNo <= toBarNo; barNo++)
						{
							// Adds every bar with each number in the range, across the loaded
							// section.
							barPickerMode_currOver.AddRange(Session.SessionCurrent.LoadedSection.GetAllBarsOfNumber(barNo).Select(a => a.VR));
						}
					}
					else
					{
						barPickerMode_currOver.AddRange(Session.SessionCurrent.LoadedSection.GetAllBarsOfNumber(newBc.b.BarNumber).Select(a => a.VR));
					}
					break;
				case BarPickerMode.AllOfSameNumber_SameMusicianOnly:
					if (this.barPickerMode_SelectFrom != null)
					{
						//Need all Voices from Musicians who have selected bars.
						var voices = barPickerMode_SelectFrom.Select(a => a.b.parentVoice.ParentMuso).Distinct().SelectMany(a => a.Music).ToArray();
						for (int i = fromBarNo; i <= toBarNo; i++)
						{
							// The bar number is used directly as the index into each voice's Bars.
							barPickerMode_currOver.AddRange(voices.Select(a => a.Bars[i].VR));
						}
					}
					else
					{
						barPickerMode_currOver.AddRange(newBc.b.parentVoice.ParentMuso.Music.Select(a => a.Bars[newBc.b.BarNumber].VR));
					}
					break;
				case BarPickerMode.Individual:
					if (this.barPickerMode_SelectFrom != null)
					{
						// Individual mode supports no range anchor.
						throw new NotImplementedException();
					}
					barPickerMode_currOver.Add(newBc);
					break;
				default:
					throw new NotImplementedException();
			}
			if (this.BeatOrBarPickerMode_barIsLegal != null)
			{
				// Drops illegal bars after the expansion, so a range can keep only part of its
				// bars or end up empty.
				var legalOnly = barPickerMode_currOver.Where(a => BeatOrBarPickerMode_barIsLegal(a)).ToArray();
				barPickerMode_currOver.Clear();
				barPickerMode_currOver.AddRange(legalOnly);
			}
			if (this.barPickerModeToDo_additionalSelectionLogic != null)
			{
				barPickerModeToDo_additionalSelectionLogic(this.barPickerMode_currOver);
				// The extra selection logic may change the list, so it is sorted by bar number
				// afterwards. Without that logic the list keeps its insertion order.
				barPickerMode_currOver.Sort((a, c) => a.b.BarNumber.CompareTo(c.b.BarNumber));
			}
		}
		private void BarPickerMode_BarPicked()
		{
			bool startSafeAction;
			if (this.barPickerModeToDo_onBarPicked_StartSafeAction)
			{
				// When a safe action is required but no undo level is set, the pick is logged and
				// abandoned. Neither OnSpecialMode_Pos_Picked nor the callback runs then.
				if (!this.barPickerModeToDo_onBarPicked_UndoLevel.HasValue)
				{
					this.errorLogger?.LogError_NonFatal_Async(null, true, "KNOWN BUG #177726 - Additional check was required");
					return;
				}
				DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, this.barPickerModeToDo_onBarPicked_UndoLevel.Value, this.barPickerModeToDo_onBarPicked_SAT);
				startSafeAction = true;
			}
			else
			{
				startSafeAction = false;
			}
			OnSpecialMode_Pos_Picked();
			if (this.barPickerModeToDo_onBarPicked != null)
			{
				this.barPickerModeToDo_onBarPicked(this.barPickerMode_currOver);
			}
			if (startSafeAction)
			{
				DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
			}
		}
		public void StartBarPickerMode_Range(int[] legalBars, List<Pair_Range_int> minLegalFragments, string msg_firstPick, string msg_secondPick, Action<List<BarVisualRep>> callback, UndoLevel ul, SafeActionType sat)
		{
			// Range picking with the mode fixed to AllOfSameNumber.
			StartBarPickerMode_Range(legalBars, minLegalFragments, msg_firstPick, msg_secondPick, callback, ul, BarPickerMode.AllOfSameNumber, sat);
		}
	}
}
