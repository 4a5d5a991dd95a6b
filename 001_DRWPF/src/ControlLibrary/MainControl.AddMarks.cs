/*
 * Drives the editor's interactive flows for placing slurs, brackets and ranging marks, text marks,
 * barlines, time signatures and key signatures, and reacts to program mode changes. Each flow
 * stores its callbacks, undo level and safe-action type in the shared beat-picker fields, sets a
 * tooltip, and only then starts the picker mode. A pick runs the stored callback, which applies
 * the change through the Automation or Session helpers and usually ends the picker mode. Ranging
 * marks need two picks: the first pick swaps in a second callback and a narrower set of legal bars
 * and beats. The special-mode helpers raise the position-picked-or-cancelled event at most once
 * per special mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.VisualBasic;
using DRWPF.SydeRio;
using ST.ControlLibrary;
using System.Collections.Concurrent;

namespace DRWPF.ControlLibrary
{
    public partial class MainControl : Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
    {
        /// <summary>
        /// Runs after the first beat of a two-beat mark is picked: it ends that pick and restarts
        /// the picker for the second beat, limited to spots legal after the first one.
        /// </summary>
        private void AddSlurBracketCresc_BeatPicked_Step1(MarkType mt, Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]> allLegalClickingSpots, Tuple<BarVisualRep, float> bcAndTimingPicked)
        {
            // The first pick's mode is ended before the shared picker fields are reassigned, so
            // the second pick starts from a fresh mode.
            this.CancelBeatPickerMode();
            this.beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.Zero;
            this.beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.Automation_ToMusician_AddedSlurred;
            string tooltip;
            // Trill (a crescendo), mordent and decrescendo are routed through the crescendo step.
            if (mt == MarkType.Trill || mt == MarkType.Mordent || mt == MarkType.Decrescendo)
            {
                this.beatPickerModeToDo_onbeatPicked = (timing) =>
                {
                    this.AddCrescendo_BeatPicked_Step2(mt, bcAndTimingPicked, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2));
                };
                tooltip = "Select the second beat of the mark";
            }
            else if (mt == MarkType.SlurBracket)
            {
                this.beatPickerModeToDo_onbeatPicked = (timing) =>
                {
                    this.AddSlurBracket_BeatPicked_Step2(mt, bcAndTimingPicked, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2));
                };
                tooltip = "Select the second beat of the mark";
            }
            else
            {
                // Other mark types get an empty callback, so picking a second beat changes nothing
                // for them.
                this.beatPickerModeToDo_onbeatPicked = timing =>
                {
                    ;
                };
                tooltip = "Select the second beat of the mark";
            }
            Bar choice_b = bcAndTimingPicked.Item1.b;
            float choice_timing = bcAndTimingPicked.Item2;

            // For allowed from this point
            KeyValuePair<Bar, float>[] allowed = AddSlurBracketCresc_RestrictBarAndBeat_FirstBarPicked(allLegalClickingSpots, choice_b, choice_timing);

            // Choose time
            float[] allowedBeats = null;
            // allowedBeats is captured by the closure and is recomputed only when the hovered bar
            // number or its musician differs from the previous one; moving within one bar reuses
            // the cached array.
            this.beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                if (old == null || old.b.BarNumber != newBc.b.BarNumber || old.b.parentVoice.ParentMuso != newBc.b.parentVoice.ParentMuso)
                {
                    // Filters by the Bar instance, so only beats of the exact hovered bar are
                    // offered, not those of same-numbered bars in other voices.
                    allowedBeats = allowed.Where(a => a.Key == newBc.b).Select(a => a.Value).ToArray();
                }
                return allowedBeats;
            };
            // Choose Bar
            Bar[] allowedBars = allowed.Select(a => a.Key).Distinct().ToArray();
            // A bar is pickable only if at least one allowed spot lies in it.
            this.BeatOrBarPickerMode_barIsLegal = b => allowedBars.Contains(b.b);

            this.BeatPickerMode_SetOnModeEndedToClearToolTip();
            this.SetToolTip(tooltip);
            this.StartBeatPickerMode(BeatPickerMode.Beats_On, false, null, null);
        }
        /// <summary>
        /// If this function returns no options, the user has managed to picked the end of the first bar.. not supposed to be possible
        /// </summary>
        public static KeyValuePair<Bar, float>[] AddSlurBracketCresc_RestrictBarAndBeat_FirstBarPicked(Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]> allLegalClickingSpots, Bar pickedFirstTime_b, float pickedFirstTime_timing)
        {
            // Picks the first legal-spot array of the musician that holds the picked bar and beat,
            // then drops that exact spot; for example, [(bar3,1),(bar3,2),(bar4,1)] with bar 3
            // beat 2 picked returns [(bar3,1),(bar4,1)]. The indexer throws if the musician has no
            // entry, and First throws if no array holds the spot.
            KeyValuePair<Bar, float>[] s = allLegalClickingSpots[pickedFirstTime_b.parentVoice.ParentMuso]
                .First(a => a.Any(kvp => kvp.Key == pickedFirstTime_b && GenMethods.BeatEquals(kvp.Value, pickedFirstTime_timing))) // Beat must be legal
                .Where(a => a.Key.BarNumber != pickedFirstTime_b.BarNumber || !GenMethods.BeatEquals(a.Value, pickedFirstTime_timing)) // Not this exact spot
                .ToArray();
            return s;
        }
        /// <summary>
        /// Applies a slur or bracket between the two picked spots to every voice that the
        /// Automation helper returns for the first spot's musician, then ends the picker mode.
        /// </summary>
        private void AddSlurBracket_BeatPicked_Step2(MarkType mt, Tuple<BarVisualRep, float> timing_1, Tuple<BarVisualRep, float> timing_2)
        {
            // Order timing one and two correctly.
            if (timing_1.Item1.b.BarNumber > timing_2.Item1.b.BarNumber || (timing_1.Item1.b == timing_2.Item1.b && GenMethods.BeatLargerThan(timing_1.Item2, timing_2.Item2)))
            {
                // Example: first pick bar 5 beat 2, second bar 3 beat 1, so bar 3 becomes the
                // start; within one bar the larger beat is moved to the end.
                Tuple<BarVisualRep, float> temp = timing_1;
                timing_1 = timing_2;
                timing_2 = temp;
            }

            // Convert from bar to voice
            IEnumerable<Voice> voicesForInstances = Automation.AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(timing_1.Item1).Select(a => a.parentVoice);

            int barNoStart = timing_1.Item1.b.BarNumber;
            int barNoEnd = timing_2.Item1.b.BarNumber;
            foreach (Voice v in voicesForInstances)
            {
                // The paired marks and bars returned through the out list are not used here.
                v.GenerateRangingMark(barNoStart, barNoEnd, timing_1.Item2, timing_2.Item2, mt, out List<KeyValuePair<MusObj_MarkType, Bar>> paired_newBar);
            }
            this.CancelBeatPickerMode();
        }
        /// <summary>
        /// Starts a single-pick flow; the picked beat gets a text mark of the given type and the
        /// picker mode ends.
        /// </summary>
        public void AddTextMark(TextMarkType mt)
        {
            this.beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.Zero;
            this.beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.Automation_ToMusician_AddedTextMark;
            this.beatPickerModeToDo_onbeatPicked = (timing) =>
            {
                this.AddTextMark_BeatPicked(mt, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2));
            };
            this.BeatPickerMode_SetOnModeEndedToClearToolTip();

            // Only on Beat Suits Text marks
            List<float> allowedBeats = null;
            // Beats legal for the text mark type are recomputed only when the hovered bar number
            // or musician changes, as in the ranging-mark flow.
            this.beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                if (old == null || old.b.BarNumber != newBc.b.BarNumber || old.b.parentVoice.ParentMuso != newBc.b.parentVoice.ParentMuso)
                {
                    allowedBeats = Automation.AddTextMark_RestrictSelectableBeats(newBc, mt);
                }
                return allowedBeats;
            };

            this.SetToolTip("Select a beat to insert text on\nEsc to cancel");
            this.StartBeatPickerMode(BeatPickerMode.Beats_On, false, null, null);
        }
        private void AddTextMark_BeatPicked(TextMarkType mt, Tuple<BarVisualRep, float> bcAndTimingPicked)
        {
            Automation.AddTextMark_AssumesLegal(mt, bcAndTimingPicked.Item1, bcAndTimingPicked.Item2);
            this.CancelBeatPickerMode();
        }
        /// <summary>
        /// Barline picking stays active after each pick because the picked callback never ends the
        /// mode, so several barlines can be changed until the user ends it.
        /// </summary>
        public void ChangeBarline(MarkType mtype)
        {
            // Manage current bar / beat we are laying over. And begin laying
            float[] allowedBeats = null;
            // Unlike the other flows, the cache is refreshed only on a bar-number change, not on a
            // musician change.
            this.beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                if (old == null || old.b.BarNumber != newBc.b.BarNumber)
                {
                    allowedBeats = ChangeBarline_GetBeats(newBc);
                }
                return allowedBeats;
            };
            this.beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.Zero;
            this.beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.Automation_ToMusician_ChangedBarline;
            this.beatPickerModeToDo_onbeatPicked = (barandbeat) =>
            {
                ChangeBarline_BeatPicked(mtype, new Tuple<BarVisualRep, float>(barandbeat.Item1, barandbeat.Item2));
            };
            // Hovering over a new spot runs ChangeBarline_BeatChanged under its own undo level and
            // safe-action type, separate from the ones used for the pick.
            this.beatPickerModeToDo_onBeatChanged_UndoLevel = UndoLevel.Hundred;
            this.beatPickerModeToDo_onBeatChanged_SAT = SafeActionType.BarlineStuffAndSpacing;
            this.beatPickerModeToDo_onBeatChanged = this.ChangeBarline_BeatChanged;
            this.BeatPickerMode_SetOnModeEndedToClearToolTip();

            this.SetToolTip_WithPicture(mtype, "Click to change barlines to new type\nEsc to end");
            this.StartBeatPickerMode(BeatPickerMode.StartAndEndOfBars_BarlinePicking, true, null, null);
        }
        /// <summary>
        /// Bar 0 offers only its end; any other bar offers 0.3 and its end. Because 0.3 is at or
        /// below 1, ChangeBarline_BeatPicked treats it as the left side or moves it to the previous
        /// bar's end.
        /// </summary>
        public static float[] ChangeBarline_GetBeats(BarVisualRep newBc)
        {
            if (newBc.b.BarNumber == 0)
            {
                return new float[] { newBc.b.TimeSig.EndOfBar };
            }
            else
            {
                return new float[] { 0.3f, newBc.b.TimeSig.EndOfBar };
            }

        }
        /// <summary>
        /// Turns a picked barline spot into a bar number and a side, and fits the mark type to the
        /// end of the row before changing the loaded section.
        /// </summary>
        public static void ChangeBarline_BeatPicked(MarkType mtype, Tuple<BarVisualRep, float> barandbeat)
        {
            // Start with barno and timing pure
            ChangeBarline_FindBarAndBeat(barandbeat.Item1.b, barandbeat.Item2, out int barNo, out float timing);

            // Manage Inter
            LeftOrRight whereON;
            MarkType mt = mtype;
            // A beat at or below 1 means the bar's left barline; anything later means its right
            // one.
            if (GenMethods.BeatSmallerThanOrEqual(timing, 1f))
            {
                whereON = LeftOrRight.Left;
                if (mt == MarkType.FinalBarline)
                {
                    // This is supposed to be impossible to happen
                    return;
                }
            }
            else
            {
                whereON = LeftOrRight.Right;
                // No following bar means this is the last bar of the voice, where only some
                // barline types may stand unchanged.
                if (barandbeat.Item1.b.parentVoice.Bars[barNo].NextBar == null)
                {
                    // Everything goes to end of row... Except final barline & repeat barlines
                    if (SymbolAndEnumMethods.BarlineSuituableForRightEndOfRow(mt))
                    {
                        // Do nothing. Is good
                    }
                    else
                    {
                        // DotsLeft becomes a plain Dot here; other unsuitable types are split
                        // against the bar's current right barline, and only the first part is
                        // kept.
                        if (mt == MarkType.DotsLeft)
                        {
                            mt = MarkType.Dot;
                        }
                        else
                        {
                            MarkType mt2;
                            SymbolAndEnumMethods.SplitBarline(mt, barandbeat.Item1.b.GetRightBarline().Marktype, out mt, out mt2);
                        }
                    }
                }
                else
                {
                    // Do nothing. Is good
                }
            }
            // The change goes to the whole loaded section by bar number, not just to the picked
            // voice.
            Session.SessionCurrent.LoadedSection.ChangeBarlineOrCreate(barNo, whereON, mt);
        }
        /// <summary>
        /// Maps a pick near a bar's start onto the end of the previous bar when that bar has a
        /// visual control. Example: bar 4 beat 0.3 with a drawn bar 3 gives bar 3 at bar 3's
        /// end-of-bar beat, and that beat then decides the side in ChangeBarline_BeatPicked. Bar 0
        /// is never moved.
        /// </summary>
        private static void ChangeBarline_FindBarAndBeat(Bar barNoIn, float timingIn, out int barNo, out float timing)
        {
            barNo = barNoIn.BarNumber;
            if (barNo != 0 && GenMethods.BeatSmallerThanOrEqual(timingIn, 1f))
            {
                // If the previous bar has a visual control, the spot is moved to the end of that
                // bar; otherwise it stays on this bar's start.
                if (barNoIn.PrevBar.VR.control != null)
                {
                    // Inter bar... show on previous Bar
                    barNo--;
                    timing = barNoIn.parentVoice.Bars[barNo].TimeSig.EndOfBar;
                }
                else
                {
                    timing = timingIn;
                }
            }
            else
            {
                timing = timingIn;
            }
        }
        /// <summary>
        /// Keeps the mouse tooltip drawn at the spot the pick would really change, which is on the
        /// previous bar when the helper shifted the spot there.
        /// </summary>
        public void ChangeBarline_BeatChanged(EventArgs_Generic<float> e)
        {
            ChangeBarline_FindBarAndBeat(beatorBarPickerMode_currOver.b, e.ProvidedData, out int barNo, out float beat);
            Bar baraint;
            // The shift is detected by comparing the hovered bar's number with the one returned by
            // the helper.
            if (beatorBarPickerMode_currOver.b.BarNumber > barNo)
            {
                baraint = beatorBarPickerMode_currOver.b.PrevBar;
            }
            else if (beatorBarPickerMode_currOver.b.BarNumber < barNo)
            {
                baraint = beatorBarPickerMode_currOver.b.NextBar;
            }
            else
            {
                baraint = beatorBarPickerMode_currOver.b;
            }
            SetMouseToolTip_DrawTo(baraint.VR, beat);
        }

        /// <summary>
        /// With no bars given, the user first picks a bar range, with bar numbers taken from the
        /// first voice of the first musician; otherwise the given bars go straight to the dialog.
        /// </summary>
        public void ChangeTimeSignature(BarVisualRep[] bvrsToChange)
        {
            if (bvrsToChange == null || !bvrsToChange.Any())
            {
                // The range is handled by the picked callback; it opens the dialog and then ends
                // the bar picker.
                int[] barNos = Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Select(a => a.BarNumber).ToArray();
                this.StartBarPickerMode_Range(barNos, null, "Click the first bar to change time signature in\nEsc to cancel", "Click the last bar to change time signature in\nEsc to cancel", (Bars) =>
                {
                    ChangeTimeSignature_Sub2(Bars.ToArray());
                    this.CancelBarPickerMode();
                }, UndoLevel.Hundred, BarPickerMode.AllOfSameNumber_SameMusicianOnly, SafeActionType.BarTimeSignature);
            }
            else
            {
                ChangeTimeSignature_Sub2(bvrsToChange);
            }
        }
        /// <summary>
        /// Opens the time signature dialog seeded with the bars' current signatures; the change is
        /// applied only after the dialog closes with a true result.
        /// </summary>
        static private void ChangeTimeSignature_Sub2(BarVisualRep[] bvrsToChange)
        {
            ChangeTimeSigWindow wind = new ChangeTimeSigWindow();
            wind.OriginalTS = bvrsToChange.Select(a => a.b.TimeSig).ToArray();
            Action shown = () =>
            {
                if (wind.DialogResult == true)
                {
                    ChangeTimeSignature(bvrsToChange, wind.finalTS, wind.checkbox_ApplyToAllMusicians.IsChecked == true);
                }
            };
            ChildWindowHelper.Show(wind, shown);
        }
        /// <summary>
        /// Applies a new time signature bar number by bar number, in rising order, either to the
        /// given bars or, if changeAllMusos is set, to that bar number in every voice of the loaded
        /// section.
        /// </summary>
        static public void ChangeTimeSignature(BarVisualRep[] bvrsToChange, TimeSignature newTS, bool changeAllMusos)
        {
            // A placeholder safe action is registered for the whole change and deregistered at the
            // end, so the steps below run inside one registered action.
            SafeActionObjectDud dud = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.Zero, SafeActionType.BarTimeSignature);

            // Get all to change
            List<BarVisualRep[]> changeInstances = new List<BarVisualRep[]>();
            if (changeAllMusos)
            {
                // Example: bars numbered 7, 5 and 7 form the groups 5 and then 7; in this branch
                // the given bars are ignored except for their numbers.
                foreach (int barNo in bvrsToChange.Select(a => a.b.BarNumber).Distinct().OrderBy(a => a))
                {
                    changeInstances.Add(Session.SessionCurrent.LoadedSection.GetAllVoices().Select(a => a.Bars[barNo].VR).ToArray());
                }
            }
            else
            {
                foreach (int barNo in bvrsToChange.Select(a => a.b.BarNumber).Distinct().OrderBy(a => a))
                {
                    changeInstances.Add(bvrsToChange.Where(a => a.b.BarNumber == barNo).ToArray());
                }
            }
            foreach (BarVisualRep[] change in changeInstances)
            {
                // Originals must be read before Step1 runs, since Step1 replaces each bar's time
                // signature.
                TimeSignature[] origTSs = change.Select(a => a.b.TimeSig).ToArray(); // Stored before the first one changes
                // Good we have all we need registered
                foreach (BarVisualRep bvr in change)
                {
                    // Every bar in the group gets Step1 before any bar gets Step2, and Step2 then
                    // receives each bar's own original signature by matching index.
                    bvr.SetTimeSig_Step1(newTS);
                }
                for (int i = 0; i < change.Length; i++)
                {
                    change[i].SetTimeSig_Step2(origTSs[i]);
                }
            }
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
        }
        /// <summary>
        /// Asks for a key signature type in a dialog and starts the placement flow only if the
        /// dialog returns true.
        /// </summary>
        public void AddKS()
        {
            KSPickerWindow kspw = new KSPickerWindow();
            ChildWindowHelper.Show(kspw, () =>
            {
                if (kspw.DialogResult == true)
                {
                    this.AddKS(kspw.picked);
                }
            });
        }
        public void AddKS(KeySigType mt)
        {
            // This flow sets a null undo level for the pick and does not set a safe-action type,
            // unlike the other beat-picking flows here.
            this.beatPickerModeToDo_onbeatPicked_UndoLevel = null;
            this.beatPickerModeToDo_onbeatPicked = (timing) =>
            {
                this.AddKS_BeatPicked(mt, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2));
            };
            this.BeatPickerMode_SetOnModeEndedToClearToolTip();

            this.RestrictBeats_ClefOrKS(MarkType.Key);

            this.SetToolTip_WithPicture(mt, "Select where to insert key signature\nEsc to cancel");
            this.StartBeatPickerMode(BeatPickerMode.Beats_Before, false, null, null);
        }
        /// <summary>
        /// Shared beat restriction for clef and key signature placement; it recomputes the legal
        /// beats when the hovered bar number or musician changes.
        /// </summary>
        void RestrictBeats_ClefOrKS(MarkType mt)
        {
            List<float> allowedBeats = null;
            this.beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                if (old == null || old.b.BarNumber != newBc.b.BarNumber || old.b.parentVoice.ParentMuso != newBc.b.parentVoice.ParentMuso)
                {
                    allowedBeats = Automation.AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(newBc, mt);
                }
                return allowedBeats;
            };
        }
        /// <summary>
        /// Places a key signature at the picked beat, asking first how to split the note or rest
        /// there when the Automation helper reports that the user must decide.
        /// </summary>
        public void AddKS_BeatPicked(KeySigType mt, Tuple<BarVisualRep, float> timing)
        {
            int barNoPicked = timing.Item1.b.BarNumber;
            float atPropTimePicked;
            // When a key signature already sits on this beat, the new one is put 0.001 later so
            // both stay separate and the new one follows.
            if (timing.Item1.b.MyMarks.Marks.FirstOrDefault(a => a.Marktype == MarkType.Key && GenMethods.BeatEquals(a.beat, timing.Item2)) == null)
            {
                atPropTimePicked = timing.Item2;
            }
            else
            {
                atPropTimePicked = timing.Item2 + .001f;
            }

            // The helper returns the response, a fallback bar and beat, and a split flag; the
            // branches below read them.
            Automation.AddKSOrClef_DetermineSplitParameter(MarkType.Key, timing.Item1.b, barNoPicked, atPropTimePicked, out float atTime, out YesNoWindowResponse addClef, out int inBar, out bool splitPrevNoteOrRestIfSplitType);
            // Asking means the user must be asked how to split; the answer comes back later
            // through the callback.
            if (addClef == YesNoWindowResponse.Asking)
            {
                // The window's callback ignores the mark type it gets back and passes the captured
                // key signature type to Step2.
                Action<bool, MarkType, Tuple<BarVisualRep, float>, int, float, bool> callback = (_wasCancelled, _markType, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType) => this.AddKS_BeatPicked_Step2(_wasCancelled, mt, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType);
                this.AddMarkOrClef_LaunchSplitQuestionWindow(MarkType.Key, timing, barNoPicked, atPropTimePicked, atTime, inBar, splitPrevNoteOrRestIfSplitType, callback);
            }
            else if (addClef == YesNoWindowResponse.Yes)
            {
                // Yes keeps the picked bar and beat (with any nudge) and splits the note or rest
                // there.
                AddKS_BeatPicked_Step2(false, mt, timing, barNoPicked, atPropTimePicked, true);
            }
            else if (addClef == YesNoWindowResponse.No)
            {
                // As the split question's No, the key signature moves on to the next legal beat;
                // when moving it is not allowed, Step2 is passed cancelled and only ends picker mode.
                AddKS_BeatPicked_Step2(!splitPrevNoteOrRestIfSplitType, mt, timing, inBar, atTime, false);
            }
        }
        /// <summary>
        /// Adds the key signature unless cancelled, and ends the picker mode in both cases, so a
        /// cancelled split question also leaves the picker mode.
        /// </summary>
        private void AddKS_BeatPicked_Step2(bool cancelled, KeySigType mt, Tuple<BarVisualRep, float> timing, int barNo, float beat, bool splitPrevNoteOrRest)
        {
            if (!cancelled)
            {
                Automation.AddKeySignature(mt, timing.Item1.b, barNo, beat, splitPrevNoteOrRest);
            }
            this.CancelBeatPickerMode();
        }
        /// <summary>
        /// Re-enables the musician controls and toolbar when leaving a mode that disables them,
        /// then disables them when entering one. The old mode is handled first, so a switch between
        /// two disabling modes ends with everything disabled and the playback callbacks are
        /// cancelled before any new one starts.
        /// </summary>
        void ModeManager_ModeChanged(object sender, EventArgs_ChangedGeneric<ProgMode> e)
        {
            if (e.oldValue.DisablesControls())
            {
                this.stuffDisabledForSpecialMode = false;
                MusicianControls.ForEach(a => a.IsEnabled = true);
                this.toolBar.toolbar.IsEnabled = true;
                // Each Button and ToggleButton found under the toolbar is also switched, besides
                // the toolbar itself.
                ControlHelperMethods.GetAllChildren(this.toolBar).Where(a => a is Button || a is System.Windows.Controls.Primitives.ToggleButton).ForEach(a => (a as Control).IsEnabled = true);
                if (e.oldValue.IsAPlaybackMode())
                {
                    this.CancelPlayBackModeCallBack();
                }
            }
            if (e.newValue.DisablesControls())
            {
                this.stuffDisabledForSpecialMode = true;
                MusicianControls.ForEach(a => a.IsEnabled = false);
                this.toolBar.toolbar.IsEnabled = false;
                ControlHelperMethods.GetAllChildren(this.toolBar).Where(a => a is Button || a is System.Windows.Controls.Primitives.ToggleButton).ForEach(a => (a as Control).IsEnabled = false);
                if (e.newValue.IsAPlaybackMode())
                {
                    this.StartPlaybackModeCallback();
                }
            }
        }
        /// <summary>
        /// Resets the once-only flag so the next pick or end of this special mode raises the event.
        /// </summary>
        private void OnSpecialModeStarted()
        {
            this.SpecialMode_PositionPicked_FiredForLastSpecialMode = false;
        }
        private void OnSpecialMode_Pos_Picked()
        {
            // The event is raised with null arguments, and only if handlers exist and it has not
            // yet fired for the current special mode; the flag is set even when no handler is
            // attached.
            if (this.SpecialMode_PositionPickedOrCancelled != null && !SpecialMode_PositionPicked_FiredForLastSpecialMode)
            {
                this.SpecialMode_PositionPickedOrCancelled(this, null);
            }
            this.SpecialMode_PositionPicked_FiredForLastSpecialMode = true;
        }
        void OnSpecialModeEnded()
        {
            // Ending the mode raises the same event if no position was picked, so listeners get
            // one notification whether the mode was picked or cancelled.
            this.OnSpecialMode_Pos_Picked();
        }
    }
}
