/*
 * Drives several interactive modes of the main score panel: a two-step bar-range picker, playback
 * cursor tracking with auto-scroll, mouse tooltips, and adding or removing bars. The range picker
 * takes a first pick limited to legal bars. It then restarts the bar picker limited to the
 * unbroken run of legal bars around the picked fragment, and hands the final selection to the
 * caller's callback. Playback methods forward toggles to the session's MidiManager. When polled,
 * they move a highlight between the same-numbered bars of every voice and scroll the view to
 * follow it. Tooltip methods package content into an ActionRequest and bubble it up as a routed
 * event rather than drawing anything here. Adding and removing bars go through picker modes and
 * dialog windows, then run the edit as a long-running task bracketed by safe-action registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST.HighLevel;

namespace DRWPF.ControlLibrary
{
    public partial class MainControl: Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
    {
        #region Private methods
        /// <summary>
        /// First step of a two-step range pick: every barPickerModeToDo_* callback, the legality
        /// test and the tooltip are assigned before StartBarPickerMode is called, so the mode
        /// starts with all of them in place.
        /// </summary>
        private void StartBarPickerMode_Range(int[] legalBars, List<Pair_Range_int> minLegalFragments, string msg_firstPick, string msg_secondPick, Action<List<BarVisualRep>> callback, UndoLevel ul, BarPickerMode bpm, SafeActionType sat)
        {
            // With no legal bars, a notice is shown and picker mode is never entered.
            if (!legalBars.Any())
            {
                ConfirmationWindow w =new ConfirmationWindow((ushort) ProgramText.NoValidBarsToPick);  
                ChildWindowHelper.Show(w, "StartBarPickerMode_Range");
                return;}

            // Without explicit fragments, each legal bar becomes its own one-bar fragment, e.g.
            // legal bars {3,4,7} become [3..3], [4..4] and [7..7].
            if (minLegalFragments == null)
            {
                minLegalFragments = legalBars.Select(a => new Pair_Range_int(a, a)).ToList();
            }
            // During the first pick, only bars whose number appears in legalBars are accepted.
            BeatOrBarPickerMode_barIsLegal = (bvr => legalBars.Contains(bvr.b.BarNumber)); ;

            // Any selection is widened to the whole fragments it touches.
            barPickerModeToDo_additionalSelectionLogic = items => BarPickerMode_Range_SelectWholeFragments(minLegalFragments, items);
            // The first pick uses a non-registered undo level and a generic safe action type; the
            // caller's ul and sat are held back for the second pick.
            barPickerModeToDo_onBarPicked_UndoLevel = UndoLevel.NonRegisteredSafeAction;
            barPickerModeToDo_onBarPicked_SAT = SafeActionType.GenericMUmake_SA32;
            // Picking the first bar chains straight into BarPickerMode_Range_BarPicked_1, which
            // starts the second step.
            barPickerModeToDo_onBarPicked = bvr => BarPickerMode_Range_BarPicked_1(minLegalFragments, legalBars, bvr, msg_secondPick, callback, ul, bpm, sat);
            BarPickerMode_SetOnModeEndedToClearToolTip();
            SetToolTip(msg_firstPick);

            StartBarPickerMode(bpm,false);
        }

        /// <summary>
        /// Rewrites items in place so the selection covers every fragment touched, in every voice
        /// that had a selected bar. Example: fragments [1..2] and [3..5], with bar 4 of voice A
        /// selected, gives bars 3, 4 and 5 of voice A. First throws if a selected bar lies in no
        /// fragment.
        /// </summary>
        private static void BarPickerMode_Range_SelectWholeFragments(List<Pair_Range_int> minLegalFragments, List<BarVisualRep> items)
        {
            int[] selectedBars = items.Select(a => a.b.BarNumber).Distinct().ToArray();

            // Starts from the selected bars themselves, and fragment ranges are appended;
            // duplicates are removed afterwards.
            List<int> requiredBars = new List<int>(selectedBars); //make bigger

            for (int i = 0; i < selectedBars.Length; i++)
            {
                int currBarNo = selectedBars[i];
                Pair_Range_int fragment = minLegalFragments.First(a => a.WithinRange_Incl(currBarNo));

                requiredBars.AddRange(fragment.GetRange());
            }

            // Sorting leaves items in ascending bar order, voice by voice within each bar.
            int[] requiredBarsDist = requiredBars.Distinct().OrderBy(a => a).ToArray();

            // The voices are captured before items is cleared, because clearing would lose them.
            var voicesToKeep = items.Select(a => a.b.parentVoice).Distinct().ToArray();

            items.Clear();

            for (int i = 0; i < requiredBarsDist.Length; i++)
            {
                // Bar numbers are used directly as indexes into each voice's Bars list.
                items.AddRange(voicesToKeep.Select(a => a.Bars[requiredBarsDist[i]].VR));
            }
        }

        /// <summary>
        /// Second step: the first pick fixes a fragment, and the mode restarts with the caller's
        /// callback, undo level and safe action type.
        /// </summary>
        private void BarPickerMode_Range_BarPicked_1(List<Pair_Range_int> minLegalFragments, int[] legalBars, List<BarVisualRep> picked, string msg_secondPick, Action<List<BarVisualRep>> callback, UndoLevel ul, BarPickerMode bpm, SafeActionType sat)
        {
            // The picked list is copied to an array before CancelBarPickerMode runs, so later
            // steps work from the copy rather than the list object handed in.
            BarVisualRep[] picked_1 = picked.ToArray();

            CancelBarPickerMode();

            barPickerMode_SelectFrom = picked_1.ToList();

            // Only the first picked bar locates the fragment; picked must hold at least one item.
            int barNo = picked_1[0].b.BarNumber;

            Pair_Range_int currFragment = minLegalFragments.First(a => a.WithinRange_Incl(barNo));

            barPickerModeToDo_additionalSelectionLogic = items => BarPickerMode_Range_SelectWholeFragments(minLegalFragments, items);

            // The second pick is limited to the unbroken run of legal bars around this fragment.
            Pair_Range_int legalRange = BarPickerMode_BarPicked_1_CalcLegalBarsRemaining(legalBars, currFragment);

            // Replaces the first step's legality test with the range check.
            BeatOrBarPickerMode_barIsLegal = (mouseOver) => legalRange.WithinRange_Incl(mouseOver.b.BarNumber);

            // From here the caller's safe action type, undo level and callback apply, so the final
            // selection goes straight to the callback.
            barPickerModeToDo_onBarPicked_SAT = sat;
            barPickerModeToDo_onBarPicked_UndoLevel = ul;
            barPickerModeToDo_onBarPicked = callback;
            BarPickerMode_SetOnModeEndedToClearToolTip();
            SetToolTip(msg_secondPick);
            StartBarPickerMode(bpm, false);
        }

        /// <summary>
        /// Grows the fragment outwards one bar at a time while the neighbouring bar number is
        /// legal. Example: legalBars {2,3,4,5,8} and fragment [3..4]: To grows to 5 because 6 is
        /// not legal, and From drops to 2 because 1 is not legal, giving [2..5]. Bar 8 stays out
        /// because of the gap.
        /// </summary>
        private static Pair_Range_int BarPickerMode_BarPicked_1_CalcLegalBarsRemaining(int[] legalBars, Pair_Range_int fragment)
        {
            int legalUntil = fragment.To;

            while (legalBars.Contains(legalUntil + 1))
            {
                legalUntil++;
            }
            int legalFrom = fragment.From;


            while (legalBars.Contains(legalFrom - 1))
            {
                legalFrom--;
            }

            return new Pair_Range_int() { From = legalFrom, To = legalUntil };
        }

        #endregion

        #region Playback
        /// <summary>
        /// Used for switching playback from recording mode to normal mode, and visa versa.
        /// </summary>
        /// <param name="forRecordingMode">
        /// Whether or not to play back both the Recording Voice and the Recording InstructionMarks, or the Voice and its InstructionMarks</param>
        /// <returns>
        /// The bar number and beat playback starts from.
        /// </returns>
        public Location_Doc_Short TogglePlayFromCursor(bool forRecordingMode)
        {
            // Starts as a default location and is only filled in when the mouse is over a bar.
            Location_Doc_Short playFromHere = new Location_Doc_Short();

            LocationDoc_Doc locForRecord;
            // HasMouseOver pairs the hovered bar's visual rep with the beat under the mouse.
            if (BarVisualRep.HasMouseOver != null)
            {
                playFromHere.barNum = BarVisualRep.HasMouseOver.Item1.b.BarNumber;
                playFromHere.Beat = BarVisualRep.HasMouseOver.Item2;
                locForRecord = BarVisualRep.HasMouseOver.Item1.b.GetLocationDoc_Doc();
            }
            else
            {
                // With no bar under the mouse, an empty document location is used for recording.
                locForRecord=new LocationDoc_Doc();
            }

            TogglePlayFromCursor(playFromHere, forRecordingMode, locForRecord);
            return playFromHere;
        }

        /// <summary>
        /// Used for switching playback from recording mode to normal mode, and visa versa.
        /// </summary>
        /// <returns>
        /// The bar number and beat playback starts from.
        /// </returns>
        public Location_Doc_Short TogglePlayFromLastRecordingPosition()
        {
            // Always starts at beat 1 of the bar stored in beatPicker_PickedForRecordingPlayback,
            // in recording mode.
            Location_Doc_Short playFromHere = new Location_Doc_Short() { Beat=1, barNum=beatPicker_PickedForRecordingPlayback.BarNumber };

            TogglePlayFromCursor(playFromHere, true, beatPicker_PickedForRecordingPlayback);
            return playFromHere;
        }

        public void TogglePlayFromCursor(Location_Doc_Short cursorPos, bool forRecordingMode, LocationDoc_Doc locForRecordingMode)
        {
            // The end point passed is the bar count of the first voice of the first music block.
            Session.SessionCurrent.MidiManager.TogglePlay(cursorPos, 0, //stopBeat, 
            Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count,
            forRecordingMode);
        }



        public void ExportMidi()
        {
            // Warns when bars times voices reaches the configured threshold, e.g. 200 bars and 5
            // voices give 1000.
            if (Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count*Session.SessionCurrent.LoadedSection.GetAllVoices_Ienum().Count() >= ControlSettings.S.WarnUserBeforeCreatingMidiFileLength)
            {
                ConfirmationWindow cw = new ConfirmationWindow((ushort) ProgramText.ActionMayTakeAFewMinutes);
                // Generation runs inside the close callback and only on a confirmed result; this
                // method returns straight away.
                cw.Show(() => { if (cw.DialogResult == true) { ExportMidi_Sub(); } });
                return;
            }

            ExportMidi_Sub();
        }

        private static void ExportMidi_Sub()
        {
            DRWPF.Sound.MidiGenerator mg=new DRWPF.Sound.MidiGenerator();
            mg.GenerateMidi();
        }

        private void StartPlaybackModeCallback()
        {
            // Registration and deregistration bracket the mode-start work as a safe action.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NonRegisteredSafeAction, SafeActionType.StartPlaybackModeSA_SafeAction);
            // Cleared so auto-scroll follows playback again for this run.
            userScrolledManuallyDuringPlayback = false;
            OnSpecialModeStarted();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void CancelPlayBackModeCallBack()
        {
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NonRegisteredSafeAction, SafeActionType.CancelPlaybackModeSA_SafeAction);
            // Bar number -1 removes the current highlight without selecting a new bar, because the
            // overload returns at barNo <= -1 after clearing.
            PlaybackMode_SetCurrOver_BarCallback(-1, 1);
            OnSpecialModeEnded();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);

        }

        public void PlaybackMode_SetCurrOver_BarCallback()
        {
            int barNo;
            float firstPlayedBeat;
            // The lock on MidiManager covers only reading the latest position; the UI update
            // happens after it is released.
            lock (Session.SessionCurrent.MidiManager)
            {
                Tuple<int, float> t = Session.SessionCurrent.MidiManager.GetMostRecentPlaybackOver(true);
                // A null result means no position is available yet, and nothing changes.
                if (t == null)
                {
                    return;
                }
                barNo = t.Item1;
                firstPlayedBeat = t.Item2;
            }

            PlaybackMode_SetCurrOver_BarCallback(barNo, firstPlayedBeat);
        }

        /// <summary>
        /// Moves the playback highlight to barNo in every voice, then scrolls if the bar is outside
        /// the comfortable visible range.
        /// </summary>
        private void PlaybackMode_SetCurrOver_BarCallback(int barNo, float firstplaybackBeat)
        {
            try
            {
                // Repeated polls for the bar already highlighted do nothing.
                if (playbackCursorOnIn.Any() && playbackCursorOnIn[0].b.BarNumber == barNo) return;

                if (playbackCursorOnIn.Any())
                {
                    foreach (BarVisualRep a in playbackCursorOnIn)
                    {
                        // Bars without a realised control are skipped when ending playback
                        // display.
                        if (a.control != null)
                        {
                            a.control.LayoutRoot.EndPlayBackMode();
                        }
                    }

                    playbackCursorOnIn.Clear();
                }

                if (barNo <= -1) return;
                // Highlights the bar with this number in every voice.
                playbackCursorOnIn.AddRange(Session.SessionCurrent.LoadedSection.GetAllBarsOfNumber(barNo).Select(a => a.VR));
                PlaybackMode_SetCurrOver_StartPlaybackInBar(firstplaybackBeat);


                if (VoiceControls.Any() && VoiceControls[0].RealisedBarControls.Any())
                {
                    // The second-to-last realised bar counts as the last bar officially displayed,
                    // clamped to 0 when fewer than two controls exist.
                    int lastBarDisplayed_Official = Math.Max(0, VoiceControls[0].RealisedBarControls.Count()-2);
                    int firstBarDisplayed = VoiceControls[0].RealisedBarControls.First().b.b.BarNumber;
                    int lastBarDisplayed = VoiceControls[0].RealisedBarControls.Last().b.b.BarNumber;

                    // Scrolls when playback is before the visible range and the user has not
                    // scrolled manually, or when it reaches the second-to-last visible bar.
                    if ((barNo < firstBarDisplayed && !userScrolledManuallyDuringPlayback) || barNo >= VoiceControls[0].RealisedBarControls.ElementAt(lastBarDisplayed_Official).b.b.BarNumber)
                    {
                        int currPlaybackBarPosition;

                        // Example: with first displayed bar 10 and last 20, bar 18 gives
                        // 18-10=8>3, and since 18<20 the target is 13; bar 20 gives target 19.
                        // Within three bars of the first displayed bar, the target is barNo
                        // itself.
                        if (barNo - firstBarDisplayed > 3)
                        {
                            currPlaybackBarPosition = barNo < lastBarDisplayed ? firstBarDisplayed + 3 : barNo - 1;
                        }
                        else
                        {
                            currPlaybackBarPosition = barNo;
                        }
                        // The flag is set before ScrollToBar so this scroll is recorded as one
                        // made for playback.
                        scrolledForPlayback = true;

                        ScrollToBar(currPlaybackBarPosition, false);



                    }
                }
                else
                {
                    // No realised voice or bar controls means the layout cannot be scrolled, which
                    // is reported instead.
                    EmergencyNotifyOfLayoutIssue();
                }

            }
            catch (Exception e)
            {
                // Any exception is reported as a layout issue and logged as non-fatal, so it does
                // not escape the playback callback.
                EmergencyNotifyOfLayoutIssue();
                errorLogger?.LogError_NonFatal_Async_Short("Crash in PlaybackMode_setCurrOver_BarCallback", e, true);
            }
        }

        /// <summary>
        /// Starts playback display at the given beat in every highlighted bar that has a control.
        /// </summary>
        private void PlaybackMode_SetCurrOver_StartPlaybackInBar(float firstplaybackBeat)
        {
            foreach (BarVisualRep a in playbackCursorOnIn)
            {
                if (a.control != null)
                {
                    a.control.LayoutRoot.StartPlayBackMode(firstplaybackBeat);
                }
            }
        }

        /// <summary>
        /// Uses only the beat of the latest position; moving between bars is left to the bar
        /// callback.
        /// </summary>
        public void PlaybackMode_SetCurrOver_BeatCallback()
        {
            float beatPlayinNow;
            Tuple<int, float> t = Session.SessionCurrent.MidiManager.GetMostRecentPlaybackOver(true);
            if (t == null)
            {
                return;
            }
            beatPlayinNow = t.Item2;


            foreach (BarVisualRep a in playbackCursorOnIn)
            {
                if (a.control != null)
                {
                    if (a.control.LayoutRoot.PlaybackModeOn)
                    {
                        a.control.LayoutRoot.SetPlayBackModeBeat(beatPlayinNow);
                    }
                    else
                    {
                        //This is ad hoc. For some reason if you try and start playback from within a bar, it will break and not come up without this.
                        PlaybackMode_SetCurrOver_StartPlaybackInBar(beatPlayinNow);
                    }
                }
            }
        }
        #endregion

        #region Tooltips
        /// <summary>
        /// Text-only shortcut; passing null sends a null payload because every part is then empty.
        /// </summary>
        private void SetToolTip(string contentString)
        {
            SetToolTip(null, contentString, null, null);
        }

        private void SetToolTip(object contentLeft, string contentString, FrameworkElement drawLineTo, Point? offsetlineDrawnBy)
        {
            // The line offset arrives in unzoomed units and is scaled by zoom here.
            if (offsetlineDrawnBy.HasValue)
            {
                offsetlineDrawnBy = new Point(offsetlineDrawnBy.Value.X * zoom, offsetlineDrawnBy.Value.Y * zoom);
            }

            Tuple<object, string, FrameworkElement, Point?> toolTipInstructions;
            // When there is no content, no text and no line target, null is sent instead of a
            // tuple.
            if (contentLeft == null && string.IsNullOrEmpty(contentString) && drawLineTo == null)
            {
                toolTipInstructions = null;
            }
            else
            {
                toolTipInstructions = new Tuple<object, string, FrameworkElement, Point?>(contentLeft, contentString, drawLineTo, offsetlineDrawnBy);
            }

            // The tooltip is requested by bubbling an ActionRequest up the tree, not drawn by this
            // panel.
            ActionRequest ar = new ActionRequest(ActionRequestType.SetMouseToolHint, toolTipInstructions);
            RoutedEventArgsCustom<FrameworkElement, ActionRequest> ea = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(null, ar);
            this.BubbleEvent(ea);
        }

        private void SetToolTip_WithPicture(KeySigType knownKeyBase, string message)
        {
            KSAndClefMiniviewer view = new KSAndClefMiniviewer();
            view.SetKeySig(knownKeyBase);

            // The preview is capped at 75% of the bass clef image's area-of-influence height.
            view.MaxHeight = Session.SessionCurrent.P.GetImageInfo(MarkType.BassClef_F, false).AOIHeight.Value * .75;
			view.clefViewer.Fill = PAC_Base.Brush_b2;
            view.kSViewer.Fill = PAC_Base.Brush_b2;


            SetToolTip(view, message, null, null);
        }

        private void SetToolTip_WithPicture(MarkType mtype, String message)
        {
            // The mark type's declared name serves as both the geometry key and the image info
            // key.
            SetToolTip_WithPicture(PAC_Base.GetPathByKey(mtype.ToDeclaredName()), mtype.ToDeclaredName(), message);
        }

        private void SetToolTip_WithPicture(Geometry image, String knownKeyBaseForImage, string message)
        {
            System.Windows.Shapes.Path currPath = image.GeneratePath(Colors.Black);
            Viewbox view = new Viewbox();
            view.Child = currPath;
            // The image is capped at 75% of the named image's unmodified area-of-influence height.
            view.MaxHeight = Session.SessionCurrent.P.GetImageInfo_NoModifiers(knownKeyBaseForImage, false).AOIHeight.Value * .75;

            SetToolTip(view, message, null, null);
        }

        private void SetMouseToolTip_DrawTo(VR_MusObj drawLineTo)
        {
            // A request is only resent when the target control changes, and items without a
            // control are ignored.
            if (drawLineTo.Control != beatPicker_ItemClosestToCursor && drawLineTo.Control != null)
            {
                beatPicker_ItemClosestToCursor = drawLineTo.Control;

                // The point is the centre of the item's area of influence, offset by its left and
                // top whitespace, then scaled by zoom.
                double xPos = (drawLineTo.AreaOfInfluenceDouble.WhiteSpaceLeft + drawLineTo.AreaOfInfluenceDouble.AOI.Width / 2f) * zoom;

                double yPos = (drawLineTo.AreaOfInfluenceDouble.WhiteSpaceTop + drawLineTo.AreaOfInfluenceDouble.AOI.Height / 2f) * zoom;

                var newDrawLineInstructions = new Tuple<FrameworkElement, Point?>(drawLineTo.Control, new Point(xPos, yPos));
                SetMouseToolTip_DrawTo_Sub(newDrawLineInstructions);

            }
        }
        
        private void SetMouseToolTip_DrawTo(BarVisualRep drawLineTo, float beatToDrawTo)
        {
            // Resent when either the bar control or the beat changes, so moving across beats
            // within one bar still updates the line.
            if (drawLineTo.control != beatPicker_ItemClosestToCursor || this.beatPicker_lastBeatDrawnTo != beatToDrawTo)
            {
                this.beatPicker_ItemClosestToCursor = drawLineTo.control;
                this.beatPicker_lastBeatDrawnTo = beatToDrawTo;

                double xPos = drawLineTo.b.PosX.GetOnBeat(beatToDrawTo) * zoom;

                float topDrawlineEnd = drawLineTo.b.parentVoice.VR_Display.Line2YPos(5);
                float diff = topDrawlineEnd - drawLineTo.b.parentVoice.VR_Display.LineZeroPos;
                double yPos = drawLineTo.LineZeroPos * zoom + diff;


                var newDrawLineInstructions = new Tuple<FrameworkElement, Point?>(drawLineTo.control, new Point(xPos, yPos));
                SetMouseToolTip_DrawTo_Sub(newDrawLineInstructions);
            }
        }

        private void SetMouseToolTip_DrawTo_Sub(Tuple<FrameworkElement, Point?> newDrawLineInstructions)
        {
            ActionRequest ar = new ActionRequest(ActionRequestType.SetMouseToolHint_DrawTo, newDrawLineInstructions);
            RoutedEventArgsCustom<FrameworkElement, ActionRequest> ea = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(null, ar);
            this.BubbleEvent(ea);
        }

        #endregion
        #region AddBars
        public void AddBars()
        {
            beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.NonRegisteredSafeAction;
            beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.GenericMUmake_SA32;
            beatPickerModeToDo_onbeatPicked = barandbeat => AddBars_OnBeatPicked(barandbeat.Item1);

            BeatPickerMode_SetOnModeEndedToClearToolTip();

            // The instruction tooltip is only shown if the beat picker actually started.
            if (StartBeatPickerMode(BeatPickerMode.StartAndEndOfBars_BeforeAndAfterBarlines, false))
            {
                SetToolTip(null, "Select where to insert bar(s)\nEsc to cancel", null, null);
            }
        }

        private void AddBars_OnBeatPicked(BarVisualRep bc)
        {

            BeatPickerModeLocation beatPositionAddendum;
            // A bar without a realised control defaults to EndOfBar, so the new bars go after it.
            if (bc.control == null || bc.control.LayoutRoot == null)
            {
                beatPositionAddendum = BeatPickerModeLocation.EndOfBar;
            }
            else
            {
                beatPositionAddendum = bc.control.LayoutRoot.StartAndEndOfBars_BeforeAndAfterBarlines;
            }

            AddBars_OnBeatPicked(bc, beatPositionAddendum);
        }

        public AddBarsWindow AddBars_OnBeatPicked(BarVisualRep bar, BeatPickerModeLocation loc)
        {
            int currSelectedBar = bar.b.BarNumber;



            int addBeforeBar;
            // End of a bar or start of the next means inserting before the following bar, e.g.
            // picking the end of bar 5 gives 6; otherwise the bars go before bar 5.
            if (loc == BeatPickerModeLocation.EndOfBar || loc == BeatPickerModeLocation.StartOfNextBar)
            {
                addBeforeBar = currSelectedBar + 1;
            }
            else
            {
                addBeforeBar = currSelectedBar;
            }
            return AddBars_OnBeatPicked(addBeforeBar, loc);
        }

        private AddBarsWindow AddBars_OnBeatPicked(int firstBarToInsertIsAt, BeatPickerModeLocation loc)
        {
            var abw = new AddBarsWindow();
            // The picker starts at the metre the new bars follow on from, as Section.AddBars does.
            abw.timeSigPicker.SetTimeSig(Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars[Math.Max(firstBarToInsertIsAt - 1, 0)].TimeSig);

            // Runs when the window closes: the beat picker is cancelled either way, and a count of
            // zero adds nothing.
            abw.Show(() =>
            {
                CancelBeatPickerMode();
                if (abw.noBarsSelected == 0) return;
                PerformLongRunningTask_ASync("Adding bars...", abw, () =>
                    {
                        // The undo state is opened before the safe action is registered and the
                        // section is edited; InvalidateMeasure then triggers a relayout.
                        UndoHelper.StartUndoState_HigherLevel_AllVoices(SafeActionType.AddBarSA_SafeAction);
                        Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.AddBarSA_SafeAction);
                        Session.SessionCurrent.LoadedSection.AddBars(abw.noBarsSelected, firstBarToInsertIsAt, abw.ts, loc);
                        this.InvalidateMeasure();
                        Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
                    }
                );
            });
            return abw;
        }
        #endregion
        #region Remove Bars
        public void RemoveBars(Bar[] bvrsToDelete)
        {
            // With nothing given and more than one bar present, the user picks the bar instead;
            // with a single bar, the else branch uses that bar.
            if ((bvrsToDelete == null || !bvrsToDelete.Any()) && Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars[0].NextBar != null)
            {
                // The pick callback runs without its own safe action start, so
                // RemoveBars_SafeUndoable handles that part itself.
                barPickerModeToDo_onBarPicked_StartSafeAction = false;
                barPickerModeToDo_onBarPicked = selectedBar =>
                {
                    // Bars picked here are removed at once, without the confirmation window used
                    // by RemoveBars_AndConfirm.
                    RemoveBars_SafeUndoable(selectedBar.Select(a => a.b).ToArray());
                    CancelBarPickerMode();
                };
                barPickerModeToDo_onModeEnded_SAT = SafeActionType.RemoveBarSA_SafeAction;
                barPickerModeToDo_onModeEnded = selectedBar => SetToolTip(null);
                SetToolTip("Select a bar to delete\nEsc to cancel");
                // AllOfSameNumber picks the same-numbered bar across voices.
                StartBarPickerMode(BarPickerMode.AllOfSameNumber,false);   
            }
            else
            {
                if (bvrsToDelete == null || !bvrsToDelete.Any())
                {
                    bvrsToDelete = new[] {Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars[0]};
                }
                RemoveBars_AndConfirm(bvrsToDelete);
            }
        }

        public void RemoveBars_AndConfirm(Bar[] bvrsToDelete)
        {
            // Deletion only runs when the dialog result is true; the prompt warns that it cannot
            // be undone.
            ConfirmationWindow conf = new ConfirmationWindow((ushort)ProgramText.ActionCannotBeUndone);

            conf.Show(() =>
            {
                if (conf.DialogResult == true)
                {
                    // Deletion runs as a long-running task tied to the confirmation window,
                    // followed by a relayout.
                    PerformLongRunningTask_ASync("Deleting bars...", conf,
                       () =>
                       {
                           RemoveBars_SafeUndoable(bvrsToDelete);
                           this.InvalidateMeasure();

                       });
                }
            });
        }
        #endregion
    }


}
