/*
 * Keeps the visual side of one Bar in step with its music model. When notes, rests, stems, tails
 * and marks are added to the Bar, this class builds a visual child for each, adds it to the bar's
 * child list and, when a BarControl exists, to its layout root. Edits run inside nested safe
 * actions: StartSafeAction raises a counter and registers with the session's global helper,
 * EndSafeAction lowers it and deregisters. While an action is open, work is only queued in the
 * record_ lists (tail refreshes, stem-top alignment, ledger lines, stem directions, invalid areas
 * of influence). The helper then calls the EndSafeAction_ToDo steps, which drain these queues in a
 * fixed order: stem directions, tails and dots, tuplet marks, ledger lines, areas of influence in
 * priority bands, stem alignment, and finally the bar's height and width. After protobuf
 * deserialisation, pass 1 re-links the existing visual children and pass 2 inserts rests that
 * tuplets and splitting marks require.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProtoBuf;

using DRWPF.SydeRio;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// The class acts as its own safe action object and performer, so the session's global helper
    /// can call back into the EndSafeAction_ToDo steps; as a document component surrogate it hands
    /// out the Bar in b.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute]
    public class BarVisualRep : SafeActionObjectDud, ISafeActionPerformer, ISafeActionObject, IDisposable, IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponentSurrogate
    {
        /// <summary>
        /// Visual children of this bar. AddObj and PostMusObjVRDeserialised add to it, RemoveChild
        /// removes from it and Dispose clears it. Neither add path checks for duplicates, so adding
        /// the same child twice lists it twice.
        /// </summary>
        private readonly List<VR_MusObj> _kids = new List<VR_MusObj>();

        /// <summary>
        /// May be null. Every use in this class checks it first, so the queues, area calculations
        /// and child list all work without a control attached.
        /// </summary>
        public BarControl control;
        /// <summary>
        /// Almost every method reads notes, marks, time signature and the PosX calculator through
        /// b, so it must be assigned before anything other than construction runs.
        /// </summary>
        public DRWPF.SydeRio.Bar b;

        /// <summary>
        /// Nesting depth of open safe actions. StartSafeAction, NotifyIncludedInArrange and Step1
        /// raise it, EndSafeAction lowers it, and Step4 forces it back to 0.
        /// </summary>
        private int safeActionsInProgress;
        /// <summary>
        /// Set by every StartSafeAction and by a forced Step1, and cleared in Step4. While it is
        /// false, Step1 and Step2 return empty task lists and Step3 performs none of the queued
        /// work.
        /// </summary>
        public bool carryOutFullSafeActionToDoList;
        /// <summary>
        /// Last PosX.RightLastSentOut value seen by CalculateTopBottomLineZero. A difference from
        /// the current value makes the parent voice re-measure.
        /// </summary>
        private double width_LastCalculated;
        /// <summary>
        /// True only while RefreshInvalidatedAOIS is working through a batch of invalid children.
        /// </summary>
        private bool _AOICalcsInProgress;
        private bool _isDisposed;
        /// <summary>
        /// When true, Step3 throws away the queued tail, grace tail and ledger line requests
        /// instead of carrying them out, and it also skips dot visibility and tuplet mark
        /// generation.
        /// </summary>
        public bool suppressRefreshTailsDotDursTupletsAndLedgerLines;

        /// <summary>
        /// AsEnumerable hands out the list itself typed as a sequence. Callers that remove children
        /// while enumerating must copy it first, as RemoveNoteheadAndControl(selector) does.
        /// </summary>
        public IEnumerable<VR_MusObj> Kids
        {
            get { return _kids.AsEnumerable(); }
        }

        public int SafeActionsInProgress
        {
            get { return safeActionsInProgress; }
        }

        public bool AOICalcsInProgress
        {
            get { return _AOICalcsInProgress; }
            private set { _AOICalcsInProgress = value; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        public bool IsSelected
        {
            get;
            set;
        }

        /// <summary>
        /// The surrogate always resolves to the Bar in b, so document-level code reaches the music
        /// model through this visual object.
        /// </summary>
        IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation
        {
            get { return b; }
        }

        /// <summary>
        /// Voice-level visual parent. Each height, line-zero, width or free-text width change calls
        /// InvalidateSize on it when it is set; while it is null, no parent is told.
        /// </summary>
        public VR_Voice ParentVR
        {
            get;
            set;
        }

        #region serilisation functions - post deserilization setup & clean up
        /// <summary>
        /// Declares passes 1 and 2. Pass 1 (top-down) re-links the children and pass 2 (bottom-up)
        /// inserts missing rests once the whole tree is rebuilt.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
        {
            get { return new int[] { 1, 2 }; }
        }

        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {
            // Work is done only in pass 1 and only when the undo level's integer value is not
            // negative; any other call leaves the child list untouched.
            if ((int)level >= 0)
                if (pass == 1)
                {
                    // Generate control for children which have music representations :
                    foreach (DRWPF.SydeRio.MusObj_MarkType item in b.MyMarks)
                    {
                        PostMusObjVRDeserialised(item);
                    }// end_foreach
                    foreach (DRWPF.SydeRio.MusObj_NoteType item in b.MyNotes)
                    {
                        PostMusObjVRDeserialised(item);
                    }// end_foreach

                    Ser_GenerateGuides();
                }// end_if (pass==1)
        }

        private void Ser_GenerateGuides()
        {
        }

        /// <summary>
        /// Attaches an already deserialised visual by setting Ser_ParentContainer, adding it to the
        /// child list and hooking its events. Unlike AddObj, it does not set the PosX calculator,
        /// generate a control or touch the layout root.
        /// </summary>
        public void PostMusObjVRDeserialised(MusObj m)
        {
            m.VR.Ser_ParentContainer = this;
            _kids.Add(m.VR);
            // Only noteheads, rests and stems get event handlers here; marks pass through
            // SubscribeToMusObj without any subscription.
            SubscribeToMusObj(m);
        }

        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            // Runs in pass 2 and only for document loads and the two clipboard contexts. Any other
            // context leaves the bar exactly as it was deserialised.
            if (pass == 2)
            {
                if (context == SerialisationContext.Document || context == SerialisationContext.Clipboard_Undo || context == SerialisationContext.Clipboard_LoadNewFromSerialisation)
                {
                    // The NoUndo safe action lets both insertions queue their tail and area work
                    // and then has it done once when EndSafeAction runs.
                    StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);
                    // Tuplet rests come first. RequestRest_Unsafe reuses a rest already on the
                    // beat, and the splitting-mark pass skips beats that already have a note or
                    // rest, so a beat needed by both ends up with one rest.
                    InsertRestsAtStartOfTuplets();
                    InsertRestsAtStartOfSplittingMarks();
                    EndSafeAction();
                }// end_if
            }// end_if pass2
        }

        /// <summary>
        /// Children are not walked by the hierarchical post-processing through this object; pass 1
        /// reconnects their visuals directly from b instead.
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            return Enumerable.Empty<IProtoSerialisable_HeirachialPostMod>();
        }

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            throw new Exception("Should be unused");
        }
        #endregion
        #region Inserting Rests
        /// <summary>
        /// For every tuplet entry, taken in ascending start-beat order because TupType is a
        /// SortedDictionary, each mandatory timing break (the last one excluded) is checked. The
        /// break's flag decides the test: when true, only a note or rest starting exactly on the
        /// break counts; when false, a notehead sounding through it from earlier also counts. A
        /// break that fails the test gets rests inserted with the stem direction of the next note.
        /// </summary>
        private bool InsertRestsAtStartOfTuplets()
        {
            bool insertCarriedOut = true;
            for (int i = 0; i < TupType.Keys.Count; i++)
            {
                float beat = TupType.Keys.ElementAt(i);
                TupletType cur = TupType[beat].Item1;

                foreach (Tuple<float, bool> item in cur.GetTimingBreaks_Real_MustSplitOn_ExludeLast())
                {
                    float val = item.Item1;
                    bool CheckRestOnly = item.Item2;
                    if (!(CheckRestOnly ? b.NoteOrRestOnBeat(val) : b.NoteOrRestOnOrNoteheadPreceeds(val)))
                    {
                        DRWPF.SydeRio.StemDirection sd = b.GetStemDirOfNextNote(val);
                        b.InsertRests(val, cur, sd);
                    }// end_if
                }// end_loop
            }// end_loop
            return insertCarriedOut;
        }

        #endregion

        #region TupType SortedDictionary<float, Tuple<TupletType, Enum_DurationUnit>>
        /// <summary>
        /// Protobuf member 5. It exposes the same dictionary as TupType, keyed by tuplet start
        /// beat; Item2 of each value is what GetTupletSplit returns.
        /// </summary>
        [ProtoMemberAttribute(5)]
        public SortedDictionary<float, Tuple<TupletType, DurationLengthType>> Ser_TupType
        {
            get { return _tupType; }
            set { _tupType = value; }
        }
        private SortedDictionary<float, Tuple<TupletType, DurationLengthType>> _tupType;
        /// <summary>
        /// Lookups take the largest key at or below a beat, so a beat earlier than the smallest key
        /// has no entry to fall back on.
        /// </summary>
        private SortedDictionary<float, Tuple<TupletType, DurationLengthType>> TupType
        {
            get { return _tupType; }
            set { _tupType = value; }
        }
        #endregion
        #region DefDurationNoteSymbol
        /// <summary>
        /// Protobuf member 6. It is read and written only through this property and its backing
        /// field.
        /// </summary>
        [ProtoMemberAttribute(6)]
        public DurationLengthType Ser_DefSplitGuidesInto
        {
            get { return defSplitGuidesInto; }
            set { defSplitGuidesInto = value; }
        }
        private DurationLengthType defSplitGuidesInto;

        /// <summary>
        /// Read through b.parentVoice on each call; RequestNote uses it as the symbol for new
        /// noteheads.
        /// </summary>
        public Symbol DefSymbol
        {
            get { return b.parentVoice.DefSymbol; }
        }
        #endregion

        /// <summary>
        /// Distance in pixels from the top of the bar's area down to line zero.
        /// CalculateTopBottomLineZero sets it to -Top.
        /// </summary>
        public int LineZeroPos
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Never above 0 once calculated, because CalculateTopBottomLineZero starts its minimum at
        /// 0.
        /// </summary>
        public int Top
        {
            get;
            private set;
        }

        /// <summary>
        /// Never below 0 once calculated, for the same reason as Top.
        /// </summary>
        public int Bottom
        {
            get;
            private set;
        }

        /// <summary>
        /// Because Top ≤ 0 ≤ Bottom, this is never negative. For example Top −30 and Bottom 50 give
        /// 80.
        /// </summary>
        public int Height_LastCalculated
        {
            get { return Bottom - Top; }
        }

        #region bool SuppressTailGeneration
        /// <summary>
        /// While true, each RefreshTails method returns without work. The two PerformRequests
        /// methods then return null and keep their queued beats; Dispose sets this so a disposed
        /// bar builds no more tails.
        /// </summary>
        public bool SuppressTailGeneration
        {
            get;
            set;
        }
        #endregion
        #region bool SuppressStemGeneration
        /// <summary>
        /// While true, GenerateStemAndControl returns false at once and creates no stem.
        /// </summary>
        public bool SuppressStemGeneration
        {
            get;
            set;
        }
        #endregion
        #region bool SuppressAlignStemTops
        /// <summary>
        /// While Suppress is true, AlignStemTops_Request drops new requests. It is raised during
        /// grace-note stem changes, during each alignment so that the height changes do not
        /// re-queue themselves, and at the end of Step3. Step4 rolls it back.
        /// </summary>
        private SuppressionStateHolder suppressAlignStemTop_Requests = new SuppressionStateHolder(false);
        #endregion

        #region double widthIncludingText_LastCalculated {get;}
        /// <summary>
        /// Protobuf member 7. CalculateWidthIncludingFreeText keeps it at the larger of the right
        /// barline position and the right edge of any free-text mark.
        /// </summary>
        [ProtoMemberAttribute(7)]
        /// <summary>
        /// Cached value (because including freetxt is expensive).
        /// Represents the width including any kid free text. 
        /// </summary>
        public double widthIncludingText_LastCalculated;
        #endregion

        /// <summary>
        /// Protobuf member 2; it starts as an empty Size.
        /// </summary>
        [ProtoMemberAttribute(2)]
        public Size size_LastCalculated = new Size();

        #region PostponedUntilStable
        /// <summary>
        /// These queues collect work asked for during a safe action. They are drained in Step3 and
        /// the arrange steps, so a batch of edits refreshes each beat or tuplet once instead of
        /// once per edit.
        /// </summary>
        private List<float> record_RefreshGuideLine = new List<float>();
        private readonly List<float> record_RefreshTails_Grace = new List<float>();
        private readonly List<float> record_RefreshTails = new List<float>();
        private readonly List<float> record_RefreshTails_Guides = new List<float>();
        /// <summary>
        /// Pairs a beat with a type. Repeats are allowed when queuing and are removed, by beat
        /// tolerance and type, only when the queue is processed.
        /// </summary>
        private readonly List<Tuple<float, Type>> record_AlignStemTops = new List<Tuple<float, Type>>();// time mentioned is given priority
        /// <summary>
        /// Visuals whose area of influence must be recalculated. RegisterAOIInvalid adds each one
        /// once; RefreshInvalidatedAOIS drains it band by band and puts back whatever falls outside
        /// the current band.
        /// </summary>
        private readonly List<VR_MusObj> record_AOIInvalidKids = new List<VR_MusObj>();
        /// <summary>
        /// Notes whose ledger lines must be rebuilt. Duplicates are collapsed per beat and type
        /// when the queue is processed.
        /// </summary>
        private readonly List<MusObj_NoteType> record_RefreshLEdgerLines = new List<MusObj_NoteType>();
        /// <summary>
        /// Notes whose tuplets need their default stem direction recomputed.
        /// StemDirection_PerformRequests reads these lists across all married bars and clears them.
        /// </summary>
        private readonly List<MusObj_NoteType> record_RefreshStemDirection = new List<MusObj_NoteType>();
        #endregion

        #region Ctor
        /// <summary>
        /// Leaves b, control and the tuplet dictionary null, so these must be assigned before any
        /// other member is used.
        /// </summary>
        public BarVisualRep() { }
        #endregion

        internal void InsertRestsAtStartOfSplittingMarks()
        {
            // Collects splitting-mark beats strictly after beat 1 and strictly before the end of
            // the bar, merging beats equal within tolerance. For example, marks at beats 1, 3 and
            // 3 leave only 3: beat 1 is excluded and the two 3s merge.
            IEnumerable<float> mySplittingMarks = b.MyMarks.Marks.Where(a => a.Marktype.IsSplittingMark()).Select(a => a.Beat_NotShifted).Where(a => a.BeatLargerThan(1f) && a.BeatSmallerThan(this.b.TimeSig.EndOfBar)).Distinct((a1, a2) => a1.BeatEquals(a2)).ToArray();
            foreach (float item in mySplittingMarks)
            {
                if (!b.NoteOrRestOnBeat(item))
                {
                    // Each such beat without a note or rest gets a rest on the voice's default
                    // rest line, with the automatically-generated override set to false.
                    RequestRest_Unsafe(item, b.parentVoice.DefaultLine_Rests, false);
                }// end_if
            }// end_loop
        }

        #region Tuplets and Marriage
        public TupletType[] GetTuplets(bool drawnTupletsOnly = false)
        {
            // Sorted by timingStartOn rather than by dictionary key. With drawnTupletsOnly set,
            // entries that are not real tuplets (IsATuplet false) are left out.
            IEnumerable<TupletType> orderedTupTypes = TupType.Values.Select(a => a.Item1).OrderBy(a => a.timingStartOn);
            if (drawnTupletsOnly)
                return orderedTupTypes.Where(a => a.IsATuplet).ToArray();
            else
                return orderedTupTypes.ToArray();
        }
        
        public TupletType GetTupletType(float beat)
        {
            // Picks the largest start key at or below the beat, using beat tolerance. With keys 1,
            // 2 and 3, beat 2.5 resolves to the tuplet starting at 2 and beat 3 to the one
            // starting at 3.
            float maxBelow = TupType.Keys.MaxWithCriteria(a => a.BeatSmallerThanOrEqual(beat));
            return TupType[maxBelow].Item1;
        }

        public DurationLengthType GetTupletSplit(float beat)
        {
            // Same key lookup as GetTupletType, but returns the second item of the entry.
            float maxBelow = TupType.Keys.MaxWithCriteria(a => a.BeatSmallerThanOrEqual(beat));
            return TupType[maxBelow].Item2;
        }

        /// <summary>
        /// If any bars vertically connected
        /// Exclusive for note time - but inclusive for gnOrder.
        /// </summary>
        public List<VR_MusObj> GetAllStandaloneBetween(float beatThisBarInc, byte gnThisBarInc, int barToNo, float beatForOtherBarToInc, byte gnForOtherBarToInc)
        {
            // Collects note and mark visuals lying between a position in this bar and one in
            // another bar of the same voice. Each position is a beat plus a grace-note order, and
            // the two may be given in either time order.
            List<VR_MusObj> mr = new List<VR_MusObj>();


            // This block puts the endpoints in time order. If the other bar comes first, its
            // position is the start. In the same bar, the later beat is the end, and on equal
            // beats the smaller grace order is the start. If the other bar comes later, this bar's
            // position is the start.
            Bar firstBar, lastBar;
            float beatFrom, beatTo;
            byte gnFrom, gnTo;
            {
                // barToNo is used as an index into the voice's Bars list, not compared with
                // BarNumber.
                Bar otherBar = this.b.parentVoice.Bars[barToNo];
                if (otherBar.BarNumber < this.b.BarNumber)
                {
                    firstBar = otherBar;
                    lastBar = this.b;
                    beatFrom = beatForOtherBarToInc;
                    beatTo = beatThisBarInc;
                    gnFrom = gnForOtherBarToInc;
                    gnTo = gnThisBarInc;
                }
                else
                {
                    firstBar = this.b;
                    lastBar = otherBar;
                    if (firstBar == otherBar)
                    {
                        if (beatForOtherBarToInc.BeatLargerThan(beatThisBarInc))
                        {
                            beatFrom = beatThisBarInc;
                            beatTo = beatForOtherBarToInc;
                            gnFrom = gnThisBarInc;
                            gnTo = gnForOtherBarToInc;
                        }
                        else
                        {
                            beatFrom = beatForOtherBarToInc;
                            beatTo = beatThisBarInc;
                            if (beatFrom.BeatEquals(beatTo))
                            {
                                gnFrom = Math.Min(gnForOtherBarToInc, gnThisBarInc);
                                gnTo = Math.Max(gnForOtherBarToInc, gnThisBarInc);
                            }
                            else
                            {
                                gnFrom = gnForOtherBarToInc;
                                gnTo = gnThisBarInc;
                            }
                        }// end_if
                    }
                    else
                    {
                        beatFrom = beatThisBarInc;
                        beatTo = beatForOtherBarToInc;
                        gnFrom = gnThisBarInc;
                        gnTo = gnForOtherBarToInc;
                    }// end_if
                }// end_if
            }


            Bar curB = firstBar;
            // Walks bars through NextBar up to the last bar's number. Inner bars run to their
            // EndOfBar, and only the last bar uses beatTo as its end.
            while (curB != null && curB.BarNumber <= lastBar.BarNumber)
            {
                bool inBarFrom = curB == firstBar;
                bool inBarTo = curB == lastBar;
                float end = inBarTo ? beatTo : curB.TimeSig.EndOfBar;

                // Only notes whose visual is a notehead count, and at the exact start or end beat
                // of the boundary bars they must also pass the grace-order check.
                IEnumerable<VR_MusObj> stuffInTime = curB.MyNotes.FindAll_BeatsRangeBetween(beatFrom, end).Where(a => a.VR != null && a.VR is VR_Notehead).Where(a => this.BetweenGN(a, inBarFrom, inBarTo, beatFrom, beatTo, gnFrom, gnTo)).Select(a => a.VR);
                mr.AddRange(stuffInTime);

                // Marks auto-arranged below the stave skip the grace-order check. Marks that are
                // AOI children, or that have no visual, are excluded.
                stuffInTime = curB.MyMarks.FindAll_BeatsRangeBetween(beatFrom, end).Where(a => a.AutoArrangeDir == AutoArrangeDirection.BelowStave || BetweenGN(a, inBarFrom, inBarTo, beatFrom, beatTo, gnFrom, gnTo)).Where(a => !a.IsAOIChild && a.VR != null).Select(a => a.VR);
                mr.AddRange(stuffInTime);

                curB = curB.NextBar;
                beatFrom = 0;// only at start should this not be 0 - due to the exclusive nature of comparison
            }// end_loop
            return mr;
        }// end_method

        /// <summary>
        /// The grace order only matters for an object on the exact boundary beat of a boundary bar.
        /// With beatFrom 2 and gnFrom 3, a note at beat 2 with GnOrder 1 is excluded, one with
        /// GnOrder 3 is kept, and a note at 2.5 is kept whatever its order.
        /// </summary>
        private bool BetweenGN(MusObj a, bool inBarFrom, bool inBarTo, float beatFrom, float beatTo, byte gnFrom, byte gnTo)
        {
            bool gte = inBarFrom && a.beat.BeatEquals(beatFrom) ? a.GnOrder >= gnFrom : true;
            bool lte = inBarTo && a.beat.BeatEquals(beatTo) ? a.GnOrder <= gnTo : true;
            return gte && lte;
        }

        private BarVisualRep[] GetBarsToBeMarried()
        {
            // Maps the Bar's married bars to their visual reps. Stem-direction changes use this so
            // that a tuplet changes direction in every married bar together.
            Bar[] bars = b.GetBarsToBeMarried();
            return bars.Select(a => a.VR).ToArray();
        }
        #endregion
        public IEnumerable<IMusObjPlaceHolder> GetAllGuidesAndMusObjs()
        {
            // Delegates to the Bar's AOI dependents; this class adds no filtering of its own.
            return this.b.GetAOIDependents_IEnum();
        }

        public IEnumerable<IMusObjPlaceHolder> GetAllGuidesAndMusObjs_BeatsRangeBetween_Arrange(float betweenMeInclusive, float andMeInclusive)
        {
            return this.b.GetAOIDependents_BeatsRangeBetween_Arrange(betweenMeInclusive, andMeInclusive);
        }

        internal IEnumerable<VR_MusObj> GetAllGuidesAndMusObjsWhichRecycle()
        {
            // Takes the visuals of notes and of standard marks (MyMarks.Marks, text marks not
            // included) and keeps only those whose control is recycled.
            IEnumerable<VR_MusObj> notes = this.b.MyNotes.Select(a => a.VR);
            IEnumerable<VR_MusObj> marks = this.b.MyMarks.Marks.Select(a => a.VR);
            return notes.Concat(marks).Where(a => a.RecyclesControl);
        }



        #region SafeAction Methods
        /// <summary>
        /// Notify Bar that a new music object has been added to the headers 
        /// </summary>
        public void NotifyObjectAdded<T>(MusObj m, T extraInfo)
        {
            // Wrapping control generation in a safe action means the tail and area work it queues
            // runs once, when EndSafeAction is reached.
            StartSafeAction(UndoLevel.Zero, SafeActionType.Delete);

            // generate control representation if VR doesn't exist
            if (m.VR == null)
            {
                // Each music type gets its own visual class. Any other type raises
                // NotSupportedException, and nothing is generated when the object already has a
                // visual.
                if (m is Notehead)
                {
                    this.GenerateControl4Note(m as Notehead);
                }// end_if
                else if (m is Stem)
                {
                    this.GenerateControl4Stem(m as Stem);
                }
                else if (m is  Rest)
                {
                    this.GenerateControl4Rest(m as Rest);
                }
                else if (m is Tail)
                {
                    this.GenerateControl4Tail(m as Tail);
                }
                else if (m is Mark)
                {
                    this.GenerateControl4Mark(m as Mark);
                }
                else if (m is TextMark)
                {
                    this.GenerateControl4TextMark(m as TextMark);
                }
                else if (m is Notehead_Grace)
                {
                    this.GenerateControl4Note(m as Notehead_Grace);
                }// end if
                else
                {
                    throw new NotSupportedException("Unsupported type");
                }// end_if

                //if the parameter includes a value, then use it
                if (extraInfo != null)
                {
                    // The value is unboxed through Nullable<bool>, so callers must pass a bool or
                    // bool?. When T is bool the value is never null and the flag is always set;
                    // when the value is null the flag keeps its default.
                    m.VR.IsAutomaticallyGenerated = (bool)(extraInfo as Nullable<bool>);
                }
            }// end_if

            EndSafeAction();
        }

        /// <summary>
        /// Only to be used with notetypes and stems. MarksTypes not needed - wont be able to modify w/o side effects
        /// </summary>
        /// <param name="m"></param>
        private void SubscribeToMusObj(MusObj m)
        {
            // Noteheads and rests listen for symbol changes. Stems listen for changes to their
            // area's top or bottom, which queue a stem-top alignment for the stem's beat.
            if (m is Notehead || m is Rest)
            {
                (m as MusObj_NoteType).SymbolChanged += new EventHandler<EventArgs_Generic<Symbol>>(m_SymbolChanged_US);
            }

            if (m is Stem)
            {
                m.VR.AOITopOrBottomChanged += new EventHandler<EventArgs_Generic<Tuple<float, RectangleInt>>>(Stem_AOITopOrBottomChanged_US);
            }
        }

        public void NotifyObjectBeatChanged(MusObj m, float oldBeat)
        {
        }
        private void m_SymbolChanged_US(object sender, EventArgs_Generic<Symbol> e)
        {

        }

        /// <summary>
        /// Acts as a form of control generate as (while conversion is occuring)
        /// </summary>
        internal VR_Notehead ExchangeNoteForRest(VR_Notehead sender, Notehead m, bool? autogeneratedOverride)
        {
            float beat;
            DRWPF.SydeRio.LocationY loc;
            bool requireRefocus;
            // Exchange_Start opens a safe action that Exchange_End closes, so the removal and the
            // new rest are handled as one edit and the queued refreshes see only the final state.
            Exchange_Start(sender, m, out beat, out loc, out requireRefocus);

            // The rest is placed at the removed note's beat and line. When a rest already sits on
            // that beat, RequestRest_Unsafe returns that one instead.
            VR_Notehead ret = GenerateRestAndControl(beat, loc, autogeneratedOverride) as VR_Notehead;

            Exchange_End(requireRefocus, ret);

            return ret;
        }

        /// <summary>
        /// Acts as a form of control generate as (while conversion is occuring)
        /// </summary>
        internal VR_Notehead ExchangeRestForNote(VR_Notehead sender, Rest m, Symbol symb)
        {
            float beat;
            DRWPF.SydeRio.LocationY loc;
            bool requireRefocus;
            Exchange_Start(sender, m, out beat, out loc, out requireRefocus);

            // The new notehead keeps the rest's stem direction and takes the given symbol.
            VR_Notehead ret = GenerateNoteAndControl(beat, loc, m.StemDirection, symb) as VR_Notehead;

            Exchange_End(requireRefocus, ret);

            return ret;
        }

        /// <summary>
        /// Beat and vertical location are read before RemoveNote, and focus is checked after it.
        /// The safe action opened here stays open until Exchange_End.
        /// </summary>
        private void Exchange_Start(VR_Notehead sender, MusObj_NoteType m, out float beat, out DRWPF.SydeRio.LocationY loc, out bool focussed)
        {
            StartSafeAction(UndoLevel.Zero);
            beat = m.beat;
            loc = m.GetLocationY();
            b.RemoveNote(m, true);
            focussed = (sender.IsFocussed == State_Focus.ActivatedAndFocussed);
        }

        private void Exchange_End(bool focussed, VR_Notehead c)
        {
            // Focus moves to the new control only when the old one was activated and focused and
            // the new visual has a control.
            if (focussed && c.Control != null)
            {
                c.Control.Focus();
            }

            EndSafeAction();
        }

        private Notehead RequestNote(float beat, sbyte line, StemDirection sd)
        {
            // Uses the voice's default symbol, and like the method it calls, it does not check the
            // beat first.
            return RequestNote_Unsafe(beat, line, sd, DefSymbol);
        }

        /// <summary>
        /// Generates a noteheah within a bar and does not canonicalise first with other bars - use if you know NoteOrRestOnBeat(beat)==false and there are no overlapping notes on different lines
        /// NOT SAFE FOR CONTROL GENERATION 
        /// </summary>
        public Notehead RequestNote_Unsafe(float beat, sbyte line, StemDirection sd, Symbol s)
        {
            // The symbol is converted with ToShortEquiv before the notehead is built.
            // GenerateNoteAndControl reads ret.VR straight after this returns, relying on
            // b.AddNote having produced the visual.
            s = s.ToShortEquiv();
            Notehead ret = new Notehead(s, line, beat, sd, this.GetSession());
            b.AddNote(ret);
            return ret;
        }



        private DRWPF.SydeRio.Rest RequestRest_Unsafe(float beat)
        {
            // Places the rest on the voice's default rest line, with no override for the
            // automatically-generated flag.
            return this.RequestRest_Unsafe(beat, b.parentVoice.DefaultLine_Rests, null);
        }

        /// <summary>
        /// Pre condition - a rest not already requested for (use NoteOrRest()==null). 
        /// Generates a noteheah within a bar and does not canonicalise first with other bars - use if you know NoteOrRestOnBeat(beat)==false and there are no overlapping notes on different lines
        /// NOT SAFE FOR CONTROL GENERATION 
        /// </summary>
        public DRWPF.SydeRio.Rest RequestRest_Unsafe(float beat, sbyte line, bool? autogeneratedOverride)
        {
            // Calling this twice for the same beat (within tolerance) returns the same rest;
            // nothing new is added.
            DRWPF.SydeRio.Rest ret = b.MyNotes.Rests.FirstOrDefault(a => a.beat.BeatEquals(beat));
            if (ret == null)
            {
                // A new rest takes the group duration of the tuplet covering the beat and the
                // document's S.forceRestsToFallOnTheStave setting.
                ret = new DRWPF.SydeRio.Rest(this.GetTupletType(beat).GroupsOf_AsDurationTup, line, beat, b.GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession());
                b.AddNote(ret, true, true, autogeneratedOverride);
            }// end_if
            return ret;
        }

        /// <summary>
        /// generates a mark within a bar and does not canonicalise first with other bars - use if you know NoteOrRestOnBeat(beat)==false and there are no overlapping notes on different lines
        /// </summary>
        /// <param name="mt"></param>
        /// <param name="timing">NotShifted</param>
        /// <returns></returns>
        public DRWPF.SydeRio.Mark GenerateStandaloneMark(MarkType mt, float timing, bool useAddAndTransposeMethod_ForKSOnly, bool transposeRestsIfTranspose, bool splitNotesIfSplitType, int? MidiData = null)
        {
            // The key-signature type is only used for key signatures, so this overload passes
            // major.
            return GenerateStandaloneMark(mt, KeySigType.major, timing, useAddAndTransposeMethod_ForKSOnly, transposeRestsIfTranspose, splitNotesIfSplitType, MidiData);
        }

        /// <summary>
        /// Pre-Conditions - b != null
        /// </summary>
        /// <param name="mt"></param>
        /// <param name="timing"></param>
        /// <returns></returns>
        public Mark GenerateStandaloneMark(MarkType mt, KeySigType ksTypeIfRelevant, float timing, bool useAddAndTransposeMethod_ForKSOnly, bool transposeRestsIfTranspose, bool splitNotesIfSplitType, int? MidiData = null)
        {
            StartSafeAction(UndoLevel.Zero, SafeActionType.AddMark);

            // When the mark would be standalone and beat-shifted, its timing is moved earlier by a
            // small fixed offset before the mark is created.
            if (Mark.IsStandalone_BeatShifted(mt, StemDirection.up, timing, b.parentVoice.settings, b.parentVoice.ParentMuso.Settings))
            {
                timing -= 0.0011000001f;
            }

            Mark ret;
            if (mt == MarkType.KeySignature)
            {
                ret = new KeySignature(timing, ksTypeIfRelevant, this.GetSession());
            }
            else
            {
                ret = new Mark(mt, timing, this.GetSession(), b.parentVoice.settings);
            }
            // With useAddAndTransposeMethod_ForKSOnly set, the mark is created but never added to
            // the bar, so the caller has to add it. Otherwise clefs and key signatures go through
            // Bar methods that keep pitches, and all other marks go through AddMark.
            if (!useAddAndTransposeMethod_ForKSOnly)
            {
                if (mt.IsClef())
                {
                    b.AddClefAndRetainPitches(ret, transposeRestsIfTranspose, splitNotesIfSplitType);
                }
                else if (mt == MarkType.KeySignature)
                {
                    b.AddKSAndRetainPitches(ret as KeySignature, transposeRestsIfTranspose, splitNotesIfSplitType);
                }
                else
                {
                    b.AddMark(ret, splitNotesIfSplitType);
                }// end_if
            }// end_if

            if (splitNotesIfSplitType && ret.Marktype.IsSplittingMark() && ret.Marktype.IsStandalone())
            {
                ret.IsStandalone_BeatShifted();
            }// end_if

            EndSafeAction();

            return ret;
        }

        public DRWPF.SydeRio.TextMark GenerateTextMark(TextMarkType mt, float timing)
        {
            StartSafeAction(UndoLevel.Zero, SafeActionType.AddTextMark);

            // The text starts as the placeholder "<Text>" on the voice's default line for text and
            // volta brackets, and is added to b inside this method's safe action.
            DRWPF.SydeRio.TextMark ret = new DRWPF.SydeRio.TextMark("<Text>", mt, b.parentVoice.DefLine4TextAndVoltaBrackets, timing, null, this.GetSession());
            b.AddTextMark(ret);
            EndSafeAction();
            return ret;
        }

        public static List<KeyValuePair<Mark_Ranging, Bar>> GenerateTieOrSlur(MusObj_NoteType curNh, MusObj_NoteType tieTo, MarkType mt)
        {
            // The dud object registered with the global helper keeps one safe action open across
            // the whole multi-bar insertion. Each bar's piece is then added inside that bar's own
            // nested action, and the dud is deregistered at the end.
            SafeActionObjectDud db = new SafeActionObjectDud();
            curNh.GetSession().SafeActionHelper_Global.RegisterSafeAction((ISafeActionObject)db, UndoLevel.Zero, SafeActionType.AddTieOrSlur);
            List<KeyValuePair<Mark_Ranging, Bar>> ret = GenerateTieOrSlur_Sub(curNh, tieTo, mt);
            foreach (KeyValuePair<Mark_Ranging, Bar> item in ret)
            {
                item.Value.VR.StartSafeAction(UndoLevel.Zero, SafeActionType.Other);
                item.Value.AddMark(item.Key);
                item.Value.VR.EndSafeAction();
            }
            curNh.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(db);

            return ret;
        }// end_fuction
        
        private static List<KeyValuePair<Mark_Ranging, Bar>> GenerateTieOrSlur_Sub(MusObj_NoteType curNh, MusObj_NoteType tieTo, MarkType mt)
        {
            // Every piece uses the start note's line and shares the same start and end bars and
            // beats; only the bar each piece belongs to changes.
            sbyte topLine = curNh.line;

            List<KeyValuePair<Mark_Ranging, Bar>> ret = new List<KeyValuePair<Mark_Ranging, Bar>>();
            Bar curBar = curNh.ParentBar;
            Bar endBar = curNh.ParentBar;

            Bar lastBar = tieTo.ParentBar;

            // One piece is built per bar from the start note's bar through the target's bar. A tie
            // from bar 3 to bar 5 gives pieces for bars 3, 4 and 5; if the target's bar comes
            // first, the list stays empty.
            for (; curBar != null && curBar.BarNumber <= lastBar.BarNumber; curBar = curBar.NextBar)
            {
                Mark_Ranging r = new Mark_Ranging(mt, topLine,
                            endBar, curNh.beat,
                            lastBar, tieTo.beat, curBar, curNh, tieTo);

                ret.Add(new KeyValuePair<Mark_Ranging, Bar>(r, curBar));
            }// end_loop

            MusObj_MarkType[] keys = ret.ExtractKeys();
            // Linking the pieces as mutually dependent ties them together as one mark across bars.
            MusObj_MarkType.MakeMutuallyDependent(keys);

            return ret;
        }



        /// <summary>
        /// Removes a mark without disposing of it - so that it can be added back to the music later
        /// </summary>
        /// <param name="mark2Remove"></param>
        public void RemoveWithoutDisposing(Mark mark2Remove)
        {
            // The visual is detached but not disposed, so ReInsertMusObjWithExistingVR can later
            // put the same mark and visual back.
            StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);
            b.RemoveMark(mark2Remove);
            this.RemoveControlOnly(mark2Remove.VR, false);
            EndSafeAction();
        }

        /// <summary>
        /// Removes a mark without disposing of it - so that it can be added back to the music later
        /// </summary>
        /// <param name="mark2Remove"></param>
        public void RemoveWithoutDisposing(TextMark mark2Remove)
        {
            StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);
            b.RemoveTextMark(mark2Remove);
            this.RemoveControlOnly(mark2Remove.VR, false);
            EndSafeAction();
        }
        #region Notehead Deletion
        private void RemoveNoteheadAndControl(Func<VR_Notehead, bool> selector)
        {
            // The matches are copied to an array first because each removal changes the child
            // list. This overload opens no safe action, so callers must already be inside one.
            VR_Notehead[] tmpRemove = Kids.Where(a => a is VR_Notehead).Select(a => a as VR_Notehead).Where(selector).ToArray();
            for (int i = 0; i < tmpRemove.Length; i++)
            {
                RemoveNoteheadAndControl(tmpRemove.ElementAt(i));
            }
        }

        public void RemoveNoteheadAndControl_Safe(VR_Notehead c)
        {
            // Wraps the private removal in a safe action so the stem, tail and mark refreshes it
            // triggers run once afterwards.
            StartSafeAction(UndoLevel.Zero);
            RemoveNoteheadAndControl(c);
            EndSafeAction();
        }

        private void RemoveNoteheadAndControl(VR_Notehead c)
        {
            IMusObjPlaceHolder rep = c.MusicRepresentation;
            if (rep is MusObj_NoteType)
            {
                Stem stem = null;
                Mark[] marksToRetain = null;
                MusObj_NoteType rep_asMONT = rep as MusObj_NoteType;

                // The retention logic only applies when a notehead shares its beat with at least
                // one other notehead. A rest, or a lone note, is removed without detaching
                // anything.
                if (rep is Notehead && b.MyNotes.Notes.Where(a => a.beat.BeatEquals(rep.beat)).Count() > 1)
                {
                    // The shared stem is taken out of the bar and unparented before the notehead
                    // goes, so it can be re-added for the noteheads that remain.
                    stem = rep_asMONT.AOIDeps_Stems.FirstOrDefault();
                    if (stem != null)
                    {
                        b.RemoveNote(stem, true, false);
                        stem.SetParent(null);
                    }// end_if
                    // Marks are kept unless they must belong to the selected object, relate to
                    // slurs, or are ledger lines. Kept marks are detached from the bar and their
                    // parents.
                    marksToRetain = rep_asMONT.AOIDeps_Marks.Where(a =>
                        !a.Marktype.MarkTypeMustBelongToSelectedMusObj() &&
                        !a.Marktype.MarkTypesAreRelated(MarkType.SlurColon) &&
                        a.Marktype != MarkType.LedgerLines).ToArray();
                    foreach (Mark item in marksToRetain)
                    {
                        b.RemoveMark(item);
                        item.RemoveParents();
                    }// end_loop
                }// end_if

                RemoveNoteheadAndControl(rep as MusObj_NoteType);// remove misc items from parent m 

                // For example, removing one of three noteheads at beat 2: the stem is detached,
                // the notehead removed, then the stem re-added and RefreshStemAndMarkParent hands
                // the stem and kept marks to the two remaining noteheads.
                if (stem != null || marksToRetain != null)
                {
                    if (marksToRetain == null)
                        marksToRetain = new Mark[] { };
                    // PosX additions are suppressed around the re-adds and rolled back afterwards,
                    // whether or not anything was actually re-added.
                    b.PosX.SuppressAddObject.Suppress = true;
                    if (stem != null || marksToRetain.Any())
                    {
                        if (stem != null)
                        {
                            b.AddNote(stem);
                        }// end_if
                        b.RefreshStemAndMarkParent(stem, marksToRetain, rep.beat);
                        foreach (Mark item in marksToRetain)
                        {
                            b.AddMark(item);
                        }// end_loop
                    }// end_if
                    b.PosX.SuppressAddObject.RollBack();
                }// end_if
            }// end_if
        }

        private void RemoveNoteheadAndControl(Func<MusObj_NoteType, bool> selector)
        {
            // Copies the matching notes first so removing them does not disturb the enumeration of
            // MyNotes.
            MusObj_NoteType[] tmpRemove = b.MyNotes.Where(selector).ToArray();
            for (int i = 0; i < tmpRemove.Length; i++)
            {
                RemoveNoteheadAndControl(tmpRemove[i]);
            }
        }

        private void RemoveNoteheadAndControl(MusObj_NoteType m)
        {
            // Only the Bar is changed here; the visual side is expected to follow from the Bar's
            // own removal handling.
            b.RemoveNote(m);
        }
        #endregion

        internal void RemoveControlOnly(VR_MusObj c)
        {
            // Removes the visual and disposes it.
            this.RemoveControlOnly(c, true);
        }

        internal void RemoveControlOnly(VR_MusObj c, bool disposeControl)
        {
            // Detaches the visual from this bar and the layout, queues the follow-up work its
            // removal needs, and then disposes it unless disposal is turned off or it is already
            // disposed.
            StartSafeAction(UndoLevel.Zero);
            RemoveChild(c);
            if (c is VR_Notehead)
            {
                // The beat is read before any refresh, so the follow-up requests target where the
                // object was.
                float prevBeat = c.MusicRepresentation.GetBeat();
                VR_Notehead vrn = c as VR_Notehead;
                if (vrn.MusicRepresentation is MusObj)
                {
                    // Rests and grace-size notes only need their tails refreshed. Full-size
                    // noteheads re-parent the stem and marks at the old beat and queue a stem-top
                    // alignment there.
                    if (vrn.MRGeneric is Rest || vrn.MRGeneric.IsGraceNoteSize)
                    {
                        this.RefreshTails_Request(c.MusicRepresentation);
                    }
                    else
                    {
                        b.RefreshStemAndMarkParent(prevBeat);
                        this.AlignStemTops_Request(prevBeat, false);
                    }// endif
                }
            }
            else if (c is VR_Stem && c.MusicRepresentation is Stem)
            {
                // When the removed stem belonged to a notehead, the first note on that beat is
                // given a stem again or has its existing one refreshed, and tails are then queued
                // for the stem's beat.
                if (c.MusicRepresentation.GetParent() is Notehead)
                {
                    MusObj_NoteType nh = b.MyNotes.FirstOrDefault(a => a.beat.BeatEquals(c.MusicRepresentation.GetBeat()));
                    if (nh != null)
                    {
                        GenerateStemAndControl(nh); // if one already exists - make sure that the parent box is resized - as it may not have been last time if dotted
                    }
                }
                this.RefreshTails_Request(c.MusicRepresentation);
            }// end_if
            if (disposeControl && !c.IsDisposed)
            {
                c.Dispose();
            }// end_if
            EndSafeAction();
        }

        private void RecycleMusObjControl(VR_Notehead vr)
        {
            vr.RecycleControl();
        }

        /// <summary>
        /// forces a control genertion
        /// </summary>
        /// <param name="add2Me"></param>
        public void RequestStemAndControlForControl(VR_Notehead add2Me)
        {
            // Grace noteheads always go to GenerateStemAndControl. A full-size notehead whose beat
            // already has a full-size stem only gets its stem and marks re-parented; any other
            // notehead gets a stem generated.
            StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);
            if (add2Me.MusicRepresentation is Notehead || add2Me.MusicRepresentation is Notehead_Grace)
            {
                if (!(add2Me.MusicRepresentation is Notehead_Grace) && b.MyNotes.Stems.Any(a => (a.beat.BeatEquals(add2Me.MusicRepresentation.beat)) && !a.IsGraceNoteSize))
                {
                    b.RefreshStemAndMarkParent(add2Me.MusicRepresentation.beat);// needed for updating dot alignment
                }
                else
                {
                    GenerateStemAndControl((MusObj_NoteType)add2Me.MusicRepresentation);
                }
            }// end_if
            EndSafeAction();
        }

        private bool GenerateStemAndControl(MusObj_NoteType add2Me)
        {
            // Returns false when stem generation is suppressed or when a full-size stem already
            // sits on the beat (in which case it is only refreshed). Returns true when the symbol
            // takes no stalk, and otherwise returns AddNote's result for the new stem.
            if (this.SuppressStemGeneration)
            {
                return false;
            }
            else
            {
                bool ret = true;
                if (add2Me.SymbolType.ShouldHaveAStalk())
                {
                    if (!(add2Me is Notehead_Grace) && b.MyNotes.Stems.Any(a => (a.beat.BeatEquals(add2Me.beat)) && !a.IsGraceNoteSize))
                    {
                        b.RefreshStemAndMarkParent(add2Me.beat);// needed for updating dot alignment
                        ret = false;
                    }
                    else
                    {
                        // The stem's default height depends on whether the note is grace size,
                        // read from GetSession().P.
                        Stem tmp = new Stem(add2Me, false, this.GetSession().P.GetStemHeight_def(add2Me.IsGraceNoteSize));
                        ret = add2Me.ParentBar.AddNote(tmp);
                    }
                }
                return ret;
            }
        }

        private VR_Stem GenerateControl4Stem(Stem m)
        {
            VR_Stem vr = new VR_Stem(this, m, null, b.PosX);
                AddObj(vr, true);

                // The subscription makes any later change to this stem's area queue a stem-top
                // alignment for its beat.
                SubscribeToMusObj(m);
            return vr;
        }

        internal void RequestTailAndControlForControl(VR_Stem stemControl)
        {
            StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);// stem must already exist prior to this option working properly
            // Only queues the work; the tails are built in Step3, so the stem must already exist
            // by then.
            RefreshTails_Request(stemControl.MusicRepresentation);
            EndSafeAction();
        }

        private void GenerateControl4Tail(Tail m)
        {
            VR_Tail vr = new VR_Tail(this, m, null, b.PosX);
            AddObj(vr, true);
        }

        private void Stem_AOITopOrBottomChanged_US(object sender, EventArgs_Generic<Tuple<float, RectangleInt>> e)
        {
            VR_MusObj owner = sender as VR_MusObj;
            // Queues an alignment at the owner's beat. The request method records every entry as a
            // stem request.
            AlignStemTops_Request(owner.MusicRepresentation.beat, owner.MusicRepresentation is MusObjPlaceHolder_NoteType);
        }


        private VR_MusObj GenerateRestAndControl(float beat, DRWPF.SydeRio.LocationY loc, bool? autogeneratedOverride)
        {

            // Returns the visual of the rest on that beat, whether it was just created or already
            // there.
            DRWPF.SydeRio.Rest m = RequestRest_Unsafe(beat, loc.Line, autogeneratedOverride);
            return m.VR;
        }

        /// <summary>
        /// Used if user request rest or just in cloning/z-height update if one should be there but is not
        /// </summary>
        private VR_Notehead GenerateControl4Rest(DRWPF.SydeRio.Rest m)
        {
            // Music Object logic
            VR_Notehead vrn = new VR_Notehead(this, m, null, b.PosX);
                // A rest changes where the next note or rest falls, and single-tail durations are
                // measured to that point, so tails at its beat are queued for refresh.
                AddObj(vrn, true);

                RefreshTails_Request(m);
                SubscribeToMusObj(m);
            return vrn;
        }

        /// <summary>
        /// generates a note within a bar and does not canonicalise first with other bars - use if you know NoteOrRestOnBeat(beat)==null and there are not overlapping notes on dif lines
        /// </summary>
        private VR_MusObj GenerateNoteAndControl(float beat, DRWPF.SydeRio.LocationY loc, StemDirection sd, Symbol s)
        {
            // Reads the visual that b.AddNote created for the new notehead.
            Notehead m = RequestNote_Unsafe(beat, loc.Line, sd, s);
            return m.VR;
        }

        /// <summary>
        /// Used if user request note or just in cloning/z-height update if one should be there but is not
        /// </summary>
        private VR_Notehead GenerateControl4Note(MusObj_NoteType m)
        {
            // Used for full-size and grace noteheads alike. Unlike rests, no tail refresh is
            // queued here.
            VR_Notehead vrn =  new VR_Notehead(this, m, null, b.PosX);
            AddObj(vrn, true);
            SubscribeToMusObj(m);
            return vrn;
        }

        private void GenerateControl4Mark(Mark m)
        {
            // The first visual class that supports the mark type wins, checked in the order
            // simple, ranging, tie. Every other mark type gets a self-drawing visual.
            if (VR_Mark_Simple.SupportsMarkType(m.Marktype))
            {
                VR_Mark_Simple vr = new VR_Mark_Simple(this, m, null, b.PosX);
                AddObj(vr, true);
            }
            else if (VR_Mark_Ranging.SupportsMarkType(m.Marktype))
            {
                VR_Mark_Ranging vr = new VR_Mark_Ranging(this, m, null, b.PosX);
                AddObj(vr, true);
            }
            else if (VR_Mark_Ranging_Tie.SupportsMarkType(m.Marktype))
            {
                VR_Mark_Ranging_Tie vr = new VR_Mark_Ranging_Tie(this, m, null, b.PosX);
                AddObj(vr, true);

            }
            else
            {
                VR_Mark_SelfDrawing vr = new VR_Mark_SelfDrawing(this, m, null, b.PosX);
                AddObj(vr, true);
            }// end_if
        }

        private void GenerateControl4TextMark(TextMark m)
        {
            VR_TextMark vr = new VR_TextMark(this, m, null, b.PosX);
            AddObj(vr, true);
        }
        #endregion

        #region StemDirectionStuff

        /// <summary>
        /// Pre-Conditions - useTheseBars are in the right order and connected and are marriable
        /// Will change the stem dir of the notes including elsewhere if the note is marriedto other bars
        /// </summary>
        public void ChangeStemDirOfNoteAndGuides_Safe(StemDirection s, TupletType asN)
        {
            // All or nothing: the change only happens when every married bar allows it, and each
            // bar then changes within its own safe action.
            BarVisualRep[] allMyBarsB4Me = GetBarsToBeMarried();

            if (allMyBarsB4Me.All(a => a.Legal2ChangeStemDir_ThisBarOnly(asN, s)))
            {
                foreach (BarVisualRep item in allMyBarsB4Me)
                {
                    item.ChangeStemDirOfNoteAndGuides_Safe_ThisBarOnly(s, asN);
                }// end_loop
            }// end_if
        }// end_fun

        public void ChangeStemDirOfNoteAndGuides_Safe_ThisBarOnly(StemDirection s, TupletType asN)
        {
            // Runs the change with legality checks on, so the married-bar check is repeated for
            // this bar.
            StartSafeAction(UndoLevel.Zero, SafeActionType.NoteChange);
            ChangeStemDirOfNoteAndGuides_US(s, asN, false);
            EndSafeAction();
        }

        public void ChangeStemDirOfGraceNotes_Safe(StemDirection s, float timing)
        {
            StartSafeAction(UndoLevel.Zero, SafeActionType.NoteChange);
            // Alignment requests are dropped while each grace note at the timing changes
            // direction, and then one request is queued if any of them has a stem.
            this.suppressAlignStemTop_Requests.Suppress = true;

            MusObj_NoteType[] myNoteHeads = b.MyNotes.GraceNotes.Where(a => a.beat.BeatEquals(timing)).ToArray();
            foreach (MusObj_NoteType item in myNoteHeads)
            {
                this.ChangeStemDirOfNote_Sub(s, item, true);
            }// end_loop

            this.suppressAlignStemTop_Requests.RollBack();
            if (myNoteHeads.Any(a => a.AOIDeps_Stems.Any()))
            {
                this.AlignStemTops_Request(timing, false);
            }// end_if

            EndSafeAction();
        }

        private void ChangeStemDirOfNoteAndGuides_US(StemDirection s, TupletType asN, bool ignoreLegalities)
        {
            // Nothing changes unless the checks are skipped or every married bar allows the new
            // direction.
            if(ignoreLegalities || this.Legal2ChangeStemDir_IncludingMarriedBars(asN, s))

            {
            // Covers the notes and rests of the tuplet group. The Bar is notified once after all
            // of them, and each of their beats is then re-parented.
            List<MusObj_NoteType>  myNoteHeads = b.GetTupletGroup_NotesAndRestsOnly(asN);
            foreach (MusObj_NoteType item in myNoteHeads)
            {
                ChangeStemDirOfNote_Sub(s, item, true);
            }// end_loop
            this.b.NotifyStemDirChanged(asN);
            foreach (float beatToCaliberate in myNoteHeads.Select(a => a.beat))// this is needed here for updating position of dot
            {
                b.RefreshStemAndMarkParent(beatToCaliberate);
            }// end_if

            // One alignment request at the tuplet's start beat covers the whole group, because
            // processing aligns per tuplet.
            this.AlignStemTops_Request(asN.timingStartOn, true);
            }
        }

        public bool Legal2ChangeStemDir_IncludingMarriedBars(TupletType tup, StemDirection? dir)
        {
            return GetBarsToBeMarried().All(a => a.Legal2ChangeStemDir_ThisBarOnly(tup, dir));
        }

        public bool Legal2ChangeStemDir_ThisBarOnly(TupletType tup, StemDirection? dir)
        {
            // Only refuses a change when the document forces whole-note stems up, the tuplet group
            // contains a whole note, and the requested direction is not up; a null direction
            // counts as not up. Every other case is allowed.
            if (this.b.GetParentDocument().S.forceWholeNoteStemsUp)
            {
                if (this.b.GetTupletGroup_NotesAndRestsOnly(tup).Any(a => a.SymbolType.IsWholeNote()))
                {
                    if (dir != StemDirection.up)
                    {
                        return false;
                    }// end_if
                }// end_if
            }// end_if
            return true;
        }

        private void ChangeStemDirOfNote_Sub(StemDirection s, MusObj_NoteType cur, bool calculateAOI)
        {
            // Collects dependants transitively: the list grows while it is iterated by index, and
            // Except keeps items from repeating, so cycles end the loop.
            List<MusObj> aoiChildren = cur.GetAllAOIDependants_AsList();
            for (int i = 0; i < aoiChildren.Count; i++)
            {
                IEnumerable<MusObj> newOnes = aoiChildren[i].GetAllAOIDependants();
                aoiChildren.AddRange(newOnes.Except(aoiChildren));
            }// end_loop

            // When the note and all its dependants already point the requested way, nothing is
            // touched.
            if (cur.StemDirection != s || aoiChildren.Any(a => a.StemDirection != s))
            {
                for (int i = 0; i < aoiChildren.Count; i++)
                {
                    // Area requests are suppressed on every dependant while the direction is set,
                    // then rolled back, and the note's own area is recalculated only when
                    // calculateAOI is set.
                    aoiChildren[i].VR.suppressAOIRequestsAndCalcs.Suppress = true;
                }
                cur.SetStemDir_DontUpdateAOIDirectly(s);
                for (int i = 0; i < aoiChildren.Count; i++)
                {
                    aoiChildren[i].VR.suppressAOIRequestsAndCalcs.RollBack();
                }

                if (calculateAOI)
                {
                    cur.VR.CalcAOI();
                }
            }// end_if
        }

        internal static void SetStemsToDefault(Bar b)
        {
            // Default directions are applied to all tuplets of the given bar, across all of its
            // married bars, and the stem-direction queues of those bars are cleared.
            BarVisualRep[] bvrs = b.parentVoice.ParentMuso.GetMarriedBars(b).Select(a => a.VR).ToArray();
            TupletType[] tuplets = b.VR.GetTuplets();
            b.VR.SetStemDirsToDefault_NonGN(bvrs, tuplets);
            StemDirection GN_stemDirDef = b.parentVoice.GetStemDirection_Grace();
            foreach (BarVisualRep item in bvrs)
            {
                // Grace notes in each married bar then take the voice's grace default, once per
                // distinct beat.
                foreach (float beat in item.b.MyNotes.GraceNotes.Select(a => a.beat).Distinct(Comparers.BeatComparer))
                {
                    item.ChangeStemDirOfGraceNotes_Safe(GN_stemDirDef, beat);
                }// end_loop GN
            }// end_loop
        }
        #endregion

        /// <summary>
        /// Inserts the object in a position IDENTICAL to the one it was in given in the first statement. this is nessary since object does not generata a control representation if created via xmal or clipoard deserialisation. 
        /// </summary>
        /// <param name="m"></param>
        public void ReInsertMusObjWithExistingVR(MusObj_MarkType m, bool splitNotesIfSplittingType)
        {
            StartSafeAction(UndoLevel.Zero, SafeActionType.Other);
            // The existing visual is added without generating a control, and the mark then goes
            // back into the bar. This pairs with RemoveWithoutDisposing.
            this.AddObj(m.VR, false);
            b.AddMark(m, splitNotesIfSplittingType);
            EndSafeAction();
        }

        #region Add and Remove Kids
        private void AddObj(VR_MusObj m, bool generateControl)
        {
            // Adding the same visual twice lists it twice, since nothing checks for it.
            _kids.Add(m);
            // The visual is pointed at the bar's PosX calculator only when it uses a different
            // one.
            if (m.posX != b.PosX)
            {
                m.SetPosXCalc(b.PosX);
            }// end_if
            m.ParentContainer = this;
            if (generateControl)// a lot of time this wont be the case - because controls are already generated and want to be recycled back into the view.
            {
                // A control is created only when requested and when the visual does not recycle
                // one it already holds.
                if (!m.RecyclesControl)
                {
                    m.GenerateControlAndAttach();
                }
            }
            if (this.control != null)
            {
                control.LayoutRoot.AddObj(m);// is create the actual control to the collection
            }// end_if
        }

        private void RemoveChild(VR_MusObj m)
        {
            // Reverses AddObj: the parent and the PosX calculator are cleared, and the control
            // leaves the layout root when a bar control exists.
            _kids.Remove(m);
            m.ParentContainer = null;
            m.SetPosXCalc(null);
            if (this.control != null)
            {
                control.LayoutRoot.RemoveChild(m); // is remove the actual control from the collection
            }// end_if
        }


        /// <summary>
        /// Sets the new symbol of the note and shortens it to the matching duration.
        /// </summary>
        internal void ShortenNote(MusObj_NoteType m, Symbol newS)
        {
            StartSafeAction(UndoLevel.Zero);
            // The symbol is set first; the new duration is then worked out from that symbol and
            // handed to the Bar, which shortens the note to it.
            m.SetSymbolType(newS);
            float duration = SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(newS, 1f, false);
            m.ParentBar.ShortenNote(m, duration);
            EndSafeAction();
        }
        #endregion
        #region GuideStuff

        #region Aligning Guides based of time (tails does not fall within this method - they (partially) align themselves in draw time)
        /// <summary>
        /// Pre-Condition - no AOI'S (incl. tails, guide map and heights need to have been calculated
        /// Post Condition - all relevant objects local to bar have been aligned correctly and canonicalised with applicable bar lines
        /// </summary>
        private void AlignStemTops_Request(float beat, bool guides)
        {
            // Requests made while suppression is on are lost; otherwise repeats are queued and
            // only collapsed at processing time.
            if (!this.suppressAlignStemTop_Requests.Suppress)
            {
                record_AlignStemTops.Add(new Tuple<float, Type>(beat, typeof(Stem)));// guide notify is a dont-care 
            }// end_if
        }

        /// <summary>
        /// Align all groups of stems or all guides that have been notified via Guide Notify (when Top changes)
        /// </summary> 
        ///<category>TightlyCoupledFunction</category> 
        private void AlignStemTops_PerformRequests()
        {
            // Repeats are removed by beat tolerance and type. A beat is skipped when a tuplet
            // already aligned covers it: with tuplets spanning 1–2 and 3–4 and requests at 1, 1.5
            // and 3, beat 1 aligns the first tuplet, 1.5 is skipped and 3 aligns the second.
            IEnumerable<Tuple<float, Type>> to_process = record_AlignStemTops.Distinct((a, b) => a.Item1.BeatEquals(b.Item1) && a.Item2 == b.Item2);
            List<TupletType> processedGuides = new List<TupletType>();
            List<TupletType> processedStems = new List<TupletType>();

            foreach (Tuple<float, Type> cur in to_process)
            {
                if (cur.Item2 == typeof(Stem))
                {
                    if (!processedStems.Any(a => a.TraversesOverBeat(cur.Item1)))
                    {
                        TupletType used = AlignStemTops(cur.Item1, false);
                        processedStems.Add(used);
                    }// end_if
                }// end_if
                else
                {
                    if (!processedGuides.Any(a => a.TraversesOverBeat(cur.Item1)))
                    {
                        TupletType used = AlignStemTops(cur.Item1, true);
                        processedGuides.Add(used);
                    }
                }
            }// end_loop

            record_AlignStemTops.Clear();
        }

        /// <summary>
        /// Pre-Condition - alignguides=guidesORstems
        /// </summary>
        ///<category>TightlyCoupledFunction</category> 
        private TupletType AlignStemTops(float beat, bool guides)
        {
            TupletType tt = this.GetTupletType(beat);
            List<IMusObjPlaceHolder_StemExtension> alignGuides;
            if (guides)
            {
                alignGuides = new List<IMusObjPlaceHolder_StemExtension>();
            }
            else
            {
                // Only stems in the beat's tuplet that carry at least one standard-type tail are
                // aligned.
                alignGuides = new List<IMusObjPlaceHolder_StemExtension>(b.MyNotes.Stems.Where(a => (a.BeatWithinTuplet(tt) && a.GetAllTails().Any(d => Tail.TailTypeIsStandardType(d.TType)))));
            }
            // Each pass flood-fills the group connected to the first remaining stem, aligns it and
            // removes it. The group always includes its starting stem, so the list shrinks every
            // time and the loop ends.
            while (alignGuides.Any())
            {
                IEnumerable<IMusObjPlaceHolder_StemExtension> connectedGroup = AlignStemTops(alignGuides[0]);
                foreach (IMusObjPlaceHolder_StemExtension item in connectedGroup)
                {
                    alignGuides.Remove(item);
                }// end_loop
            }// end_loop
            return tt;
        }

        private IEnumerable<IMusObjPlaceHolder_StemExtension> AlignStemTops(IMusObjPlaceHolder_StemExtension alreadyExistingOnBeat)
        {
            List<IMusObjPlaceHolder_StemExtension> connectedGroup = this.GetConnectedStems(alreadyExistingOnBeat);
            AlignStemTops(connectedGroup);
            return connectedGroup;
        }

        private void AlignStemTops(IEnumerable<IMusObjPlaceHolder_StemExtension> connectedGroup)
        {
            // there should be only one connected group per beat that has extensions (or they should be unconnected guides)
            if (connectedGroup.Any())
            {
                // Suppression keeps the height changes below from queuing further alignment
                // requests while the group is aligned.
                this.suppressAlignStemTop_Requests.Suppress = true;

                VR_Stem[] connectedStems = connectedGroup.Select(a => (a as IMusObjPlaceHolder).VR as VR_Stem).ToArray();
                if (connectedStems.Any())
                {
                    bool isGN = (connectedGroup.First() as IMusObjPlaceHolder).IsGraceNoteSize;
                    // Full-size groups are limited by five line spacings. The extra gap is added
                    // only when a stem needs extending for a 32nd tail, scaled for grace size.
                    float spacesBet2Ends = this.GetSession().P.distBetweenLines * 5;
                    float minDist_16thTail_AfterSlash;
                    if (connectedStems.Any(a => a.RequiresExtendFor32NoteTail()))// when the 32nd note has been ledger line exetended into
                    {
                        var P_Control = this.GetSession().P;
                        minDist_16thTail_AfterSlash = P_Control.FromDesignUnits(1000) * (isGN ? P_Control.graceNoteSizeMultiplier : 1);
                    }
                    else
                    {
                        minDist_16thTail_AfterSlash = 0;
                    }// end_if

                    if ((connectedGroup.First() as IMusObjPlaceHolder).GetStemDirection() == DRWPF.SydeRio.StemDirection.up)
                    {
                        // For stems pointing up, the target is the lowest value of area bottom
                        // minus (height plus offset from the line). For example, with 10-pixel
                        // line spacing the cap is 50; stem A (bottom 100, height 30, offset 5)
                        // gives 65 and stem B (bottom 90, height 30, offset 0) gives 60, so the
                        // target is min(60, 50) = 50.
                        float minBottom = connectedStems.Min(a => a.AreaOfInfluence.Bottom - (a.MRGeneric.Height + a.CalculateAndSaveOffsetFromLine()));
                        if (!isGN)
                        {
                            minBottom = Math.Min(minBottom, spacesBet2Ends) - minDist_16thTail_AfterSlash;
                        }
                        int conjunct = (int)(Math.Round(minBottom));
                        foreach (VR_Stem item in connectedStems)
                        {
                            int cb = item.AreaOfInfluence.Bottom - item.MRGeneric.Height;
                            // Continuing the example, A has bottom 100 − height 30 = 70, so it
                            // extends by 20; B has 60, so it extends by 10. Both stem ends then
                            // meet at 50.
                            item.HeightExtendedByMatchHeight = cb - conjunct;
                        }// end_loop

                    }
                    else
                    {
                        // Stems pointing down mirror this: the highest top plus height and offset
                        // is used, the cap is a lower bound, and the extra gap is added instead of
                        // subtracted.
                        float maxBottom = connectedStems.Max(a => a.AreaOfInfluence.Top + (a.MRGeneric.Height + a.CalculateAndSaveOffsetFromLine()));
                        if (!isGN)
                        {
                            maxBottom = Math.Max(maxBottom, spacesBet2Ends) + minDist_16thTail_AfterSlash;
                        }
                        int conjunct = (int)(Math.Round(maxBottom));
                        foreach (VR_Stem item in connectedStems)
                        {
                            int cb = item.AreaOfInfluence.Top + item.MRGeneric.Height;
                            item.HeightExtendedByMatchHeight = conjunct - cb;
                        }// end_loop
                    }
                }// end_if
                this.suppressAlignStemTop_Requests.RollBack();
            }// end_if
        }

        /// <summary>
        /// Algorithm Description:
        /// Perform a flood fill starting with start and using all tails as spread criteria and all beats as end
        /// This will result in an exhaustive list being generated - traversing all stem on all of the tails
        /// </summary>
        /// <param name="first"></param>
        /// <returns></returns>
        private List<IMusObjPlaceHolder_StemExtension> GetConnectedStems(IMusObjPlaceHolder_StemExtension first)
        {
            // Flood fill: the tail list grows while it is iterated. Each tail adds its left and
            // right parent stems if they are new, and each new stem adds its standard tails. A
            // stem with no standard tails returns a group holding just itself.
            List<IMusObjPlaceHolder_TailExtension> tailsToAccess = new List<IMusObjPlaceHolder_TailExtension>(first.GetAllTails().Where(a => a.TType == TailType.Standard));
            List<IMusObjPlaceHolder_StemExtension> stemsAccessed = new List<IMusObjPlaceHolder_StemExtension>();
            stemsAccessed.Add(first);

            for (int i = 0; i < tailsToAccess.Count; i++)
            {
                IMusObjPlaceHolder_StemExtension l = tailsToAccess[i].GetParentLeft();
                IMusObjPlaceHolder_StemExtension r = tailsToAccess[i].GetParentRight();
                if (l != null && !stemsAccessed.Contains(l))
                {
                    stemsAccessed.Add(l);
                    IMusObjPlaceHolder_TailExtension[] t = l.GetAllTails().Where(a => a.TType == TailType.Standard).ToArray();
                    tailsToAccess.AddRange(t.Except(tailsToAccess));
                }
                if (r != null && !stemsAccessed.Contains(r))
                {
                    stemsAccessed.Add(r);
                    IMusObjPlaceHolder_TailExtension[] t = r.GetAllTails().Where(a => a.TType == TailType.Standard).ToArray();
                    tailsToAccess.AddRange(t.Except(tailsToAccess));
                }
            }// end_loop
            return stemsAccessed;
        }
        #endregion
        #region Aligning tails
        private void RefreshTails_Grace_Request(float timing)
        {
            // Grace tail requests are kept by beat only; repeats are removed when the queue is
            // processed.
            record_RefreshTails_Grace.Add(timing);
        }

        private float[] RefreshTails_Grace_PerformRequests()
        {
            if (!this.SuppressTailGeneration)
            {
                // Repeats are removed with the beat comparer and each beat is refreshed once.
                // While tail generation is suppressed, the method returns null and keeps the
                // queue.
                float[] distinctValues = record_RefreshTails_Grace.Distinct(Comparers.BeatComparer).ToArray();
                foreach (float item in distinctValues)
                {
                    RefreshTails_Grace(item);
                }// end_loop
                record_RefreshTails_Grace.Clear();
                return distinctValues;
            }
            return null;
        }

        private void RefreshTails_Request(IMusObjPlaceHolder m)
        {
            // Grace-size objects go to the grace queue and other music objects to the normal
            // queue. A placeholder that is not grace size is not queued.
            if (m.IsGraceNoteSize)
            {
                RefreshTails_Grace_Request(m.beat);
            }
            else if (m is MusObj)
            {
                RefreshTails_NonGrace_Request(m.beat);
            }// end_if
        }


        private void RefreshTails_NonGrace_Request(float timing)
        {
            record_RefreshTails.Add(timing);
        }

        /// <summary>
        /// Delegates to method that does actual work
        /// </summary>
        private TupletType[] RefreshTails_NonGrace_PerformRequests()
        {
            if (!this.SuppressTailGeneration)
            {
                // Each queued beat is mapped to its tuplet and repeats are removed. Beats 1, 1.25
                // and 2 in one tuplet lead to a single refresh.
                TupletType[] uniqueTupsToCalibrate = record_RefreshTails.Select(a => this.GetTupletType(a)).Distinct().ToArray();

                foreach (TupletType cur in uniqueTupsToCalibrate)
                {
                    RefreshTails_AndDots_NonGrace(cur);
                }// end_loop
                record_RefreshTails.Clear();
                return uniqueTupsToCalibrate;
            }
            else
            {
                return null;
            }// end_if
        }

        /// <summary>
        /// For grace notes there is only ever one tuplet (the entire bar) so tailgeneration method is NOT called
        /// </summary>
        private void RefreshTails_Grace(float beat)
        {
            // GetGroupedStems doesnt do any testing for attachablity so it must be done here
            if (!this.SuppressTailGeneration)
            {
                // A null result means there are no grace stems to group at that beat.
                StemGroup<Stem> tailsNeedCalibrating = this.b.GetStemsGrouped_Grace(beat);
                if (tailsNeedCalibrating != null)
                {
                    this.RefreshTails_NonGrace_GenericSub<Stem, Tail>(tailsNeedCalibrating);
                }// end_if
            }// end_if
        }

        /// <summary>
        /// Post Condition - All theb beams and tails within the tuplet will be in the right positions. OK for rests, grace notes
        /// </summary>
        /// <param name="tupT"></param>
        private void RefreshTails_AndDots_NonGrace(TupletType tupT)
        {
            if (!this.SuppressTailGeneration)
            {
                // Dots are set first because the tail grouping reads the durations they change.
                // Then each stem group of the tuplet is converted to the generic form and
                // refreshed.
                List<MusObj_NoteType> allNOtesInTup = this.b.GetTupletGroup_NotesAndRestsOnly(tupT);

                // First we need to calibrate the display as not all calibration options are exclusively related to stems and tails
                b.SetDotted(allNOtesInTup);

                // important that this one comes AFTER the dotted one 
                foreach (StemGroup item in this.b.GetStemsGrouped_NonGrace(tupT))
                {
                    StemGroup<Stem> eh = StemGroup<Stem>.FromOld(item);
                    this.RefreshTails_NonGrace_GenericSub<Stem, Tail>(eh);
                }// end_loop
            }// end_if
        }

        /// <summary>
        /// Pre-Condition: stemDetails is single stemgroup
        /// Post Condition: All of the stems in the tuplet have there tails calibrated or regenated where required
        /// </summary>
        private void RefreshTails_NonGrace_GenericSub<TStem, TTail>(StemGroup<TStem> stemDetails)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            // An empty group changes nothing and queues no alignment.
            if (stemDetails.Any())
            {
                #region generate emptyData
                List<Tuple<TTail, TailType, TStem>> existingStandardTails = new List<Tuple<TTail, TailType, TStem>>();

                foreach (StemDurPair<TStem> item in stemDetails)
                {
                    // AOI requests are suppressed on every stem and on every existing standard
                    // tail. Each tail's type and left parent are recorded before anything changes,
                    // so that changes can be detected afterwards.
                    item.Stemm.VR.suppressAOIRequestsAndCalcs.Suppress = true;
                    existingStandardTails.AddRange(item.Stemm.GetAllTails<TTail>().Where(a => Tail.TailTypeIsStandardType(a.TType)).Select(a => new Tuple<TTail, TailType, TStem>(a, a.TType, a.GetParentLeft() as TStem)));
                }// end_loop

                // A tail joining two stems is listed by both. Tuple equality compares components,
                // so the two identical entries merge into one.
                existingStandardTails = existingStandardTails.Distinct().ToList();
                existingStandardTails.ForEach(a => a.Item1.VR.suppressAOIRequestsAndCalcs.Suppress = true);
                #endregion
                // A single stem, or stems that all share a beat, get one tail each plus an
                // optional roll tail. Otherwise joined tails are built across the group.
                if (stemDetails.Count == 1 || stemDetails.AllBeatsAreIdentical())
                {
                    bool newGen;
                    Tail flamStrike;
                    IMusObjPlaceHolder_TailExtension creat = this.GenerateTail_Singular(stemDetails[0].Stemm, out newGen, out flamStrike);
                    if (newGen && creat is Tail)
                    {
                        b.AddTail(creat as Tail);// all relevant service code executed in method below
                    }// end_if

                    if (flamStrike != null)
                    {
                        b.AddTail(flamStrike);
                    }
                }
                else
                {
                    List<TTail> createdTails = this.GenerateTails_Joined<TStem, TTail>(stemDetails, stemDetails.groupedIn);
                    if (typeof(TTail).Equals(typeof(Tail)))
                    {
                        b.AddTails(createdTails.Select(a => a as Tail));
                    }// end_if
                }// end_if
                // Grace stems drop a flam strike they no longer need; full-size stems update their
                // roll tail type.
                if (typeof(TStem).Equals(typeof(Stem)))
                {
                    if (stemDetails[0].Stemm.IsGraceNoteSize)
                    {
                        foreach (StemDurPair<TStem> item in stemDetails)
                        {
                            (item.Stemm as Stem).RemoveUneededFlamStrike();
                        }// end_loop
                    }
                    else
                    {
                        foreach (StemDurPair<TStem> item in stemDetails)
                        {
                            (item.Stemm as Stem).UpdateAOIDependantRollTailType();
                        }// end_loop
                    }// end_if
                }// end_if

                // Suppression is rolled back. A stem's area is recalculated only when
                // UpdateStemAOIIfTrue reports that one of its standard tails is new or has
                // changed.
                existingStandardTails.ForEach(a => a.Item1.VR.suppressAOIRequestsAndCalcs.RollBack());
                for (int i = 0; i < stemDetails.Count; i++)
                {
                    StemDurPair<TStem> currstem = stemDetails[i];
                    currstem.Stemm.VR.suppressAOIRequestsAndCalcs.RollBack();
                    if (currstem.Stemm.GetAllTails<TTail>().Where(a => Tail.TailTypeIsStandardType(a.TType)).Any(a => UpdateStemAOIIfTrue(existingStandardTails, a, currstem.Stemm)))
                    {
                        currstem.Stemm.VR.CalcAOI();
                    }//end_if
                }// end_loop

                // while/if Tail gets changed due to hascuttoffrest or prev GN - AlignStemTops_Request(post), will not update as stemgroup size has not been changed.
                this.AlignStemTops_Request(stemDetails[0].Stemm.beat, false);
            }// end_if
        }

        private static bool UpdateStemAOIIfTrue<TStem, TTail>(List<Tuple<TTail, TailType, TStem>> existingStandardTails, TTail a, TStem par)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            // Returns false only when the tail existed before with the same left parent and type,
            // none of this stem's earlier tails has been disposed, and none of them has a new left
            // parent. In every other case it returns true.
            Tuple<TTail, TailType, TStem> matchingPrevState = existingStandardTails.FirstOrDefault(b => b.Item1 == a);

            if (matchingPrevState != null && a.GetParentLeft() == matchingPrevState.Item3 && matchingPrevState.Item2 == a.TType)
            {
                if (!existingStandardTails.Any(b => b.Item1.IsDisposed && b.Item3 == par))
                {
                    return existingStandardTails.Any(b => b.Item3 == par && b.Item1.GetParentLeft() != b.Item3);
                }
            }
            return true;
        }

        private static void GenerateTails_Joined_Make<TStem, TTail>(StemGroup<TStem> listOfStemDetails, List<TTail> returnVal, List<ChecklistItem> checklist, int i, VR_Stem currControl, ConnectedTailDetails dets, int pair)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            TStem curStem = listOfStemDetails[i].Stemm;
            TTail existing;
            // When the partner lies to the right, a standard tail already starting at this stem is
            // reused. When it lies to the left, the reused tail is one ending at this stem or one
            // that is not of plain Standard type.
            if (pair > i)
            {
                existing = curStem.GetAllTails<TTail>().FirstOrDefault(a => Tail.TailTypeIsStandardType(a.TType) && (object)a.GetParentLeft() == (object)curStem);
            }
            else
            {
                existing = curStem.GetAllTails<TTail>().FirstOrDefault(a => Tail.TailTypeIsStandardType(a.TType) && ((object)a.GetParentRight() == (object)curStem || a.TType != TailType.Standard));
            }// end_if

            TTail tail;
            if (existing != null)
            {
                // A reused tail is reset to Standard, given the beam line states and reparented;
                // otherwise a new Tail is built between the two stems and returned to the caller
                // for adding.
                existing.SetTType(TailType.Standard);
                existing.SetTTypeConn(dets.Line8th, dets.Line16th, dets.Line32nd);
                existing.SetParents(new IMusObjPlaceHolder_StemExtension[] { listOfStemDetails[i].Stemm, listOfStemDetails[pair].Stemm });
                tail = existing;
            }
            else
            {
                if (typeof(TStem).Equals(typeof(Stem)))
                {
                    Stem left = listOfStemDetails[checklist[i].indexInList].Stemm as Stem;
                    Stem right = listOfStemDetails[checklist[pair].indexInList].Stemm as Stem;
                    tail = new Tail(dets.Line8th, dets.Line16th, dets.Line32nd, left, right) as TTail;
                }
                else
                {
                    throw new NotSupportedException("Unexpected type");
                }// end_if
                returnVal.Add(tail);
            }// end_if

            // Both stems record the connection confirmed (flag true), replacing any earlier entry
            // for the same partner, and both record the tail.
            checklist[i].connectedTo.RemoveAll(a => a.Item1 == pair);
            checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, true));
            checklist[i].tailCreated.Add(tail);
            checklist[pair].connectedTo.RemoveAll(a => a.Item1 == i);
            checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, true));
            checklist[pair].tailCreated.Add(tail);
        }

        public void Dispose() 
        {
            Session db = this.GetSession();
            // The flag is set and tail generation stopped before the children are cleared, so no
            // tail refresh runs on a bar being torn down. The control and the global helper are
            // then told.
            _isDisposed = true;
            SuppressTailGeneration = true;
            this.GetTuplets();
            _kids.Clear();

            if (this.control != null)
            {
                this.control.NotifyVRDisposed();
            }

            db.SafeActionHelper_Global.NotifyDisposed(this);
        }

        #endregion
        #endregion

        #region Aligning LedgerLines & Stem Direction
        public void InvalidateLedgerLines(MusObj_NoteType musObj_NoteType)
        {
            // Only queues the note; the ledger lines are rebuilt in Step3 unless that work is
            // suppressed.
            record_RefreshLEdgerLines.Add(musObj_NoteType);
        }

        private void LedgerLines_PerformRequests()
        {
            // Treated as duplicates: the same note, or notes of the same type on the same beat.
            // Grace notes only merge with themselves, so each one is handled individually.
            IEnumerable<MusObj_NoteType> EnsureOncePerBeat = record_RefreshLEdgerLines.Distinct((a, b) => a == b || (a.beat.BeatEquals(b.beat) && a.Type == b.Type &&  !(a.Type == MusObj.MusObjType.GraceNote)));

            foreach (MusObj_NoteType cur in EnsureOncePerBeat)
            {
                if (cur is Notehead_Grace)
                {
                    if (!cur.IsDisposed)
                    {
                        // Disposed grace notes are skipped. Grace notes on lines below 0 or above
                        // 10 get ledger lines built or refreshed, and those within that range lose
                        // any they have.
                        if (cur.line < 0 || cur.line > 10)
                        {
                            LedgerLines_PerformRequests_Sub(cur);
                        }
                        else
                        {
                            Mark m = cur.AOIDeps_Marks.FirstOrDefault(a => a.Marktype == MarkType.LedgerLines);
                            if (m != null)
                            {
                                m.DeepDispose();
                            }
                        }
                    }
                }
                else
                {
                    List<Notehead> matchingConjuncts = b.MyNotes.Notes.FindAll_AssumeMatchingAreTogether_Linear(a => a.beat.BeatEquals(cur.beat));
                    // Among the noteheads on the beat, the highest is the lowest line below 0 and
                    // the lowest is the highest line above 10. For a chord on lines −3, −1, 5 and
                    // 12 those are −3 and 12.
                    Notehead highest = matchingConjuncts.Min_Safe(a => a.line < 0, a => a.line);
                    Notehead lowest = matchingConjuncts.Max_Safe(a => a.line > 10, a => a.line);


                    // Ledger line marks on every other note of the beat are disposed, so only the
                    // two extreme notes carry one; in the example, any mark on line −1 or 5 goes.
                    foreach (var item in matchingConjuncts.Where(a => a != highest && a != lowest).Select(a => a.AOIDeps_Marks.FirstOrDefault(mt => mt.Marktype == MarkType.LedgerLines)).Where(a => a != null).ToArray())
                    {
                        item.DeepDispose();
                    }// end_loop

                    this.LedgerLines_PerformRequests_Sub(highest);
                    this.LedgerLines_PerformRequests_Sub(lowest);
                }// end_if
            }// end_loop
            record_RefreshLEdgerLines.Clear();
        }

        private void LedgerLines_PerformRequests_Sub(MusObj_NoteType cur)
        {
            // A null note is ignored. An existing ledger line mark only has its area recalculated;
            // otherwise a new one is created from the note's beat to beat_to.
            if (cur != null)
            {
                Mark m = cur.AOIDeps_Marks.FirstOrDefault(a => a.Marktype == MarkType.LedgerLines);
                if (m != null)
                {
                    m.VR.CalcAOI();
                }
                else
                {
                    Mark ret = new Mark(MarkType.LedgerLines, cur.line, cur.beat, cur.beat_to, cur, this.GetSession());
                    b.AddMark(ret);
                }// end_if
            }// end_if
        }

        public void InvalidateStemDirection_Unsafe(MusObj_NoteType musObj_NoteType, bool force)
        {
            // Queued when forced, or when the voice has no fixed default direction and the object
            // is a notehead, a grace note or a rest.
            if (force || (!this.b.parentVoice.settings.defStemDirection.HasValue && (musObj_NoteType is INoteheadOrGracenote || musObj_NoteType is Rest)))
            {
                this.record_RefreshStemDirection.Add(musObj_NoteType);
            }// end_if
        }

        /// <summary>
        /// The default stem dir is now updated at the voiceVR level, which ensures that the stem direct of a single tuple is updated in all bars at once 
        /// </summary>
        private void StemDirection_PerformRequests()
        {
            // Acts only when whole-note stems are forced up or the voice has no fixed default.
            // Otherwise this bar's queue is simply cleared.
            if (this.b.GetParentDocument().S.forceWholeNoteStemsUp || !this.b.parentVoice.settings.defStemDirection.HasValue)
            {
                BarVisualRep[] bs = b.parentVoice.ParentMuso.GetMarriedBars(this.b).Select(a => a.VR).ToArray();
                // Queued beats from all married bars are mapped to tuplets of this bar, with
                // repeats removed.
                TupletType[] tupsToProcess = bs.SelectMany(a => a.record_RefreshStemDirection).Select(a => a.beat).Select(a => this.GetTupletType(a)).Distinct().ToArray();
                TupletType[] tupsToApplyForcefulWholeNoteUpdate;
                if (this.b.parentVoice.settings.defStemDirection.HasValue)
                {
                    // With a fixed default, only tuplets containing a whole note are reset;
                    // without one, every queued tuplet is reset.
                    tupsToApplyForcefulWholeNoteUpdate = tupsToProcess.Where(a_tt => this.b.GetNotesInTuplet(a_tt).Any(a_nh => a_nh.SymbolType.IsWholeNote())).ToArray();
                }
                else
                {
                    tupsToApplyForcefulWholeNoteUpdate = tupsToProcess;
                }// end_if
                SetStemDirsToDefault_NonGN(bs, tupsToApplyForcefulWholeNoteUpdate);
            }
            else
            {
                record_RefreshStemDirection.Clear();
            }// end_if
        }

        private void SetStemDirsToDefault_NonGN(BarVisualRep[] bvrs, TupletType[] records)
        {
            bool wholenoteOverride = b.GetParentDocument().S.forceWholeNoteStemsUp;
            foreach (TupletType tupT in records)
            {
                // Starts from the bar's default for the tuplet and turns it up when whole notes
                // are forced up and the tuplet holds one. It is then applied across the married
                // bars, and the given bars' queues are cleared.
                StemDirection stemDir = b.GetStemDirection_Def(tupT);
                if (wholenoteOverride && stemDir != StemDirection.up)
                {
                    if (this.b.GetNotesInTuplet(tupT).Any(a => a.SymbolType.IsWholeNote()))
                    {
                        stemDir = StemDirection.up;
                    }// end_if
                }// end_if
                ChangeStemDirOfNoteAndGuides_Safe(stemDir, tupT);
            }// end_loop
            bvrs.ForEach(a => a.record_RefreshStemDirection.Clear());
        }

        #endregion

        #region CalculateAOIMethods (and stack)
        public static RectangleInt CalcAOI_Bars(Bar[] allMusic, bool ignoreFreeText)
        {
            List<RectangleInt> arr = new List<RectangleInt>(allMusic.Length);
            for (int i = 0; i < allMusic.Length; i++)
            {
                // Bars with an empty area are left out, so they neither stretch the top nor the
                // bottom.
                RectangleInt add2Stack = allMusic[i].VR.GetAOI_Bar(ignoreFreeText);
                if (!add2Stack.IsEmpty)
                {
                    arr.Add(add2Stack);
                }
            }// end_loop

            if (arr.Any())
            {
                // The union runs from left 0 to the first bar's last sent-out right position, with
                // the smallest top and largest bottom. An empty input, or all-empty areas, gives
                // an empty rectangle.
                int t = GenMethods.Min(a => true, arr, a => a.Top).Top;
                int b = GenMethods.Max(a => true, arr, a => a.Bottom).Bottom;

                int r = allMusic[0].PosX.RightLastSentOut;
                return RectangleInt.FromLTRB(0, t, r, b);
            }
            else
            {
                return new RectangleInt();
            }
        }

        public RectangleInt GetAOI_Bar(bool ignoreFreeTextWidth, int alignWithLineZ)
        {
            // Shifts the bar's area down by alignWithLineZ so it lines up with a shared line zero.
            RectangleInt ret = GetAOI_Bar(ignoreFreeTextWidth);
            // updated to work in WPf version based off LineZeroPos
            ret.Offset(0, alignWithLineZ);
            return ret;
        }

        public RectangleInt GetAOI_Bar(bool ignoreFreeTextWidth)
        {
            // Only ignoreFreeTextWidth = true is supported; false throws NotImplementedException.
            if (!ignoreFreeTextWidth)
            {
                throw new NotImplementedException("Not implimented in wpf version - assumes no textmark stuff and returns the left/right pos positions- but code below may work (untested)");
            }

            return RectangleInt.FromLTRB(0, Top, (int)(b.PosX.RightLastSentOut), Bottom);
        }

        public void CalculateTopBottomLineZero()
        {
            int top, bottom, lineZero;
            CalculateTopBottomLineZero(Kids, out top, out bottom, out lineZero);
            // The parent voice and the control are told only when line zero, top or bottom
            // actually changed. A width change notifies the parent separately, and the free-text
            // width is recomputed last.
            if (lineZero != LineZeroPos || top != Top || Bottom != bottom)
            {
                if (ParentVR != null)
                {
                    ParentVR.InvalidateSize();
                }
                if (control != null)
                {
                    control.InvalidateMeasure();
                }
            }// end_if
            LineZeroPos = lineZero;
            Top = top;
            Bottom = bottom;
            if (width_LastCalculated != b.PosX.RightLastSentOut && ParentVR != null)
            {
                ParentVR.InvalidateSize();
            }// end_if
            width_LastCalculated = b.PosX.RightLastSentOut;
            CalculateWidthIncludingFreeText();
        }

        public void CalculateTopBottomLineZero(IEnumerable<VR_MusObj> kids, out int top, out int bottom, out int LineZero)
        {
            // Only drawn children count. Starting the extremes at 0 keeps top ≤ 0 ≤ bottom; areas
            // with tops −25 and −40 and bottoms 30 and 60 give top −40, bottom 60 and line zero
            // 40. With no children all three are 0.
            top = 0;
            bottom = 0;
            foreach (VR_MusObj item in kids)
            {
                if (!item.MusicRepresentation.DontDraw)
                {
                    if (item.AreaOfInfluence.Bottom > bottom)
                    {
                        bottom = item.AreaOfInfluence.Bottom;
                    }
                    if (item.AreaOfInfluence.Top < top)
                    {
                        top = item.AreaOfInfluence.Top;
                    }
                }// end_if
            }// end_loop
            top = Math.Min(top, 0);
            bottom = Math.Max(bottom, 0);
            LineZero = -top;
        }

        public void CalculateWidthIncludingFreeText()
        {
            // Takes the furthest right edge of any free-text mark, measured from the bar's left,
            // and the right barline position, whichever is larger. A text at 120 with width 80
            // against a barline at 150 gives 200.
            double previous = widthIncludingText_LastCalculated;
            double maxRight = 0d;
            foreach (VR_TextMark item in b.MyMarks.TextMarks.Select(a => a.VR))
            {
                if (item.MRGeneric.TMType.IsFreeTextType())
                {
                    double right = item.CalcLeftRelativeToBar() + item.AreaOfInfluence.Width;
                    if (maxRight < right)
                    {
                        maxRight = right;
                    }
                }// end_if
            }// end_loop
            widthIncludingText_LastCalculated = Math.Max(maxRight, (double)b.PosX.PosOfRightBarline);
            if (previous != widthIncludingText_LastCalculated && ParentVR != null)
            {
                ParentVR.InvalidateSize();
            }// end_if
        }
        #endregion


        #region SafeAction Methods
        /// <summary>
        /// OVERRIDDING TO AVOID UNNECCESARY CALLS ON Bar during deserilisation
        /// </summary>
        public void StartSafeAction_InternalOnly()
        {
            // A null undo level makes StartSafeAction use the helper's internal-only registration.
            this.StartSafeAction(null);
        }


        public void StartSafeAction(UndoLevel? ul, SafeActionType sat = SafeActionType.Other)
        {
            // The counter goes up before registering, and every call sets the full to-do flag.
            safeActionsInProgress++;
            if (!ul.HasValue)
            {
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction_InternalOnly(this);
            }
            else
            {
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, ul.Value, sat);
            }
            this.carryOutFullSafeActionToDoList = true;
        }

        public void NotifyIncludedInArrange()
        {
            // Applies only when full to-do work is pending and no action is open. The raised
            // counter is cleared by Step4.
            if (carryOutFullSafeActionToDoList && safeActionsInProgress < 1)
            {
                this.safeActionsInProgress++;// this is a trick to get the arranger pipeline working - but not have any other concurrent safe actions getting in the way
            }// end_if
        }

        public void NotifyLayoutInvalidated()
        {
            // With no action open, registering and at once deregistering makes the helper run a
            // to-do cycle.
            if (safeActionsInProgress == 0)
            {
                this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoUndo, SafeActionType.Other);
                this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);// wont actually do anything - just needed to forve arrange notification
            }
        }

        public void EndSafeAction()
        {
            // Must pair with StartSafeAction; the helper decides when the to-do steps run.
            safeActionsInProgress--;
            this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        void ISafeActionPerformer.EndSafeAction_ToDo()
        {

        }

        /// <summary>
        /// Orders all of the actioning stuff
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SafeActionTasks> EndSafeAction_ToDo_Step1(bool force)
        {
            if (force)
            {
                carryOutFullSafeActionToDoList = true;
            }// end_if 
            // Children with AutoArrangePriority above 55 request an area recalculation even when
            // no full to-do list is pending.
            foreach (VR_MusObj item in Kids.Where(a => a.MusicRepresentation.AutoArrangePriority > 55))
            {
                item.CalcAOI_Request(true);
            }// end_loop

            if (carryOutFullSafeActionToDoList)
            {
                // The counter is raised for the duration of the to-do run and cleared in Step4.
                safeActionsInProgress++;
                return b.GetSafeActions();
            }
            else
            {
                return Enumerable.Empty<SafeActionTasks>();
            }
        }

        /// <summary>
        /// Delegate if to ensure that safe action returns a value more often then it doesnt - so inner loops dont unneccarily keep hammering this.
        /// </summary>
        public IEnumerable<SafeActionTasks> EndSafeAction_ToDo_Step2(SafeActionTasks toDo)
        {
            if (carryOutFullSafeActionToDoList)
            {
                SafeActionTasks[] before = b.GetSafeActions().ToArray();
                b.CarryOutSafeActionToDo(toDo);
                return b.GetSafeActions().Except(before);
            }
            else
            {
                return Enumerable.Empty<SafeActionTasks>();
            }
        }

        /// <summary>
        /// Iterates to lowest level of music, and then tail_->stem->positions
        /// We need to first resolve positional problems with tuplets and dots so that the tails are capable of being in the cvorrect positions.
        /// </summary>
        /// <varRenders>Control MusObjs (incl. CalcAOI) </varRenders>
        public void EndSafeAction_ToDo_Step3()
        {
            // Order matters: stem directions first, then tails, dots, tuplet marks and ledger
            // lines, then areas with priority up to −290, then stem alignment, which needs the
            // tails in place.
            if (carryOutFullSafeActionToDoList)
            {
                this.b.ClearSafeActionToDos();
                StemDirection_PerformRequests();
                if (suppressRefreshTailsDotDursTupletsAndLedgerLines)
                {
                    record_RefreshTails.Clear();
                    record_RefreshTails_Grace.Clear();
                    record_RefreshLEdgerLines.Clear();
                }
                else
                {
                    this.RefreshTails_NonGrace_PerformRequests();
                    this.RefreshTails_Grace_PerformRequests();
                    b.RefreshDotVisibility_PerformRequests();
                    b.GenerateTupletMarks();
                    LedgerLines_PerformRequests();
                }
                this.RefreshInvalidatedAOIS(true, short.MinValue, -290);// - 1st stage fixing of AOIs (before tails are established)
                this.AlignStemTops_PerformRequests();
            }

            // align stem tops subscribes to before time actions - just in case something has altered (z-position changed, inserting notes etc.)
            suppressAlignStemTop_Requests.Suppress = true;
            // The suppression set just above stays on for the rest of the run and is rolled back
            // in Step4.
            if (carryOutFullSafeActionToDoList)
            {
                // The second band covers priorities above −291 and up to 50, again leaving ranging
                // marks for later.
                RefreshInvalidatedAOIS(true, -291, 50);// - 2nd stage fixing of AOIs (after tails are established)
            }

        }

        /// <summary>
        /// Items that need to executed before any of the drawing happens including arrange stuff
        /// </summary>
        public void EndSafeAction_ToDo_PreArrange()
        {
            // Runs before arrange for all priorities above −290, ranging marks included.
            RefreshInvalidatedAOIS(false, -290, short.MaxValue);
        }
        /// <summary>
        /// Items that need to executed after any of the arrange stuff has happened but before draw happens
        /// </summary>
        public void EndSafeAction_ToDo_PostArrange_Step1()
        {
            // Notes with grace notes and a Haken2-related mark queue an area recalculation, since
            // the arrange step may have moved them.
            b.MyNotes.Notes.Where(a => a.AssocGraceNotes.Any() && a.AOIDeps_Marks.Any(m => m.Marktype.MarkTypesAreRelated(MarkType.Haken2))).ForEach(a => a.VR.CalcAOI_Request(false));

            #region Perform willy nilly CalcAOI for kids from now on - to avoid passing a hook into everything
            // Positions are frozen while every queued area except ranging marks is recalculated,
            // then unfrozen.
            this.GetSession().VR_Musobj_FreezePositions = true;
            RefreshInvalidatedAOIS(true, short.MinValue, short.MaxValue);
            this.GetSession().VR_Musobj_FreezePositions = false;
            #endregion 
        }

        /// <summary>
        /// Items that need to executed after any of the arrange stuff has happened but before draw happens
        /// </summary>
        public void EndSafeAction_ToDo_PostArrange_Step2()
        {
            #region Perform willy nilly CalcAOI for kids from now on - to avoid passing a hook into everything
            this.GetSession().VR_Musobj_FreezePositions = true;
            // The same full-range pass, now with ranging marks, before the bar's height and width
            // are recomputed from the final areas.
            RefreshInvalidatedAOIS(false, short.MinValue, short.MaxValue);
            this.GetSession().VR_Musobj_FreezePositions = false;
            #endregion 

            CalculateTopBottomLineZero();// depends upon AOIS and their calcs
        }




        /// <summary>
        /// End Safe Action Step4
        /// </summary>
        public void EndSafeAction_ToDo_Step4()
        {
            if (carryOutFullSafeActionToDoList)
            {
                // Clears the full to-do flag and forces the counter to 0, then rolls back
                // alignment suppression and lets the layout root act on its pending invalidations.
                carryOutFullSafeActionToDoList = false;
                safeActionsInProgress = 0;// undo any trick that was put in to force an arrange notificaiton to some outer scope
            }
            this.suppressAlignStemTop_Requests.RollBack_Safe(false);
            
            if (control != null)
            {
                control.LayoutRoot.CheckForInvalidateRequests();
            }// end_if
        }// end_method

        #endregion

        /// <summary>
        /// Caters to the case when multiple items are to be inserted into the music at once - it wraps the from/to concept so that it doesnt occur multiple times and overwrite all powerful to-do list from outer scope.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="action"></param>
        public static void PerformASafeAction<T>(IEnumerable<T> items, Func<T, BarVisualRep> getBarControl, Action<T> action, UndoLevel ul, SafeActionType sat)
        {
            // Null items are logged and nothing happens. Null getBarControl or action values are
            // only logged.
            if (items == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: items is null");
                return;
            }// end_if

            if (getBarControl == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: getBarControl is null");
            }// end_if

            if (action == null)
            {
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: action is null");
            }// end_if

            // Items are grouped by bar. The first item's bar holds an outer safe action open
            // across all groups, and each bar wraps its own items in an inner one.
            IEnumerable<IGrouping<BarVisualRep, T>> toProcess = items.GroupBy(a => getBarControl(a));
            if (toProcess.Any())
            {
                BarVisualRep holder = getBarControl(toProcess.First().First());

                holder.StartSafeAction(ul, sat);
                foreach (IGrouping<BarVisualRep, T> curGroup in toProcess)
                {
                    // Null groups, null bar keys and null items are logged and skipped without
                    // stopping the rest.
                    if (curGroup == null)
                    {
                        RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: curGroup is null");
                        continue;
                    }// end_if
                    if (curGroup.Key == null)
                    {
                        RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: curGroup.Key is null");
                        continue;
                    }// end_if
                    curGroup.Key.StartSafeAction( ul,  SafeActionType.Other);// tells the inner bars that all music stuff is to be added - going to be included later
                    foreach (var cur in curGroup)
                    {
                        if (cur == null)
                        {
                            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async( null, true, "Possible KNOWN ISSUE #169716: cur is null");
                            continue;
                        }// end_if
                        action(cur);
                    }// end_loop
                    curGroup.Key.EndSafeAction();
                } // end_loop
                holder.EndSafeAction();
            }
        }// end_met



        #region AutoArrange Stuff

        internal void RegisterAOIInvalid(VR_MusObj controlMusObjBase)
        {
            // Ignored once the bar is being prepared for disposal.
            if (b.IsDisposed_Prep)
            {
                return;
            }// end_if
            // The short safe action gets the queued recalculation processed. A visual is queued
            // only once, and related tie notes are then handled.
            StartSafeAction(UndoLevel.NoUndo, SafeActionType.Other);
            if (!record_AOIInvalidKids.Contains(controlMusObjBase))
                record_AOIInvalidKids.Add(controlMusObjBase);
            this.RegisterAOIInvalid_Tie(controlMusObjBase);
            EndSafeAction();
        }

        private void RegisterAOIInvalid_Tie(VR_MusObj controlMusObjBase)
        {
            // these two methods are required because tied notes are effectively abutted onto each other and the will always have colliding AOIs when the shape of the tie needs changing
            if ((controlMusObjBase is VR_Mark_Ranging_Tie) && ((controlMusObjBase.MusicRepresentation as Mark).Marktype.MarkTypesAreRelated(MarkType.Haken2)))
            {
                // For a Haken2-related tie, both end notes are recalculated; for a notehead, every
                // note tied to it is.
                MusObj left, right;
                (controlMusObjBase as VR_Mark_Ranging_Tie).MRGeneric.GetParents_LeftAndRightMost(out left, out right);
                RegisterAOIInvalid_Tie_InvalidateAOI(left);
                RegisterAOIInvalid_Tie_InvalidateAOI(right);
            }
            else if (controlMusObjBase is VR_Notehead)
            {
                VR_Notehead cnh = controlMusObjBase as VR_Notehead;
                if (cnh.MRGeneric is INoteheadOrGracenote)
                {
                    IEnumerable<MusObj> tied = (cnh.MRGeneric as INoteheadOrGracenote).GetTiedTo();
                    foreach (var item in tied)
                    {
                        RegisterAOIInvalid_Tie_InvalidateAOI(item);
                    }// end_loop
                }// end_if
            }// end_if
        }

        private static void RegisterAOIInvalid_Tie_InvalidateAOI(MusObj m)
        {
            // Recalculated at once unless it is already queued in its own bar, where the queued
            // recalculation covers it.
            if (!m.ParentBar.VR.record_AOIInvalidKids.Contains(m.VR))
            {
                m.VR.CalcAOI();
            }
        }

        internal void DeRegisterAOIInvalid(VR_MusObj controlMusObjBase)
        {
            // Removes the visual from the queue so no later batch recalculates it.
            record_AOIInvalidKids.Remove(controlMusObjBase);
        }

        private void RefreshInvalidatedAOIS(bool ignoreRangingMarks, short AAPsLargerThanExcl, short AAPsUpToIncl)
        {
            if (record_AOIInvalidKids.Any())
            {
                VR_MusObj[] skippedRangingMarks;
                if(ignoreRangingMarks)
                {
                    // When ranging marks are ignored, marks currently in ranging mode are held
                    // back and put back into the queue at the end.
                    skippedRangingMarks = record_AOIInvalidKids.Distinct().Where(a => !a.IsDisposed && a is IRangingControl && a.MusicRepresentation is MusObj_MarkType && (a as IRangingControl).IsInModeThatRanges).ToArray();
                }
                else
                {
                    skippedRangingMarks = new VR_MusObj[0];
                }
                AOICalcsInProgress = true;

                // Disposed visuals are dropped, the rest are lifted to their note-type parents,
                // and items with priority above the upper bound are held back for a later band.
                VR_MusObj[] invalids = record_AOIInvalidKids.Distinct().Where(a => !a.IsDisposed).Except(skippedRangingMarks).ToArray();
                invalids = ConvertToNoteTypes(invalids).ToArray();
                // if this is not done then when the user deletes all stems from a ledger line - stemdirection change wont be checkable
                VR_MusObj[] willBeProcessedLater = invalids.Where(a => a.MusicRepresentation.AutoArrangePriority > AAPsUpToIncl).ToArray();
                invalids = invalids.Except(willBeProcessedLater).ToArray();

                record_AOIInvalidKids.Clear();
                // Each item is lifted to its highest parent in this bar, repeats are removed, and
                // the result is sorted by beat, then priority. Placeholders come before music
                // objects on ties, because false sorts before true.
                IEnumerable<VR_MusObj> sortedByBeat = invalids.Select(a => a.MusicRepresentation.GetHighestLevelParent(p => p is MusObjPlaceHolder || (p as MusObj).ParentBar == this.b)).Distinct().Select(a => a.VR).OrderBy(a => a.MusicRepresentation, Comparers.CompareByBeat_I).ThenBy(a => a.MusicRepresentation, Comparers.AAPComparer).ThenBy(a => a.MusicRepresentation is MusObj);
                var sortedByBeatArr = sortedByBeat.ToArray();
                for (int i = 0; i < sortedByBeatArr.Length; i++)// performing with a foreach onto invalids directly will introduce modifications within the collection being enumerated (because a re-arange might occur)
                {
                    VR_MusObj[] cur = new VR_MusObj[] { sortedByBeatArr[i] };
                    // optimisation - group notes - AAP doesnt apply between grouped notes
                    if (cur[0] is VR_Notehead && cur[0].MusicRepresentation is MusObj && !cur[0].MusicRepresentation.IsGraceNoteSize)// GNs must be processed apart
                    {
                        // A full-size notehead pulls in every full-size notehead of this bar at
                        // the same arrange beat, so a chord is arranged as one batch.
                        cur = (from B in b.MyNotes select B.VR).Where(a => a is VR_Notehead && a.Beat_Arrange_From.BeatEquals(cur[0].Beat_Arrange_From) && !a.MusicRepresentation.IsGraceNoteSize).ToArray();
                        // end group

                        bool likeNote = cur[0].MusicRepresentation is MusObj;
                        float beat = cur[0].Beat_Arrange_From;
                        // Skips the sorted entries already covered by the chord batch. For [N1@2,
                        // N2@2, Mark@2, N3@3], the index moves past N2 and stops at the mark.
                        for (; i + 1 < sortedByBeatArr.Length; i++)
                        {
                            VR_MusObj next = sortedByBeatArr[i + 1];
                            if (!next.Beat_Arrange_From.BeatEquals(beat) || !(next is VR_Notehead))
                            {
                                break;
                            }// end_if

                            if (likeNote ? !(next.MusicRepresentation is MusObj) : !(next.MusicRepresentation is MusObjPlaceHolder))
                            {
                                break;
                            }// end_if
                        }// end_loop
                    }// end_if
                    VR_MusObj[] allDependants = cur.Where(a => a.MusicRepresentation.AutoArrangePriority <= AAPsUpToIncl).ToArray();
                    if (allDependants.Any())
                    {
                        // Items within the upper bound are arranged together. Their dependants
                        // above the bound are queued for a later band.
                        var parent = new Arranger_Parent(allDependants);
                        parent.RefreshAOIs(true, AAPsLargerThanExcl, AAPsUpToIncl);// object is to be resolving
                        var more = cur.SelectMany(a => a.MusicRepresentation.GetAllDependentsRecursive()).Where(a => a.AutoArrangePriority > AAPsUpToIncl).Select(a => a.VR);
                        record_AOIInvalidKids.AddRange(more);
                    }// end_if
                }// end_loop

                // Items queued during the pass that fall inside the current band are handled by
                // running the method again, but only when ranging marks are included.
                if (!ignoreRangingMarks && record_AOIInvalidKids.Any(a => AAPsLargerThanExcl < a.MusicRepresentation.AutoArrangePriority && (a.MusicRepresentation.AutoArrangePriority <= AAPsUpToIncl)))
                {
                    RefreshInvalidatedAOIS(ignoreRangingMarks, AAPsLargerThanExcl, AAPsUpToIncl);// resolve any marks that were previously removed a result of being inappropriate - and want , quite abitrarily, to preserve there AAP priority.
                }
                record_AOIInvalidKids.AddRange(skippedRangingMarks);
                record_AOIInvalidKids.AddRange(willBeProcessedLater.Except(record_AOIInvalidKids).ToArray());

                AOICalcsInProgress = false;
            }// end_if
        }// end method
        #region ConvertToNoteTYpes

        private List<VR_MusObj> ConvertToNoteTypes(VR_MusObj[] invalids)
        {
            // Ranging controls are kept as they are. Other visuals become the visual of their
            // highest parent when that parent is a note type in this bar; repeats that this
            // creates are removed later by the caller's Distinct.
            List<VR_MusObj> newOnes = new List<VR_MusObj>(invalids.Length);
            foreach (VR_MusObj cur in invalids)
            {
                if (cur is IRangingControl)
                {
                    newOnes.Add(cur);
                }
                else
                {
                    IMusObjPlaceHolder highestLevel = cur.MusicRepresentation.GetHighestLevelParent(a => true);
                    if (highestLevel is IMusObjPlaceHolder_NoteType && highestLevel.VR.ParentContainer == this)
                    {
                        newOnes.Add(highestLevel.VR);
                    }
                    else
                    {
                        newOnes.Add(cur);
                    }// end_if
                }// end_if
            }// end_loop
            return newOnes;
        }
    
        #endregion
        #endregion

        /// <summary>
        /// The control's layout root is attached when present, and every child is pointed at the
        /// new calculator.
        /// </summary>
        public void AttachToPosXCalc(XPosCalculator2 newVal)
        {
            if (control != null)
            {
                control.LayoutRoot.AttachToPosXCalc(newVal);
            }// end_if
            foreach (VR_MusObj item in this.Kids)
            {
                item.SetPosXCalc(newVal);
            }// end_loop
        }

        public void DetachFromPosXCalc()
        {
            if (control != null)
            {
                control.LayoutRoot.DetachFromPosXCalc();
                foreach (VR_MusObj item in this.Kids)
                {
                    item.SetPosXCalc(null);
                }// end_loop
            }// end_if
        }

        /// <summary>
        /// Bookkeeping for one stem of a joined group: its index, whether a tail has been drawn,
        /// partner links, and the tails created for it. In a partner link, true is set by
        /// GenerateTails_Joined_Make and false by SetConnStemVals.
        /// </summary>
        private class ChecklistItem
        {
            public int indexInList;
            public bool tailDrawn;
            public List<Tuple<int, bool>> connectedTo;
            public List<IMusObjPlaceHolder_TailExtension> tailCreated;

            public ChecklistItem(int myIndexInList,bool myTailDrawn)
            {
                this.indexInList = myIndexInList;
                this.tailDrawn = myTailDrawn;
                this.connectedTo = new List<Tuple<int, bool>>(1);
                tailCreated = new List<IMusObjPlaceHolder_TailExtension>(2);
            }// end_ctor
        }// end_class

        /// <summary>
        /// Beam line states for the 8th, 16th and 32nd levels; fields left unset keep the enum's
        /// default.
        /// </summary>
        private class ConnectedTailDetails
        {
            public TailConnectedLineState Line8th;
            public TailConnectedLineState Line16th;
            public TailConnectedLineState Line32nd;

            public ConnectedTailDetails()
            {
            }// end_ctor
        }// end_class

        #region GenerateTails
        private static Tail SetConnStemVals(Stem stemLeft, Stem stemRight, List<ChecklistItem> checklist, int i, int pair, byte highestLevelOfSim, TailConnectedLineState setTo)
        {
            ConnectedTailDetails dets = new ConnectedTailDetails();

            // Falls through with goto: 32 sets the 32nd, 16th and 8th lines, 16 sets the 16th and
            // 8th, and 8 sets the 8th only. Levels 8 and up mark both stems as connected; 1, 2 and
            // 4 leave everything at default; 3 and any other value throw.
            switch (highestLevelOfSim)
            {
                case 1: break;// Line8Value stays as default
                case 2: break;
                case 3: throw new NotSupportedException("Note duration not supported in this version");
                case 4:
                    break;
                case 8:
                    dets.Line8th = setTo;
                    
                    checklist[i].tailDrawn = true;
                    checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, false));
                    checklist[pair].tailDrawn = true;
                    checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, false));
                    break;
                case 16:
                    dets.Line16th = setTo;
                    goto case 8;
                case 32:
                    dets.Line32nd = setTo;
                    goto case 16;
                default: throw new NotSupportedException("Note duration not supported in this version");
            }// end_switch
            return new Tail(dets.Line8th, dets.Line16th, dets.Line32nd, stemLeft, stemRight);
        }

        private static ConnectedTailDetails SetConnStemVals<T>(T stemLeft, T stemRight, List<ChecklistItem> checklist, int i, int pair, byte highestLevelOfSim, TailConnectedLineState setTo) 
            where T : IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder
        {
            ConnectedTailDetails dets = new ConnectedTailDetails();

            // Same level handling as the non-generic overload, but returns the line states instead
            // of building a Tail.
            switch (highestLevelOfSim)
            {
                case 1: break;// Line8Value stays as default
                case 2: break;
                case 3: throw new NotSupportedException("Note duration not supported in this version");
                case 4:

                    // keep on - want to draw the first tail
                    break;
                case 8:
                    dets.Line8th = setTo;

                    checklist[i].tailDrawn = true;
                    checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, false));
                    checklist[pair].tailDrawn = true;
                    checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, false));
                    break;
                case 16:
                    dets.Line16th = setTo;
                    goto case 8;
                case 32:
                    dets.Line32nd = setTo;
                    goto case 16;
                default: throw new NotSupportedException("Note duration not supported in this version");
            }// end_switch
            return dets;
        }

        private IMusObjPlaceHolder_TailExtension GenerateTail_Singular<T>(T stemdetails, out bool newCreated, out Tail flamStrike)
            where T : IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder
        {
            IMusObjPlaceHolder_TailExtension mr;
            // The first existing standard tail is reused for this stem alone and any others are
            // disposed; a new tail is made only when none exists.
            IMusObjPlaceHolder_TailExtension[] possibleExistingMatch = stemdetails.GetAllTails().Where(a => Tail.TailTypeIsStandardType(a.TType)).Select(a => a).ToArray();
            // there are two possible scenarios here:
            // 1) The tails are already there and should be recycled
            // 2) There is no preceeding tailscheme and if one needed should be created

            bool hasCutOffRest;
            TailType tt = GetTailType4NewTail_Singular(stemdetails.beat, stemdetails.GetTupType(), stemdetails.IsGraceNoteSize, stemdetails is MusObjPlaceHolder_Stem, true, out hasCutOffRest);
            if (possibleExistingMatch.Any())
            {
                mr = possibleExistingMatch.First();
                mr.SetParents(stemdetails, null);
                mr.SetTType(tt);
                for (int i = 1; i < possibleExistingMatch.Length; i++)
                {
                    possibleExistingMatch[i].DeepDispose();
                }// end_loop
                newCreated = false;
            }// end_if
            else
            {
                mr = new Tail(stemdetails as Stem, tt);
                newCreated = true;
            }// end_if
            // When the duration lookup reports a cut-off rest, an extra short roll tail is
            // returned for the caller to add.
            if (hasCutOffRest)
            {
                flamStrike = new Tail(stemdetails as Stem, TailType.Roll_Short);
            }
            else
            {
                flamStrike = null;
            }// end_if

            return mr;
        }

        private TailType GetTailType4NewTail_Singular(float beatReal, TupletType tt, bool isGraceNoteSized, bool isForPlaceholder, bool tupletLimited, out bool requiresFlamStrike)
        {
            float next;
            // Measures from the beat to the next note or rest, or to the end of the bar if there
            // is none, optionally capped at the tuplet's last timing break. Beat 2 with the next
            // note at 2.5 gives a real gap of 0.5 before tuplet conversion.
            if (this.b.MyNotes.MinBeatLargerThan(beatReal) == null)
            {
                next = this.b.TimeSig.EndOfBar;
            }
            else
            {
                next = this.b.MyNotes.MinBeatLargerThan(beatReal).beat;
            }
            if (tupletLimited)
            {
                next = Math.Min(next, tt.GetTimingBreaks_Real().Last());
            }
            float duration = TupletType.RealDuration2TupletDuration(next - beatReal, tt);
            // Tuplets that force splitting on singulars cap the duration at their group size.
            if (tt.forceSplit == ForceSplitOption.ForceOnSingulars)
            {
                if (duration > tt.GroupsOf_AsDurationTup )
                {
                    duration = tt.GroupsOf_AsDurationTup;
                }// end_if
            }// end_if
            return Tail.DurationTup2TailType_Singular(duration, isGraceNoteSized, out requiresFlamStrike);
        }

        private void EditTailType_Singular(IMusObjPlaceHolder_TailExtension tail2Edit, float beat, bool isGraceNoteSized, out bool requiresFlamStrike)
        {
            // Requires a note or rest after the beat in the bar. The gap is passed without tuplet
            // conversion or capping.
            TailType tt = Tail.DurationTup2TailType_Singular(this.b.MyNotes.MinBeatLargerThan(beat).beat - beat, isGraceNoteSized, out requiresFlamStrike);
            tail2Edit.SetTType(tt);
        }
        #endregion
        #region Multiple-Stem TailGeneration methods
        private static int FindIndexOfPair<T>(StemGroup<T> listOfStemDetails, int i)
            where T : IMusObjPlaceHolder, IMusObjPlaceHolder_StemExtension
        {
            int pair;
            // The first stem pairs right and the last pairs left, so the group needs at least two
            // stems. Middle grace stems pair right. Other middle stems pair left unless their
            // duration differs from the left neighbour and is at least the right one's; with [0.5,
            // 0.25, 0.25], stem 1 pairs with stem 2.
            if (i == 0)// first
            {
                pair = 1;
            }
            else if (i == listOfStemDetails.Count - 1)// last
            {
                pair = i - 1;
            }
            else if (listOfStemDetails[0].Stemm.IsGraceNoteSize)// grace notes -  some special rules - it is assumed that the group is "odd"
            {
                pair = i + 1;
            }
            else
            {
                pair = i - 1;
                float curDur = listOfStemDetails[i].Duration_tup;
                if (!curDur.BeatEquals(listOfStemDetails[pair].Duration_tup))// odd individual
                {
                    if (curDur.BeatLargerThanOrEqual(listOfStemDetails[i + 1].Duration_tup))// this is the rule - the tie rule handles the rule for when a note is shorter then the one to its left
                    {
                        pair = i + 1;
                    }// end_if
                }// end_if - same for before and after           
            }
            return pair;
        }

        /// <summary>
        /// Pre-Conditions:
        /// BeatTo is either specified or there are no beats left in the bar
        /// Index of pair is known
        /// byte[] that represents legal colourable values is known - for determining the most difference i.e. sim4 & sim8 for determining 16th tail
        /// </summary>
        /// <returns>The difference that there is between dur1 and dur2 defined in tuplet time units</returns>
        /// <remarks>The factor 0.5 is used because the duration units are modelled as being relative to music notes</remarks>
        private static sbyte GetHighestLevelOfDifference(float dur1, float dur2, byte no8thsPerBeat)
        {
            // Dotted durations are scaled by 2/3 to their undotted value. With no8thsPerBeat 2 the
            // factor is 1; durations 0.25 and 0.5 give levels 4 and 2, and since 4 > 2 and 4
            // equals 2 × 2, the result is 16.
            if (Bar.SeeIfNoteNeeds2BDotted(dur1))
            {
                dur1 *= (float)(2f / 3f);
            }
            if (Bar.SeeIfNoteNeeds2BDotted(dur2))
            {
                dur2 *= (float)(2f / 3f);
            }
            float factor = 0.5f * no8thsPerBeat;// deviation 

            sbyte ret;
            byte lvl1tmp = (byte)(Math.Round(factor / dur1));
            byte lvl2tmp = (byte)(Math.Round(factor / dur2));
            // 0 when the first note is not at a finer level than the second, and −1 when its level
            // matches no known multiple.
            if (lvl1tmp > lvl2tmp)
            {
                if (lvl1tmp < 1)
                    ret = -1;
                else if (lvl1tmp == no8thsPerBeat / 2)
                    ret = 4;
                else if (lvl1tmp == no8thsPerBeat)
                    ret = 8;
                else if (lvl1tmp == no8thsPerBeat * 2)
                    ret = 16;
                else if (lvl1tmp == no8thsPerBeat * 4)
                    ret = 32;
                else if (lvl1tmp == no8thsPerBeat * 8)
                    ret = 64;
                else
                    ret = -1;
            }
            else
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Pre-Conditions:
        /// BeatTo is either specified or there are no beats left in the bar
        /// Index of pair is known
        /// byte[] that represents legal colourable values is known - for determining the most difference i.e. sim4 & sim8 for determining 16th tail
        /// </summary>
        /// <param name="no8thsPerBeat"></param>
        /// <remarks>
        /// returns a limiter of eight ths times... it is the reciprical of the number when represented as a notehead - hence no8ths counts as per the above.
        /// the 4/4, 3/2, and 6/8 would use 2
        /// and the 5/4, 7/8, 9/8,11/8, 12/8 etc.. would use 1
        /// and the 4/2, 3/4 ,7/4, 11/4 etc.. would use 0.5
        /// and so on....
        /// 
        /// the factor is also used because the duration units are modelled as being relative to music notes.
        /// </remarks>
        private static byte GetHighestLevelOfSimilarity(float dur1, float dur2, float no8thsPerBeat)
        {
            // Rounding to three decimals absorbs float drift before the comparisons. The smaller
            // level, belonging to the longer note, decides: with no8thsPerBeat 2, durations 0.5
            // and 0.25 give levels 2 and 4, so min 2 equals no8thsPerBeat and the result is 8.
            dur1 = (float)Math.Round(dur1, 3);
            dur2 = (float)Math.Round(dur2, 3);
            if (Bar.SeeIfNoteNeeds2BDotted(dur1))
            {
                dur1 *= (float)(2f / 3f);
            }// end_if
            if (Bar.SeeIfNoteNeeds2BDotted(dur2))
            {
                dur2 *= (float)(2f / 3f);
            }// end_if

            float factor = 0.5f * (float)no8thsPerBeat;// deviation 

            float sim1 = factor / dur1;
            float sim2 = factor / dur2;
            float levelOfSim = Math.Min(sim1, sim2);
            byte ret;
            if (levelOfSim.BeatsEqual(no8thsPerBeat / 8f))
            {
                ret = 1;
            }
            else if (levelOfSim.BeatsEqual(no8thsPerBeat / 4f))
            {
                ret = 2;
            }
            else if (levelOfSim.BeatsEqual(no8thsPerBeat / 2f))
            {
                ret = 4;
            }
            else if (levelOfSim.BeatsEqual(no8thsPerBeat))
            {
                ret = 8;
            }
            else if (levelOfSim.BeatsEqual(no8thsPerBeat * 2))
            {
                ret = 16;
            }
            else if (levelOfSim.BeatsEqual(no8thsPerBeat * 4))
            {
                ret = 32;
            }
            else
            {
                // Any level that matches no known value gives 0, meaning the two notes are not
                // paired.
                ret = 0;// no paired notes
            }// end_if
            return ret;
        }
        #endregion
        #region Deletion
        internal void MassDelete(VR_Notehead[] deleteMes)
        {
            // Every note is prepared for disposal before any is removed, all inside one safe
            // action, so the refreshes run once after the whole group is gone.
            StartSafeAction(UndoLevel.Zero, SafeActionType.MassDelete) ;
            foreach (VR_Notehead item in deleteMes)
            {
                item.MRGeneric.Prepare4Disposal();
            }// end_loop
            foreach (VR_Notehead item in deleteMes)
            {
                RemoveNoteheadAndControl(item);
            }// end_loop
            EndSafeAction();
        }
        #endregion
    }// end_class
}// end_namespace
