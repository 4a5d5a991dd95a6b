/*
 * Edits the current selection of (visual rep, music object) pairs: it shifts items up or down by
 * lines, deletes items or bars, toggles marks on selected noteheads, and sets the enabled and
 * checked state of its buttons from the selection. A move is a three-call sequence:
 * StartMoveUpOrDown snapshots the draggable items and opens a frozen undo state, MoveUpOrDown may
 * run any number of times, and EndMoveUpOrDown releases undo, keeps pitches for moved clefs and
 * clears the move state. Each edit is wrapped in RegisterSafeAction/DeRegisterSafeAction on the
 * session's global helper, and per-bar changes in StartSafeAction/EndSafeAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DRWPF.SydeRio;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for UserCtrl_NoteModd.xaml
    /// </summary>
    public partial class NoteModifyingPanel : UserControl, ISafeActionObject
    {
        /// <summary>
        /// Runs a whole one-line move in a single call, but only while no move is in progress, so
        /// it cannot nest inside a drag that has already called StartMoveUpOrDown.
        /// </summary>
        public void PressDown()
        {
            if ((bool)ButtonMoveDown.IsEnabled && !MoveStarted)
            {
                StartMoveUpOrDown();
                MoveUpOrDown(1);
                EndMoveUpOrDown();
            }
        }

        public void StartMoveUpOrDown()
        {
            MoveStarted = true;
            // Counts the lines the group as a whole has moved since the start; MoveUpOrDown
            // compares each item's own count with it.
            moveUpOrDown_linesIncremented = 0;
            moveUpOrDown_NoLinesMoved.Clear();
            //Need ToArray there so that this does not recalc during the for loop.
            Tuple<VR_MusObj, MusObj>[] item2modify_Local = Item2modify.Where(a => DragLegal(a.Item1, a.Item2)).ToArray();
            foreach (Tuple<VR_MusObj, MusObj> t in item2modify_Local)
                moveUpOrDown_NoLinesMoved.Add(new TupleMutable<VR_MusObj, int>(t.Item1, 0));
            UndoHelper.StartUndoState_IfLegal(UndoLevel.Unlimited, item2modify_Local.Select(a => a.Item2.ParentBar.GetLocationDoc_Doc()));
            // Freeze is paired with Release in EndMoveUpOrDown, so every call here must be
            // followed by an end call.
            UndoHelper.Freeze();
        }

        public void MoveUpOrDown(int moveDownBy)
        {
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.MoveVisualRepDown);
            BarVisualRep currCont = null;
            int mostLinesMoved = 0;
            for (int i = 0; i < moveUpOrDown_NoLinesMoved.Count; i++)
            {
                TupleMutable<VR_MusObj, int> curr = moveUpOrDown_NoLinesMoved[i];
                MusObj c = curr.Item1.MusicRepresentation as MusObj;
                // A bar safe action is opened when the container changes and closed on the next
                // change or after the loop, so only consecutive items with the same container
                // share one safe action.
                if (curr.Item1.ParentContainer != currCont)
                {
                    if (currCont != null)
                        currCont.EndSafeAction();
                    currCont = curr.Item1.ParentContainer;
                    currCont.StartSafeAction(UndoLevel.Unlimited, SafeActionType.ChangeLine);
                }
                // Makes the request relative to the group: with the group 2 lines down and this
                // item blocked at 1, moveDownBy 1 gives 1 - (1 - 2) = 2, so the lagging item tries
                // to catch up.
                int dragDown = moveDownBy - (curr.Item2 - moveUpOrDown_linesIncremented);
                // Skips items already past the group in the requested direction: an item at 0
                // while the group is at 2, asked to move by -1, gets dragDown 1 and waits until
                // the group comes back to it.
                if (moveDownBy < 0 && dragDown > 0 || moveDownBy >= 0 && dragDown < 0)
                    continue;
                // Shrinks the step one line at a time toward zero until the bar accepts it; an
                // item reaching zero does not move in this call.
                while (!Legal2ChangeLine(curr.Item1, c, dragDown))
                {
                    dragDown += dragDown < 0 ? 1 : -1;
                    if (dragDown == 0)
                        break;
                }
                if (dragDown != 0)
                {
                    if (moveDownBy < 0)
                    {
                        // mostLinesMoved keeps the largest step in the requested direction, which
                        // is then added to the group count.
                        if (dragDown < mostLinesMoved)
                            mostLinesMoved = dragDown;
                    }
                    else if (dragDown > mostLinesMoved)
                        mostLinesMoved = dragDown;
                    // The line is stored as an sbyte, so the sum is cast before it is set.
                    c.SetLine((sbyte)(c.line + dragDown));
                    moveUpOrDown_NoLinesMoved[i].Item2 += dragDown;
                }
            }
            moveUpOrDown_linesIncremented += mostLinesMoved;
            if (currCont != null)
                currCont.EndSafeAction();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }
        public void EndMoveUpOrDown()
        {
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.SelectionChange, SafeActionType.MoveVisualRepDown_End);
            UndoHelper.Release();
            TupleMutable<VR_MusObj, int>[] clefsMoved = moveUpOrDown_NoLinesMoved.Where(a => a.Item1.MusicRepresentation is Mark && SymbolAndEnumMethods.IsClef(((Mark)a.Item1.MusicRepresentation).Marktype)).ToArray();
            if (clefsMoved.Any())
            {
                // The line count of the first moved clef is applied to every moved clef when
                // pitches are retained.
                int noLinesToIncrement = clefsMoved.First().Item2;
                if (noLinesToIncrement != 0)
                {
                    Action<TupleMutable<VR_MusObj, int>> retainPitches = curr =>
                    {
                        curr.Item1.ParentContainer.b.RetainPitches_Clef((Mark)curr.Item1.MusicRepresentation, Session.SessionCurrent.Doc.S.retainPitches_AlsoMoveRests, noLinesToIncrement, null);
                    };
                    // Runs the retain-pitches step for each clef inside a safe action on that
                    // clef's own container.
                    BarVisualRep.PerformASafeAction<TupleMutable<VR_MusObj, int>>(clefsMoved, a => a.Item1.ParentContainer, retainPitches, UndoLevel.Unlimited, SafeActionType.MoveVisualRepDown_End);
                }
            }
            moveUpOrDown_NoLinesMoved.Clear();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            // Clearing the flag lets PressDown start a new move.
            MoveStarted = false;
        }

        private void UpDownFromMusObj()
        {
            // With an empty selection the buttons keep whatever state they had.
            if(Item2modify.Any())  //just to avoid a Where for the possibly more common case of having nothing selected
            {
                ButtonMoveUp.IsEnabled = Item2modify.Any(a => Legal2ChangeLine(a.Item1, a.Item2, -1));
                ButtonMoveDown.IsEnabled = Item2modify.Any(a => Legal2ChangeLine(a.Item1, a.Item2, 1));
            }
        }

        private bool Legal2ChangeLine(VR_MusObj c, MusObj m, int incrimentLineBy)
        {
            bool DragIsLegal = DragLegal(c, m);
            // AOI children never change line; otherwise the drag rules and the bar's own check for
            // the target line must both pass.
            return !m.IsAOIChild && DragIsLegal && m.ParentBar.Legal2ChangeLine(m, (sbyte)(m.line + incrimentLineBy));
        }

        private bool DragLegal(VR_MusObj c, MusObj m)
        {
            switch (c.IsDraggable)
            {
                case Draggability.Never:
                    return false;
                case Draggability.AllOfSameType:
                    // Items returned by GetSiblings(c) are ignored; every other selected item must
                    // also be of this kind.
                    return Item2modify.Select(a => a.Item1).Except(GetSiblings(c)).All(a => a.IsDraggable == Draggability.AllOfSameType); //all other items selected must be same type
                case Draggability.WhenAlone:
                    // Marks and text marks may move when nothing outside their siblings is
                    // selected; any other object only when it is the sole selected item.
                    if (m is Mark || m is TextMark)
                        return !Item2modify.Select(a => a.Item1).Except(GetSiblings(c)).Any(); //no other objects may be selected
                    else
                        return Item2modify.Count == 1;
                case Draggability.Always:
                    return true;
                // Unknown draggability values are treated as not draggable.
                default:
                    return false;
            }
        }

        public void PressDelete(bool crashIfIllegal_OnlyRelevantIfSafetyIsOn)
        {
            // Goes through the click handler only when the button is enabled, so keyboard and
            // button deletes follow the same rules.
            if ((bool)button_delete.IsEnabled)
                button_delete_Click(null, null);
        }

        private void button_delete_Click(object sender, RoutedEventArgs e)
        {
            if (suppressAllInternalEvents.Suppress)
                return;
            // Any selected bar means bar deletion with confirmation; item deletion runs only when
            // no bars are selected.
            if (item2Modify_Bars.Any())
                mc.RemoveBars_AndConfirm(item2Modify_Bars.Select(a => a.Item2).ToArray());
            else
                Delete_Sub();
        }

        private void Delete_Sub()
        {
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Unlimited, SafeActionType.DeleteMusicItemUpdateDR);
            //Because this calls DeleteItems, another private method won't worry about undo.
            suppressSetItem2modify.Suppress = true;
            // Only items that pass Legal2Delete are passed on; the rest are skipped.
            MainControl.DeleteItems(Item2modify.Select(a => a.Item2).Where(a => MainControl.Legal2Delete(a)).ToArray(), false);
            suppressSetItem2modify.RollBack();
            SetItem2modify(null, null, false);
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private static bool Delete_RetainPitchesReq(Tuple<VR_MusObj, MusObj>[] legal2Delete)
        {
            // Marks are grouped by their parent muso, so each group's clef span is checked on its
            // own.
            var parentMuso_clefs = legal2Delete.Where(a => a.Item2 is Mark).GroupBy(a => a.Item2.ParentBar.parentVoice.ParentMuso);
            bool retainPitchesReq = false;
            foreach (var v in parentMuso_clefs)
            {
                //The ones that are being removed
                Mark[] deleting = v.Where(a => a.Item2 is Mark).Select(a => a.Item2 as Mark).Where(a => SymbolAndEnumMethods.IsClef(a.Marktype)).ToArray();

                // first and last are the first and last marks of the group in the order of the
                // input array.
                Mark first = v.First().Item2 as Mark, last = v.Last().Item2 as Mark;
                Bar b = first.ParentBar;
                List<Mark> listMks = new List<Mark>();
                // Walks forward clef by clef from first, collecting each clef that lies strictly
                // before last; it stops at null, at last's beat or later in last's bar, or in any
                // later bar.
                for (Mark curr = first; ; )
                {
                    curr = b.GetNextClef(curr.beat, curr, false);
                    if (curr == null || curr.ParentBar.BarNumber == last.ParentBar.BarNumber && GenMethods.BeatLargerThanOrEqual(curr.beat, last.beat) ||
                            curr.ParentBar.BarNumber > last.ParentBar.BarNumber)
                        break;
                    listMks.Add(curr);
                    b = curr.ParentBar;
                }
                Mark prevClef = first.ParentBar.GetPrevClef(first.beat, first);

                listMks.AddRange(deleting);
                // Pitches only need retaining if any collected or deleted clef differs in type or
                // line from the clef before the span; once any group needs it, the result stays
                // true.
                retainPitchesReq = retainPitchesReq || !listMks.All(a => a.line == prevClef.line && a.Marktype == prevClef.Marktype);
            }
            return retainPitchesReq;
        }

        private void DeleteFromMusObj()
        {
            if(BarModifyingMode)
                button_delete.IsEnabled = item2Modify_Bars.Any();
            else
                button_delete.IsEnabled = Item2modify.Any(a => MainControl.Legal2Delete(a.Item2));
        }

        public void Attach_MarksForNoteheads(Toolstrip_Marks tsm)
        {
            tsm.ApplyTemplate();
            var toggleButtons = tsm.GetChildren().ToArray();
            // Each button's name, after its first seven characters, must match a MarkType member
            // exactly (case-sensitive), or Enum.Parse throws; a second button for the same type
            // throws on Add.
            toggleButtons.ForEach(a => markButtons.Add((MarkType)Enum.Parse(typeof(MarkType), a.Name.Substring(7), false), a));
            attachedControls.AddRange(toggleButtons);
            tsm.toggle_Tie.Click += toggle_Tie_Click;
            tsm.toggle_Slur.Click += toggle_Slur_Click;
            // Tie and slur have their own handlers; every other button toggles its mark through
            // Mark2MusObj.
            foreach (ToggleButton curr in toggleButtons.Where(a => a != tsm.toggle_Tie && a != tsm.toggle_Slur))
                curr.Click += Mark2MusObj;
        }


        private void MarkFromMusObj()
        {
            // Mark buttons are active only while at least one notehead or grace notehead is
            // selected; otherwise all are disabled and unchecked.
            if (item2modify_Notes.Where(a => a.Item2 is Notehead || a.Item2 is Notehead_Grace).Any())
            {
                foreach (var v in markButtons.Select(a => a.Value))
                    v.IsEnabled = true;
                foreach (var v in markButtons)
                    MarkFromMusObj_SubMethod(v.Value, v.Key);
                AccidentalsFromMusObj();
                TieFromMusObj();
                SlurFromMusObj();
            }
            else
                foreach (ToggleButton marks in markButtons.Select(a => a.Value))
                {
                    marks.IsEnabled = false;
                    marks.IsChecked = false;
                }
        }

        private void MarkFromMusObj_SubMethod(ToggleButton tog, MarkType mt)
        {
            bool b3, b4;
            MarkMeetingCriteriaIsSelected(mt, out b3, out b4);
            // The second flag takes precedence: it gives checked, the first alone gives the
            // indeterminate state (null), and neither gives unchecked.
            if (b4)
                tog.IsChecked = true;
            else if (b3)
                tog.IsChecked = null;
            else
                tog.IsChecked = false;
        }

        private void Mark2MusObj(object sender, RoutedEventArgs e)
        {
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Unlimited, SafeActionType.ToggleMarkOnNote);
            string markName = (sender as ToggleButton).Name.Substring(7);
            MarkType mark = (MarkType)Enum.Parse(typeof(MarkType), markName, false);
            // Pressing p also handles mf, and f also handles ff, so each pair is cleared together.
            if (mark == MarkType.DynamicMark_p)
            {  //Remove mf too
                Mark2MusObj_SubMethod(MarkType.DynamicMark_p);
                Mark2MusObj_SubMethod(MarkType.DynamicMark_mf);
            }
            else if (mark == MarkType.DynamicMark_f)
            {  //Remove ff too
                Mark2MusObj_SubMethod(MarkType.DynamicMark_f);
                Mark2MusObj_SubMethod(MarkType.DynamicMark_ff);
            }
            else
                Mark2MusObj_SubMethod(mark);
            // Refresh re-reads button states from the changed selection before the safe action
            // ends.
            Refresh();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void Mark2MusObj_SubMethod(MarkType markAddOrRemove)
        {
            bool b2, anyToRemoveInNHL;
            MarkMeetingCriteriaIsSelected(markAddOrRemove, out b2, out anyToRemoveInNHL);
            MusObj_NoteType[] listNHL = Item2modify.Where(a => a.Item2 is Notehead || a.Item2 is Notehead_Grace).Select(a => a.Item2 as MusObj_NoteType).ToArray();
            // When the first flag is set the mark is removed; otherwise it is applied to every
            // selected notehead and grace notehead.
            if (b2)
            {
                IEnumerable<MusObj_NoteType> mf_ffMarj_ToRemove = Automation.Mark2MusObj_SubMethod_GetNotes(listNHL, markAddOrRemove);
                foreach (MusObj_NoteType curr in mf_ffMarj_ToRemove)
                {
                    //This part handles clearing mf and ff
                    if (!MarkMeetingCriteriaIsSelected(curr.beat, curr.IsGraceNoteSize, markAddOrRemove) && // this line looks at whether it is selected 
                                !SymbolAndEnumMethods.IsAccidental(markAddOrRemove))   //The other line takes care of removing accidentals.
                        continue;
                    Mark2MusObj_SubMethod_Remove(markAddOrRemove, curr);
                }
            }
            else if (markAddOrRemove != MarkType.DynamicMark_mf && markAddOrRemove != MarkType.DynamicMark_ff) //mf and ff are only removed with p and f
                Automation.ApplyMark(markAddOrRemove, listNHL);
        }

        public void ToggleToMusObj_SafeIfIllegal(MarkType mt)
        {
            // Does nothing until mark buttons are attached; after that a MarkType without a button
            // throws on lookup.
            if (!markButtons.Any())
                return;
            ToggleButton tog = markButtons[mt];
            if ((bool)tog.IsEnabled)
            {
                // Flips the check state by hand, with indeterminate (null) becoming false, then
                // runs the same handler a click would.
                tog.IsChecked = tog.IsChecked.HasValue && !tog.IsChecked.Value;
                if(mt == MarkType.Tie)
                    toggle_Tie_Click(null, null);
                else
                    Mark2MusObj(tog, null);
            }
        }
    }
}
