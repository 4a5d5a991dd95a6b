/*
 * Handles stem-direction changes, the bar's child visuals, note shortening and two deferred
 * queues: one for stem-top alignment and one for tail refresh. A public stem change covers every
 * married bar. Legality is checked on all of them before any is touched, and each bar's change
 * runs inside StartSafeAction/EndSafeAction. Alignment and tail refresh are first recorded as
 * beats in record lists. The *_PerformRequests methods later drain those lists: they deduplicate
 * by beat or tuplet, do the work and clear the list. suppressAlignStemTop_Requests is set around
 * batches so that work done inside them queues no new alignment, and it is rolled back afterwards.
 */
using Sanford.Multimedia.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ProtoBuf;
using DRWPF.SydeRio;
using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep : SafeActionObjectDud, ISafeActionPerformer
    {
        #region StemDirections

        /// <summary>
        /// Maps every selected note and guide to its tuplet and keeps each tuplet once, so a tuplet
        /// with three selected members is changed only once.
        /// </summary>
        public void ChangeStemDirOfNoteAndGuides_Safe_NoteTypeOnly(StemDirection s, Func<IMusObjPlaceHolder, bool> selector)
        {
            var tups = b.MyNotes
                .Where(selector)
                .Concat(GetAllGuides().Where(selector))
                .Select(a => GetTupletType(a.beat))
                .Distinct().ToArray();
            foreach (var cur in tups)
            {
                ChangeStemDirOfNoteAndGuides_Safe(s, cur);
            }
        }

        public void ChangeStemDirOfNoteAndGuides_Safe(StemDirection s, TupletType asN)
        {
            var barsToBeMarried = GetBarsToBeMarried();
            // If any married bar refuses, no bar changes, so married bars never end up with mixed
            // directions from one call.
            if (barsToBeMarried.All(a => a.Legal2ChangeStemDir_ThisBarOnly(asN, s)))
            {
                foreach (var bar in barsToBeMarried)
                {
                    bar.ChangeStemDirOfNoteAndGuides_Safe_ThisBarOnly(s, asN);
                }
            }
        }

        public void ChangeStemDirOfNoteAndGuides_Safe_ThisBarOnly(StemDirection s, TupletType asN)
        {
            StartSafeAction(UndoLevel.Normal, SafeActionType.StemDirection);
            // ignoreLegalities is false, so _US checks legality again across married bars before
            // changing this bar.
            ChangeStemDirOfNoteAndGuides_US(s, asN, false);
            EndSafeAction();
        }

        public void ChangeStemDirOfGraceNotes_Safe(StemDirection s, float timing)
        {
            StartSafeAction(UndoLevel.Normal, SafeActionType.StemDirection);
            
            // While suppressed, AlignStemTops_Request records nothing, so the per-note changes
            // below queue no alignment. At most one request for the timing is added after the
            // rollback.
            suppressAlignStemTop_Requests.Suppress = true;

            var notes = b.MyNotes.GraceNotes.Where(a => a.beat.BeatEquals(timing)).ToArray();
            foreach (var note in notes)
            {   
                ChangeStemDirOfNote_Sub(s, note, true);
            }

            suppressAlignStemTop_Requests.RollBack();

            // Alignment is requested only if some changed grace note has stem AOI dependants.
            // guides is false, so the request targets real Stem objects.
            if (notes.Any(a => a.AOIDeps_Stems.Any()))
                AlignStemTops_Request(timing, false);

            EndSafeAction();
        }

        /// <summary>
        /// Changes notes and rests of the tuplet with AOI recalculation, then sets guides directly,
        /// notifies the bar, refreshes each note's beat and queues a guide-stem alignment at the
        /// tuplet start.
        /// </summary>
        void ChangeStemDirOfNoteAndGuides_US(StemDirection s, TupletType asN, bool ignoreLegalities)
        {
            if (!ignoreLegalities && !Legal2ChangeStemDir_IncludingMarriedBars(asN, s)) return;

            var notes = b.GetTupletGroup_NotesAndRestsOnly(asN);
            foreach (var note in notes)
            {
                ChangeStemDirOfNote_Sub(s, note, true);
            }
                        
            var notesAndGuides = GetGuidesInTuplet(asN);
            foreach (var note in notesAndGuides)
            {
                note.SetStemDir(s);
            }

            b.NotifyStemDirChanged(asN);
            foreach (var beat in notes.Select(a => a.beat))
            {
                b.RefreshStemAndMarkParent(beat);
            }

            // guides is true, so this queues alignment of guide placeholder stems keyed on the
            // tuplet's start timing.
            AlignStemTops_Request(asN.timingStartOn, true);

            ParentVR.InvalidateGuideNoteMaxAndMin();
        }

        public bool Legal2ChangeStemDir_IncludingMarriedBars(TupletType tup, StemDirection? dir)
        {
            return GetBarsToBeMarried().All(a => a.Legal2ChangeStemDir_ThisBarOnly(tup, dir));
        }

        /// <summary>
        /// The only rule shown applies when the document forces whole-note stems up. A tuplet
        /// containing a whole note then accepts only Up, and a null direction counts as not Up, so
        /// it returns false.
        /// </summary>
        public bool Legal2ChangeStemDir_ThisBarOnly(TupletType tup, StemDirection? dir)
        {
            if (b.GetParentDocument().S.forceWholeNoteStemsUp)
            {
                var tuple = b.GetTupletGroup_NotesAndRestsOnly(tup);
                if ((tuple.Any(a => a.SymbolType.IsWholeNote())) &&
                    dir != StemDirection.Up)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the transitive set of AOI dependants. The list grows while the index loop runs,
        /// so newly appended items are visited too. Except removes items already present, so the
        /// loop ends even when dependants refer back to each other.
        /// </summary>
        void ChangeStemDirOfNote_Sub(StemDirection s, MusObj_NoteType cur, bool calculateAOI)
        {
            var deps = cur.GetAllAOIDependants_AsList();
            for (int i = 0; i < deps.Count; i++)
            {
                var tails = deps[i].GetAllAOIDependants();
                deps.AddRange(tails.Except(deps));
            }

            // Nothing happens when the note and every dependant already point in direction s.
            if (cur.StemDirection != s || deps.Any(a => a.StemDirection != s))
            {
                // Dependants stay suppressed while the note's direction changes, so they make no
                // AOI requests or calculations of their own. The note's AOI is then recalculated
                // once, if asked.
                for (int i = 0; i < deps.Count; i++)
                {
                    deps[i].VR.suppressAOIRequestsAndCalcs.Suppress = true;
                }

                cur.SetStemDir_DontUpdateAOIDirectly(s);

                for (int i = 0; i < deps.Count; i++)
                {
                    deps[i].VR.suppressAOIRequestsAndCalcs.RollBack();
                }

                if (calculateAOI)
                    cur.VR.CalcAOI();
            }                        
        }

        /// <summary>
        /// Resets non-grace stems of all tuplets across the married bars, then sets each married
        /// bar's grace notes, per distinct beat, to the voice's default grace direction. Each grace
        /// change is its own safe action.
        /// </summary>
        internal static void SetStemsToDefault(Bar b)
        {
            var marriedBars = b.parentVoice.ParentMuso.GetMarriedBars(b).Select(a => a.VR).ToArray();
            var tups = b.VR.GetTuplets();
            
            b.VR.SetStemDirsToDefault_NonGN(marriedBars, tups);
            var gndefault = b.parentVoice.GetStemDirection_Grace();
            
            foreach (var barVr in marriedBars)
            {
                foreach (var grace in barVr.b.MyNotes.GraceNotes.Select(a => a.beat).Distinct(Comparers.BeatComparer))
                {
                    barVr.ChangeStemDirOfGraceNotes_Safe(gndefault, grace);
                }
            }
        }

        #endregion

        #region Manage VR chain        
        /// <summary>
        /// The mark keeps its existing visual, so AddObj runs with generateControl false before the
        /// bar re-adds the mark, all within one undoable action.
        /// </summary>
        public void ReInsertMusObjWithExistingVR(MusObj_MarkType m, bool splitNotesIfSplittingType)
        {
            StartSafeAction(UndoLevel.Normal, SafeActionType.EditNotes);

            AddObj(m.VR, false);
            b.AddMark(m, splitNotesIfSplittingType);

            EndSafeAction();
        }

        /// <summary>
        /// Appends the child, gives it the bar's position calculator when it differs, and makes the
        /// bar its parent. A control is generated only when asked and not recycled.
        /// </summary>
        void AddObj(VR_MusObj m, bool generateControl = true)
        {   
            _kids.Add(m);
            if (m.posX != b.PosX)
            {
                m.SetPosXCalc(b.PosX);
            }
            m.ParentContainer = this;
            if (generateControl && !m.RecyclesControl)
            {
                m.GenerateControlAndAttach();
            }

            // A note-type guide placeholder is collapsed unless guides are shown for all, or the
            // mouse is over its tuplet's start.
            if (ControlSettings.S.ShowGuides != ShowGuidesType.All &&
               m.MusicRepresentation is MusObjPlaceHolder_NoteType && !MouseIsOver(m.MusicRepresentation.GetTupType().timingStartOn))
            {
                m.Visibility = Visibility.Collapsed;
            }

            if (control != null)
            {
                control.LayoutRoot.AddObj(m);
            }
            ParentVR.InvalidateGuideNoteMaxAndMin();
        }

        /// <summary>
        /// Mirrors AddObj: it detaches the child from the list, parent, position calculator and
        /// layout, then invalidates the parent's guide max and min.
        /// </summary>
        void RemoveChild(VR_MusObj m)
        {
            _kids.Remove(m);
            m.ParentContainer = null;

            m.SetPosXCalc((XPosCalculator2)null);
            if (control != null)
            {
                control.LayoutRoot.RemoveChild(m);
            }
            ParentVR.InvalidateGuideNoteMaxAndMin();
        }
        #endregion

        #region Arc Related
        internal void ShortenNote(MusObj_NoteType m, Symbol newS)
        {
            StartSafeAction(UndoLevel.Normal, SafeActionType.EditNotes);

            // The symbol is set first, so the duration below is computed from the new symbol and
            // then passed to the bar to shorten the note.
            m.SetSymbolType(newS);

            float newF = SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(newS, 1, false);
            m.ParentBar.ShortenNote(m, newF);
            // Split data at the note's beat is refreshed after the bar has changed the duration.
            RefreshSplitInto(m.beat);

            EndSafeAction();
        }
        #endregion

        #region Align Stem Tops
        void AlignStemTops_Request(float beat, bool guides)
        {
            if (!suppressAlignStemTop_Requests.Suppress)
            {
                // Each request stores a beat and a type marker: MusObjPlaceHolder_Stem for guides,
                // Stem for real stems.
                record_AlignStemTops.Add(new Tuple<float, Type>(beat, guides ? typeof(MusObjPlaceHolder_Stem) : typeof(Stem)));
            }
        }

        void AlignStemTops_PerformRequests()
        {
            // Requests with equal beats and the same marker collapse to one.
            var aligns = record_AlignStemTops.Distinct((a, b) => a.Item1.BeatEquals(b.Item1) && a.Item2 == b.Item2);
            List<TupletType> ns = new List<TupletType>();
            List<TupletType> gs = new List<TupletType>();
            foreach (var cur in aligns)
            {
                if (cur.Item2 == typeof(Stem))
                {
                    // Skipped when a tuplet already aligned for real stems covers this beat, so
                    // each tuplet is aligned once per pass.
                    if (ns.Any(a => a.TraversesOverBeat(cur.Item1, true))) continue;
                    var tt = AlignStemTops(cur.Item1, false);

                    ns.Add(tt);
                }
                else
                {
                    if (gs.Any(a => a.TraversesOverBeat(cur.Item1, true))) continue;
                    var tt = AlignStemTops(cur.Item1, true);

                    gs.Add(tt);
                }
            }

            // The queue is cleared after the pass, so requests added during alignment are dropped.
            record_AlignStemTops.Clear();
        }
        /// <summary>
        /// Gathers the stems in the beat's tuplet that carry at least one standard-type tail. It
        /// then repeatedly aligns the connected group of the first remaining stem and removes that
        /// group. The group always contains that stem, so each pass removes at least one and the
        /// loop ends.
        /// </summary>
        TupletType AlignStemTops(float beat, bool guides)
        {
            var tt = GetTupletType(beat);

            List<IMusObjPlaceHolder_StemExtension> stems;
            if (guides)
            {
                stems = new List<IMusObjPlaceHolder_StemExtension>(
                    empties_stems.Select(a => a.MRGeneric as MusObjPlaceHolder_Stem).Where(a => a.BeatWithinTuplet(tt) && a.GetAllTails().Any(d => Tail.TailTypeIsStandardType(d.TType))));
            }
            else
            {
                stems = new List<IMusObjPlaceHolder_StemExtension>(//lets just use actual stems to start with:
                    b.MyNotes.Stems.Where(a => a.BeatWithinTuplet(tt) && a.GetAllTails().Any(d => Tail.TailTypeIsStandardType(d.TType))));
            }

            while (stems.Any())
            {
                foreach (var alignedStem in AlignStemTops(stems[0]))
                {
                    stems.Remove(alignedStem);
                }
            }

            // The tuplet is returned so AlignStemTops_PerformRequests can skip later beats inside
            // it.
            return tt;
        }

        IEnumerable<IMusObjPlaceHolder_StemExtension> AlignStemTops(IMusObjPlaceHolder_StemExtension alreadyExistingOnBeat)
        {
            //its useful to parse the tails in order to minimize branching and recursive calls:
            var connectedGroup = GetConnectedStems(alreadyExistingOnBeat);
            AlignStemTops(connectedGroup);
            return connectedGroup;
        }

        void AlignStemTops(IEnumerable<IMusObjPlaceHolder_StemExtension> connectedGroup)
        {
            // An empty group is ignored, as is a guide group while guide-only alignment is
            // suppressed. Requests are suppressed while heights change.
            if (connectedGroup.Any() && !(suppressAlignStemTopsForGuidesOnly && connectedGroup.First() is MusObjPlaceHolder_Stem))
            {
                suppressAlignStemTop_Requests.Suppress = true;
                var stems = connectedGroup.Select(a => (a as IMusObjPlaceHolder)?.VR as VR_Stem).ToArray();
                if (stems.Any())
                {
                    bool isGraceSize = (connectedGroup.First() as IMusObjPlaceHolder).IsGraceNoteSize; 
                    // Five line distances is the limit that non-grace stems are extended to.
                    float heightInDU_StemsMustBeExtendedTo = this.GetSession().P.distBetweenLines * 5;

                    float dys;
                    // When any stem needs extension for a 32nd-note tail, dys adds a fixed
                    // distance beyond that limit.
                    if (stems.Any(a => a.RequiresExtendFor32NoteTail()))
                    {
                        var smp = this.GetSession().P;
                        dys = smp.FromDesignUnits(1000) * (isGraceSize ? smp.graceNoteSizeMultiplier : 1);
                    }
                    else dys = 0;

                    // Up stems share the lowest bottom of the group. Example with distBetweenLines
                    // 10 (limit 50), dys 0 and offsets 0: stems whose Bottom minus Height are 60
                    // and 40 give bottom 40 and min(40,50) is 40. The first stem is then extended
                    // by 20 and the second by 0.
                    if ((connectedGroup.First() as IMusObjPlaceHolder).GetStemDirection() == StemDirection.Up)
                    {
                        float bottom = stems.Min(a => a.AreaOfInfluence.Bottom - (a.MRGeneric.Height + a.CalculateAndSaveOffsetFromLine()));

                        if (!isGraceSize)
                        {
                            bottom = Math.Min(bottom, heightInDU_StemsMustBeExtendedTo) - dys;
                        }

                        int bottomI = (int)Math.Round(bottom);

                        foreach (var curStem in stems)
                        {
                            int stemBottom = curStem.AreaOfInfluence.Bottom - curStem.MRGeneric.Height;
                            curStem.HeightExtendedByMatchHeight = stemBottom - bottomI;
                        }
                    }
                    else
                    {
                        // Down stems mirror this with the highest top, clamped upward to the limit
                        // and pushed out by dys.
                        float top = stems.Max(a => a.AreaOfInfluence.Top + (a.MRGeneric.Height + a.CalculateAndSaveOffsetFromLine()));

                        if (!isGraceSize)
                        {
                            top = Math.Max(top, heightInDU_StemsMustBeExtendedTo) + dys;
                        }

                        int topI = (int)Math.Round(top);

                        foreach (var curStem in stems)
                        {
                            int stemTop = curStem.AreaOfInfluence.Top + curStem.MRGeneric.Height;
                            curStem.HeightExtendedByMatchHeight = topI - stemTop;
                        }
                    }
                }

                suppressAlignStemTop_Requests.RollBack();
            }
        }

        /// <summary>
        /// Walks the Left tails as a growing list. Each tail links a left and a right parent stem,
        /// and every newly found stem adds its own Left tails. The found and searchList checks keep
        /// each stem and tail once, so the walk ends. The result always starts with first.
        /// </summary>
        List<IMusObjPlaceHolder_StemExtension> GetConnectedStems(IMusObjPlaceHolder_StemExtension first)
        {
            List<IMusObjPlaceHolder_TailExtension> searchList = new List<IMusObjPlaceHolder_TailExtension>(first.GetAllTails().Where(a => a.TType == TailType.Left));
            List<IMusObjPlaceHolder_StemExtension> found = new List<IMusObjPlaceHolder_StemExtension>() { first };
            for (int i = 0; i < searchList.Count; i++)
            {
                var parL = searchList[i].GetParentLeft();
                var parR = searchList[i].GetParentRight();

                if (parL != null && !found.Contains(parL))
                {
                    found.Add(parL);
                    var newFound = parL.GetAllTails().Where(a => a.TType == TailType.Left).ToArray();
                    searchList.AddRange(newFound.Except(searchList));
                }

                if (parR != null && !found.Contains(parR))
                {
                    found.Add(parR);
                    var newFound = parR.GetAllTails().Where(a => a.TType == TailType.Left).ToArray();
                    searchList.AddRange(newFound.Except(searchList));
                }
            }
            return found;
        }
        #endregion

        #region Refresh Tails
        /// <summary>
        /// Grace refresh requests are keyed by beat alone, not by tuplet.
        /// </summary>
        void RefreshTails_Grace_Request(float timing)
        {
            record_RefreshTails_Grace.Add(timing);
        }

        float[] RefreshTails_Grace_PerformRequests()
        {
            // While tail generation is suppressed, the method returns null and keeps the queue, so
            // a later call still handles those beats.
            if (!SuppressTailGeneration)
            {
                var found = record_RefreshTails_Grace.Distinct(Comparers.BeatComparer).ToArray();
                foreach (var cur in found)
                {
                    RefreshTails_Grace(cur);
                }
                record_RefreshTails_Grace.Clear();

                return found;
            }
            return null;
        }

        /// <summary>
        /// Routes each object by type: grace-sized objects first, then real MusObj notes, and guide
        /// placeholders otherwise. Each kind goes to its own queue.
        /// </summary>
        void RefreshTails_Request(IMusObjPlaceHolder m)
        {
            if (m.IsGraceNoteSize)
            {   
                RefreshTails_Grace_Request(m.beat);
            }
            else if (m is MusObj)
            {
                RefreshTails_NonGrace_Request(m.beat);
            }
            else
            {
                RefreshTails_NonGrace_Guides_Request(m.beat);
            }
        }

        void RefreshTails_NonGrace_Request(float timing)
        {
            record_RefreshTails.Add(timing);
        }

        TupletType[] RefreshTails_NonGrace_PerformRequests()
        {
            if (!SuppressTailGeneration)
            {
                // Beats are turned into tuplets and deduplicated, so tails and dots are refreshed
                // once per tuplet.
                TupletType[] found = record_RefreshTails.Select(a => GetTupletType(a)).Distinct().ToArray();
                foreach (var cur in found)
                {
                    RefreshTails_AndDots_NonGrace(cur);
                }
                record_RefreshTails.Clear();

                return found;
            }
            return null;
        }

        void RefreshTails_NonGrace_Guides_Request(float timing)
        {
            record_RefreshTails_Guides.Add(timing);
        }

        TupletType[] RefreshTails_NonGrace_Guides_PerformRequests()
        {
            if (!SuppressTailGeneration)
            {
                // Guide refreshes run once per tuplet, keyed on its start timing.
                TupletType[] found = record_RefreshTails_Guides.Select(a => GetTupletType(a)).Distinct().ToArray();
                foreach (var cur in found)
                {
                    RefreshTails_NonGrace_Guide(cur.timingStartOn);
                }
                record_RefreshTails_Guides.Clear();

                return found;
            }
            return null;
        }

        /// <summary>
        /// Returns true only when generation is not suppressed. Each stem group of guide notes at
        /// the timing then gets its tails rebuilt with the placeholder stem and tail types.
        /// </summary>
        bool RefreshTails_NonGrace_Guide(float timing)
        {
            bool found = false;
            if (!SuppressTailGeneration)
            {
                found = true;
                var groups = GetStemsGrouped_GuideNotes(timing, false);
                foreach (var group in groups)
                {
                    this.RefreshTails_NonGrace_GenericSub<MusObjPlaceHolder_Stem, MusObjPlaceHolder_Tail>(group);
                }
            }
            return found;
        }
        #endregion
    }
}
