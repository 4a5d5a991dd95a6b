/*
 * Static editing helpers for a score: adding notes and rests, changing note or rest symbols,
 * applying marks and accidentals, roll tails, ties, slurs and publish visibility. Every edit runs
 * inside a safe action with UndoLevel.DontPut, opened either by a StartSafeAction/EndSafeAction
 * pair on a bar's VR or by BarVisualRep.PerformASafeAction, which takes a batch. SetSymbol is the
 * central path: ToHalfNoteEtc and SetSymbolFamily split the input by symbol kind and call
 * SetSymbol once per group. Each call appends to one shared newItems list and ORs its selection
 * flag into the caller's, so the caller can select the combined result.
 */
using System;
using System.Windows;
using DRWPF.ControlLibrary;
using System.Collections.Generic;
using System.Linq;
using DRWPF.Tools;
using DRWPF.HighLevel;

namespace DRWPF.SydeRio
{
    public static class Automation
    {
        /// <summary>
        /// Stem direction comes from the tuplet type at currBeat, so the new note follows the bar's
        /// stem rule for that position. The action request is raised only when a note came back and
        /// a request type was given. It is raised before EndSafeAction, so it falls inside the same
        /// safe action.
        /// </summary>
        public static Notehead AddNote(Bar curBar,float currBeat,sbyte currLine,Symbol s, ActionRequestType? selectToMakeNonAutomaticallyGeneratedOrNull)
        {
            curBar.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.AddNoteWithSymbol);
            StemDirection sd = curBar.GetStemDirection(curBar.VR.GetTupletType(currBeat));
            Notehead n = (Notehead)curBar.VR.RequestNote_Unsafe(currBeat, currLine, sd, s);
            if (n != null && selectToMakeNonAutomaticallyGeneratedOrNull != null)
            {
                n.VR.RequestAct(new ActionRequest(selectToMakeNonAutomaticallyGeneratedOrNull.Value));
            }
            curBar.VR.EndSafeAction();
            return n;
        }

        /// <summary>
        /// Mirrors AddNote for rests. The optional action request is sent before EndSafeAction
        /// closes the bar's safe action.
        /// </summary>
        public static Rest AddRest(Bar curBar,float currBeat,sbyte currLine, ActionRequestType? selectToMakeNonAutomaticallyGeneratedOrNull)
        {
            curBar.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.AddRest);
            StemDirection sd = curBar.GetStemDirection(curBar.VR.GetTupletType(currBeat));
            Rest r = (Rest)curBar.VR.RequestRest_Unsafe(currBeat, currLine);
            if (selectToMakeNonAutomaticallyGeneratedOrNull != null)
            {
                r.VR.RequestAct(new ActionRequest(selectToMakeNonAutomaticallyGeneratedOrNull.Value));
            }
            curBar.VR.EndSafeAction();
            return r;
        }

        public static void ToHalfNoteEtc(MusObj_NoteType[] nhs, Symbol s,out List<VR_Notehead> newItems,out bool selectNewItems)
        {
            ToHalfNoteEtc_Sub(nhs,s,out newItems,out selectNewItems);
        }

        /// <summary>
        /// Groups the input by notehead shape and converts each group to the matching shape's
        /// variant of s. Rests and round heads use ToRoundTypeNotehead, X heads use
        /// ToXTypeNotehead, and triangle heads use ToPercussionTypeNotehead. Items that fit none of
        /// the filters are left alone. selectNewItems ends true if any of the three SetSymbol calls
        /// asked for selection.
        /// </summary>
        private static void ToHalfNoteEtc_Sub(MusObj_NoteType[] nhs, Symbol s, out List<VR_Notehead> newItems, out bool selectNewItems)
        {
            newItems = new List<VR_Notehead>();
            {  
                SetSymbol(nhs.Where(a => a.SymbolType.IsRest() || a.SymbolType.IsRoundTypeNotehead()).ToArray(),s.ToRoundTypeNotehead(),ref newItems,out selectNewItems);
            }
            {
                SetSymbol(nhs.Where(a => a.SymbolType.IsXTypeNotehead()).ToArray(),s.ToXTypeNotehead(),ref newItems, out bool selectNewItems2);
                selectNewItems |= selectNewItems2;
            }
            {
                SetSymbol(nhs.Where(a=>a.SymbolType.IsTriangleTypeNotehead()).ToArray(),s.ToPercussionTypeNotehead(),ref newItems, out bool selectNewItems2);
                selectNewItems |= selectNewItems2;
            }
        }

        /// <summary>
        /// Moves every note to the duration family of newSymbolFamily, normalised first to its
        /// short form, while keeping each note's whole, half or short length. Notes already in the
        /// target family are filtered out, since ToShortEquiv of their symbol equals the normalised
        /// family. Whole rests and whole notes get the whole equivalent, half rests and half notes
        /// the half equivalent, and all remaining rests and short notes the family itself.
        /// </summary>
        public static void SetSymbolFamily(MusObj_NoteType[] nhs, Symbol newSymbolFamily, out List<VR_Notehead> newItems, out bool selectNewItems)
        {
            newSymbolFamily = newSymbolFamily.ToShortEquiv();
            newItems = new List<VR_Notehead>();
            {
                var filtered = nhs.Where(a => a.SymbolType == Symbol.WholeRest || (a.SymbolType.IsWholeNote() && !(a.SymbolType.ToShortEquiv() == newSymbolFamily))).ToArray();
                SetSymbol(filtered, newSymbolFamily.ToWholeNoteEquiv(), ref newItems, out bool selectNewItems2);
                selectNewItems = selectNewItems2;
            }
            {
                var filtered = nhs.Where(a => a.SymbolType == Symbol.HalfRest || (a.SymbolType.IsHalfNote() && !(a.SymbolType.ToShortEquiv() == newSymbolFamily))).ToArray();
                SetSymbol(filtered, newSymbolFamily.ToHalfNoteEquiv(), ref newItems, out bool selectNewItems2);
                selectNewItems |= selectNewItems2;
            }
            { //must come last:
                var filtered = nhs.Where(a => (a.SymbolType.IsRest() || (a.SymbolType.IsShortNote() && !(a.SymbolType == newSymbolFamily)))).ToArray();
                SetSymbol(filtered, newSymbolFamily, ref newItems, out bool selectNewItems2);
                selectNewItems |= selectNewItems2;
            }
        }

        /// <summary>
        /// A note can become a rest only when it is a Notehead and no other note in its bar shares
        /// its beat. For example, either note of a two-note chord at one beat is refused.
        /// </summary>
        public static bool ToRest_Legal(MusObj_NoteType m)
        {
            return m is Notehead && !m.ParentBar.MyNotes.Notes.Where(a => a.beat.BeatEquals(m.beat) && a != m).Any();
        }

        /// <summary>
        /// Results are gathered in a local list and appended to the ref list at the end, so
        /// repeated calls from the wrappers add up. PerformASafeAction groups the filtered items by
        /// their bar's VR.
        /// </summary>
        public static void SetSymbol(MusObj_NoteType[] nhs, Symbol newS, ref List<VR_Notehead> newItems, out bool selectNewItems)
        {
            selectNewItems = false;
            List<VR_Notehead> newItens = new List<VR_Notehead>();
            if (newS == Symbol.Rest)
            {
                BarVisualRep.PerformASafeAction(nhs.Where(a=>ToRest_Legal(a)).ToArray(),a=>a.ParentBar.VR, cur =>
                {
                    // An earlier exchange in the same batch can dispose an item, so disposed items
                    // are skipped.
                    if (cur is Notehead && !cur.IsDisposed)
                    {
                        newItens.Add(cur.ParentBar.VR.ExchangeNoteForRest(cur.VR as VR_Notehead, cur as Notehead));
                    }
                },UndoLevel.DontPut,SafeActionType.AddRest);
                // Selection is requested for the rest conversion even when no item passed
                // ToRest_Legal.
                selectNewItems = true;
            }
            else
            {
                List<VR_Notehead> deletedItems = new List<VR_Notehead>();
                BarVisualRep.PerformASafeAction(nhs.Where(a=>SymbolLegalToChange(a,newS)).ToArray(),a=>a.ParentBar.VR, cur=>
                {
                    SetSymbol_Sub(newS, newItens, ref deletedItems, cur);
                },UndoLevel.DontPut,SafeActionType.ChangeSymbol_NoteOnly);
                // Only rest-to-note exchanges fill deletedItems. When that happens, every input VR
                // that was not replaced is added beside the new ones, so the whole set can be
                // selected again. Otherwise nothing is added and selectNewItems stays false.
                if (deletedItems.Any())
                {
                    newItens.AddRange(nhs.Select(a => a.VR as VR_Notehead).Except(deletedItems));
                    selectNewItems = true;
                }
            }
            newItems.AddRange(newItens);
        }

        /// <summary>
        /// Applies newS to one item. A rest is exchanged for a note. A Notehead going to a whole or
        /// half symbol is checked for fit first. A whole or half note going to another symbol is
        /// shortened through the bar container. Any other Notehead or grace note only has its
        /// symbol set. If a whole or half target does not fit, the note is left unchanged.
        /// </summary>
        private static void SetSymbol_Sub(Symbol newS, List<VR_Notehead> newItens, ref List<VR_Notehead> deletedItems, MusObj_NoteType cur)
        {
            if (cur.IsDisposed)
            {
                return;
            }
            else if (cur is Rest)
            {
                // The old VR is recorded before the exchange so SetSymbol can leave it out of the
                // reselection list.
                deletedItems.Add(cur.VR as VR_Notehead);
                VR_Notehead vrn = (VR_Notehead)cur.VR.ParentContainer.ExchangeRestForNote(cur.VR as VR_Notehead,(Rest)cur, newS);
                newItens.Add(vrn);
                // If the exchange produced a note whose symbol differs from a whole or half
                // target, the call recurses on the new note, which is not a Rest, so it takes the
                // note branch and its fit checks.
                if((newS.IsWholeNote() || newS.IsHalfNote()) && vrn.MRGeneric.SymbolType != newS)
                {
                    SetSymbol_Sub(newS,newItens,ref deletedItems, vrn.MRGeneric as MusObj_NoteType);
                }
            }
            else if (cur.SymbolType != newS)
            {
                bool changeingToWholeOrHalf = newS.IsWholeNote();
                bool changingToHalf = newS.IsHalfNote();
                if(cur is Notehead && (changeingToWholeOrHalf || changingToHalf))
                {
                    bool curIsWhole = cur.SymbolType.IsWholeNote();
                    // Same length category, for example a whole note moving to a whole symbol of
                    // another family. Only the symbol changes, so no fit check is needed.
                    if((changeingToWholeOrHalf && curIsWhole) || (changingToHalf && cur.SymbolType.IsHalfNote()))
                    {//already of same type
                        cur.SetSymbolType(newS);
                        return;
                    }
                    Legal4WholeOrHalfNote(cur,newS,out bool fitsInCurrTuplet, out bool newTupletIsLegal);
                    var currTup = cur.GetTupType();
                    if(fitsInCurrTuplet)
                    {
                        if (curIsWhole)
                        {
                            // A whole note becoming a half goes through ShortenNote on the bar's
                            // visual container rather than a plain symbol change.
                            Symbol2MusObj_Shorten(cur.VR.ParentContainer, cur, newS);
                        }
                        else
                        {
                            cur.SetSymbolType(newS);
                            
                            // After its symbol changes, the note is removed and added back to the
                            // bar, allowing transfer of slurs and ties, so the bar rebuilds its
                            // contents around the new length.
                            cur.ParentBar.RemoveNote(cur,true,false);
                            cur.ParentBar.AddNote(cur, true, allowTransferOfSlursAndTies: true,false);
                        }
                    }
                }
                else if (cur.SymbolType.IsWholeNote() || cur.SymbolType.IsHalfNote())
                {
                    Symbol2MusObj_Shorten(cur.VR.ParentContainer, cur, newS);
                }
                else if (cur is Notehead || (cur is Notehead_Grace && newS != Symbol.Rest))
                {
                    // Short-to-short changes need only the symbol. Grace notes reach here only for
                    // non-rest targets.
                    cur.SetSymbolType(newS);
                }
            }
        }

        private static void Symbol2MusObj_Shorten(BarVisualRep bc, MusObj_NoteType m, Symbol newS)
        {
            bc.ShortenNote(m, newS);
        }

        /// <summary>
        /// Grace notes may not become rests, whole notes or half notes. Every other combination
        /// passes this check.
        /// </summary>
        private static bool SymbolLegalToChange(MusObj_NoteType mn, Symbol s)
        {
            if(mn is Notehead_Grace)
            {
                if(s.IsRest() || s.IsWholeNote() || s.IsHalfNote())
                {
                    return false;
                }
            }
            
            return true;
        }

        
        /// <summary>
        /// Converts newS's duration to a real duration under the note's tuplet type.
        /// fitsInCurrTuplet is true only if that span stays before the next Notehead or
        /// non-automatic rest (or the bar's last timing break) and also before the tuplet's next
        /// real timing break after the note's beat. For example, a note at beat 1 with real
        /// duration 2 ends at 3; if the next Notehead is at beat 2, it does not fit. Grace notes
        /// never fit. newTupletIsLegal is always set to false.
        /// </summary>
        public static void Legal4WholeOrHalfNote(MusObj_NoteType m, Symbol newS, out bool fitsInCurrTuplet, out bool newTupletIsLegal)
        {
            newTupletIsLegal = false;
            if(m is Notehead_Grace)
            {
                fitsInCurrTuplet = false;
                return;
            }
            TupletType tt = m.GetTupType();
            float curDur = SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(newS);
            float durWithTupDur = TupletType.TupletDuration2RealDuration(curDur,tt,true);
            bool durFits = DurWillFit(m, durWithTupDur);
            tt.GetTimingBreaks_Real_MustSplitOn(out _, out float[] realTimings);
            // Min requires at least one real timing break after m.beat; on an empty sequence it
            // throws InvalidOperationException.
            float realTimingBreakAfter = realTimings.Where(a=>a.BeatLargerThan(m.beat)).Min();
            fitsInCurrTuplet = durFits && (m.beat + durWithTupDur).BeatSmallerThanOrEqual(realTimingBreakAfter);
        }

        private static bool DurWillFit(MusObj_NoteType m, float dur)
        {
            // Automatically generated rests are ignored as limits. Only Noteheads and
            // non-automatic rests after the beat set the deadline.
            var prevDur = m.ParentBar.MyNotes.MinBeatLargerThan(m.beat, a=>(a is Rest && !a.VR.IsAutomaticallyGenerated) || a is Notehead);
            float deadline = prevDur == null ? m.ParentBar.TimeSig.TimingBreaks.Last() : prevDur.beat;
            return (m.beat + dur).BeatSmallerThanOrEqual(deadline);
        }

        /// <summary>
        /// An empty input returns an empty list before any session is read. A dud object is
        /// registered with the session's global safe-action helper under GroupMarks and
        /// deregistered at the end, around the per-note bar safe actions. Accidentals are applied
        /// in place when the bar allows them and are not returned. Other marks become Mark objects
        /// at the note's line and its beat span, and only these are returned.
        /// </summary>
        public static List<Mark> ApplyMark(MarkType markAddOrRemove, MusObj_NoteType[] notesAndGrace)
        {
            if (!notesAndGrace.Any())
            {
                return new List<Mark>();
            }
            Session sess = notesAndGrace.First().ParentBar.GetSession();

            SafeActionObjectDud mrQuarterSafeActionObj = new SafeActionObjectDud();
            sess.SafeActionHelper_Global.RegisterSafeAction(mrQuarterSafeActionObj, UndoLevel.DontPut, SafeActionType.GroupMarks);

            List<Mark> m2 = new List<Mark>();
            foreach (MusObj_NoteType n in GetNotesToAddMarkTo(notesAndGrace, markAddOrRemove))
            {
                n.ParentBar.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.ApplyMark);

                if (markAddOrRemove.IsAccidental())
                {
                    Bar b = n.ParentBar;
                    if (b.Legal2AddAccidental(n, markAddOrRemove))
                    {
                        b.ApplyAccidental_Unsafe(n, markAddOrRemove);
                    }
                }
                else
                {
                    Mark m = new Mark(markAddOrRemove, n.line, n.beat, n.beat_to, n, sess);
                    n.ParentBar.AddMark(m, false);
                    m2.Add(m);
                }

                n.ParentBar.VR.EndSafeAction();
            }

            sess.SafeActionHelper_Global.DeRegisterSafeAction(mrQuarterSafeActionObj);

            return m2;
        }

        private static IEnumerable<MusObj_NoteType> GetNotesToAddMarkTo(MusObj_NoteType[] itemsSelected, MarkType markAddOrRemove)
        {
            IEnumerable<MusObj_NoteType> m;
            try
            {
                // Grace notes are kept one by one. Noteheads collapse to one target per distinct
                // bar and beat, since Tuple equality compares values. The target is the parent of
                // the first full-size stem at that beat. For example, a selected three-note chord
                // yields one target.
                if (markAddOrRemove.IsSharedByAllNotesOnSameBeat())
                {
                    List<MusObj_NoteType> m2 = new List<MusObj_NoteType>(itemsSelected.Where(a => a is Notehead_Grace).Select(a=>a as MusObj_NoteType));
                    foreach (Tuple<Bar,float> cur in itemsSelected.Where(a=>a is Notehead).Select(a=>new Tuple<Bar,float>(a.ParentBar,a.beat)).Distinct())
                    {
                        m2.Add(cur.Item1.MyNotes.Stems.First(a => a.beat.BeatEquals(cur.Item2) && !a.IsGraceNoteSize).GetParent() as MusObj_NoteType);
                    }
                    m = m2;
                }
                else
                {
                    m = Mark2MusObj_SubMethod_GetNotes(itemsSelected, markAddOrRemove);
                }
            }
            catch (Exception q)
            {
                m = Enumerable.Empty<MusObj_NoteType>();
                string msg = "Known issue 4D8F0. ";
                try
                {
                    if (itemsSelected == null)
                    {
                        msg += "items selected is null";
                    }else if (itemsSelected.Any(a=>a==null))
                    {
                        msg += "One or more items are null";
                    }else
                    {
                        msg += "Items not null and no items in it are null";
                    }
                }
                catch
                {
                    msg += "Crash trying to make message";
                }
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(q, true, msg);
            }
            return m;
        }

        public static IEnumerable<MusObj_NoteType> Mark2MusObj_SubMethod_GetNotes(MusObj_NoteType[] itemsSelected, MarkType markAddOrRemove)
        {
            IEnumerable<MusObj_NoteType> m;
            // For accidentals, each selected Notehead brings along its tie chain, found with
            // LegalWhenIdentifyingRanges strictness. The combined set is sorted by beat and
            // limited to notes whose voice allows accidentals. For other marks, only Noteheads and
            // grace notes are kept, with no expansion.
            if (markAddOrRemove.IsAccidental())
            {
                var x1 = itemsSelected.Where(a => a is Notehead).SelectMany(a => (a as Notehead).GetTiedTo_Chain(Strictness.LegalWhenIdentifyingRanges)).Distinct().Select(a => a as Notehead);
                m = itemsSelected.Where(a => a is Notehead || a is Notehead_Grace).Concat(x1).OrderBy(a => a, Comparers.BeatComparer_M);
                m = m.Where(a => Legal2AddAccidentalsToMusObj(a));
            }
            else
            {
                m = itemsSelected.Where(a => a is Notehead || a is Notehead_Grace);
            }
            return m;
        }

        /// <summary>
        /// Accidentals are allowed only when GetMarriedVoices returns exactly one voice, that is,
        /// the voice is not married to another.
        /// </summary>
        public static bool Legal2AddAccidentalsToMusObj(MusObj_NoteType nh)
        {
            return nh.ParentBar.parentVoice.ParentMuso.GetMarriedVoices(nh.ParentBar.parentVoice).Length == 1;
        }

        /// <summary>
        /// Only the first existing roll tail on the stem is changed. RollDirectionNotSpecified
        /// resets its type, and any other roll type sets its target. Returns null when a roll
        /// exists and addOnly_DoNothingIfRollAlreadyExists is true. The safe action is opened and
        /// closed even when nothing changes.
        /// </summary>
        public static Tail AddOrChangeRoll(TailType tt, Stem s,bool addOnly_DoNothingIfRollAlreadyExists)
        {
            var tails = s.GetAllTails<Tail>().Where(a =>Tail.TailTypeIsRoll(a.TType)).ToArray();
            Tail t1 = null;
            s.ParentBar.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.RollMark);
            if (tails.Any())//if already exists
            {
                if (!addOnly_DoNothingIfRollAlreadyExists)
                {
                    if(tt == TailType.RollDirectionNotSpecified)
                    {
                        tails[0].SetTType(tt);
                    }
                    else
                    {
                        tails[0].SetRollTarget(tt);
                    }
                    t1 = tails[0];
                }
            }
            else
            {
                Tail t = new Tail(s, tt);
                s.ParentBar.AddTail(t);
                t1 = t;
            }
            s.ParentBar.VR.EndSafeAction();

            return t1;
        }

        /// <summary>
        /// Deep-disposes only the first roll tail found and opens no safe action itself.
        /// </summary>
        public static void RemoveTail_Unsafe(Stem s)
        {
            var tails = s.GetAllTails<Tail>().Where(a => Tail.TailTypeIsRoll(a.TType)).ToArray();
            if (tails.Any())
            {
                tails[0].DeepDispose();
            }
        }

        /// <summary>
        /// Sorts by location and ties each anchor to the first later note it may legally tie to,
        /// with Strict strictness, so a selection a, b, c yields the ties a–b and b–c. Safe actions
        /// are opened on the bars of the target notes. Pairs already tied are skipped. Fewer than
        /// two notes does nothing.
        /// </summary>
        internal static void TieNotes(Notehead[] curV)
        {
            if (curV.Length > 1)
            {
                curV = curV.OrderBy(a => (MusObj)a, Comparers.LocComparer).ToArray();
                foreach (Notehead curAnchor in curV)
                {
                    Notehead[] toTieTo = Tie_GetNotesToTieTo(curAnchor,  curV,false, Strictness.Strict);
                    var barsToDoActSafety = toTieTo.Select(a=>a.ParentBar).Distinct();
                    barsToDoActSafety.ForEach(a=>a.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.TieNotes));
                    foreach(Notehead cur in toTieTo)
                    {
                        if(!curAnchor.IsTiedTo(cur,Strictness.Strict)) //don't tie if already tied together
                        { 
                            BarVisualRep.GenerateTieOrSlur(curAnchor,cur,MarkType.Tie);
                        }
                    }
                    barsToDoActSafety.ForEach(a=>a.VR.EndSafeAction());
                }
            }
        }

        /// <summary>
        /// The array is not sorted. Only the first element yields a target, so at most one slur is
        /// made, from the first note to the last legal note.
        /// </summary>
        internal static void SlurNotes(Notehead[] curV)
        {
            if(curV.Length > 1)
            {
                foreach(Notehead curAnchor in curV)
                {
                    Notehead[] toSlurTo = Slur_GetNotesToSlurTo(curAnchor,curV);
                    var barsToDoActSafety = toSlurTo.Select(a => a.ParentBar).Distinct();
                    barsToDoActSafety.ForEach(a => a.VR.StartSafeAction(UndoLevel.DontPut, SafeActionType.SlurNotes));
                    foreach (Notehead cur in toSlurTo)
                    {
                        if (!curAnchor.IsSlurredTo(cur)) //don't slur if already slurred together
                        {
                            BarVisualRep.GenerateTieOrSlur(curAnchor,cur,MarkType.Slur);
                        }
                    }
                    barsToDoActSafety.ForEach(a => a.VR.EndSafeAction());
                }
            }
        }

        /// <summary>
        /// Expects the array in beat order. The last note gets nothing. Otherwise only notes after
        /// nh are considered: all legal ones when force_getAllTiesBetweenNotes is set, else just
        /// the first. For example, with [a, b, c], anchor a, b illegal and c legal, the result is
        /// [c].
        /// </summary>
        internal static Notehead[] Tie_GetNotesToTieTo(Notehead nh, Notehead[] selectedNotesInSameVoiceOrderedByBeat,bool force_getAllTiesBetweenNotes,Strictness tiesMustBeTechnicallyTies)
        {
            if (nh == selectedNotesInSameVoiceOrderedByBeat.Last()) //was last note in selection list
            {
                return new Notehead[]{ }; //return empty enum
            }
            int currIndex = selectedNotesInSameVoiceOrderedByBeat.IndexOf(a=>a==nh);
            if(force_getAllTiesBetweenNotes)
            {
                return selectedNotesInSameVoiceOrderedByBeat.SubArray_Ienum(currIndex + 1).Where(a=>nh.IsLegalToTieTo(a, tiesMustBeTechnicallyTies)).ToArray();
            }
            else
            {
                var v = selectedNotesInSameVoiceOrderedByBeat.SubArray_Ienum(currIndex + 1).FirstOrDefault(a => nh.IsLegalToTieTo(a, tiesMustBeTechnicallyTies));
                return v == null ? new Notehead[] { } : new Notehead[] { v };
            }
        }

        /// <summary>
        /// Only the first note of the selection gets a target: the last note in the array that may
        /// legally be slurred to it. Every other note gets an empty array.
        /// </summary>
        internal static Notehead[] Slur_GetNotesToSlurTo(Notehead nh,Notehead[] selectedNotesInSameVoiceOrderedByBeat)
        {
            if (nh == selectedNotesInSameVoiceOrderedByBeat.First())
            {
                var v = selectedNotesInSameVoiceOrderedByBeat.Where(a => a.IsLegalToSlurTo(nh)).LastOrDefault();
                return v == null ? new Notehead[0] : new Notehead[] { v };
            }
            return new Notehead[0];
        }

        /// <summary>
        /// Skips items that are disposed, have no parent bar or have a disposed VR or no container.
        /// The rest are grouped by container, and each item's Publisher don't-draw flag is set to
        /// dontDraw.
        /// </summary>
        internal static void SetPublishVisibility_AssumesAllSiblingsSelected(bool dontDraw,IEnumerable<MusObj> ms)
        {
            BarVisualRep.PerformASafeAction(ms.Where(a=>!a.IsDisposed && a.ParentBar != null && !a.VR.IsDisposed && a.VR.ParentContainer != null).ToArray(),a => a.VR.ParentContainer, cur =>
            {
                cur.SetDontDraw_SingleFlag(DontDraw_Reasons.Publisher, dontDraw);
            },UndoLevel.DontPut, SafeActionType.UseOrNotUsePublisher);
        }
    }
}
