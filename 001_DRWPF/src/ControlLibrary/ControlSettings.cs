/*
 * Keeps one current settings object in a static field and pushes changes into the open document.
 * SetSettings swaps the object inside a temporary global safe action and can record an undo state.
 * NotifySettingsChanged then reapplies the settings to every section, comparing against the
 * previous object, and raises ControlSettingsChanged. The per-section ApplySettings always
 * refreshes each bar's guide display. Only when the ledger-line or middle-line-stem setting
 * differs, or when forced, does it reset the matching draw-suppression flags bar by bar inside
 * busy safe actions.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Media.Animation;
using DRWPF.SydeRio;
using DRWPF.WCF;
using System.Linq;
using DRWPF.HighLevel;

#endregion //Using Directives

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Stores Control Settings.
    /// </summary>
    public static class ControlSettings
    {
         #region Regular Public Members
        
        public static void SetSettings(ControlSettingsFile value, bool undoable)
        {
            // Passing the object already held does nothing: no undo state, no apply and no event.
            if (_S != value)
            {
                // The current undo recording override is saved and cleared so the undo state and
                // safe action registration run without it; it is restored right after the swap,
                // before anything is notified.
                var beforeStateRecording = DRWPF.HighLevel.UndoHelper.UndoRecording_Override;
                DRWPF.HighLevel.UndoHelper.UndoRecording_Override = null;
                SafeActionObjectDud ac = new SafeActionObjectDud();
                if (undoable) DRWPF.HighLevel.UndoHelper.StartUndoState_HigherLevel_ControlSettings();
                // An undoable change passes a null undo level; a non-undoable one passes
                // ManualUndo_NothingToDo.
                DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(ac, (undoable ? null as UndoLevel? : UndoLevel.ManualUndo_NothingToDo), SafeActionType.UndoableAction_DefaultRetainLock);
                // The previous object is kept so apply can compare old and new values setting by
                // setting.
                ControlSettingsFile cs_undo = _S;
                _S = value;
                DRWPF.HighLevel.UndoHelper.UndoRecording_Override = beforeStateRecording;

                // Runs while the dud action is still registered, so applying happens inside it;
                // when the previous settings were null, as on the first call, applying is skipped
                // and only the event fires.
                ControlSettings.NotifySettingsChanged(cs_undo);
                DRWPF.SydeRio.Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(ac);

            }

        }

        #region Settings (Props)

        private static ControlSettingsFile _S;

        /// <summary>
        /// Gets the basic control settings used by this Cerebro.
        /// This property is read only!. Cerebro keeps and modifies its own copy.
        /// </summary>
        /// 
        public static ControlSettingsFile S
        {
            get { return _S; }
        }
       

        #endregion

        #region ControlSettingsChanged
        public static event EventHandler ControlSettingsChanged;

        public static void NotifySettingsChanged( ControlSettingsFile oldORNullToSkipApply)
        {
            if(oldORNullToSkipApply!=null)ApplySettings(oldORNullToSkipApply);
            //

            if (ControlSettingsChanged != null)
            {
                // Handlers receive null for both sender and arguments, so they must read the new
                // values from S.
                ControlSettingsChanged(null, null);
            }
        }
        #endregion

        #endregion Regular Public Members

        #region Setup
        /// <summary>
        /// Sets up this Cerebro. You should have to call this function only
        /// once in the lifespan of <see cref="DRWPF.WCF.ControlSettingsFile">Settings</see> .
        /// </summary>
        /// <param name="settingsFile"></param>
        public static void Setup(ControlSettingsFile settingsFile)
        {
            // Installs the settings without recording an undo state.
            SetSettings(settingsFile, undoable: false);
        }
        #endregion

        #region Max Performance
        //
        // Window at top how the entire visible control area
        // Represents 100% of what could be shown
       // 
        public const int performance_maximumScreenHeight = 1800;
        public const int performance_maximumScreenWidth = 3200;

        #endregion


        public const int NoUndoOperations = 20;

        static void ApplySettings(ControlSettingsFile oldSettings)
        {
            // Each section is compared against S, which already holds the incoming object, with
            // forceApply false.
            DRWPF.SydeRio.Session.SessionCurrent.Doc.Sections.ForEach((sect) =>
            {
                ControlSettings.ApplySettings(oldSettings, ControlSettings.S, sect,false);

            });

            
        }

        public static void ApplySettings(ControlSettingsFile oldSettings, ControlSettingsFile newSettings, Section sect,
            bool forceApply)
        {

            // Walks the nested Music lists down to their bars; every bar refreshes its guides
            // whichever setting changed.
            sect.Music.ForEach((a) =>
            {
                a.Music.ForEach((b) =>
                {
                    b.Bars.ForEach(
                      (c) =>
                      {
                          c.VR.NotifyAlwaysShowAllGuidesChanged();
                      });
                });
            });

            // Ledger flags are revisited only when the setting differs or forceApply is true; for
            // example, LedgerLinesEnable going from false to true enters this branch.
            if ((forceApply) || (oldSettings.GetSimpleSetting(SimpleSettingsTypes.LedgerLinesEnable) != newSettings.GetSimpleSetting(SimpleSettingsTypes.LedgerLinesEnable)))
            {

                // Can't call EnableLedgerLines on the musician, as user could potentially
                // be in the middle of a process - where musician objects would cause a 
                // split.

                foreach (var bar in (from v in sect.GetAllVoices()
                                     from b in v.Bars
                                     select b))
                {


                    // Deferred query: Any() runs it once, and the foreach below runs it again
                    // against the live flags.
                    var dd = from a in bar.MyMarks.Marks
                             where a.DontDraw_Flags.HasFlag(DontDraw_Reasons.NatNotesDisabled_LedgerLines) ||
                                 a.DontDraw_Flags.HasFlag(DontDraw_Reasons.Ledger_Prev_Curr_Or_Next_Voice_NatNotClicked)
                             select a;

                    if (dd.Any())
                    {
                        // A busy safe action with no undo is opened only when the bar has a match,
                        // and it is closed after all of that bar's objects are processed.
                        bar.VR.StartSafeAction(null, SafeActionType.Busy_No_Undo);
                        foreach (var a in dd)
                        {
                            // Objects without a VR are left untouched.
                            if (a.VR != null)
                            {
                                // Each of the two flags is passed its own present state as the
                                // value.
                                a.SetDontDraw_SingleFlag(DontDraw_Reasons.NatNotesDisabled_LedgerLines, 
                                    a.DontDraw_Flags.HasFlag(DontDraw_Reasons.NatNotesDisabled_LedgerLines), true, UpdateType.ActionFinished );
                                a.SetDontDraw_SingleFlag(DontDraw_Reasons.Ledger_Prev_Curr_Or_Next_Voice_NatNotClicked,
                                    a.DontDraw_Flags.HasFlag(DontDraw_Reasons.Ledger_Prev_Curr_Or_Next_Voice_NatNotClicked), true, UpdateType.ActionFinished);
                            }
                        }
                        bar.VR.EndSafeAction();
                    }
                }
            }


            if ((forceApply) || (oldSettings.GetSimpleSetting(SimpleSettingsTypes.EnableStemOnMiddleLine) != newSettings.GetSimpleSetting(SimpleSettingsTypes.EnableStemOnMiddleLine)))
            {
                foreach (var bar in (from v in sect.GetAllVoices()
                                     from b in v.Bars
                                     select b))
                {


                    // Marks and notes carrying the stem flag are both collected and copied into an
                    // array, so the loop works on a fixed snapshot.
                    var dd = (from a in bar.MyMarks
                              where a.DontDraw_Flags.HasFlag(DontDraw_Reasons.StemsDisabled_MiddleStavelineStem)
                              select a as MusObj).Concat((from b in bar.MyNotes
                                                          where b.DontDraw_Flags.HasFlag(DontDraw_Reasons.StemsDisabled_MiddleStavelineStem)
                                                          select b as MusObj)).ToArray();
                    if (dd.Any())
                    {
                        bar.VR.StartSafeAction(null, SafeActionType.Busy_No_Undo);
                        foreach (var a in dd)
                        {
                            if (a.VR != null)
                            {
                                a.SetDontDraw_SingleFlag(DontDraw_Reasons.StemsDisabled_MiddleStavelineStem, a.DontDraw_Flags.HasFlag(DontDraw_Reasons.StemsDisabled_MiddleStavelineStem), true, UpdateType.ActionFinished);
                            }
                        }
                        bar.VR.EndSafeAction();
                    }
                }
            }


        }
 
    }
 

}
