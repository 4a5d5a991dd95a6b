/*
 * Adds clefs, standalone marks, fermatas and voltas to the score through a pick-then-act flow.
 * Each public entry point stores a callback, undo level and safe-action type in the shared
 * beat-picker fields, optionally restricts the selectable beats, shows a tooltip, and then starts
 * beat or bar picker mode. When the user picks, the stored callback asks Automation for split
 * parameters and may show a YesNoWindow about splitting the previous note or rest. A Step2 method
 * then performs the edit and ends picker mode. Coda and blank-section creation duplicate the
 * loaded section inside an undo state, with a safe action registered around the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
    partial class MainControl
    {
        #region Clef

        #region   Stages  1) select location   2) split ??  3) put in marks

        /// <summary>
        /// Sets up the picker state before StartBeatPickerMode. The callback captures mt so the
        /// picked location is routed into AddClef_BeatPicked, and it runs under a
        /// LocalProgress_Start undo level with the clef safe-action type.
        /// </summary>
        public void AddClef(MarkType mt)
        {
            beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.LocalProgress_Start;
            beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.SetSig_KeySig_Clef;
            beatPickerModeToDo_onbeatPicked = (timing) => { this.AddClef_BeatPicked(mt, timing); };
            BeatPickerMode_SetOnModeEndedToClearToolTip();

            RestrictBeats_ClefOrKS(mt);
            SetToolTip_WithPicture(mt, "Click on a location to insert clef\nEsc to cancel");
            StartBeatPickerMode(BeatPickerMode.Beats_Before);
        }

        /// <summary>
        /// Adapts the picker's BarControl tuple to the BarVisualRep overload, keeping the picked
        /// beat unchanged.
        /// </summary>
        void AddClef_BeatPicked(MarkType mt, Tuple<BarControl, float> timing)
        {
            AddClef_BeatPicked(mt, new Tuple<BarVisualRep, float>(timing.Item1.b, timing.Item2));
        }

        public void AddClef_BeatPicked(MarkType mt, Tuple<BarVisualRep, float> timing)
        {
            int currBarNo = timing.Item1.b.BarNumber;
            float actuallyClickedBeat;
            // If a clef already sits at the clicked beat in this bar, the beat is nudged by 0.001
            // so the new clef does not share that beat; clicking beat 3 on an existing clef gives
            // 3.001.
            if (timing.Item1.b.MyMarks.Marks.FirstOrDefault(a => a.Marktype.IsClef() && GenMethods.BeatEquals(a.beat, timing.Item2)) == null)
            { actuallyClickedBeat = timing.Item2; }
            else
            { actuallyClickedBeat = timing.Item2 + 0.001f; }

            float beatToUse;

            YesNoWindowResponse askUser;
            int barNoIfNotSplitting;
            bool legalToMoveMark;

            // Automation returns one of three outcomes: Asking, Yes or No. It also returns a
            // fallback bar and beat for the no-split case, and whether moving the clef there is
            // allowed.
            Automation.AddKSOrClef_DetermineSplitParameter(
                mt, timing.Item1.b, currBarNo, actuallyClickedBeat,
                out beatToUse, out askUser, out barNoIfNotSplitting, out legalToMoveMark);

            // Only the Asking outcome shows the window; its lambda forwards the user's choice
            // unchanged to Step2.
            if (askUser == YesNoWindowResponse.Asking)
            {
                Action<bool, MarkType, Tuple<BarVisualRep, float>, int, float, bool> onUserChoice = (_wasCancelled, _markType, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType) =>
                {
                    AddClef_BeatPicked_Step2(_wasCancelled, _markType, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType);
                };

                AddMarkOrClef_LaunchSplitQuestionWindow(mt, timing, currBarNo, actuallyClickedBeat, beatToUse, barNoIfNotSplitting, legalToMoveMark, onUserChoice);
            }
            else if (askUser == YesNoWindowResponse.Yes)
            {
                // Yes splits at the clicked bar and beat without asking.
                AddClef_BeatPicked_Step2(false, mt, timing, currBarNo, actuallyClickedBeat, true);
            }
            else if (askUser == YesNoWindowResponse.No)
            {
                // No moves the clef to the fallback location; if that move is not legal, Step2 is
                // told the action was cancelled, so nothing is added but picker mode still ends.
                AddClef_BeatPicked_Step2(!legalToMoveMark, mt, timing, barNoIfNotSplitting, beatToUse, false);
            }
        }

        /// <summary>
        /// Shared by the clef and standalone-mark paths. The callback passes to doOnUserChoice the
        /// clicked bar and beat with splitting for Yes, or the fallback bar and beat without
        /// splitting for No.
        /// </summary>
        void AddMarkOrClef_LaunchSplitQuestionWindow(MarkType mt,
            Tuple<BarVisualRep, float> timing, int barNo, float beat, float beatToFallOnIfNotSplitting, int barNoIfNotSplitting, bool legalToMoveMark,
            Action<bool, MarkType, Tuple<BarVisualRep, float>, int, float, bool> doOnUserChoice)
        {
            YesNoWindow beatChoicesWindow = new YesNoWindow(AddMarkWindowText.SplitPrevious);

            if (!legalToMoveMark)
            {
                // With No disabled the user can only split or cancel.
                beatChoicesWindow.NoButton.IsEnabled = false;
            }
            beatChoicesWindow.Show(() =>
            {
                bool _wasCancelled;
                float _beatToUse;
                int _barNoToUse;
                bool _splitPrevNoteOrRestIfSplitType;

                if (beatChoicesWindow.Response == YesNoWindowResponse.Yes)
                {
                    _wasCancelled = false;
                    _beatToUse = beat;
                    _splitPrevNoteOrRestIfSplitType = true;
                    _barNoToUse = barNo;
                }
                else if (beatChoicesWindow.Response == YesNoWindowResponse.No)
                {
                    _wasCancelled = false;
                    _beatToUse = beatToFallOnIfNotSplitting;
                    _splitPrevNoteOrRestIfSplitType = false;
                    _barNoToUse = barNoIfNotSplitting;
                }
                else // must be cancelled
                {
                    // The NaN beat and bar -1 are never used, because both Step2 methods check the
                    // cancelled flag before touching them.
                    _wasCancelled = true;
                    _beatToUse = float.NaN;
                    _splitPrevNoteOrRestIfSplitType = false;
                    _barNoToUse = -1;
                }

                doOnUserChoice(_wasCancelled, mt, timing, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType);
            });
        }

        /// <summary>
        /// CancelBeatPickerMode runs whether or not the action was cancelled, so picker mode always
        /// ends once a choice is made. The musician is taken from the voice of the picked bar.
        /// </summary>
        void AddClef_BeatPicked_Step2(bool cancelled, MarkType mt, Tuple<BarVisualRep, float> timing,
            int barNo, float beat, bool splitPrevNoteOrRest)
        {
            if (cancelled == false)
            {
                Musician_Silverlight mr = timing.Item1.b.parentVoice.ParentMuso;
                Automation.AddClef(mt, barNo, beat, splitPrevNoteOrRest, mr);
            }
            CancelBeatPickerMode();
        }

        #endregion

        #endregion Clef

        #region AddStandaloneMark

        /// <summary>
        /// Unlike the clef and fermata paths, this clears the picked undo level to null.
        /// extraMidiInfo is passed through to the picked handler unchanged.
        /// </summary>
        public void AddStandAloneMark(MarkType mt, NullableOrDefault<int> extraMidiInfo)
        {
            beatPickerModeToDo_onbeatPicked_UndoLevel = null;
            beatPickerModeToDo_onbeatPicked = (timing) =>
            {
                AddStandaloneMark_BeatPicked(mt, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2), extraMidiInfo);
            };
            BeatPickerMode_SetOnModeEndedToClearToolTip();

            // allowedBeats is captured by the restrict lambda and kept between hover calls. It is
            // recomputed only when the hovered bar number changes or, for marks shown in every
            // stave of one musician, when the hovered musician changes.
            List<float> allowedBeats = null;
            bool appearsInStaveOfMuso = mt.ShouldAppearInEveryStave_OfThisMusoOnly();

            beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                AddStandAloneMark_GetLegalBeats(old, newBc, mt, appearsInStaveOfMuso, ref allowedBeats);
                return allowedBeats;
            };

            SetToolTip_WithPicture(mt, "Click on a location to insert mark\nEsc to cancel");

            // Comments, ToCoda-related marks, Segno, tempo-text-related marks and fermata tempo
            // changes are picked on beats; every other type is picked before beats.
            if (mt.MarkTypesAreRelated(MarkType.Comment)
                || mt.MarkTypesAreRelated(MarkType.ToCoda)
                || mt == MarkType.Segno
                || mt.MarkTypesAreRelated(MarkType.TempoText)
                || mt == MarkType.FermataTempoChange)
            {
                StartBeatPickerMode(BeatPickerMode.Beats_On);
            }
            else
            {
                StartBeatPickerMode(BeatPickerMode.Beats_Before);
            }
        }

        /// <summary>
        /// True for the listed types; ToCoda also matches any type related to it.
        /// </summary>
        static bool MarkIsLegalForAddStandaloneMark(MarkType mt)
        {
            return mt == MarkType.MetronomeMarking || mt == MarkType.DaCapo || mt == MarkType.DALFines
               || mt == MarkType.Comment || mt == MarkType.TempoText || mt == MarkType.Fine
               || mt.MarkTypesAreRelated(MarkType.ToCoda) || mt == MarkType.FermataTempoChange;
        }

        void AddStandAloneMark_GetLegalBeats(BarVisualRep old, BarVisualRep newBc, MarkType mt, bool appearsInStaveOfMuso, ref List<float> allowedBeats)
        {
            // A null old bar means this is the first hover, so the beats are always computed then.
            if (old == null || old.b.BarNumber != newBc.b.BarNumber
                || (appearsInStaveOfMuso && old.b.parentVoice.ParentMuso != newBc.b.parentVoice.ParentMuso))
            {
                allowedBeats = Automation.AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(newBc, mt);
            }
        }

        void AddStandaloneMark_BeatPicked(MarkType mt, Tuple<BarVisualRep, float> bcAndTimingPicked, NullableOrDefault<int> midiData)
        {
            #region      1.      Fiddles with helper parameters

            // For the default request, a metronome marking gets 4 and every other type gets an
            // explicit null. NullableVal is therefore later either 4 or null.
            if (midiData.UseDefaultValue)
            {
                if (mt == MarkType.MetronomeMarking)
                    midiData = 4;
                else
                    midiData = new NullableOrDefault<int>(false, null);
            }

            int currBarNo = bcAndTimingPicked.Item1.b.BarNumber;
            float actuallyClickedBeat;
            // Clicks before beat 1 are clamped to beat 1, except for ToCoda and EndOfSystem, which
            // may sit before the first beat. For example, a Fine picked at 0.5 goes to beat 1.
            if (GenMethods.BeatSmallerThan(bcAndTimingPicked.Item2, 1) && mt != MarkType.ToCoda && mt != MarkType.EndOfSystem)
            { actuallyClickedBeat = 1; }
            else
            { actuallyClickedBeat = bcAndTimingPicked.Item2; }

            // apply mark to all staves or one according to markType rules
            Bar[] theBarsToAddInto = Automation.AddStandAloneMark_GetBarsToAddTo(bcAndTimingPicked.Item1, mt);

            YesNoWindowResponse ask;
            float beatToUse;
            int barNoToUse;
            // Using the bars chosen above, Automation decides whether to ask and supplies a
            // fallback beat and bar for the no-split case.
            Automation.AddStandaloneMark_DetermineSplitParameter(mt, actuallyClickedBeat, theBarsToAddInto, out beatToUse, out barNoToUse, out ask);
            #endregion  helper parameters end
            // Moving to the fallback is allowed when it stays in the clicked bar or when a
            // following bar exists. In the last bar, a fallback in another bar disables the No
            // button.
            bool legalToMoveMark = barNoToUse == currBarNo || bcAndTimingPicked.Item1.b.NextBar != null;

            if (ask == YesNoWindowResponse.Asking)
            {
                Action<bool, MarkType, Tuple<BarVisualRep, float>, int, float, bool> onUserReply = (_wasCancelled, _markType, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType) =>
                {
                    AddStandaloneMark_BeatPicked_Step2(_wasCancelled, _markType, _BarandTiming, _barNoToUse, _beatToUse, _splitPrevNoteOrRestIfSplitType, theBarsToAddInto, midiData.NullableVal);
                };

                AddMarkOrClef_LaunchSplitQuestionWindow(mt, bcAndTimingPicked, currBarNo, actuallyClickedBeat, beatToUse, barNoToUse, legalToMoveMark, onUserReply);
            }
            else // no ask
            {
                // Any response other than Asking adds the mark at the clicked beat with splitting
                // enabled.
                AddStandaloneMark_BeatPicked_Step2(false, mt, bcAndTimingPicked, currBarNo, actuallyClickedBeat, true, theBarsToAddInto, midiData.NullableVal);
            }
        }

        /// <summary>
        /// Adds the mark into the bars computed at pick time, which the lambda captured. Placing a
        /// ToCoda mark goes on to offer creating a coda section. Picker mode ends in every case.
        /// </summary>
        void AddStandaloneMark_BeatPicked_Step2(bool actionCancelled, MarkType mt, Tuple<BarVisualRep, float> timing, int barNo, float beat, bool splitPrevNoteOrRestIfSplitType, Bar[] barsToAddTo, Nullable<int> midiData)
        {
            if (actionCancelled == false)
            {
                #region      2.      Add mark
                Automation.AddStandaloneMark(mt, timing.Item1.b, beat, splitPrevNoteOrRestIfSplitType, barsToAddTo, midiData);
                #endregion  2 end

                if (mt == MarkType.ToCoda)
                {
                    AddCodaSectionAsk();
                }
            }
            CancelBeatPickerMode();
        }

        /// <summary>
        /// Returns the window so callers can hold it; the close callback adds the coda only when
        /// the response is Yes.
        /// </summary>
        public YesNoWindow AddCodaSectionAsk()
        {
            YesNoWindow ynw = new YesNoWindow(AddMarkWindowText.CopyAndSwitchToCoda);
            ynw.Show(() => { AddCodaSection_WindowClosed(ynw); });
            return ynw;
        }

        public void AddCodaSection_WindowClosed(YesNoWindow ynw)
        {
            if (ynw.Response == YesNoWindowResponse.Yes)
            {
                AddCoda(true);
            }
        }

        /// <summary>
        /// The undo state and safe-action registration bracket the duplication, and deregistration
        /// happens before switching sections. The blank copy is named after the loaded section with
        /// " Coda" appended.
        /// </summary>
        public void AddCoda(bool switchToCoda)
        {
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.AddCoda);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.AddCoda);


            Section coda = Session.SessionCurrent.Doc.DuplicateSectionBlank_Unsafe(Session.SessionCurrent.LoadedSection, Session.SessionCurrent.LoadedSection.Name + " Coda", true);
            // Gets the bars for an end-of-system mark starting from the first bar of the new
            // section. The mark goes at beat 0.1, which is before beat 1 and is allowed for this
            // type.
            Bar[] bs = Automation.AddStandAloneMark_GetBarsToAddTo(coda.Music[0].Music[0].Bars[0].VR, MarkType.EndOfSystem);
            foreach (Bar b in bs)
                b.VR.GenerateStandaloneMark(MarkType.EndOfSystem, 0.1f, false, false, false);

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);

            if (switchToCoda)
            {
                this.SetSection(coda);
            }
        }

        /// <summary>
        /// Runs the copy through PerformLongRunningTask_ASync instead of on the calling path.
        /// </summary>
        public void CopyBlankSection_ASync(bool switchToSection, string nameOrNullForAuto, bool insertNewSectionUnderCurrentlyLoadedSection)
        {
            PerformLongRunningTask_ASync(null, null, () => CopyBlankSection_Sub(switchToSection, nameOrNullForAuto, insertNewSectionUnderCurrentlyLoadedSection));
        }

        /// <summary>
        /// Follows the same undo and safe-action bracket as AddCoda but adds no marks. The name and
        /// insert position are passed straight to DuplicateSectionBlank_Unsafe.
        /// </summary>
        void CopyBlankSection_Sub(bool switchToSection, string nameOrNullForAuto, bool insertNewSectionUnderCurrentlyLoadedSection)
        {
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.NewSection);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.NewSection);


            Section newSec = Session.SessionCurrent.Doc.DuplicateSectionBlank_Unsafe(Session.SessionCurrent.LoadedSection, nameOrNullForAuto, insertNewSectionUnderCurrentlyLoadedSection);

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);

            if (switchToSection)
            {
                this.SetSection(newSec);
            }
        }
        #endregion AddStandaloneMark

        #region fermata

        public void AddFermata(NullableOrDefault<int> midiTempoChangeDenominator)
        {
            int? midiTempoChangeDenominator_Val;
            // The default request maps to 15; otherwise the caller's value is used, and it may be
            // null.
            if (midiTempoChangeDenominator.UseDefaultValue)
                midiTempoChangeDenominator_Val = 15;
            else
                midiTempoChangeDenominator_Val = midiTempoChangeDenominator.NullableVal;

            beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.LocalProgress_Start;
            beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.SetFermata;
            beatPickerModeToDo_onbeatPicked = (barandbeat) =>
            {
                AddFermata_BeatPicked(new Tuple<BarVisualRep, float>(barandbeat.Item1, barandbeat.Item2), midiTempoChangeDenominator_Val);
            };

            // While hovering, each beat change ends the local undo progress if the hovered item
            // differs from the previous one, recorded as a mouse-move action.
            beatPickerModeToDo_onBeatChanged_UndoLevel = UndoLevel.LocalProgress_End_IfPrevNotEqualNowItem;
            beatPickerModeToDo_onBeatChanged_SAT = SafeActionType.Mouse_MoveOver;
            beatPickerModeToDo_onBeatChanged = this.AddFermata_BeatChanged;
            BeatPickerMode_SetOnModeEndedToClearToolTip();

            List<float> legalSplittingMarkSpots = null;
            // legalSplittingMarkSpots is passed by ref, so Automation can keep the computed list
            // in the captured variable between hovers.
            beatPickerMode_GetBeatsToRestrictTo = (old, newBc) => { return Automation.AddFermata_RestrictToLegalBeats(ref legalSplittingMarkSpots, old, newBc); };

            SetToolTip_WithPicture(MarkType.Fermata, "Select a note/rest to apply the mark to\nEsc to cancel");
            StartBeatPickerMode(BeatPickerMode.Beats_InvisibleBeatPicker, false);
        }

        /// <summary>
        /// On each hover change, finds the note or rest at the hovered beat in the current bar and
        /// points the tooltip at its visual.
        /// </summary>
        public void AddFermata_BeatChanged(EventArgs_Generic<float> e)
        {
            MusObj_NoteType nTR = Automation.AddFermata_GetNoteOrRestToAddTo(beatorBarPickerMode_currOver, e.ProvidedData);

            SetMouseToolTip_DrawTo(nTR.VR);
        }

        private void AddFermata_BeatPicked(Tuple<BarVisualRep, float> bcAndTimingPicked, Nullable<int> midiTempoChangeDenominator)
        {
            Automation.AddFermata(bcAndTimingPicked.Item1, bcAndTimingPicked.Item2, midiTempoChangeDenominator);
            CancelBeatPickerMode();
        }
        #endregion addfermata

        /// <summary>
        /// Computes the legal bars and the minimal groups a volta must cover, then starts a
        /// two-step range bar picker whose result goes to AddVolta_BarPicked_Step2.
        /// </summary>
        public void AddVolta()
        {
            int[] legalBars;
            List<Pair_Range_int> minLegalFragments;

            AddVolta_GetLegalBars(out legalBars, out minLegalFragments);

            StartBarPickerMode_Range(legalBars,
                minLegalFragments,
                "Select the first bar of the mark", "Select the second bar of the mark", this.AddVolta_BarPicked_Step2,
                 UndoLevel.LocalProgress_Start,
                 SafeActionType.AddRemMark);
        }

        void AddVolta_GetLegalBars(out int[] legalBars, out List<Pair_Range_int> minLegalFragments)
        {
            // Each voice contributes its own list of bar groups; the Sub method combines these
            // per-voice lists into both outputs.
            AddVoltaOrMMR_GetLegalBars_Sub(Session.SessionCurrent.LoadedSection.GetAllVoices_Ienum().Select(a => AddVolta_GetLegalBars(a)).ToArray(), out legalBars, out minLegalFragments);
        }

        /// <summary>
        /// Walks the bars in groups: each group starts at bar i and is extended by ranging marks. A
        /// group is recorded only when it is legal, and i then jumps past the group's last bar. The
        /// loop relies on bar numbers matching list indices. A bar with no continuing ranging mark
        /// forms a one-bar group such as From=4, To=4.
        /// </summary>
        List<Pair_Range_int> AddVolta_GetLegalBars(Voice v)
        {
            List<Pair_Range_int> rslt = new List<Pair_Range_int>();
            for (int i = 0; i < v.Bars.Count; )
            {
                Bar b = v.Bars[i];
                Bar b2;
                if (AddVolta_BarLegalIfPrevBarLegal(b, out b2))
                {
                    rslt.Add(new Pair_Range_int()
                    {
                        From = b.BarNumber,
                        To = b2.BarNumber,
                    });
                }
                i = b2.BarNumber + 1;
            }
            return rslt;
        }

        /// <summary>
        /// A bar holding any ranging mark that does not end at this bar pulls in the next bar
        /// recursively, and lastReqInGroup ends as the last bar reached. The recursion runs before
        /// the &amp;&amp; so the group's end is still found when the bar is already illegal. A
        /// group is legal only if none of its bars has a VoltaEnd-related mark.
        /// </summary>
        bool AddVolta_BarLegalIfPrevBarLegal(Bar b, out Bar lastReqInGroup)
        {
            lastReqInGroup = b;
            bool unSplittable = !b.MyMarks.Marks.Any(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaEnd));

            if (b.MyMarks.Marks.Any(a => a is Mark_Ranging && !((a as Mark_Ranging).Bar_Right == b)))
            {
                unSplittable = AddVolta_BarLegalIfPrevBarLegal(b.NextBar, out lastReqInGroup) && unSplittable;
            }
            return unSplittable;
        }

        /// <summary>
        /// Widens a selection so that each chosen bar brings in the whole fragment containing it.
        /// Enumerable.First throws if a bar number lies in no fragment. Picking bar 3 inside
        /// fragment 2–4 ends up selecting bars 2, 3 and 4 from every voice, in ascending order.
        /// </summary>
        static void AddVoltaOrMMR_SelectWholeFragments(List<Pair_Range_int> minLegalFragments, List<BarVisualRep> items)
        {
            // fix selected here to accomodate for equivalence to volta group
            int[] barNos = items.Select(a => a.b.BarNumber).Distinct().ToArray();
            // Starts from the original numbers; the later Distinct removes the duplicates that the
            // fragments add back.
            List<int> barNosToDo = new List<int>(barNos);
            for (int i = 0; i < barNos.Length; i++)
            {
                int currBarNo = barNos[i];
                Pair_Range_int pair = minLegalFragments.First(a => a.WithinRange_Incl(currBarNo));
                barNosToDo.AddRange(pair.GetRange());
            }
            int[] barNosNewSelected = barNosToDo.Distinct().OrderBy(a => a).ToArray();

            items.Clear();
            for (int i = 0; i < barNosNewSelected.Length; i++)
            {
                items.AddRange(Session.SessionCurrent.LoadedSection.GetAllBarsOfNumber(barNosNewSelected[i]).Select(a => a.VR));
            }
        }

        private void AddVolta_BarPicked_Step2(List<BarVisualRep> picked)
        {
            // The first and last picked items give the range ends.
            int barNoL = picked[0].b.BarNumber;
            int barTo = picked.Last().b.BarNumber;
            GenerateVolta_Unsafe(barNoL, barTo);
            CancelBarPickerMode();
        }


        /// <summary>
        /// Each voice gets a ranging Volta mark, and the first TextMark among the generated marks
        /// is kept; First throws if a voice produced none. The text marks are synced when there is
        /// more than one voice.
        /// </summary>
        public static void GenerateVolta_Unsafe(int barNoL, int barTo)
        {
            List<TextMark> tms = new List<TextMark>();
            foreach (Voice v in Session.SessionCurrent.LoadedSection.GetAllVoices())
            {
                List<KeyValuePair<MusObj_MarkType, Bar>> ms;
                v.GenerateRangingMark(barNoL, barTo, MarkType.Volta, out ms);
                TextMark tm = ms.Select(a => a.Key).First(a => a is TextMark) as TextMark;
                tms.Add(tm);
            }
            if (tms.Count > 1)
                TextMark.Sync(tms);
            // The refresh starts one bar before the volta, clamped at 0. For example, a volta over
            // bars 5 to 7 refreshes {4, 7}, and one starting at bar 0 refreshes {0, 7}.
            int v1from = barNoL == 0 ? 0 : barNoL - 1;
            Session.SessionCurrent.LoadedSection.RefreshVoltas(new int[] { v1from, barTo }, false);
        }
    }
}
