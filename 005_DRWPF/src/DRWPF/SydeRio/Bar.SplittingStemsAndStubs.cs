namespace DRWPF.SydeRio
{
    using System;
    using System.Printing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.Linq;
    using ProtoBuf;
    using DRWPF.ControlLibrary;


    /// <summary>
    /// Bars `    define beats/ location of all notes and symbols on a staff`       
    /// </summary>
    public partial class Bar : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent, IComparable<Bar>
    {
        internal T ChainReaction_Get<T>(Func<Bar, T> getMethod, Func<Bar, bool> executeGetMethodIf, T continueSearchingIfFoundValueEquals, bool searchPrevRatherThanNextBar)
        {
            if (executeGetMethodIf(this))
            {
                T value2Check = getMethod(this);
                // A null value or a value equal to the sentinel sends the search on to the
                // neighbouring bar. The result is default once the chain runs out.
                if (value2Check != null && !value2Check.Equals(continueSearchingIfFoundValueEquals))
                {
                    return value2Check;
                }
            }
            if (searchPrevRatherThanNextBar)
            {
                if (PrevBar != null)
                {
                    return PrevBar.ChainReaction_Get(getMethod, executeGetMethodIf, continueSearchingIfFoundValueEquals, true);
                }
            }
            else
            {
                if (NextBar != null)
                {
                    return NextBar.ChainReaction_Get(getMethod, executeGetMethodIf, continueSearchingIfFoundValueEquals, false);
                }
            }
            return default;
        }
        public List<T> ChainReaction_Get<T>(Func<Bar, IEnumerable<T>> getMethod, Func<Bar, bool> executeGetMethodIf, Func<T, bool> stopSearchingIfFoundValuesContain, bool searchPrevRatherThanNextBar)
        {
            List<T> retList = new List<T>();
            if (executeGetMethodIf(this))
            {
                var value2Check = getMethod(this);
                retList.AddRange(value2Check);
                // The values of every bar visited are gathered, and the search stops at the first
                // bar whose values match the predicate.
                if (value2Check.Any(stopSearchingIfFoundValuesContain))
                {
                    return retList;
                }
            }
            if (searchPrevRatherThanNextBar)
            {
                if (PrevBar != null)
                {
                    retList.AddRange(PrevBar.ChainReaction_Get(getMethod, executeGetMethodIf, stopSearchingIfFoundValuesContain, true));
                }
            }
            else
            {
                if (NextBar != null)
                {
                    retList.AddRange(NextBar.ChainReaction_Get(getMethod, executeGetMethodIf, stopSearchingIfFoundValuesContain, false));
                }
            }
            return retList;
        }

        internal void NotifySymbolChanged(MusObj_NoteType musObj_NoteType, Symbol oldSymbol)
        {
            if (!musObj_NoteType.SymbolType.IsRest())
            {
                EnsureSameNoteheadOnSameBeat_ox(musObj_NoteType.SymbolType, musObj_NoteType.beat);
            }
            // Lines below 0 or above 10 lie off the five-line staff, so the ledger lines have to
            // be redrawn.
            if (musObj_NoteType.line < 0 || musObj_NoteType.line > 10)
            {
                VR.InvalidateLedgerLines(musObj_NoteType);
            }
        }


        public void SplitTupNotesAndRests()
        {
            // Split notes and rests, top down.
            // Any notes that were split previously will not need to be split again because the note after split is longer or equal to the maximum allowed duration.
            // but, you always need to iterate through all objects and split the ones that weren't when the user did an action e.g. move, paste, add note, etc.
            // Note down the beats that notes and rests have been split on - but continue doing a few checks with the first note in tup group after the split - in some cases
            // the end of a note may not be on the same beat as the end of the maximum allowed to fit in the two pars of a split tuple either side of the split.  In which case
            // we need to continue looking for the same problem because there might be another split.
            List<Rest> addRestsList = new List<Rest>();
            List<float> notesAlreadySplit = new List<float>();
            for (int i = 0; i < MyNotes.Notes.Count; i++)
            {
                TupletType tt = GetTupletAtMusobj(MyNotes.Notes[i]);
                // Beats that were already split are skipped, so only the first note or rest on a
                // beat is split. The rests it produces are added together only after both loops
                // have run.
                if (tt.forceSplit != ForceSplitOption.none && !notesAlreadySplit.Contains(MyNotes.Notes[i].beat))
                {
                    var durNoteTup = SplitNotesAndRests_CalcMaxAllowedDurTup(MyNotes.Notes[i]);
                    addRestsList.AddRange(SplitTupNote(MyNotes.Notes[i], durNoteTup, tt.GroupsOf_AsDurationTup));
                    notesAlreadySplit.Add(MyNotes.Notes[i].beat);
                }
            }
            for (int i = 0; i < MyNotes.Rests.Count; i++)
            {
                TupletType tt = GetTupletAtMusobj(MyNotes.Rests[i]);
                if (tt.forceSplit != ForceSplitOption.none && !notesAlreadySplit.Contains(MyNotes.Rests[i].beat))
                {
                    var durNoteTup = SplitNotesAndRests_CalcMaxAllowedDurTup(MyNotes.Rests[i]);
                    addRestsList.AddRange(SplitTupNote(MyNotes.Rests[i], durNoteTup, tt.GroupsOf_AsDurationTup));
                    notesAlreadySplit.Add(MyNotes.Rests[i].beat);
                }
            }
            AddRests(addRestsList);
        }

        public void SplitTupNotesAndRests(List<MusObj_NoteType> objsInTuplet)
        {
            // We're looking for (1) Objs on the same beat to be one smaller sized obj (2) Objs than span > 1 tuple span to be split at start of second or later tuplet.
            // Should only call this as a result of adding a single object - because of linear search over a tupple for objects splitting at specified beat.

            // 0. Null
            if (!objsInTuplet.Any())
                return;

            // 1. Variables
            TupletType tt = GetTupletAtMusobj(objsInTuplet[0]);
            List<Rest> addRestsList = new List<Rest>();
            List<float> notesAlreadySplit = new List<float>();
            // Sorting by beat makes the splits go earlier to later. The beat_to values of the
            // whole group are passed on, so durations count the objects that have not been added
            // yet.
            objsInTuplet.Sort((a, b) => a.beat.CompareTo(b.beat));

            // 2. Split
            for (int i = 0; i < objsInTuplet.Count; i++)
            {
                if (!notesAlreadySplit.Contains(objsInTuplet[i].beat))
                {
                    var durNoteMx = SplitNotesAndRests_CalcMaxAllowedDurTup(objsInTuplet[i]);
                    addRestsList.AddRange(SplitTupNote(objsInTuplet[i], durNoteMx, tt.GroupsOf_AsDurationTup, objsInTuplet.Select(a => a.beat_to).ToArray()));
                    notesAlreadySplit.Add(objsInTuplet[i].beat);
                }
            }

            // 3. Add Rest That Was Too Short To Be Added Earlier
            if (addRestsList.Count > 1)
                AddRests(addRestsList.SubArray_Ienum(0, addRestsList.Count - 2).ToArray());
            if (addRestsList.Any())
                AddNote<object>(addRestsList.Last(), false, true, null);
        }

        public static float SplitNotesAndRests_CalcMaxAllowedDurTup(MusObj_NoteType noteOrRest)
        {
            float maxDur; // 4/4, crotchet, semibreve, 2nd crochet has max duration of 1 - because nextCrotchetStart-1 is 4th crotchet not third as desired.
            TupletType tt = noteOrRest.GetTupType();
            tt.GetTimingBreaks_Real_MustSplitOn(out var otherBreaks, out var restBreakOnly);
            if (noteOrRest is Rest)
                restBreakOnly = restBreakOnly.Concat(otherBreaks).ToArray();
            // The maximum is the gap up to the nearest must-split break after the beat, converted
            // to tuplet duration. It is then floored to a legal note length by the split rules.
            // Rests also split on the other breaks.
            maxDur = TupletType.RealDuration2TupletDuration(restBreakOnly.MinWithCriteria(a => GenMethods.Beat1LargerThan(a, noteOrRest.beat)) - noteOrRest.beat, tt);
            var maxDur2 = GenMethods.ClosestNoteDuration_Floor_SplitRules(noteOrRest.SymbolType.Symbol2Duration_NoteOrRestOnly(1, true), maxDur);
            maxDur = Math.Min(maxDur, maxDur2);
            return maxDur;
        }

        private List<Rest> SplitTupNote(MusObj_NoteType note, float maxAllowedDur_Note_Tup, float maxAllowedDur_Rest_Tup)
        {
            return SplitTupNote(note, maxAllowedDur_Note_Tup, maxAllowedDur_Rest_Tup, null);
        }

        private List<Rest> SplitTupNote(MusObj_NoteType note, float maxAllowedDur_Note_Tup, float maxAllowedDur_Rest_Tup, float[] beatsNotAddedYet)
        {
            List<Rest> restsToAdd = new List<Rest>(1);
            var tuplet = GetTupletAtBeat(note.beat);

            // Automatically lengthen note/rest that is too short?
            var currDur = GetBeatTupDuration_TupletLimited(note.beat, tuplet, DurationType.Tuplet, beatsNotAddedYet, note is Rest);
            var correDur = Math.Min(currDur, maxAllowedDur_Note_Tup);

            // Notes - Lengthen if too short. Must occur before duration calculated.
            if (note is Notehead)
            {
                var res = SymbolAndEnumMethods2.Duration2NoteSymbol_safe(note, correDur, true, out var splitPoints);
                note.SetSymbolType(res.First());
                correDur = splitPoints.First();
            }
            else if (note is Rest)
            {
                var res = SymbolAndEnumMethods.Duration2RestSymbol_safe(correDur, true, out var splitPoints);
                note.SetSymbolType(res.First());
                correDur = splitPoints.First();
            }
            else
            {
                throw new System.NotSupportedException("Note or Mark type not supported in this version");
            }
            // This is the real length of the shortened note or rest, and the first rest added by
            // the split starts right after it.
            double correctDuration_real = TupletType.TupletDuration2RealDuration(correDur, tuplet, true);
            var firstRestIsFlat = note is Rest;

            // Split
            if (currDur > correDur)
            {
                // Difference between nominal and actual duration of note
                float durToAdd = currDur - correDur;

                double currentTiming = Math.Round(note.beat, 5);
                // Each pass adds one rest after the shortened note or the previous rest. The next
                // rest starts where the last object ends in real time, and it is clipped to the
                // next tuplet timing break, to the rest maximum and to the duration still to
                // cover.
                while (GenMethods.Beat1LargerThan(durToAdd, 0f))
                {
                    // Loop is outer loop, and inner loop is locating next rest point. Termination condition is the difference between the nominal and actual time the note takes up.
                    currentTiming += correctDuration_real;
                    float nextRestStart = (float)Math.Round(currentTiming, 4);
                    float restLengthTup = GenMethods.ClosestNoteDuration_Floor_SplitRules(Math.Min(TupletType.RealDuration2TupletDuration((float)(tuplet.NextTupTimingBreakOrTupEnd_Real((float)currentTiming, float.NegativeInfinity, firstRestIsFlat) - currentTiming), tuplet), maxAllowedDur_Rest_Tup), durToAdd);
                    Rest r = new Rest(restLengthTup, note.line, nextRestStart, GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession());
                    restsToAdd.Add(r);
                    durToAdd -= restLengthTup;
                    // The advance for the next rest uses the tuplet duration of the rest just
                    // created. After the first pass every following rest is treated as flat.
                    correctDuration_real = TupletType.TupletDuration2RealDuration_Double(restLengthTup, tuplet, true);
                    firstRestIsFlat = true;
                }
            }
            return restsToAdd;
        }

        public bool TupletIsAuto(TupletType tt) => tt.Equals(this.TimeSig.ToTupletType(tt.timingStartOn, parentVoice.settings, false), false, true, false);
        private float RealDuration2TupletDuration(float durReal, MusObj m) => TupletType.RealDuration2TupletDuration(durReal, GetTupletAtMusobj(m));

        public void ShortenNote(MusObj_NoteType m, float newDurTup)
        {
            var noteEndReal = m.beat + TupletType.TupletDuration2RealDuration(newDurTup, GetTupletAtBeat(m.beat), true);
            this.InsertRests(noteEndReal, null, m.StemDirection);
        }



        public void RefreshStemAndMarkParent(float timing)
        {
            // By checking whether the count == 0 here we are potentially missing the case when there are 0 notes on the beat and an already existing stem to remove.
            // To cover this case we would need to move up this outer check, but at a cost to performance.  The current user behaviours don't require this check unless
            // the user has repeatedly pressed the REST button - which ought to anyway be disabled once the beat at the mouse is filled/ full of rests and/or notes.
            if (MyNotes.Notes.Any(a => GenMethods.BeatEquals(a.beat, timing)))
            {
                Stem alreadyExistingOnBeat = MyNotes.Stems.FirstOrDefault(a => GenMethods.BeatEquals(a.beat, timing) && !a.IsGraceNoteSize);
                Mark[] sharedMarks = MyMarks.Marks.Where(a => GenMethods.BeatEquals(a.beat, timing) &&
                    a.Marktype.IsSharedByAllNotesOnSameBeat() && a.GetParents().Any(par => par is MusObj_NoteType && !(par is Notehead_Grace))).ToArray();
                RefreshStemAndMarkParent(alreadyExistingOnBeat, sharedMarks, timing);
            }
        }

        public void RefreshStemAndMarkParent(Stem alreadyExistingOnBeat, Mark[] sharedMarks, float timing)
        {
            // Shouldn't call if stemheight doesn't need to be changed - performance hit caused by numerous AOI calculations.

            if (sharedMarks.Any() || alreadyExistingOnBeat != null)
            {
                // 3.A. Get/ set parents for mark & stem
                Notehead[] nhsOnBeat = MyNotes.Notes.Where(a => GenMethods.BeatEquals(a.beat, timing)).ToArray(); // We will be checking all Notes, even ones in the tuplet group that will not be used in this calc
                // When some noteheads on the beat are hidden and some are not, only the visible
                // ones decide the stem and mark parent. When all are hidden, all are used.
                Notehead[] marksOrStemsOnNotes = nhsOnBeat.Select(a => a.DontDraw).Distinct().Count() == 1 ? nhsOnBeat : nhsOnBeat.Where(a => !a.DontDraw).ToArray(); // Ignore top/bottom note which is now invisible so won't take part in any stem parenting calculations.
                var nhBottom = GenMethods.Min<Notehead, sbyte>(marksOrStemsOnNotes, a => a.line);
                var nhTop = GenMethods.Max<Notehead, sbyte>(marksOrStemsOnNotes, a => a.line);
                int heightBefore = 0;
                if (alreadyExistingOnBeat != null)
                {
                    // AOI requests are held back while the height changes, and RollBack restores
                    // the previous suppression.
                    alreadyExistingOnBeat.VR.suppressAOIRequestsAndCalcs.Suppress = true;
                    heightBefore = alreadyExistingOnBeat.Height;
                    Session s = this.GetSession();
                    // The stem height is the default height plus one line distance for each line
                    // between the lowest and highest visible heads.
                    alreadyExistingOnBeat.Height = (int)Math.Round(s.P.GetStemHeight_def(false) + s.P.distBetweenLines * (nhTop.line - nhBottom.line));
                    alreadyExistingOnBeat.VR.suppressAOIRequestsAndCalcs.RollBack();
                }
                // An up stem, or shared marks on an up stem, attach to the top head, and otherwise
                // to the bottom head. Without a stem, the direction of the nearest earlier tuplet
                // is used.
                Notehead par = (alreadyExistingOnBeat != null ? alreadyExistingOnBeat.StemDirection : GetStemDirection_Prior(timing)) == StemDirection.up ? nhTop : nhBottom;
                foreach (var mark in sharedMarks)
                    if (par != mark.GetParent())
                        mark.SetParents(par, true);
                bool shownAOIRecalcInGrandparent;
                if (alreadyExistingOnBeat != null && par != alreadyExistingOnBeat.Parent)
                {
                    shownAOIRecalcInGrandparent = true;
                    alreadyExistingOnBeat.SetParent(par, true, true);
                }
                else
                    shownAOIRecalcInGrandparent = false;
                // Re-parenting already causes the AOI to be recalculated, so SetAOI is only called
                // when the stem kept its parent but changed height.
                if (!shownAOIRecalcInGrandparent && alreadyExistingOnBeat != null && heightBefore != alreadyExistingOnBeat.Height)
                    alreadyExistingOnBeat.SetAOI();
            }
        }

        UndoLevel IDocumentComponent.GetUndoLevel() => UndoLevel.nil;

        IDocumentComponent IDocumentComponent.GetParent() => parentVoice;
        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents() => Enumerable.Empty<IDocumentComponent>();

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent() => parentVoice;
        IBubbleGetParent IBubbleGetParent.GetBubbleParent() => parentVoice;

        public static bool operator <(Bar b1, Bar b2) => b1.BarNumber < b2.BarNumber;
        public static bool operator >(Bar b1, Bar b2) => b1.BarNumber > b2.BarNumber;
        int IComparable<Bar>.CompareTo(Bar other) => this.BarNumber.CompareTo(other.BarNumber);

        //--------------------------------------------------------------------
        // Stem Directions
        //--------------------------------------------------------------------
        internal void NotifyStemDirChanged(TupletType tt) => RefreshStemDirectionMap(tt);
        internal void NotifyTupletsChanged() => RefreshStemDirectionMap();

        private void RefreshStemDirectionMap()
        {
            // The map is keyed by tuplet start timing only, so two tuplets starting on the same
            // timing would clash when added.
            stemDirectionMap = new SortedDictionary<TupletType, StemDirection>(new LambdaComparer<TupletType>(a => a.timingStartOn));
            foreach (var tt in VR.GetTuplets(false))
            {
                var stemDir = CalcStemDir(tt);
                stemDirectionMap.Add(tt, stemDir);
            }
        }

        private void RefreshStemDirectionMap(TupletType tt)
        {
            stemDirectionMap[tt] = CalcStemDir(tt);
        }

        private StemDirection CalcStemDir(TupletType tt, bool includeGuides = true, sbyte[] allLinesOfNotesOnThisBeatOrNull = null)
        {
            StemDirection? res = null;
            if (res == null)
            {
                // The direction is taken from the first non-grace note in the tuplet. An empty
                // tuplet falls back to the voice settings.
                var musobj = MyNotes.FirstOrDefault(a => !a.IsGraceNoteSize && a.BeatWithinTuplet(tt));
                if (musobj == null)
                    res = parentVoice.GetStemDirectionBasedOnSettings(allLinesOfNotesOnThisBeatOrNull);
                else
                    res = musobj.StemDirection;
            }
            return res.Value;
        }

        internal StemDirection GetStemDirection_OrCalc(TupletType timing, sbyte[] allLinesOfNotesOnThisBeatOrNull)
        {
            if (stemDirectionMap != null && stemDirectionMap.ContainsKey(timing))
                return GetStemDirection(timing);
            else
                return CalcStemDir(timing, false, allLinesOfNotesOnThisBeatOrNull);
        }
        internal StemDirection GetStemDirection(float timing) => GetStemDirection(GetTupletAtBeat(timing));
        internal StemDirection GetStemDirection(TupletType timing) => stemDirectionMap[timing];
        /// <summary>
        /// This returns the last entry in key order whose start is on or before the timing: the
        /// nearest such tuplet, the one the timing is in.
        /// </summary>
        public StemDirection GetStemDirection_Prior(float timing) => stemDirectionMap.Last(a => GenMethods.BeatSmallerThanOrEqual(a.Key.timingStartOn, timing)).Value;

        //--------------------------------------------------------------------
        // Stubs for boundaries
        //--------------------------------------------------------------------
        #region Stubs For Barlines
        internal bool RequiresEndStub()
        {
            // Is last bar of staff line?
            if (NextBar == null)
                return false;

            // The last bar of a staff line never gets an end stub, and a stub is only built once
            // until RemoveEndStubMarks clears the flag.
            return (RightBarlineStubRequired() || TimeSigStubRequired() || KSStubRequired()) && !this.EndStubCreated;
        }

        private bool RightBarlineStubRequired()
        {
            Mark lastBarlineOnBar = MyMarks.Marks.LastOrDefault(a => a.Marktype.IsBarline() && GenMethods.BeatEquals(a.beat, TimeSig.EndOfBar));
            if (lastBarlineOnBar != null && lastBarlineOnBar.DontDraw_Flags.HasFlag(DontDraw_Reasons.Bar_BeatOutsideOfTimeSigEndOfBar) && !lastBarlineOnBar.DontDraw_IgnoreFlag(DontDraw_Reasons.Bar_BeatOutsideOfTimeSigEndOfBar))
                return true;
            return false;
        }
        private bool KSStubRequired()
        {
            // A key signature stub is only used outside Notation sections, when the next bar shows
            // a key signature at its key-signature position 0.2.
            return parentVoice.ParentMuso.ParentSection.SectionType != SectionType.Notation && NextBar.MyMarks.Marks.Any(a => a is KeySignature && GenMethods.BeatEquals(a.beat, 0.2f) && !(a as KeySignature).DontDraw);
        }

        internal void GenerateEndStub()
        {
            if (!EndStubCreated)
            {
                if (TimeSigStubRequired())
                {
                    Mark timeSigStub = new Mark(NextBar.TimeSig, IDocumentComponent_ExtensionMethods.GetSession(this), true);
                    timeSigStub.SetBeat(TimeSig.EndOfBar, true, UpdateType.ExitCommit);
                    AddMark(timeSigStub, false);
                }

                if (KSStubRequired())
                {
                    var ksts = NextBar.MyMarks.Marks.First(a => a is KeySignature) as KeySignature;
                    KeySignature ks = new KeySignature(TimeSig.EndOfBar, ksts.KSType, this.GetSession(), true);
                    AddMark(ks, false);
                }

                if (RightBarlineStubRequired())
                {
                    // The hidden end barline is made visible here and marked as a stub, so that
                    // RemoveEndStubMarks hides it again rather than deleting it.
                    var markToShowOnThisBar = MyMarks.Marks.Last(a => a.Marktype.IsBarline() && GenMethods.BeatEquals(a.beat, TimeSig.EndOfBar));
                    markToShowOnThisBar.SetDontDraw_SingleFlag(DontDraw_Reasons.Bar_BeatOutsideOfTimeSigEndOfBar, false, false);
                    markToShowOnThisBar.IsStubObject = true;
                }

                _endStubCreated = true;  // Must be erased on de-serialisation.
            }
        }

        private bool TimeSigStubRequired() => parentVoice.ParentMuso.ParentSection.SectionType != SectionType.Notation && !TimeSig.Equals(NextBar.TimeSig);

        internal void RemoveEndStubMarks()
        {
            // Only stubs after beat 1 are end stubs, and start stubs at 0.1 are left alone. A
            // barline stub is hidden while the other stubs are removed.
            foreach (Mark m in MyMarks.Marks.Where(a => a.IsStubObject && GenMethods.BeatLargerThan(a.beat, 1)).ToArray()) // ToArray to clone before modifying.
            {
                if (m.Marktype.IsBarline())
                    m.SetDontDraw_NeverDraw(true);
                else
                    RemoveMark(m, true);
            }
            _endStubCreated = false;
        }


        internal void GenerateStartStub()
        {
            // ClefType
            if (!StartStubCreated)
            {
                // Position 0.1 is the clef slot before beat 1. The previous clef is deep-cloned so
                // that the stub is a separate object from the source clef.
                if (!MyMarks.Marks.Any(a => a.Marktype.IsClef() && GenMethods.BeatEquals(a.beat, 0.1f)))
                {
                    var clef = GetPrevClef_Exclusive(1).DeepClone() as Mark;
                    clef.SetBeat(0.1f, true, UpdateType.ExitCommit);
                    clef.IsStubObject = true;
                    AddMark(clef, false);
                }

                // Key Signature
                if (GetHasKeySigAtStart())
                    MyMarks.Marks.First(a => a is KeySignature).SetDontDraw_SingleFlag(DontDraw_Reasons.Bar_BeatOutsideOfTimeSigEndOfBar, false, false);
                else
                {
                    // If the last key sig is different then generate a new one. note, key sig stubs are not 'stub objects' - this only applies to clefs and barlines(excluding their string marks)
                    KeySigType kst = KeySigManager.GetKSType(0.2f);
                    // Key signatures at 0.2 are not flagged as stubs, so RemoveEndStubMarks does
                    // not remove them.
                    KeySignature ks = new KeySignature(0.2f, kst, this.GetSession(), true);
                    AddMark(ks, false);
                }

                AddPaddingForConnectingLeftBarline();

                _startStubCreated = true;
            }
        }
        private bool GetHasKeySigAtStart()
        {
            return MyMarks.Marks.Any(a => a is KeySignature && GenMethods.BeatEquals(a.beat, 0.2f));
        }

        public void AddPaddingForConnectingLeftBarline()
        {
            if (GetParentSection().ConnectStavesWithLeftBarline)
            {
                // The offset is set at position 0.05, before the clef, and is the width of a
                // barline image rounded up.
                PosX.AddOffset_CheckPrevBeat(0.05f, (int)Math.Ceiling(this.GetSession().P.GetImageInfo(MarkType.barline, false).AOIWidth.Value));
            }
        }

        public bool LeftBarlineIsAllowed()
        {
            // Left barlines are allowed only when something visible occupies the pre-beat area
            // below 0.3.
            return MyMarks.Marks.Any(a => GenMethods.BeatSmallerThan(a.beat, 0.3f) && GenMethods.BeatSmallerThan(a.beat_to, 0.3f) && !a.DontDraw_IgnoreViewSettings); // performance hit
        }
        #endregion

        public bool RightBarlineShouldBeSplit(MarkType mt)
        {
            if (NextBar == null) return false;
            return mt.BarlineMustBeSplit() && NextBar.LeftBarlineIsAllowed();
        }

        public static float CalculateDuration(MusObj m, MusObj next)
        {
            return CalculateDuration(new Location_Doc_Short(m), new Location_Doc_Short(next), m.ParentBar.parentVoice);
        }

        public static float CalculateDuration(Location_Doc_Short from, Location_Doc_Short to, Voice v)
        {
            // Within one bar the duration is the plain difference of actual beats, and it is
            // negative if `to` comes before `from`.
            if (from.barNum == to.barNum)
            {
                return (to.ActualBeat - from.ActualBeat);
            }

            float entirety = 0;
            var aBars = v.Bars;
            // Worked example: from bar 2 beat 3 to bar 4 beat 2 in 4/4, with EndOfBar 5. That
            // gives (5 - 3) + (2 - 1) + 4 for bar 3, which is 7 quarters.
            for (int i = (int)from.barNum + 1; i < to.barNum; i++)
            {
                entirety += aBars[i].TimeSig.noQuartersPerBar;
            }
            // Across bars the sum is the rest of the first bar, the whole of every bar strictly
            // between and the part of the last bar before `to`. Beats start at 1, so the first
            // beat of `to`'s bar counts as zero.
            return (aBars[(int)from.barNum].TimeSig.EndOfBar - from.ActualBeat) + (to.ActualBeat - 1) + entirety;
        }

        public void IncrementNumberOfBeats(float startIn, float incrementNoBeats, bool allowGoBackward, out Bar endBar, out float endBeat)
        {
            float destinationB = startIn + incrementNoBeats;

            // Keep on going backwards until the -incNoBeats is equal to the negative toatalsize or input minus 1.0 i.e. move back one bar if -ve Beat != -1.0.
            // So basically we continue subtracting all of the quarters in each bar (no) until the distance of the beat < whole bar. Here, the sum of the numbers of quarters in between > -incrementNoBeats.

            //  0--1--2--3--4
            // -5--4--3--2--1--0--1 --> 0
            //  5           5+1 = 6 

            // This will allow a zero bar note to move backwards
            if (allowGoBackward && GenMethods.BeatSmallerThan(destinationB, 1))
            {
                if (PrevBar != null)
                {
                    PrevBar.IncrementNumberOfBeats(PrevBar.TimeSig.EndOfBar, destinationB - 1, true, out endBar, out endBeat);
                    return;
                }
            }

            //  0--1
            // -0--1-->0
            float remainingBeats_ThisBar = TimeSig.EndOfBar - startIn;
            // If the step ends strictly inside this bar, the result stays here. Reaching exactly
            // EndOfBar moves to the next bar's beat 1, except on the last bar.
            if (GenMethods.BeatSmallerThan(incrementNoBeats, remainingBeats_ThisBar))
            {
                endBar = this;
                endBeat = startIn + incrementNoBeats;
                return;
            }

            // 0--1-->? (null)
            else if (GenMethods.BeatEquals(incrementNoBeats, remainingBeats_ThisBar) && NextBar == null)
            {
                endBar = this;
                endBeat = startIn + incrementNoBeats;
                return;
            }

            //  0--1-->2  bar finished.
            //  0--        Start Again.
            // -0|1         Next bar.
            else
            {
                // The remainder is carried into the next bar starting at beat 1, and backward
                // movement is turned off from then on. NextBar is not checked here, so stepping
                // past the last bar fails.
                incrementNoBeats -= remainingBeats_ThisBar;
                NextBar.IncrementNumberOfBeats(1f, incrementNoBeats, false, out endBar, out endBeat);
            }
        }

        public override string ToString()
        {
            string disposeState = IsDisposed ? " DISPOSED" : IsDisposed_Prep ? " DISPOSE-PREPPED" : "";
            return "Bar: " + BarNumber + "/" + barNoPrintable + disposeState + " # NoteType: " + MyNotes.Count + " # MarkType: " + MyMarks.Count;
        }

        public void Dispose_Prep(bool sectionDisposing)
        {
            IsDisposed_Prep = true;
            if (sectionDisposing)
                PosX.Dispose();
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                Dispose_Prep(false);

                // Deal with myself
                IsDisposed = true;
                // Music is removed inside a safe action before VR is disposed, and the x-position
                // calculator is released last.
                VR.StartSafeAction_InternalOnly();
                RemoveAllMusic(true);
                VR.EndSafeAction();
                VR.Dispose();
                SetXPosCalculator(null);
            }
        }

        /// <summary>
        /// Retains pitches after a clef change. Must be called after changing the parent of a clef - assumes parentage has been correctly updated (and is already correct when changing the clef itself - because original poorly written code bears the responsibility of not changing the parents when the clef itself is changed).
        /// </summary>
        /// <param name="fromClef"></param> Specify a clef based on its location in an object - ahead of then knowing its tone value etc. which this method uses in calculations (and whether to set if there are no other clefs on that line
        public void RetainPitches_Clef(Mark fromClef, bool transposeRests, int noLines2Increment, MusObj[] excludedFromTransposition = null)
        {
            Mark nextClef = GetNextClef(fromClef.beat, null, false);
            Func<Bar, bool> isLastBar = a => nextClef == null ? a.NextBar == null : a == nextClef.ParentBar;
            // Pitches are kept from the moved clef up to just before the next clef, and up to the
            // end of the chain when there is no next clef.
            float lastBeat = nextClef == null ? float.PositiveInfinity : nextClef.beat - 0.001f;
            ChainReaction(a => a.RetainPitches_Clef_SetLine(noLines2Increment, a == this ? fromClef.beat : 0f, isLastBar(a) ? lastBeat : float.PositiveInfinity, transposeRests, excludedFromTransposition)
            , _ => true,
            b => !isLastBar(b));
        }
    }
}
