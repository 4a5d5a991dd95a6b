/*
 * Binds one Voice to an editor strip with a name box, a group-number combo box, a volume toggle
 * and delete and settings buttons, and turns edits there into changes on the voice.
 * Attach_Override and Detach_Override bind and release the voice, and both set suppression flags
 * so that values set from code do not act as user edits. A group change runs SetVoiceGroup, then
 * Step2 (a warning about accidentals), then SetVoiceGroup_ConfirmationScreen (a check for
 * clashes), then Step3. Each stage may wait on a child window's close callback before the next one
 * runs. Deletion and settings edits open an undo state and register a safe action, do the work,
 * and then deregister.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ST.ControlLibrary;
using UserControl = System.Windows.Controls.UserControl;

namespace DRWPF.ControlLibrary {

    public partial class VoiceEditorControl2 : UserControl, IRecyclable<Voice>, ISafeActionPerformer, ISafeActionObject, IDocumentComponentSurrogate
    {
        /// <summary>
        /// While Suppress is true, the combo box's SelectionChanged handler ignores selections, so
        /// code can set the selected item without starting a group change.
        /// </summary>
        private SuppressionStateHolder
            suppress_numericUpDown_MarryNo = new SuppressionStateHolder(false);

        /// <summary>
        /// Turned on for the duration of Attach_Override and rolled back at its end.
        /// </summary>
        private readonly SuppressionStateHolder
            suppressRefreshState = new SuppressionStateHolder(false);

        private SafeActionList _heldInList;
        private Voice _v;

        /// <summary>
        /// Holds the visual state name last sent to the VisualStateManager. The setter compares
        /// against it, so only real changes cause a transition.
        /// </summary>
        private string _state_ExpandedState = "Expanded";

        /// <summary>
        /// When true, SetVoiceGroup_Settings does not apply settings, and SettingsWindowClosed_Sub2
        /// passes false in that ApplySettings position.
        /// </summary>
        private bool suppressSyncSettings;
        /// <summary>
        /// Set while Attach_Override fills the controls, so textBox_VoiceName_TextChanged does not
        /// write the loaded name back into the voice.
        /// </summary>
        private bool attaching;

        public SafeActionList HeldInList
        {
            get { return _heldInList; }
            set { _heldInList = value; }
        }

        public Voice V => _v;

        /// <summary>
        /// Exposes the bound voice as the document component; it is null while no voice is
        /// attached.
        /// </summary>
        IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation => _v;

        public string State_ExpandedState
        {
            get { return _state_ExpandedState; }
            set
            {
                // Equal values return early, so setting the same state twice causes no extra
                // GoToState call.
                if (!_state_ExpandedState.Equals(value))
                {
                    _state_ExpandedState = value;

                    // Passes false for useTransitions, so the control jumps to the new state
                    // without animation.
                    VisualStateManager.GoToState(this, value, false);
                }
            }
        }

        public VoiceEditorControl2()
        {
            this.InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            buttonGrid.NoColumns = 3;

            // Each of the three buttons is scaled to two thirds of its template size; for example,
            // a width of 30 becomes about 20.
            this.button_delete.Width *= 0.666666666;
            this.button_delete.Height *= 0.666666666;

            this.Button_Settings.Width *= 0.666666666;
            this.Button_Settings.Height *= 0.666666666;

            this.tog_volume.Width *= 0.666666666;
            this.tog_volume.Height *= 0.666666666;

            string newVal = _state_ExpandedState;

            // Blanking the stored name makes the setter's equality check fail, so GoToState runs
            // again and the saved state is applied to the newly created template.
            _state_ExpandedState = "";
            State_ExpandedState = newVal;
        }

        public void Attach_Override(Voice newV)
        {
            this.attaching = true;
            this.suppressRefreshState.Suppress = true;

            _v = newV;
            newV.VR_Editor = this;

            // Chooses the item whose string Tag matches the group number. First throws if no item
            // matches, so the combo box must hold one item for every group value a voice can have,
            // including -1.
            numericUpDown_MarryNo.SelectedItem =
                ControlHelperMethods.Items_ComboBox(numericUpDown_MarryNo)
                .First(b => (b.Tag as string) == _v.VoiceGroup.ToString()/*If the -1, returns "-1", not ""*/
                );

            // Detach_Override leaves this suppression on, so the selection made above does not
            // start a group change. It is rolled back only after that selection.
            suppress_numericUpDown_MarryNo.RollBack_Safe(false);

            textBox_VoiceName.Text = _v.VR_NameOfVoice_LastRecorded;

            // The toggle is checked only for the Red volume setting; every other VoiceVolume value
            // shows as unchecked.
            tog_volume.IsChecked = _v.settings.Volume == VoiceVolume.Red;

            suppressRefreshState.RollBack();

            suppressSyncSettings = true;
            suppressSyncSettings = false;

            this.attaching = false;
        }

        public void Detach_Override()
        {
            // With no voice attached there is no back-reference to break, and the marry
            // suppression state is cleared instead.
            if (_v == null)
                suppress_numericUpDown_MarryNo.Clear();
            else
            {
                // Breaks the voice's back-reference to this editor before the field is dropped, so
                // the voice no longer points at a recycled control.
                _v.VR_Editor = null;
                _v = null;
            }

            // Suppression stays on while the selection is reset to index 0, and it remains on
            // until the next Attach_Override rolls it back.
            suppress_numericUpDown_MarryNo.Suppress = true;
            numericUpDown_MarryNo.SelectedIndex = 0;

            // Because _v is already null here, textBox_VoiceName_TextChanged skips this
            // programmatic clear.
            textBox_VoiceName.Text = string.Empty;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return base.MeasureOverride(availableSize);
        }

        internal void VoiceNameTextBox_NotifyEditEnd()
        {
            // A blank or whitespace-only name becomes "__". That raises TextChanged, which stores
            // "__" on the voice.
            if (string.IsNullOrWhiteSpace(textBox_VoiceName.Text))
            {
                textBox_VoiceName.Text = "__";
            }
        }

        #region Voice Naming Changes

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return ends editing through Voice.VoiceName_ForceDefocus. Marking the event handled
            // keeps the Return key from being processed further.
            if (e.Key == Key.Return)
            {
                Voice.VoiceName_ForceDefocus();

                e.Handled = true;
            }
        }

        public void textBox_VoiceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (attaching)
                return;

            // The ordinal comparison means the voice is written only when the text really differs
            // from the stored name.
            if (_v != null &&
                !_v.VR_NameOfVoice_LastRecorded.Equals(textBox_VoiceName.Text, StringComparison.Ordinal))
            {
                _v.VR_NameOfVoice_LastRecorded = textBox_VoiceName.Text;
            }
        }

        #endregion

        #region VoiceMarrying

        private void numericUpDown_MarryNo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!suppress_numericUpDown_MarryNo.Suppress)
            {
                // Tags are parsed with the invariant culture into an sbyte; for example, Tag "-1"
                // becomes -1, which SetVoiceGroup treats as having no group.
                sbyte newVoiceGroupNumber =
                    sbyte.Parse(
                        (numericUpDown_MarryNo.SelectedItem as ComboBoxItem).Tag.ToString(),
                        System.Globalization.CultureInfo.InvariantCulture);

                SetVoiceGroup(newVoiceGroupNumber);
            }
        }

        public void SetVoiceGroup(sbyte newVoiceGroupNumber)
        {
            /*  Known Bug #8748b - for some unknown reason an event sometimes has 'this' not set to the Editor
             *  rather the entire DRWPF Desktop Window. As setting the VoiceGroup will eventually cause visuals to move
             *  and other properties to sync in OTHER editors, the visuals will not move.
             * */
            if (CatchMissingOrDisposedVoice())
                return;

            // Picking the voice's current group again does nothing.
            if (newVoiceGroupNumber != _v.VoiceGroup)
            {
                sbyte oldVoiceGroupNo = _v.VoiceGroup;

                // Group -1 counts as no group, so nothing is collected for it. For any other
                // number this gathers every voice of the musician in that group, which leaves this
                // voice out because its group still differs.
                Voice[] voicesOfNewNumber =
                    newVoiceGroupNumber == -1 ? new Voice[0] :
                    _v.ParentMuso.Music.Where(
                    a => a.VoiceGroup == newVoiceGroupNumber )
                        .ToArray();

                // Collects the voices being left behind in the old group, apart from this voice,
                // and passes them on for position recalculation.
                Voice[] voicesOfOld =
                    oldVoiceGroupNo == -1 ? new Voice[0] :
                    _v.ParentMuso.Music.Where(
                        a => a.VoiceGroup == oldVoiceGroupNo && 
                        !ReferenceEquals(a, this._v)).ToArray();

                // Only joining a non-empty real group goes through the warnings and clash checks.
                // Leaving a group, or joining an empty one, goes straight to Step3 as confirmed;
                // Step3's helpers then do nothing except set the group and recalculate positions.
                if (newVoiceGroupNumber != -1 && voicesOfNewNumber.Any())
                    SetVoiceGroup_Step2(voicesOfNewNumber, voicesOfOld);
                else
                    SetVoiceGroup_Step3(newVoiceGroupNumber, voicesOfNewNumber, voicesOfOld, false, true);
            }
        }

        /// <summary>
        /// Checks the accidental marks of this voice and of the target voices. If any exist, a
        /// warning appears before going on, because Step3 deletes them.
        /// </summary>
        public void SetVoiceGroup_Step2(Voice[] voicesOfNewNumber, Voice[] voicesOfOld)
        {
            //check contains accidental

            if (new Voice[] { _v }.Concat(voicesOfNewNumber)
                .SelectMany(a => a.Bars.SelectMany(b => b.MyMarks.Marks))
                .Where(a => a.Marktype.IsAccidental()).Any())
            {
                // The callback passes alreadyCancelled = (DialogResult == false), and
                // SetVoiceGroup_ConfirmationScreen then calls Step3 unconfirmed, which resets the
                // combo box.
                ConfirmationWindow cw = new ConfirmationWindow(18);

                // DialogResult == false counts as cancelled, as does closing the window with its
                // close box.
                ChildWindowHelper.Show(cw, () =>
                        SetVoiceGroup_ConfirmationScreen(voicesOfNewNumber, voicesOfOld, cw.DialogResult == false), null);
            }
            else
                SetVoiceGroup_ConfirmationScreen(voicesOfNewNumber, voicesOfOld, false);
        }

        /// <summary>
        /// BIG ACTIVITY HAPPENS HERE
        /// </summary>
        private void SetVoiceGroup_Step3(
            sbyte newVoiceGroupNumber,
            Voice[] voicesOfNewNumber,
            Voice[] voicesOfOld,
            bool changeThisVoicesTupletsAndSettings,
            bool confirmedByUser)
        {
            // Opens one undo state for the musician and registers this control as a safe-action
            // performer. Every edit below falls inside that bracket until DeRegisterSafeAction at
            // the end, which also runs on the cancelled path.
            UndoHelper.StartUndoState_HigherLevel_Muso(
                this._v.ParentMuso, SafeActionType.SetVoice);

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(
                this, null, SafeActionType.SetVoice);

            if (confirmedByUser)
            {
                // Accidentals and clashing grace notes are removed while _v still reports its old
                // group. The new group number is assigned before position recalculation, tuplets,
                // stems and settings.
                SetVoiceGroup_DeleteAccidentals(newVoiceGroupNumber, voicesOfNewNumber);
                SetVoiceGroup_GraceNotes(newVoiceGroupNumber, voicesOfNewNumber, changeThisVoicesTupletsAndSettings);

                _v.VoiceGroup = newVoiceGroupNumber;

                // Takes both the new and the old group's voices, so positions can be recalculated
                // on both sides of the move.
                _v.SetVoiceGroup_PosXCalc(newVoiceGroupNumber, voicesOfNewNumber, voicesOfOld);

                SetVoiceGroup_Tuplets(newVoiceGroupNumber, voicesOfNewNumber, changeThisVoicesTupletsAndSettings);
                SetVoiceGroup_StemDirection(newVoiceGroupNumber, voicesOfNewNumber, changeThisVoicesTupletsAndSettings);
                SetVoiceGroup_Settings(newVoiceGroupNumber, voicesOfNewNumber, changeThisVoicesTupletsAndSettings,
                    /*registerAnUndo: */false); // Will be in the upward undo state anyway
            }
            else
            {
                // On cancel the group number was never assigned, so selecting the item for
                // _v.VoiceGroup puts the combo box back to the old value. Suppression keeps that
                // selection from starting another change.
                suppress_numericUpDown_MarryNo.Suppress = true;

                string oldGroupSelected = this._v.VoiceGroup.ToString();

                this.numericUpDown_MarryNo.SelectedItem =
                    ControlHelperMethods.Items_ComboBox(this.numericUpDown_MarryNo)
                  .First(a => (a.Tag.ToString()).Equals(oldGroupSelected));

                suppress_numericUpDown_MarryNo.RollBack();
            }

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void SetVoiceGroup_DeleteAccidentals(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber)
        {
            //Delete Accidentals
            if (voicesOfNewNumber.Any())
                foreach (Voice v in
                    voicesOfNewNumber.Concat(new Voice[] { this._v }).ToArray())

                    foreach (Bar b in v.Bars)
                    {
                        // Checks every bar of the target voices and of this voice; nothing is
                        // deleted when the target group is empty.
                        Mark[] Accidentals = b.MyMarks.Marks.Where(a => a.Marktype.IsAccidental()).ToArray();

                        // After each deletion pass the bar is queried again, and the loop repeats
                        // until no accidental marks remain in that bar.
                        while (Accidentals.Any())
                        {
                            MusObj[] delInstruction = Accidentals;
                            MainControl.DeleteItems(delInstruction, false);

                            Accidentals = b.MyMarks.Marks.Where(a => a.Marktype.IsAccidental()).ToArray();
                        }
                    }
        }

        private void SetVoiceGroup_GraceNotes(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, bool changeThisVoicesTuplets)
        {
            //Delete Managed Grace Notes
            for (int i = 0; i < this._v.Bars.Count; i++)
            {
                // Lists the beats in bar i where this voice and the target group both have grace
                // notes, as found by GracenoteClash.
                float[] gnClashAt = 
                    GracenoteClash(voicesOfNewNumber, i).ToArray();

                if (gnClashAt.Any())
                {
                    Bar oldBar = this._v.Bars[i];

                    foreach (float timing in gnClashAt)
                    {
                        Notehead_Grace[] gn;

                        // When this voice adopts the group's layout, its own grace notes at the
                        // clashing beat are removed. Otherwise the grace notes held by the group's
                        // owner at that beat are removed, so this voice's grace notes survive.
                        if (changeThisVoicesTuplets)
                            gn = oldBar.MyNotes.GraceNotes.Where(
                            a => a.beat.BeatEquals(timing)).ToArray();
                        else
                            gn = voicesOfNewNumber[0].GetGraceNoteOwner_AllMarried(i, timing).AssocGraceNotes.ToArray();

                        gn.ForEach(a => a.ParentBar.VR.RemoveNoteheadAndControl_Safe(a.VR as VR_Notehead));
                    }
                }
            }
        }

        private void SetVoiceGroup_Tuplets(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, bool changeThisVoicesTuplets)
        {
            if (voicesOfNewNumber.Any())
            {
                // The flag sets the direction of copying: true copies the first target voice's
                // tuplets onto this voice, and false copies this voice's tuplets onto every target
                // voice. Each destination must have at least as many bars as the source.
                Voice src = changeThisVoicesTuplets ? voicesOfNewNumber[0] : _v;
                Voice[] dest = changeThisVoicesTuplets ? new Voice[] { _v } : voicesOfNewNumber;

                //Mirror tuplet groupings
                for (int i = 0; i < src.Bars.Count; i++)
                {
                    TupletType[] tups = src.Bars[i].VR.GetTuplets(false);

                    foreach (Voice v in dest)
                    {
                        BarVisualRep newbr = v.Bars[i].VR;

                        for (int j = 0; j < tups.Length; j++)
                        {
                            TupletType diffTup = tups[j];
                            // Finds the destination's tuplet that starts at the same timing and
                            // replaces it with the source's tuplet type, one bar at a time.
                            TupletType thisTup = newbr.GetTupletType(diffTup.timingStartOn);

                            newbr.ChangeTupletType_ThisBarOnly_Safe(thisTup, diffTup);
                        }
                    }
                }
            }
        }

        private void SetVoiceGroup_StemDirection(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, bool changeThisVoicesTuplets)
        {
            //Mirror stem directions
            if (voicesOfNewNumber.Any())
            {
                // Same direction rule as the tuplets: with the flag true, stem directions flow
                // from the group to this voice, and otherwise from this voice to the group.
                Voice[] incomingData = changeThisVoicesTuplets ? voicesOfNewNumber : new Voice[] { _v };
                Voice[] outputData = changeThisVoicesTuplets ? new Voice[] { _v } : voicesOfNewNumber;

                for (int i = 0; i < incomingData[0].Bars.Count; i++)
                {
                    BarVisualRep newbr = incomingData[0].Bars[i].VR;

                    TupletType[] tupsnew = newbr.GetTuplets(false);
                    StemDirection[] sd = tupsnew.Select(a => newbr.b.GetStemDirection(a)).ToArray();

                    for (int j = 0; j < tupsnew.Length; j++)
                    {
                        // Copies a tuplet's stem direction only if every output voice allows it in
                        // that bar. Otherwise the copy is reversed: the incoming voices take the
                        // first output voice's current direction instead.
                        bool ok = outputData.All(a => a.Bars[i].VR.Legal2ChangeStemDir_ThisBarOnly(tupsnew[j], sd[j]));
                        Voice[] output = ok ? outputData : incomingData;
                        StemDirection custStemDir = ok ? sd[j] : outputData[0].Bars[i].GetStemDirection(tupsnew[j]);

                        foreach (Voice ao in output)
                            ao.Bars[i].VR.ChangeStemDirOfNoteAndGuides_Safe_ThisBarOnly(custStemDir, tupsnew[j]);
                    }
                }
            }
        }

        private void SetVoiceGroup_Settings(
            sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, bool changeThisVoicesTuplets, bool registerAnUndo)
        {
            if (voicesOfNewNumber.Any())
            {
                // With the flag false, _v reapplies its own settings, which keeps them while it
                // joins the group; with the flag true it takes the first target voice's settings.
                Voice[] incomingData = changeThisVoicesTuplets ? voicesOfNewNumber : new Voice[] { _v };

                if (!suppressSyncSettings)
                    _v.ApplySettings(
                        incomingData[0].GetVoiceSettings(),
                        false, registerAnUndo, false, false, true, 
                        false);
            }
            
        }

        public void SetVoiceGroup_ConfirmationScreen(Voice[] voicesOfNewNumber, Voice[] voicesOfOld, bool alreadyCancelled)
        {
            // The group number passed on is read from the first target voice, which the filter in
            // SetVoiceGroup guarantees is the target group number.
            if (alreadyCancelled)
                SetVoiceGroup_Step3(voicesOfNewNumber[0].VoiceGroup, voicesOfNewNumber, voicesOfOld, false, false);
            else
            {
                //Check for a visual or settings clash

                bool settingsClash = false;

                // Each bar of this voice is compared with the same bar of the first target voice,
                // so that voice must have at least as many bars. Once any bar sets settingsClash,
                // it stays true.
                for (int i = 0; i < _v.Bars.Count; i++)
                {
                    Bar aBar = _v.Bars[i];
                    Bar bBar = voicesOfNewNumber[0].Bars[i];

                    TupletType[] tupsaBar = aBar.VR.GetTuplets(false), tupsbbar = bBar.VR.GetTuplets(false);

                    // A different set of tuplets counts as a clash in its own right, and the
                    // remaining bars are not checked.
                    if (!tupsaBar.ArrayContentsMatch(tupsbbar))
                    {
                        settingsClash = true;
                        break;
                    }

                    foreach (TupletType tupA in tupsaBar)
                    {
                        if (aBar.GetStemDirection(tupA) != bBar.GetStemDirection(tupA))
                        {
                            settingsClash = true;
                            break;
                        }
                    }
                    
                    if (GracenoteClash(voicesOfNewNumber, i).Any())
                    {
                        settingsClash = true;
                        break;
                    }
                }

                // The settings objects are compared only when every bar matched.
                if (!settingsClash)
                    settingsClash = !_v.settings.Equals(voicesOfNewNumber[0].settings, false);

                //If so, confirm changes

                if (settingsClash)
                {
                    // The window's flag decides which side adopts the other's tuplets and
                    // settings, and only DialogResult == true goes through with the change.
                    SetVoiceGroupConfirmationWindow notify = new SetVoiceGroupConfirmationWindow(_v, voicesOfNewNumber);

                    ChildWindowHelper.Show(notify, () =>
                            SetVoiceGroup_Step3(voicesOfNewNumber[0].VoiceGroup, voicesOfNewNumber, voicesOfOld,
                               notify.changeTupletsOfSingleVoice, notify.DialogResult == true), null);
                }
                else //no clash
                    SetVoiceGroup_Step3(voicesOfNewNumber[0].VoiceGroup, voicesOfNewNumber, voicesOfOld, true, true);
            }
        }

        /// <summary>
        /// Returns each distinct beat of this voice's grace notes in bar barNo that any target
        /// voice also has in that bar. For example, this bar's beats {1, 1, 2.5} against the
        /// group's {2.5, 3} give only 2.5, once.
        /// </summary>
        private IEnumerable<float> GracenoteClash(Voice[] voicesOfNewNumber, int barNo)
        {
            var distinctCollection_of_thisBar =
                _v.Bars[barNo].MyNotes.GraceNotes.Select(a => a.beat).Distinct(Comparers.BeatComparer);

            var beatofGn_newGroup =
                voicesOfNewNumber.SelectMany(a => a.Bars[barNo].MyNotes.GraceNotes.Select(d => d.beat).Distinct(Comparers.BeatComparer)).ToArray();

            // The returned sequence is lazy; it is evaluated again each time a caller enumerates
            // it.
            return distinctCollection_of_thisBar.Where(a => beatofGn_newGroup.Any(c => c.BeatEquals(a)));
        }

 

        public void EndSafeAction_ToDo()
        {
        }

        #endregion

        /// <summary>
        /// Both state names go through State_ExpandedState, so switching to the current state does
        /// nothing.
        /// </summary>
        internal void GotoSquashedState() => State_ExpandedState = "Squashed";

        internal void GotoExpandedState() => State_ExpandedState = "Expanded";

        #region Deletion of Voice and Settings

        private void button_delete_Click(object sender, RoutedEventArgs e)
        {
            /* Was never a problem before - the most likely explanation is that during an asynchronous
             * loading event the music control is set to Main rather than at the pointer - and thus
             * something that was never meant to happen is happening...
             * 
             * This situation arises because something has halted the main thread for long enough for the
             * program to fall back to it's original state (which can make sense, as you don't want to edit
             * or update something while it is being loaded)...Something has put it to the main loop again
             * during the loading procedure...
             * 
             * Also still unsure as to why the _v being deleted is null.
             * */
            if (CatchMissingOrDisposedVoice())
                return;

            // Deleting the only voice of a musician deletes the whole musician through the parent
            // MusicianEditor. If none is found, the layout is reported and nothing is deleted.
            if (_v.ParentMuso.Music.Count == 1)
            {
                MusicianEditor me = this.GetFirstParentOfType<MusicianEditor>(true);

                if (me == null)
                    MainControl.mc.EmergencyNotifyOfLayoutIssue();
                else
                    me.DeleteMusician_ASync(true, (ushort) 1, null);
            }
            else
            {
                // Any other delete first asks in a ConfirmationWindow, and only DialogResult ==
                // true deletes.
                ushort ct = 0;

                ConfirmationWindow conf = new ConfirmationWindow(ct);

                ChildWindowHelper.Show(conf, () =>
                    { if (conf.DialogResult == true) ConfirmDelete_WindowClosed(); }, null);
            }
        }

        private void ConfirmDelete_WindowClosed()
        {
            // The callback runs after the window closes, so the voice is checked again in case it
            // was detached or disposed in the meantime.
            if (CatchMissingOrDisposedVoice())
                return;

            UndoHelper.StartUndoState_HigherLevel_Muso(
                this._v.ParentMuso, SafeActionType.DeleteVoice);

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(
                this, null, SafeActionType.DeleteVoice);

            // Runs inside the DeleteVoice undo state and safe-action registration opened just
            // above.
            DeleteVoiceManually_Unsafe();

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Returns true when the voice or its musician is missing or disposed, after building a
        /// short cause text and logging it. Both the layout notification and the logging sit in
        /// empty catches, so this check never throws and callers just return.
        /// </summary>
        private bool CatchMissingOrDisposedVoice()
        {
            if (_v == null ||
                _v.ParentMuso == null ||
                _v.IsDisposed ||
                _v.ParentMuso.IsDisposed)
            {
                try
                {
                    // For example, a null voice with no current session gives "Null: V
                    // Session.SessionCurrent ".
                    string cause = "Null:";
                    if (_v == null)
                        cause += " V ";
                    else if (_v.ParentMuso == null)
                        cause += " V.ParentMuso ";
                    if (_v != null && _v.IsDisposed)
                        cause += " V-is-disposed ";
                    if (Session.SessionCurrent == null)
                        cause += " Session.SessionCurrent ";
                    else if (Session.SessionCurrent.SafeActionHelper_Global == null)
                        cause += " Session.SessionCurrent.SafeActionHelper_Global ";

                    try
                    {
                        MainControl.mc.EmergencyNotifyOfLayoutIssue();
                    }
                    catch { }

                    ErrorLogger.LogError_NonFatal_OBSELETE(null, true, true, "KNOWN BUG #8748b\r\n" + cause);
                }
                catch { }

                return true; //Break out
            }

            return false;
        }

        public void DeleteVoiceManually_Unsafe()
        {
            // Supplies the nearest MusicianEditor ancestor and no main control.
            DeleteVoiceManually_Unsafe(_v, this.GetFirstParentOfType<MusicianEditor>(true), null);
        }

        public static void DeleteVoiceManually_Unsafe(Voice V, MusicianEditor me, MainControl mc)
        {
            // The voice is disposed before its editor is found, and the editor is then told that
            // the voice list changed. A caller must pass either an editor or a main control.
            V.Dispose();

            if (me == null)
                me = mc.GetMusoEditor(V.ParentMuso);

            if (me != null)
                me.NotifyVoicesChanged();
        }

        private void Button_Settings_Click(object sender, RoutedEventArgs e)
        {
            if (CatchMissingOrDisposedVoice())
                return;

            SettingsButtonClicked();
        }

        private VoiceOptionsWindow SettingsButtonClicked()
        {
            // The options window starts from the voice's current settings, and only DialogResult
            // == true carries the edited settings on.
            VoiceOptionsWindow vow = new VoiceOptionsWindow(_v.GetVoiceSettings());

            ChildWindowHelper.Show(vow, () => { if (vow.DialogResult == true) SettingsWindowClosed(vow.settings); }, null);

            return vow;
        }

        private void SettingsWindowClosed(VoiceSettingsFile set)
        {
            // Changing the split-tuplets default asks whether to apply it to existing music. The
            // answer is passed down the chain, together with the later stem-direction question, to
            // Sub2.
            if (!Equals(set.Tuplets_SplitByDefault, _v.settings.tuplets_splitByDefault))
            {
                YesNoWindow ynw = new YesNoWindow(6);

                ChildWindowHelper.Show(ynw, () =>
                        SettingsWindowClosed_Sub1(
                            set, 
                            ynw.Response == YesNoWindowResponse.Yes), null);
            }
            else
                SettingsWindowClosed_Sub1(set, false);
        }

        private void SettingsWindowClosed_Sub1(VoiceSettingsFile set, bool applyForceSplitToExisting)
        {
            // Changing the default stem direction brings up a second yes/no question, which is
            // asked only after the first one is answered.
            if (!Equals(set.stemDirection, _v.settings.defStemDirection))
            {
                YesNoWindow ynw = new YesNoWindow(8);

                ChildWindowHelper.Show(ynw, () =>
                        SettingsWindowClosed_Sub2(
                        set, applyForceSplitToExisting,
                            ynw.Response == YesNoWindowResponse.Yes), null);
            }
            else
                SettingsWindowClosed_Sub2(set, applyForceSplitToExisting, false);
        }

        private void SettingsWindowClosed_Sub2(
            VoiceSettingsFile set, bool applyForceSplitToExisting, bool applyDefStemDirectionToExisting)
        {
            // Unlike the group change, this opens a Document-level undo state for the musician's
            // document, then applies the settings inside the safe-action bracket.
            UndoHelper.StartUndoState_HigherLevel(
                UndoLevel.Document,
                new LocationDoc_Doc[] { this._v.ParentMuso.GetLocationDoc_Doc() }, SafeActionType.VoiceSetting);

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(
                this, null, SafeActionType.VoiceSetting);

            _v.ApplySettings(
                set, false,
                false,
                applyForceSplitToExisting, applyDefStemDirectionToExisting, !suppressSyncSettings, false);

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void StartUndoAndSafeAction_AllMarriedVoices(SafeActionType sat)
        {
            // Takes one location for each voice married to this one and opens a Bar-level undo
            // state across them. The caller must later call DeRegisterSafeAction.
            IEnumerable<LocationDoc_Doc> docs =
                _v.ParentMuso.GetMarriedVoices(_v).Select(a => a.GetLocationDoc_Doc());

            UndoHelper.StartUndoState_HigherLevel(
                UndoLevel.Bar, docs,
                sat);

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(
                this, null, sat);
        }

        #endregion      

        private void button_volume_CheckedChanged(object sender, RoutedEventArgs e)
        {

        }
    }
}
