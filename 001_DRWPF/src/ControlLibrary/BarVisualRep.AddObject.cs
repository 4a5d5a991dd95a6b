using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep : SafeActionObjectDud
    {
        #region MusObj Events
        public void NotifyObjectAdded<T>(MusObj m, T extraInfo)
        {
            this.StartSafeAction(UndoLevel.None, SafeActionType.NotifyObjectAdded);
            {

                // A visual is built only for an object that has none yet. An object that already
                // has one is not rebuilt; for notes and rests only the empty line at its beat is
                // refreshed.
                if (m.VR == null)
                {
                    // The order of these type tests matters if any of these types derive from one
                    // another, because the first match wins. Any other type throws, so new visual
                    // kinds must be added here.
                    if (m is Notehead) GenerateControl4Note(m as Notehead);
                    else if (m is Stem) GenerateControl4Stem(m as Stem);
                    else if (m is Rest) GenerateControl4Rest(m as Rest);
                    else if (m is Tail) GenerateControl4Tail(m as Tail);
                    else if (m is Mark) GenerateControl4Mark(m as Mark);
                    else if (m is TextMark) GenerateControl4TextMark(m as TextMark);
                    else if (m is Notehead_Grace) GenerateControl4Note(m as Notehead_Grace);
                    else throw new NotSupportedException("Unsupported type");

                    // extraInfo is read as a nullable bool that flags the new visual as
                    // automatically generated; any other non-null type fails the cast.
                    if (extraInfo != null) m.VR.IsAutomaticallyGenerated = (extraInfo as bool?).Value;
                }
                else if (m is Notehead || m is Rest) this.RefreshEmptyLine_Request(m.beat);
            }
            this.EndSafeAction();
        }

        private void SubscribeToMusObj(MusObj m)
        {
            if (m is Notehead || m is Rest)
            {
                (m as MusObj_NoteType).SymbolChanged += new EventHandler<EventArgs_Generic<Symbol>>(m_SymbolChanged_US);
                m.LineChanged += new EventHandler<EventArgs_Generic<sbyte>>(RestOrNote_LineChanged);
            }
            if (m is Stem)
            {
                m.VR.AOITopOrBottomChanged += new EventHandler<EventArgs_Generic<Tuple<float, RectangleInt>>>(Stem_AOITopOrBottomChanged_US);
            }
        }



        public void NotifyObjectBeatChanged(MusObj m, float oldBeat)
        {
            if (m is Notehead || m is Rest) this.RefreshEmptyLine_Request(oldBeat);
        }

        private void m_SymbolChanged_US(object sender, EventArgs_Generic<Symbol> e)
        {
            if (sender is Rest) this.RefreshEmptyLine_Request((sender as Rest).beat);
        }


        public void RefreshTimeSignatureMark()
        {
            StartSafeAction(UndoLevel.None, SafeActionType.SetTimeSignature);
            // The mark is suppressed only when a previous bar exists and has an equal time
            // signature, so the first bar always shows its mark.
            bool suppressHasPrevClefMark = this.b.PrevBar != null && b.PrevBar.TimeSig.Equals(b.TimeSig);

            Mark m0 = this.b.MyMarks.Marks.FirstOrDefault(a => a.Marktype == MarkType.TIME_SIGNATURE);

            if (!suppressHasPrevClefMark && m0 == null)
            {
                Mark newmark = new Mark(b.TimeSig, this.GetSession());
                this.b.AddMark(newmark, false);
            }
            else if (suppressHasPrevClefMark && m0 != null)
            {
                b.RemoveMark(m0, true);
            }

            // The next bar's mark depends on this bar's metre, so it is re-checked here. It is
            // refreshed only when its state is now wrong: a mark that is no longer needed, or a
            // missing mark that is now needed. The refresh can then cascade bar by bar and stops
            // at the first bar that already agrees.
            if (this.b.NextBar != null)
            {
                Mark m1 = this.b.NextBar.MyMarks.Marks.FirstOrDefault(a => a.Marktype == MarkType.TIME_SIGNATURE);
                if (b.NextBar != null && this.b.NextBar.TimeSig.Equals(b.TimeSig))
                {
                    if (m1 != null) this.b.NextBar.VR.RefreshTimeSignatureMark();
                } else if (m1 == null) this.b.NextBar.VR.RefreshTimeSignatureMark();
            }
            EndSafeAction();
        }
        #endregion

        #region Set Time sig + helpers
        public void SetTimeSig_Step1(TimeSignature newTS)
        {
            TimeSignature ts_old = this.b.TimeSig;

            this.StartSafeAction(UndoLevel.None, SafeActionType.SetTimeSignature);

            // Every step below runs only when the metre really differs. An equal signature leaves
            // the bar untouched, apart from the safe-action bracket.
            if (!ts_old.Equals(newTS))
            {
                // Set tuplets to correct defaults before changing the TS. 
                this.SetTimeSig_ChangeTuplets_PreProcess(newTS, ts_old);

                // Retain any clefs from prev. bar (although now they are no longer standalone marks, but part of notecol below).
                // Similarly, retain the KS - but this might move to next bar if this bar gets shortened and for a valid KS must be redrawn (ie retaining pitches, not octaves).
                this.SetTimeSig_TransferClefsAndKS(newTS);

                // Change the TS rep of this bar.
                bool oldSuppressStemGen = this.SuppressStemGeneration;
                // Stem generation is held off while the bar's model changes, then restored to its
                // previous value rather than to false, so an outer caller that had already
                // suppressed it keeps that state.
                this.SuppressStemGeneration = true;
                this.b.SetTimeSig_Step1(newTS);
                this.SuppressStemGeneration = oldSuppressStemGen;

                // Change the tuplets, then insert/remove empties depending on whether this bar got larger/shorter
                SetTimeSig_ChangeTuplets(ts_old);

                // If the QpB changed, rejig the notes to their equivalent pitches in the new TS
                if (!ts_old.noQuartersPerBar.BeatEquals(newTS.noQuartersPerBar))
                {
                    this.b.SetTimeSig_CleanUpNotes(newTS.EndOfBar);

                    // Move any event marks which lie beyond the end of this bar - its hard to define what to do in terms of pitch here so 1st just set the beat.
                    foreach (Mark mm in this.b.MyMarks.Marks.Where(a => a.EventMarkCannotBeLocatedWithinThisBar).ToArray())
                    {
                        // Just set it to the end of the bar because we need to repaint no matter what, and there's no rule about where else it belongs because the next bar's pitches could have changed too.
                        mm.SetBeat(newTS.EndOfBar, false);
                    }
                }
            }

            // The mark is refreshed only if the bar's signature actually ended up different from
            // the old one.
            if (!this.b.TimeSig.Equals(ts_old)) this.RefreshTimeSignatureMark();
            this.EndSafeAction();
        }


        internal void SetTimeSig_Step2(TimeSignature oldTS)
        {
            this.StartSafeAction_InternalOnly();
            this.b.SetTimeSig_Step2(oldTS);
            this.EndSafeAction();
        }


        private void SetTimeSig_TransferClefsAndKS(TimeSignature newTS)
        {
            // This keeps a moved clef just inside the new bar. For example, with EndOfBar at 3 the
            // clef is moved to beat 2.9989, which is not beyond the end.
            float notBeyondEndBar = newTS.EndOfBar - 0.0011f;

            // If retaining a clef, it might have been anywhere before- but best to just put it at the end of the bar and let the renderer
            // fix its position - otherwise, we needlessly store data like the line on which it was placed which is no longer applicable.
            // By not touching the beat we also allow the renderer to 'fix' its pitch if the old pitch cannot be well represented in the new clef.
            Mark ml = this.b.MyMarks.Marks.LastOrDefault(a => SymbolAndEnumMethods.IsClef(a.Marktype) && a.beat.BeatLargerThan(notBeyondEndBar));
            // Only the last clef past that point is moved. Any earlier clefs keep their beats.
            if (ml != null)
                ml.SetBeat(notBeyondEndBar, false);

            // As for the KS things get more complex since one cannot just halve the pitches!
            if (this.b.NextBar != null && !this.b.NextBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.KEY_SIGNATURE && a.beat.BeatSmallerThanOrEqual(1f)))
            {
                Mark mk = this.b.MyMarks.Marks.LastOrDefault(a => a.Marktype == MarkType.KEY_SIGNATURE && a.beat.BeatLargerThanOrEqual(notBeyondEndBar));
                if (mk != null)
                {
                    // The clone is added to the next bar at beat 0.2, near its start. The original
                    // is removed from this bar, and both calls keep the written pitches rather
                    // than the line positions.
                    KeySignature newKS = mk.DeepClone() as KeySignature;
                    newKS.SetBeat(0.2f, false);
                    this.b.RemoveKSAndRetainPitches(mk as KeySignature, false);
                    this.b.NextBar.AddKSAndRetainPitches(newKS, false, false);
                }
            }
        }

        private void SetTimeSig_ChangeTuplets_PreProcess(TimeSignature newTS, TimeSignature ts_old)
        {
            // This runs only when the bar shrinks, and before the signature changes. A tuplet that
            // starts before the new end but overruns it is reset to the old signature's default
            // grouping from its start to the old bar end, so the later passes split a regular
            // grouping.
            if (ts_old.noQuartersPerBar.BeatLargerThan(newTS.noQuartersPerBar))
            {
                float barEnd = newTS.EndOfBar;
                TupletType ttlast = this.TupType.Select(a => a.Value.Item1).Last(a => a.timingStartOn.BeatSmallerThan(barEnd));

                if (ttlast.IsATuplet && (ttlast.timingStartOn + ttlast.TotalLengthReal).BeatLargerThan(newTS.EndOfBar))
                    this.ChangeTupletType_ThisBarOnly_US(ttlast, ts_old.ToTupletType(ttlast.timingStartOn, ts_old.EndOfBar, b.parentVoice.settings));
            }
        }

        private void SetTimeSig_ChangeTuplets(TimeSignature ts_old)
        {
            // The default groupings are re-fitted first, then anything past the new end is trimmed
            // or split; the trimming relies on the re-fitted layout.
            SetTimeSig_ChangeDefTuplet(ts_old);
            SetTimeSig_ChangeTuplets_IfShortened(ts_old);

            if (b.TimeSig.noQuartersPerBar.BeatLargerThan(ts_old.noQuartersPerBar))
            {
                // The last tuplet is captured before the guides are extended, so every key after
                // it belongs to newly added space and gets padding rests.
                KeyValuePair<float, Tuple<TupletType, DurationLengthType>> tlast = TupType.Last();

                // Need to set the guides up to the end of the new bar
                SetupEmptyControlsAndTups(tlast.Key + tlast.Value.Item1.TotalLengthReal);

                foreach (float key in TupType.Keys.Where(a => a.BeatLargerThan(tlast.Key)))
                {
                    TupletType tup = TupType[key].Item1;
                    b.InsertRests(tup, b.GetStemDirection(tup));
                }
            }            
            else b.NotifyTupletsChanged();
        }

        private void SetTimeSig_ChangeTuplets_IfShortened(TimeSignature ts_old)
        {
            if (ts_old.noQuartersPerBar.BeatLargerThan(this.b.TimeSig.noQuartersPerBar))
            {
                float newBarEnd = this.b.TimeSig.EndOfBar;
                List<float> tupStarts = new List<float>(this.TupType.Keys);
                bool dirty = false;

                // This pass walks back from the last tuplet. A tuplet is dropped if it starts at
                // or after the new end, or if it starts before its predecessor ends (an overlap).
                // The first tuplet that survives either ends inside the bar, which stops the loop,
                // or it is bisected at the new end. The start list is then rebuilt, so the next
                // pass removes the piece beyond the end.
                while (tupStarts.Any()) // first pass - just delete tuplets in deleted space, except for the first which may lie fully before the new bar 
                {
                    float currTop = tupStarts.Last();
                    float before;
                    if (tupStarts.Count > 1)
                    {
                        TupletType prevt = TupType[tupStarts[tupStarts.Count - 2]].Item1;
                        before = prevt.timingStartOn + prevt.TotalLengthReal;
                    }
                    else before = 0;
                    TupletType oldt = TupType[currTop].Item1;

                    if (currTop.BeatLargerThanOrEqual(newBarEnd) || currTop.BeatSmallerThan(before))
                    {
                        dirty = true;
                        RemoveGuideControls(oldt);
                        TupType.Remove(currTop);
                        tupStarts.RemoveAt(tupStarts.Count - 1);
                    }
                    else
                    {
                        if (!(oldt.timingStartOn + oldt.TotalLengthReal).BeatLargerThan(newBarEnd)) break;
                        this.BisectTuplet(newBarEnd);
                        tupStarts = new List<float>(TupType.Keys);
                        dirty = true;
                    }
                }

                if (dirty) b.NotifyTupletsChanged();
            }
        }

        private void SetTimeSig_ChangeDefTuplet(TimeSignature ts_old)
        {
            TupletType defaa = ts_old.ToTupletType(1f, b.parentVoice.settings, false);

            // find all ranges in the 1st bar where the default tuplet persists
            List<Pair_Range_float> tupRanges = this.SetTimeSig_MapTuplet(1f, this.b.TimeSig.EndOfBar, ts_old);

            if (tupRanges.Any())
            {
                // The last range is stretched or clipped to the new bar end when it overruns the
                // bar, or when it stops short while the final tuplet starts inside it. Either way,
                // the tail of the bar is re-fitted as default.
                if (tupRanges.Last().To.BeatLargerThan(this.b.TimeSig.EndOfBar) || (tupRanges.Last().To.BeatSmallerThan(this.b.TimeSig.EndOfBar) && this.TupType.Values.Last().Item1.timingStartOn.BeatSmallerThan(tupRanges.Last().To)))
                {
                    tupRanges[tupRanges.Count - 1] = new Pair_Range_float(tupRanges[tupRanges.Count - 1].From, this.b.TimeSig.EndOfBar);
                }

                TupletType? prevOfDefaultType = null;
                for (int currRangeIndex = 0; currRangeIndex < tupRanges.Count; currRangeIndex++)
                {
                    // Go through all range i, find all tuplets which start 
                    prevOfDefaultType = null;
                    Pair_Range_float r1 = tupRanges[currRangeIndex];
                    while (true)
                    {
                        int tupLookIndex = TupType.Values.IndexOf(
                            a => (!prevOfDefaultType.HasValue || a.Item1.timingStartOn.BeatLargerThan(prevOfDefaultType.Value.timingStartOn))
                                && a.Item1.timingStartOn.BeatLargerThanOrEqual(tupRanges[currRangeIndex].From) && a.Item1.timingStartOn.BeatSmallerThan(tupRanges[currRangeIndex].To));

                        Tuple<TupletType, DurationLengthType> tt = tupLookIndex > -1 ? TupType.Values.ElementAt(tupLookIndex) : null;

                        if (tt == null) break;

                        // Only a tuplet that opens a range is treated as a start-of-group, which
                        // affects the default the new signature produces.
                        bool markStartOne = r1.From.BeatEquals(tt.Item1.timingStartOn);
                        TupletType desiredTT = b.TimeSig.ToTupletType(tt.Item1.timingStartOn, b.parentVoice.settings, markStartOne);

                        TupletType.Type desiredType = desiredTT.ToTupletType();
                        TupletType newT;

                        if (!tt.Item1.MatchesTupletType(desiredType, this.b.TimeSig, markStartOne))
                        {
                            // Compatibility fix
                            // If we have a divider in the middle, and the original TT looks like e.g. 1111, then 2/2 now might give 11122, while changing to these durations would yield 111122.
                            // Hence because the original divider was present we might insert an extra 2 (which WOULD be equivalent, but would have a forceSplit etc) - this prevents that.
                            TupletType oldTT_atTupStart = tt.Item1;

                            if (desiredType == TupletType.Type.NONE)
                            {
                                newT = desiredTT;
                                newT.forceSplit = newT.Legal2ForceSplit(b.TimeSig, oldTT_atTupStart.forceSplit);
                            }
                            else
                            {
                                // Although we produce  desiredType, we also preserve the forceSplit so the notation looks like originally it did. 
                                newT = new TupletType(desiredType, oldTT_atTupStart.timingStartOn, oldTT_atTupStart.forceSplit, BeamingRule.SOS_NOBEAM);
                            }

                            // A replacement tuplet may not run past the next timing break of the
                            // new signature, nor past the end of the range, whichever comes first.
                            float nextStop = Math.Min(b.TimeSig.TimingBreaks.First(a => a.BeatLargerThan(newT.timingStartOn)), tupRanges[currRangeIndex].To);

                            // But if that new default TT multiplies past the required range, we trim that TT 
                            newT = SetTimeSig_ChangeDefTuplet_ShortenTupIfNecessary(newT, nextStop, b.parentVoice.settings);
                            ChangeTupletType_ThisBarOnly_US(tt.Item1, newT);
                            prevOfDefaultType = newT;
                        }
                        else if ((tt.Item1.timingStartOn + tt.Item1.TotalLengthReal).BeatLargerThan(b.TimeSig.EndOfBar))
                        {
                            newT = SetTimeSig_ChangeDefTuplet_ShortenTupIfNecessary(tt.Item1, b.TimeSig.EndOfBar, b.parentVoice.settings);
                            ChangeTupletType_ThisBarOnly_US(tt.Item1, newT);
                            prevOfDefaultType = newT;
                        }
                        else
                        {   // No change
                            prevOfDefaultType = tt.Item1;
                        }
                    }
                }
            }
        }

        private static TupletType SetTimeSig_ChangeDefTuplet_ShortenTupIfNecessary(TupletType newT, float nextStop, VoiceSettings parentVoiceSettings)
        {
            // The tuplet is cut to end exactly at nextStop. For example, with a start of 3 and a
            // nextStop of 4, it is rebuilt from a duration of 1. The split option then follows the
            // voice default rather than the old tuplet.
            if ((newT.timingStartOn + newT.TotalLengthReal).BeatLargerThan(nextStop))
            {
                // Reduce the durations now to match the required stop - otherwise we may violate the notion that the QpB is the largest power of 2 which fits an integral number of times in the bar.
                byte newP, newG; float currDur = nextStop - newT.timingStartOn;
                TupletType.DurationToTupletParams(currDur, newT.GroupsOf, out newP, out newG);
                        
                newT = new TupletType(
                    newP, newG, currDur, 
                    newT.timingStartOn, 
                    parentVoiceSettings.tuplets_splitByDefault ? ForceSplitOption.FORCE_SPLIT : ForceSplitOption.DONT_FORCE_SPLIT, 
                    BeamingRule.SOS_NOBEAM);
            }

            return newT;
        }

        private List<Pair_Range_float> SetTimeSig_MapTuplet(float lookFrom, float lookToExclusive, TupletType tt)
        {
            // The walk stops at the tuplet with the largest start beat, because nothing after it
            // can be stepped to.
            TupletType zer0_tt = this.TupType[TupType.Keys.Max()].Item1;
            List<Pair_Range_float> tupRanges = new List<Pair_Range_float>();

            bool setOn = false; float currRangeTo = 0, currBeat = lookFrom;
            TupletType tupT = default(TupletType);

            while (currBeat.BeatSmallerThan(lookToExclusive))
            {
                tupT = this.GetTupletType(currBeat);

                // The ranges are half-open. A range opens at the start of the first matching
                // tuplet and closes at the start of the first non-matching one, or at the end of
                // the last tuplet walked.
                if (tupT.Equals(tt, false, false, false))
                {
                    if (!setOn) { setOn = true; currRangeTo = tupT.timingStartOn; }
                }
                else if (setOn)
                {
                    setOn = false;
                    tupRanges.Add(new Pair_Range_float(currRangeTo, tupT.timingStartOn));
                }

                if (tupT.Equals(zer0_tt, false, true, false)) break;
                currBeat = tupT.timingStartOn + tupT.TotalLengthReal;
            }

            // Catch the last time in which we hold a value
            if (setOn)
            {
                setOn = false;
                tupRanges.Add(new Pair_Range_float(currRangeTo, tupT.timingStartOn + tupT.TotalLengthReal));
            }

            return tupRanges;
        }

        private List<Pair_Range_float> SetTimeSig_MapTuplet(float lookFrom, float lookToExclusive, TimeSignature tsThatDefinesDefault)
        {
            // This works like the overload above, but each tuplet is compared with the default
            // that the given signature yields for that tuplet's own span.
            TupletType zer0_tt = this.TupType[TupType.Keys.Max()].Item1;

            List<Pair_Range_float> tupRanges = new List<Pair_Range_float>();
            bool setOn = false; float currRangeTo = 0, currBeat = lookFrom;
            TupletType tupT = default(TupletType);

            while (currBeat.BeatSmallerThan(lookToExclusive))
            {
                tupT = this.GetTupletType(currBeat);

                // The default is computed over the tuplet's own start and length, so tuplets of
                // different lengths can each count as default.
                TupletType defaultType = tsThatDefinesDefault.ToTupletType(tupT.timingStartOn, tupT.timingStartOn + tupT.TotalLengthReal, b.parentVoice.settings);

                if (tupT.Equals(defaultType, false, false, false))
                {
                    if (!setOn) { setOn = true; currRangeTo = tupT.timingStartOn; }
                }
                else if (setOn)
                {
                    setOn = false;
                    tupRanges.Add(new Pair_Range_float(currRangeTo, tupT.timingStartOn));
                }
                
                if (tupT.Equals(zer0_tt, false, true, false)) break;
                currBeat = tupT.timingStartOn + tupT.TotalLengthReal;
            }

            // Catch the last time in which we hold a value
            if (setOn)
            {
                setOn = false;
                tupRanges.Add(new Pair_Range_float(currRangeTo, tupT.timingStartOn + tupT.TotalLengthReal));
            }

            return tupRanges;
        }
        #endregion

        #region Guides
        private IEnumerable<IMusObjPlaceHolder_NoteType> GetGuidesInTuplet(TupletType tt)
        {
            // Only guides whose beat lies within the tuplet are returned.
            return from a in empties where GenMethods_More.BeatWithinTuplet(a.MRGeneric, tt) select a.MRGeneric;
        }

        public IEnumerable<IMusObjPlaceHolder> GetAllGuidesAndMusObjs()
        {
            return this.GetAllGuides().Concat(b.GetAOIDependents_IEnum());
        }

        public IEnumerable<IMusObjPlaceHolder> GetAllGuidesAndMusObjs_BeatsRangeBetween_Arrange(float betweenMeInclusive, float andMeInclusive)
        {
            List<MusObj> f = this.b.GetAOIDependents_BeatsRangeBetween_Arrange(betweenMeInclusive, andMeInclusive);
            return
                this.GetAllGuides().Where(a => a.VR.Beat_Arrange_From.BeatSmallerThanOrEqual(andMeInclusive) && a.VR.Beat_Arrange_To.Beat1LargerThanOrEqual(betweenMeInclusive)).Union(f);
        }

        /// <summary>
        /// Not all controls recycle themselves 
        /// </summary>
        internal IEnumerable<VR_MusObj> GetAllGuidesAndMusObjsWhichRecycle()
        {
            return from a in b.MyNotes.Select(a => a.VR).Concat(b.MyMarks.Marks.Select(a => a.VR)).Concat(this.GetAllGuides().Select(a => a.VR)) where a.RecyclesControl select a;
        }

        internal StemDirection? CalcStemDirectionFromGuides(TupletType ttype)
        {
            IMusObjPlaceHolder_NoteType m = GetGuidesInTuplet(ttype).FirstOrDefault();
            // The stem direction is taken from the first guide in the tuplet; the result is null
            // when the tuplet holds no guides.
            return m == null ? (StemDirection?)null : m.VR.StemDir;
        }
        #endregion

        #region Rests (exchanging notes for rests and rests for notes)

        internal VR_Notehead ExchangeNoteForRest(VR_Notehead sender, Notehead m, bool? autogeneratedOverride = null)
        {
            float beat; LocationY loc; bool updateNotes;
            // Exchange_Start supplies the beat, location and update flag that the replacement
            // uses, and Exchange_End must be passed that same flag.
            this.Exchange_Start(sender, m, out beat, out loc, out updateNotes);

            VR_Notehead vrandretpos = this.GenerateRestAndControl(beat, loc, autogeneratedOverride) as VR_Notehead;
            Exchange_End(updateNotes, vrandretpos);

            return vrandretpos;
        }

        internal VR_Notehead ExchangeRestForNote(VR_Notehead sender, Rest m, Symbol symb)
        {
            float beat; LocationY loc; bool updateNotes;
            this.Exchange_Start(sender, m, out beat, out loc, out updateNotes);
            VR_Notehead vrandretpos = this.GenerateNoteAndControl(beat, loc, m.StemDirection, symb) as VR_Notehead;
            Exchange_End(updateNotes, vrandretpos);

            return vrandretpos;
        }

        #endregion
    }
}
