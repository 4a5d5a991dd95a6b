/*
 * Connects a bar's visual representation to the session-wide safe-action helper and runs the bar's
 * deferred layout work when a batch of edits ends. StartSafeAction and EndSafeAction adjust the
 * safeActionsInProgress counter and register or deregister the bar with the helper. The
 * EndSafeAction_ToDo_* stages then process the bar's pending tasks, stems, tails, ledger lines and
 * areas of interest (AOIs), with the arrange stages running between them. These methods share two
 * pieces of state: the carryOutFullSafeActionToDoList flag and the record_AOIInvalidKids queue,
 * which RegisterAOIInvalid fills and RefreshInvalidatedAOIS drains in windows of auto-arrange
 * priority. Step4 clears the flag and counter that the earlier calls set.
 */
using System;
using DRWPF.SydeRio;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF.HighLevel;
namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep : SafeActionObjectDud, ISafeActionPerformer, IProtoSerialisable_HeirachialPostMod_BottomUp, IDocumentComponentSurrogate
    {
        public void StartSafeAction(UndoLevel? ul = null, SafeActionType sat=SafeActionType.AutomatedSafeAction)
        {
            safeActionsInProgress++;

            if (ul == null)
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction_InternalOnly(this);
            else
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, ul.Value, sat);

            carryOutFullSafeActionToDoList = true;
        }
        public void NotifyIncludedInArrange()
        {
            // Counts the bar as busy only when full processing is pending and nothing else is in
            // progress; the counter is reset to zero only by Step4.
            if (carryOutFullSafeActionToDoList && safeActionsInProgress < 1)
            {
                safeActionsInProgress++;
            }
        }
        public void NotifyLayoutInvalidated()
        {
            // With no safe action open, an immediate register and deregister at the Hugest level
            // is what tells the helper about the layout change.
            if (safeActionsInProgress == 0)
            {
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Hugest, SafeActionType.AutomatedSafeAction);
                this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }
        public void EndSafeAction()
        {
            // Must pair with a StartSafeAction call so the counter returns to where it was.
            safeActionsInProgress--;
            this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Empty; the work is done by the staged EndSafeAction_ToDo_* methods below.
        /// </summary>
        void ISafeActionPerformer.EndSafeAction_ToDo()
        {
        }
        public IEnumerable<SafeActionTasks> EndSafeAction_ToDo_Step1(bool force)
        {
            // A forced call enables full processing even if no StartSafeAction set the flag. The
            // increment below keeps NotifyLayoutInvalidated from registering again while the
            // stages run.
            if (force)
                carryOutFullSafeActionToDoList = true;

            if (carryOutFullSafeActionToDoList)
            {
                safeActionsInProgress++;
                return b.GetSafeActions();
            }
            else
                return Enumerable.Empty<SafeActionTasks>();
        }

        public IEnumerable<SafeActionTasks> EndSafeAction_ToDo_Step2(SafeActionTasks toDo)
        {
            if (carryOutFullSafeActionToDoList)
            {
                //Make a list of all BarSafeActions that exist before the next carryout action, by doing ToArray
                SafeActionTasks[] existing = b.GetSafeActions().ToArray();

                b.CarryOutSafeActionToDo(toDo);


                //look for BarControl.SafeActionTasks that exist now, but weren't existing before
                //(this then gets passed back to Session so that it knows to cascade more safeactions)
                return b.GetSafeActions().Except(existing);
            }
            else
                return Enumerable.Empty<SafeActionTasks>();

        }
        public void EndSafeAction_ToDo_Step3()
        {
            if (carryOutFullSafeActionToDoList)
            {
            
                // Pending bar tasks are cleared first; the refreshes then run in a fixed order,
                // with ledger lines after stems, tails, dots and tuplets.
                b.ClearSafeActionToDos();
                StemDirection_PerformRequests();
                RefreshEmptyLine_Do();
                RefreshTails_NonGrace_Guides_PerformRequests();
                RefreshTails_NonGrace_PerformRequests();
                RefreshTails_Grace_PerformRequests();
                b.RefreshDotVisibility_PerformRequests();
                b.GenerateTupletMarks();
                LedgerLines_PerformRequests();

                // The first AOI pass covers priorities up to -290 and leaves ranging marks queued.
                // Stem tops are aligned only after this pass.
                RefreshInvalidatedAOIS(true, short.MinValue, -290);
                AlignStemTops_PerformRequests();
            }
            // Set after AlignStemTops_PerformRequests so later requests are held until Step4 rolls
            // the suppression back. This happens whether or not full processing ran.
            suppressAlignStemTop_Requests.Suppress = true;
            if (carryOutFullSafeActionToDoList)
            {
                // The second window covers priorities above -291 up to 50. Anything higher stays
                // queued for the pre-arrange pass.
                RefreshInvalidatedAOIS(true, -291, 50);
            }
        }
        /// <summary>
        /// all bars must do this to enable AOI calculation before postarrange
        /// </summary>
        public void EndSafeAction_ToDo_PreArrange()
        {
            // Handles everything above -290, including ranging marks, which the Step3 passes put
            // back into the queue.
            RefreshInvalidatedAOIS(false, -290, short.MaxValue);
        }
        public void EndSafeAction_ToDo_PostArrange_Step1()
        {

            b.MyNotes.Notes.Where(a => a.AssocGraceNotes.Any() && a.AOIDeps_Marks.Any(m => m.Marktype.MarkTypesAreRelated(MarkType.Tie))).ForEach(a => ((Notehead)a).VR.CalcAOI_Request(false));//tied to stem length of some graces
            // Positions are frozen only for the duration of this refresh and released right after
            // it.
            this.GetSession().VR_Musobj_FreezePositions = true;
            // Covers the full priority range but still leaves ranging marks queued;
            // PostArrange_Step2 handles them.
            RefreshInvalidatedAOIS(true, short.MinValue, Int16.MaxValue);
            this.GetSession().VR_Musobj_FreezePositions = false;
        }

        public void EndSafeAction_ToDo_PostArrange_Step2()
        {
            this.GetSession().VR_Musobj_FreezePositions = true;
            RefreshInvalidatedAOIS(false, short.MinValue, Int16.MaxValue);
            this.GetSession().VR_Musobj_FreezePositions = false;

            // Runs last, after every queued AOI has been refreshed.
            CalculateTopBottomLineZero();
        }

        public void EndSafeAction_ToDo_Step4()
        {
            // Only a full run resets the flag and counter. The stem-top suppression from Step3 is
            // rolled back in either case.
            if (carryOutFullSafeActionToDoList)
            {
                carryOutFullSafeActionToDoList = false;
                safeActionsInProgress = 0;
            }
            suppressAlignStemTop_Requests.RollBack_Safe(false);

            if (this.control != null)
            {
                control.LayoutRoot.CheckForInvalidateRequests();
            }
        }
        /// <summary>
        /// Runs an action on each item inside nested safe actions, one per bar. A null items
        /// collection is logged and nothing runs. A null getBarControl or action is only logged,
        /// and execution continues.
        /// </summary>
        public static void PerformASafeAction<T>(IEnumerable<T> items,Func<T,BarVisualRep> getBarControl, Action<T> action, UndoLevel ul, SafeActionType sat)
        {
            if (items == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: items is null", null);
                return;
            }
            if (getBarControl == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: getBarControl is null", null);
            }
            if (action == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: action is null", null);
            }
            // GroupBy is deferred, so Any, First and the foreach below each rerun it and call
            // getBarControl on the items again.
            IEnumerable<IGrouping<BarVisualRep, T>> groups = items.GroupBy(a => getBarControl(a));
            if (groups.Any())
            {
                //bdps wont allow any further safeactions from happening 
                BarVisualRep bdps = getBarControl(groups.First().First());
                // The first item's bar wraps the whole batch with the caller's level and type. For
                // items n1 and n2 in bar X and n3 in bar Y, X's counter goes 1, 2, 1 while its
                // group runs, Y runs its own pair, and X ends at 0.
                bdps.StartSafeAction(ul, sat);

                foreach (IGrouping<BarVisualRep, T> curGroup in groups)
                {
                    if (curGroup == null)
                    {
                        RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: curGroup is null", null);
                        continue;
                    }
                    // GroupBy allows a null key, so items whose bar resolves to null are skipped
                    // as a group.
                    if (curGroup.Key == null)
                    {
                        RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: curGroup.Key is null", null);
                        continue;
                    }
                    // Each group gets its own start with the default automated type.
                    curGroup.Key.StartSafeAction(ul);
                    foreach (T cur in curGroup)
                    {
                        if (cur == null)
                        {
                            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(null, true, "Possible KNOWN ISSUE #169716: cur is null", null);
                            continue;
                        }
                        action(cur);
                    }
                    curGroup.Key.EndSafeAction();
                }
                bdps.EndSafeAction();
            }
        }
        internal void RegisterAOIInvalid(VR_MusObj controlMusObjBase)
        {
            // A bar that is being disposed ignores new registrations.
            if (b.IsDisposed_Prep)
                return;
            // The Start and End pair makes the helper aware of this bar. The queue itself holds no
            // duplicates.
            StartSafeAction(UndoLevel.Hugest);
            if (!record_AOIInvalidKids.Contains(controlMusObjBase))
                record_AOIInvalidKids.Add(controlMusObjBase);

            RegisterAOIInvalid_Tie(controlMusObjBase);

            EndSafeAction();


        }

        private void RegisterAOIInvalid_Tie(VR_MusObj controlMusObjBase)
        {
            // For a tie, both end parents are recalculated. For a notehead, every note it is
            // externally tied to is recalculated.
            if (controlMusObjBase is VR_Mark_Ranging_Tie && ((Mark)controlMusObjBase.MusicRepresentation).Marktype.MarkTypesAreRelated(MarkType.Tie))
            {
                ((VR_Mark_Ranging_Tie)controlMusObjBase).MRGeneric.GetParents_LeftAndRightMost(out MusObj p1, out MusObj p2);
                RegisterAOIInvalid_Tie_InvalidateAOI(p1);
                RegisterAOIInvalid_Tie_InvalidateAOI(p2);
            }
            else if (controlMusObjBase is VR_Notehead v_nh)
            {
                if (v_nh.MRGeneric is INoteheadOrGracenote)
                {
                    foreach (MusObj legitimateTargetTieMarks in ((INoteheadOrGracenote)v_nh.MRGeneric).GetTiedTo(Strictness.External))
                        RegisterAOIInvalid_Tie_InvalidateAOI(legitimateTargetTieMarks);
                }
            }
        }

        private static void RegisterAOIInvalid_Tie_InvalidateAOI(MusObj m)
        {
            // The target can belong to another bar, so that bar's queue is checked; objects
            // already queued there wait for the batched refresh.
            if (!m.ParentBar.VR.record_AOIInvalidKids.Contains(m.VR))
                m.VR.CalcAOI();
        }

        internal void DeRegisterAOIInvalid(VR_MusObj controlMusObjBase)
        {
            record_AOIInvalidKids.Remove(controlMusObjBase);
        }
        private void RefreshInvalidatedAOIS(bool ignoreRangingMarks, short AAPsLargerThan, short AAPsUpTo)
        {
            // Items above AAPsUpTo are held back and requeued. AAPsLargerThan is passed only to
            // the arranger and to the recursion check.
            if (record_AOIInvalidKids.Any())
            {

                VR_MusObj[] rangingPlaceholders;
                // When ignoring ranging marks, active ranging marks are set aside here and
                // requeued at the end.
                if (ignoreRangingMarks)
                    rangingPlaceholders=record_AOIInvalidKids.Distinct().Where(a => !a.IsDisposed && a is IRangingControl && a.MusicRepresentation is MusObj_MarkType && ((IRangingControl)a).IsInModeThatRanges).ToArray();
                else
                    rangingPlaceholders=Array.Empty<VR_MusObj>();

                // Cleared again at the end of this block.
                AOICalcsInProgress = true;


                VR_MusObj[] invalids = record_AOIInvalidKids.Distinct().Where(a => !a.IsDisposed).Except(rangingPlaceholders).ToArray();
                // Non-ranging objects are replaced by their owning note-type placeholder where one
                // belongs to this bar.
                invalids = ConvertToNoteTypes(invalids).ToArray();

                // With AAPsUpTo -290, an item with priority 0 lands here and returns to the queue
                // at the end.
                VR_MusObj[] greaterThanArrange = invalids.Where(a => a.MusicRepresentation.AutoArrangePriority > AAPsUpTo).ToArray();
                invalids = invalids.Except(greaterThanArrange).ToArray();//and remove any that does
                // Cleared before arranging so that anything queued during the loop is collected
                // apart from this batch.
                record_AOIInvalidKids.Clear();
                
                //order the notes by beat, and find their highest level placeholders by beat, so no missing notes to the left of these
                VR_MusObj[] invalidsByMPs = invalids.Select(a => a.MusicRepresentation.GetHighestLevelParent(p=>p is MusObjPlaceHolder || ((MusObj)p).ParentBar==b)).Distinct().Select(a => a.VR)
                    .OrderBy(a => a.MusicRepresentation, Comparers.CompareByBeat_I).ThenBy(a => a.MusicRepresentation, Comparers.AAPComparer)
                    .ThenBy(a=>a.MusicRepresentation is MusObj).ToArray();
               

                for (int i = 0; i < invalidsByMPs.Length; i++)
                {
                    VR_MusObj[] cur = new VR_MusObj[] { invalidsByMPs[i] };
                    // A normal-size notehead stands for its whole chord: every non-grace notehead
                    // of the bar at the same beat.
                    if (cur[0] is VR_Notehead && cur[0].MusicRepresentation is MusObj && !cur[0].MusicRepresentation.IsGraceNoteSize)
                    {
                        //get all invalids as given by their music representation (not highest level parent)
                        cur = b.MyNotes.Select(a => a.VR).Where(a => a is VR_Notehead && a.Beat_Arrange_From.BeatEquals(cur[0].Beat_Arrange_From) && !a.MusicRepresentation.IsGraceNoteSize).ToArray();

                        bool curIsGenericMo = cur[0].MusicRepresentation is MusObj;
                        float curBeat = cur[0].Beat_Arrange_From;
                        // Skips following entries that are noteheads of the same kind at the same
                        // beat, so the chord is arranged once. For [n1@1, n2@1, n3@2], i moves to
                        // 1 here and the outer loop then handles n3.
                        for (; i + 1 < invalidsByMPs.Length; i++)
                        {
                            VR_MusObj nextMP = invalidsByMPs[i + 1];
                            if (!nextMP.Beat_Arrange_From.BeatEquals(curBeat) || !(nextMP is VR_Notehead))
                                break;
                            if (curIsGenericMo)
                            {
                                if (!(nextMP.MusicRepresentation is MusObj))
                                    break;
                            }
                            else
                            {
                                if (!(nextMP.MusicRepresentation is MusObjPlaceHolder))
                                    break;
                            }
                        }
                    }
                    // Only members within the window are arranged.
                    VR_MusObj[] cur2 = cur.Where(a => a.MusicRepresentation.AutoArrangePriority <= AAPsUpTo).ToArray();
                    if (cur2.Any())
                    {
                        
                            Arranger_Parent arc = new Arranger_Parent(cur2.ToArray(), null);
                        arc.RefreshAOIs(true, AAPsLargerThan, AAPsUpTo);

                        // Dependents of the whole group that are above the window are queued for a
                        // later pass.
                        record_AOIInvalidKids.AddRange(cur.SelectMany(a => a.MusicRepresentation.GetAllDependentsRecursive()).Where(a => a.AutoArrangePriority>AAPsUpTo).Select(a=>a.VR));
                    }
                }

                // Dependents added above are all beyond AAPsUpTo, so any in-window entry comes
                // from calls made while the loop ran. These trigger another pass unless ranging
                // marks are being ignored.
                if (!ignoreRangingMarks && record_AOIInvalidKids.Any(a=> AAPsLargerThan<a.MusicRepresentation.AutoArrangePriority && !(a.MusicRepresentation.AutoArrangePriority > AAPsUpTo)))
                    RefreshInvalidatedAOIS(ignoreRangingMarks, AAPsLargerThan, AAPsUpTo);
                    
                // Requeued after the recursion check so they cannot trigger it.
                record_AOIInvalidKids.AddRange(rangingPlaceholders);
                
                // Except keeps held-back items from being added twice when they were already
                // queued as dependents.
                record_AOIInvalidKids.AddRange(greaterThanArrange.Except(record_AOIInvalidKids).ToArray());

                AOICalcsInProgress = false;
            }
        }

        private List<VR_MusObj> ConvertToNoteTypes(VR_MusObj[] invalids)
        {
            List<VR_MusObj> toReturn = new List<VR_MusObj>(invalids.Length); ;
            foreach (VR_MusObj cur in invalids)
            {
                if (cur is IRangingControl)
                    toReturn.Add(cur);
                else
                {
                    IMusObjPlaceHolder p = cur.MusicRepresentation.GetHighestLevelParent(a => true);
                    // The placeholder is used only when it is a note-type placeholder contained in
                    // this bar; otherwise the object itself is kept.
                    if (p is IMusObjPlaceHolder_NoteType && p.VR.ParentContainer==this)
                        toReturn.Add(p.VR);
                    else
                        toReturn.Add(cur);
                }
            }
            return toReturn;
        }


        public void AttachToPosXCalc(XPosCalculator2 newVal)
        {
            if (control!=null)
                control.LayoutRoot.AttachToPosXCalc(newVal);

            // Empties are registered at their beats and kids are pointed at the new calculator
            // even when control is null. Detach reverses these steps only when control is
            // non-null.
            for(int i=0;i<empties.Count;i++)
                b.PosX.AddObject(empties[i], empties[i].MusicRepresentation.beat);

            foreach (VR_MusObj cur in Kids)
                cur.SetPosXCalc(newVal);

        }

        public void DetachFromPosXCalc()
        {
            if (control != null)
            {
                control.LayoutRoot.DetachFromPosXCalc();

                for (int i = 0; i < empties.Count; i++)
                    b.PosX.RemoveObject(empties[i], empties[i].MusicRepresentation.beat);

                foreach (VR_MusObj cur in Kids)
                    cur.SetPosXCalc(null);
            }
        }

        public void Dispose()
        {
            var session = this.GetSession();
            _isDisposed = true;
            // Suppression is set first so the guide removals below run with tail generation and
            // guide stem alignment turned off.
            suppressAlignStemTopsForGuidesOnly = true;
            SuppressTailGeneration = true;
            foreach (TupletType cur in GetTuplets(false))
            {
                RemoveGuideControls(cur);
            }
            _kids.Clear();

            if (control != null)
                control.NotifyVRDisposed();
            // The helper is told last, after the kids are cleared and the control is notified.
            session.SafeActionHelper_Global.NotifyDisposed(this);
        }
        
        public void InvalidateLedgerLines(MusObj_NoteType musObj_NoteType)
        {
            record_RefreshLEdgerLines.Add(musObj_NoteType);
        }
        private void LedgerLines_PerformRequests()
        {
            // Keeps one entry per beat; the chord is then found again from the bar's notes.
            IEnumerable<MusObj_NoteType> notes = record_RefreshLEdgerLines.Distinct((s, c) => s.beat == c.beat);
            foreach (MusObj_NoteType cur in notes)
            {
                if (cur is Notehead_Grace)
                {
                    if (!cur.IsDisposed)
                    {
                        if (cur.line < 0 || cur.line > 10)
                        {//lines above and below staff only are given it seems
                            LedgerLines_PerformRequests_Sub(cur);
                        }
                        else
                        {
                            Mark m2 = cur.AOIDeps_Marks.FirstOrDefault(a => a.Marktype == MarkType.LedgerLine || a.Marktype == MarkType.LedgerLine_Below);
                            m2?.DeepDispose();
                        }
                    }
                }
                else
                {
                    // A chord matches on both beat and beat_to. Its highest note has the smallest
                    // line and its lowest the largest. For lines -2, 4 and 12, the ledger mark of
                    // the note on 4 is disposed, and the notes on -2 and 12 are kept.
                    List<Notehead> heads = b.MyNotes.Notes.FindAll_AssumeMatchingAreTogether_Linear(a => a.beat == cur.beat && a.beat_to == cur.beat_to);
                    Notehead highest = heads.Min_Safe(a => !a.IsDisposed, a => a.line);
                    Notehead lowest = heads.Max_Safe(a => !a.IsDisposed, a => a.line);
                    foreach (Mark m in heads.Where(a => !a.IsDisposed && a != highest && a != lowest).Select(a => a.AOIDeps_Marks.FirstOrDefault(x => x.Marktype == MarkType.LedgerLine || x.Marktype == MarkType.LedgerLine_Below)).Where(a => a!=null).ToArray())
                    {
                        m.DeepDispose();
                    }
                    LedgerLines_PerformRequests_Sub(highest);
                    LedgerLines_PerformRequests_Sub(lowest);
                }
            }
            // The queue is cleared only after every entry has been processed.
            record_RefreshLEdgerLines.Clear();
        }
        private void LedgerLines_PerformRequests_Sub(MusObj_NoteType cur)
        {
            if (cur != null)
            {
                // Only a LedgerLine mark is looked up here. The note's line is not checked, so any
                // outer note without one gets a new mark at its line and beats.
                Mark m2 = cur.AOIDeps_Marks.FirstOrDefault(a => a.Marktype == MarkType.LedgerLine);
                if (m2!=null)
                {
                    m2.VR.CalcAOI();//if this is required this is a potential source of performance issues
                }
                else
                {
                    Mark m = new Mark(MarkType.LedgerLine, cur.line, cur.beat, cur.beat_to, cur, this.GetSession());
                    b.AddMark(m, false);
                }
            }
        }

        public void InvalidateStemDirection_Unsafe(MusObj_NoteType musObj_NoteType, bool force)
        {
            // Queued when forced, or when the voice has no default stem direction and the object
            // is a note, grace note or rest. StemDirection_PerformRequests processes the queue in
            // Step3.
            if (force || (b.parentVoice.settings.defStemDirection == null && ((musObj_NoteType is INoteheadOrGracenote || musObj_NoteType is Rest))))
            {
                record_RefreshStemDirection.Add(musObj_NoteType);
            }
        }
    }


}
