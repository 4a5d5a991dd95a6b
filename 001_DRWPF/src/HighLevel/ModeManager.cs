/*
 * Tracks the single current program mode and moves between modes. SetMode first tears down the old
 * mode in SetMode_End, which undoes its suppressions, keyboard block, text-edit blocker and
 * playback, and drops Mode to NormalMode. It then applies the new mode's property flags and any
 * text-editing setup before assigning the new mode. Each suppression switched on from a mode's
 * properties is rolled back from the same properties when that mode ends, so the two lists must
 * stay matched. Selection helpers switch into the mode they need before changing
 * NoteModifyingPanel's items.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DRWPF.SydeRio;
using ST;
using ST.ControlLibrary;
using DRWPF.ControlLibrary;

namespace DRWPF.HighLevel
{
    public static class ModeManager
    {
        static ProgMode _mode;
        /// <summary>
        /// Raises ModeChanged only on a real change. A switch between two non-normal modes raises
        /// it twice: old to NormalMode from SetMode_End, then NormalMode to the new mode.
        /// </summary>
        public static ProgMode Mode { get => _mode; private set {

                if(_mode != value)
                {
                    ProgMode old = _mode;
                    _mode = value;

                    ModeChanged?.Invoke(null, new(old, _mode));
                }

            } }

        /// <summary>
        /// Re-entry guard: any SetMode call made while one is running, or after Dispose, returns at
        /// once. For example, ending a text-mark edit calls DeselectAll, whose
        /// SetMode(SelectMusObjs) is ignored here, so the switch still goes on to the requested
        /// mode.
        /// </summary>
        private static bool SuppressSetMode;
        /// <summary>
        /// Kept so SetMode_End can notify the mark when its edit ends; only the text-mark branch of
        /// SetMode sets it.
        /// </summary>
        static VR_TextMark textBeingEdited;
        /// <summary>
        /// Only one of these two is set for a name edit. Both SetMode and SetMode_End test the
        /// voice first, so the edit that was started is the one that gets ended.
        /// </summary>
        static MusicianEditor staveTextBeingEdited;
        static Voice voiceTextBeingEdited;
        public static event EventHandler<EventArgs_ChangedGeneric<ProgMode>> ModeChanged;
        public static void SetMode(ProgMode newM, object additionalArgument = null)
        {
            if (SuppressSetMode) { return; }
            SuppressSetMode = true;

            // Asking for the current mode does nothing, so no teardown runs and no events fire.
            if (newM == Mode)
            {
                SuppressSetMode = false;
                return;
            }
            SetMode_End();
            ProgModeProperty p = newM.Properties();
            bool DRWPF_False_TemplateEditor_True = Session.SessionCurrent.DRWPFTrueTemplateEditorFalse;
            // Guide and text-mark click suppressions apply only when this session flag is true.
            // SetMode_End checks the same flag before rolling them back.
            if (DRWPF_False_TemplateEditor_True)
            {
                if (p.HasFlag(ProgModeProperty.SupressesGuideClick))
                {
                    BarVisualRep.SuppressEmptiesClick.Suppress = true;
                }
                if (p.HasFlag(ProgModeProperty.HidesGuides))
                {
                    BarVisualRep.GuidePicking_Push(false);
                }
                if (!p.HasFlag(ProgModeProperty.NormalMode))
                {
                    TextMarkControl.ClickingRule.Suppress = true;
                }
            }
            if (p.HasFlag(ProgModeProperty.BlocksKeyboard))
            {
                // The allowed combination is stored before suppression is switched on.
                KeyPressedManager.DisableAllKeysExcept = GetKeysToSuppress(newM);
                KeyPressedManager.suppress.Suppress = true;
            }
            if (newM.IsTextMarkEditing())
            {
                // Expects a TextBox_CaretCustomisable inside a TextMarkControl whose M is a
                // VR_TextMark. The mark is stored, made the only item to modify and shown behind a
                // blocker before its edit mode starts.
                TextBox_CaretCustomisable tb = additionalArgument != null && additionalArgument is TextBox_CaretCustomisable txtbox
                    ? txtbox
                    : null;
                var vr = tb.GetFirstParentOfType<TextMarkControl>(true).M as VR_TextMark;
                textBeingEdited = vr;
                NoteModifyingPanel.NMP.SetItem2modify(new[] { vr });
                SetMode_TextEdit(tb, vr);
                vr.StartTextEditMode_CallFromModeManagerOnly();
            }
            else if(newM == ProgMode.VoiceStaveEditingNames)
            {
                // Expects the name TextBox, which is both focused and passed as the blocker's
                // target. Its ancestors decide whether a voice name or a stave name is being
                // edited.
                TextBox tb2 = additionalArgument as TextBox;
                TextBox tb = tb2 ;

                SetMode_TextEdit(tb2, tb);
                var v = tb2.GetFirstParentOfType_AnyType<VoiceEditorControl2>(true) as VoiceEditorControl2;
                if (v != null)
                {
                    voiceTextBeingEdited = v.V;
                    voiceTextBeingEdited.VoiceNameTextBox_NotifyEditStart();
                }
                else
                {
                    staveTextBeingEdited = tb2.GetFirstParentOfType_AnyType<MusicianEditor>(true) as MusicianEditor;
                    staveTextBeingEdited.StaveNameTextBox_NotifyEditStart();
                }
            }
            // Assigned after all setup, so ModeChanged listeners see the new mode already
            // prepared.
            Mode = newM;
            NoteModifyingPanel.NMP?.NotifyModeManagerModeChanged();

            SuppressSetMode = false;
        }

        /// <summary>
        /// Builds the one combination handed to KeyPressedManager.DisableAllKeysExcept. Playback
        /// modes get a space character with no modifiers, and BeatSel and
        /// BarPicking_PasteAndReplaceClick get Escape. Every other mode, text editing included,
        /// gets an empty combination.
        /// </summary>
        private static KeyCombination GetKeysToSuppress(ProgMode newM)
        {
            if (newM.IsAPlaybackMode())
            {
                return new KeyCombination() { key = Key.None, C = ' ', Modifiers = ModifierKeys.None };
            }
            else if (newM.IsTextMarkEditing() || newM == ProgMode.VoiceStaveEditingNames ||
                    newM == ProgMode.MarkModifyingNoPreSel  )
            {
                return new KeyCombination();
            }
            else if (newM == ProgMode.BeatSel || newM == ProgMode.BarPicking_PasteAndReplaceClick)
            {
                return new KeyCombination { key = Key.Escape, Modifiers = ModifierKeys.None };
            }
            return new KeyCombination();
        }

        private static void SetMode_TextEdit(TextBox tb, object blockerAround)
        {
            if (tb != null)
            {
                // Focus is set within the main window's focus scope, so the text box becomes that
                // scope's focused element.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(Application.Current.MainWindow), tb);
            }

            // Asks MainControl to show its blocker around blockerAround; SetMode_End sends the
            // matching collapse request.
            var rea = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(MainControl.mc,
                new ActionRequest(ActionRequestType.AutoDefocus_ShowBlocker, blockerAround));
            MainControl.mc.BubbleEvent(rea);


        }
        private static void SetMode_End()
        {
            // Captured first because Mode is reset to NormalMode below, and the rollbacks depend
            // on the old mode's properties.
            ProgMode oldmode = Mode;
            switch (Mode)
            {
                case ProgMode.SelectMusObjs:
                    DeselectAll();
                    break;
                case ProgMode.SelectBars:
                    DeselectAll();
                    break;

                case ProgMode.BeatSel:
                    MainControl.mc.CancelBeatPickerMode();
                    break;
                case ProgMode.BarPicking_PasteAndReplaceClick:
                    MainControl.mc.CancelBarPickerMode();
                    break;



                case ProgMode.MarkModifyingWithPreSel:
                    {
                        var rea = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(MainControl.mc,
     new ActionRequest(ActionRequestType.AutoDefocus_CollapseBlocker));
                        MainControl.mc.BubbleEvent(rea);
                        // Uses the mark saved by the text-mark branch of SetMode; the field is not
                        // cleared afterwards.
                        textBeingEdited.NotifyTextEditModeCompleted();
                    }; break;
                case ProgMode.VoiceStaveEditingNames:
                    {
                        var rea = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>(MainControl.mc,
    new ActionRequest(ActionRequestType.AutoDefocus_CollapseBlocker));
                        MainControl.mc.BubbleEvent(rea);
                        if (voiceTextBeingEdited != null)
                        {
                            voiceTextBeingEdited.VoiceNameTextBox_NotifyEditEnd();
                            voiceTextBeingEdited = null;
                        }
                        else
                        {
                            staveTextBeingEdited.StaveNameTextBox_NotifyEditEnd();
                            staveTextBeingEdited = null;
                        }
                    }; break;
                case ProgMode.NormalMode:
                    break;

                case ProgMode.MarkModifyingNoPreSel:
                    break;
            }

            ProgModeProperty oldprop = oldmode.Properties();
            // Leaving any playback mode stops MIDI playback.
            if (oldmode.IsAPlaybackMode())
            {
                Session.SessionCurrent.MidiManager.StopIfPlaying();
            }
            if (oldprop.HasFlag(ProgModeProperty.BlocksKeyboard))
            {
                KeyPressedManager.DisableAllKeysExcept = null;  
                // Clears the allowed combination that was set when the blocking mode began.
                KeyPressedManager.suppress.RollBack_Safe(false);
            }
            if (Session.SessionCurrent.DRWPFTrueTemplateEditorFalse)
            {
                if (oldprop.HasFlag(ProgModeProperty.SupressesGuideClick))
                {
                    BarVisualRep.SuppressEmptiesClick.RollBack_Safe(false);
                }
                if (oldprop.HasFlag(ProgModeProperty.HidesGuides))
                {
                    BarVisualRep.GuidePicking_Rollback();
                }
                if (!oldprop.HasFlag(ProgModeProperty.NormalMode))
                {
                    TextMarkControl.ClickingRule.RollBack_Safe(false);
                }
            }
            //the above may depend on the oldmode

            Mode = ProgMode.NormalMode;
            // NoteModifyingPanel is told which mode ended only after Mode is already NormalMode.
            NoteModifyingPanel.NMP?.NotifyModeEnded(oldmode);


            // Ending a text-mark edit clears the selection. Because SuppressSetMode is still true,
            // DeselectAll cannot start another mode switch here.
            if (oldmode.IsTextMarkEditing())
            {
                DeselectAll();
            }
        }

        /// <summary>
        /// Called outside SetMode from NormalMode, this first switches to SelectMusObjs and then
        /// clears the items, leaving an empty selection in that mode.
        /// </summary>
        public static void DeselectAll()
        {
            SetMusObj_PreSub(false);
            NoteModifyingPanel.NMP.SetItem2modify(null);
        }
        public static void SetSelected(System.Collections.Generic.IEnumerable<VR_MusObj> c)
        {
            SetMusObj_PreSub(true); NoteModifyingPanel.NMP .SetItem2modify(c);
        }
        /// <summary>
        /// Switches to SelectMusObjs unless that mode or a text-mark editing mode is already
        /// active; in those cases the mode is left as it is.
        /// </summary>
        private static void SetMusObj_PreSub(bool safety_SetToAny)
        {
            if (Mode != ProgMode.SelectMusObjs && !Mode.IsTextMarkEditing())
            {
                SetMode(ProgMode.SelectMusObjs);
            }
        }


        /// <summary>
        /// Same pattern for bars: forces SelectBars before any bar selection change.
        /// </summary>
        private static void SetSelBar_PreSub(bool safety_SetToAny)
        {
            if (Mode != ProgMode.SelectBars)
            {
                SetMode(ProgMode.SelectBars);
            }
        }
        public static void AddOrRemoveSelected(VR_MusObj c)
        {
            SetMusObj_PreSub(true); NoteModifyingPanel.NMP.AddOrRemoveItem2modify(c);
        }
        public static void AddSelected(VR_MusObj c)
        {
            SetMusObj_PreSub(true);
            NoteModifyingPanel.NMP.AddFocussed(c);
        }
        public static void SetSelected_Bar(System.Collections.Generic.IEnumerable<BarVisualRep> c)
        {
            // Bars go in the second argument, and the first, for music objects, is null.
            SetSelBar_PreSub(c.Any()); NoteModifyingPanel.NMP.SetItem2modify(null, c);
        }
        public static void AddOrRemoveSelected(BarVisualRep c)
        {
            SetSelBar_PreSub(true); NoteModifyingPanel.NMP.AddOrRemoveItem2modify(c);
        }
        public static void AddSelected(BarVisualRep c)
        {
            SetSelBar_PreSub(true);
            NoteModifyingPanel.NMP.AddFocussed(c);
        }

        public static void Dispose()
        {
            // Sets the guard permanently, so every later SetMode returns at once.
            SuppressSetMode = true;
        }
    }
}
