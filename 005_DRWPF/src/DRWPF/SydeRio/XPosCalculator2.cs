/*
 * Maps beats within one bar to horizontal pixel positions and keeps them up to date as music
 * objects are added, moved, resized or removed. A beat's position is built from a base spacing per
 * quarter (DistBtweenQuarters), an accumulated offset per beat held in a CompoundCounter_Int2,
 * and, for beats without their own offset entry, the right extent of the preceding beat. Each
 * stored object widens the left/right extent of its beat in relativeBeatRanges, and that growth is
 * pushed into the offsets at the beat and at the next offset key. Every change runs through
 * OnXValChange, which either lets a shared XPosCalc2SyncHelper handle it or raises KeyXValChanged,
 * and then refreshes the cached right edge that drives RightChanged. The suppression flags in Sups
 * are saved, forced on and restored around internal steps, so that intermediate states raise no
 * events and trigger no synchronisation.
 */
using DRWPF;
using DRWPF.ControlLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DRWPF.SydeRio
{
    public class XPosCalculator2 : IDisposable
    {
        /// <summary>
        /// Offsets keyed by beat; offset.Get(beat) is added to the spaced position of a beat, and
        /// its key set decides which beats carry their own offset.
        /// </summary>
        CompoundCounter_Int2 offset;
        public int associatedWithBarsNumbered;
        public XPosCalc2SyncHelper syncHelper;
        internal XPosCalcSuppressions Sups;
        private Section section;

        private TimeSignature _tSOfParentBar;
        /// <summary>
        /// Sets the time signature without raising OnXValChange, unlike TSOfParentBar.
        /// </summary>
        public TimeSignature Ser_TSOfParentBar { 
            get { return _tSOfParentBar; }
            set { _tSOfParentBar = value; }
        }

        public TimeSignature TSOfParentBar
        {
            get
            {
                return _tSOfParentBar;
            }
            set
            {
                _tSOfParentBar = value;
                // Beat 1 is passed as the change point with no amount, so the null amount counts
                // as a change and a recalculation is raised.
                OnXValChange(1f);
            }
        }

        public bool SuppressRecalcEvents
        {
            get
            {
                return Sups.suppressRecalcEvents;
            }
            set
            {
                Sups.suppressRecalcEvents = value;
            }
        }

        public bool SuppressSyncronisationEvent
        {
            get
            {
                return Sups.suppressSyncronisation;
            }
            set
            {
                Sups.suppressSyncronisation = value;
            }
        }

        public SuppressionStateHolder SuppressAddObject
        {
            get
            {
                return Sups.suppressAddObject;
            }
        }

        float _DistBtweenQuarters;
        public float DistBtweenQuarters
        {
            get
            {
                    return _DistBtweenQuarters;
            }
            private set
            {
                _DistBtweenQuarters = value;
                OnXValChange(1f);
            }
        }

        public int PosOfRightBarline
        {
            get
            {
                // The getter reads the last timing break, while the setter below solves against
                // EndOfBar.
                return GetOnBeat(TSOfParentBar.TimingBreaks.Last());
            }
            set
            {
                // Solves for the spacing that puts the end of the bar at the given pixel: the
                // offsets-only position (spacing 0) is taken away and the rest is shared over the
                // quarters after beat 1. For example EndOfBar 5, value 200 and offsets-only
                // position 40 give (200 - 40) / 4 = 40.
                float rightValBarNoEnd = TSOfParentBar.EndOfBar;
                float leftValBarStartInc = Math.Max(rightValBarNoEnd - 1, 0);
                int inc;
                DistBtweenQuarters = (value - GetOnBeat_SpecDistBtween_DontRound(rightValBarNoEnd, 0, out inc)) / (leftValBarStartInc);
            }
        }
        public int RightLastSentOut
        {
            get
            {
                return _RightLastCached;
            }
            private set
            {
                // While SuppressRecalcEvents is set, the cache is not updated either, so it keeps
                // the last value sent out until a later refresh.
                if (_RightLastCached != value && !SuppressRecalcEvents)
                {
                    int oldVal = _RightLastCached;
                    _RightLastCached = value;

                    if (RightChanged != null)
                    {
                        EventArgs_ChangedGeneric<int> eventArgs_ChangedGeneric = new EventArgs_ChangedGeneric<int>(oldVal, value);
                        RightChanged(this, eventArgs_ChangedGeneric);
                    }
                }
            }
        }
        public int HeaderWidth_IgnoringPaddingLeft {
            get { 
                // Beat 1 sits at zero spacing, so this is the sum of the offsets before the first
                // beat.
                return GetOnBeat(1);
            }
        }
        public int PaddingLeft
        {
            get { return offset.GetStep(1); }
            set
            {
                // Only the difference is added at beat 1; for example, moving from 10 to 16 adds
                // 6.
                int change = value - PaddingLeft;
                AddOffset(change, 1f);
            }
        }
        public bool IsDisposed { get; private set; }

         /// <summary>
         /// Per beat, From holds the left extent and To the right extent of the objects stored
         /// there, in pixels relative to the beat's position.
         /// </summary>
         SortedListDR<float, Pair_Range_int> relativeBeatRanges = new SortedListDR<float, Pair_Range_int>(new BeatComparer());

        /// <summary>
        /// Objects stored per beat; the beats are compared with BeatComparer, as in
        /// relativeBeatRanges.
        /// </summary>
        Dictionary<float, List<VR_MusObj>> reps = new Dictionary<float, List<VR_MusObj>>(new BeatComparer());
        /// <summary>
        /// Objects whose area-of-influence notifications are ignored while they are being removed
        /// and re-added, which stops the handler from running again on itself.
        /// </summary>
        List<object> suppressAOIChangedForItem = new List<object>();

        /// <summary>
        /// Leaves offset, section and Sups unset, so most members cannot be used on an instance
        /// made this way.
        /// </summary>
        public XPosCalculator2()
        {
        }

        public XPosCalculator2(int barNo, TimeSignature parentBarsTS, XPosCalc2SyncHelper syncOrNull, Section parSection)
        {
            section = parSection;
            _DistBtweenQuarters = parSection.ParentDoc.SessionCurrent.P.minDistBetweenQuarters;
            offset = new CompoundCounter_Int2();
            offset.SetFirst(0, 0, false);
            _tSOfParentBar = parentBarsTS;
            associatedWithBarsNumbered = barNo;
            // Sups is only created here when no sync helper is given; with a helper, the
            // calculator is registered through AddCalc instead.
            if (syncOrNull == null)
                Sups = new XPosCalcSuppressions();
            else
                syncOrNull.AddCalc(this);
            Session parSesh = section.ParentDoc.SessionCurrent;
            // Two left paddings are placed at fixed beats before beat 1, so they shift beat 1 and
            // everything after it.
            AddOffset(parSesh.P.barPaddingL_1, 0.05f);
            AddOffset(parSesh.P.barPaddingL_2, 0.99f);
        }

        public int GetBeforeDynamicPadding1()
        {
            // Takes the right edge of the last beat before the fixed beat, or the right edge of
            // beat 0 when no earlier beat exists.
            float beatBefore = GetBeatBefore(0.28f, true);
            if (float.IsNaN(beatBefore))
                beatBefore = 0;
            return GetRightOfBeat(beatBefore);
        }
        public int GetAfterDynamicPadding1()
        {
            return GetLeftOfBeat(0.29f);
        }

        public int GetOnBeat(float beat)
        {
            int isARepBeat;
            return GetOnBeat(beat, out isARepBeat);
        }

        public int GetOnBeat(float beat, out int includesRelativeRightOfPrevBeat)
        {
            return GetOnBeat_SpecDistBtween(beat, DistBtweenQuarters, out includesRelativeRightOfPrevBeat);
        }
        internal int GetOnBeat_SpecDistBtween(float beat, float distBetweenQuarters, out int includesRelativeRightOfPrevBeat)
        {
            return (int)Math.Round(GetOnBeat_SpecDistBtween_DontRound(beat, distBetweenQuarters, out includesRelativeRightOfPrevBeat));
        }
        /// <summary>
        /// With spacing 20, beat 3 and offset.Get(3) = 15 this gives 2 * 20 + 15 = 55; if beat 3
        /// has no offset key of its own, the previous beat's right extent is added on top and
        /// reported through the out parameter.
        /// </summary>
        internal float GetOnBeat_SpecDistBtween_DontRound(float beat, float distBetweenQuarters, out int includesRelativeRightOfPrevBeat)
        {
            float pos = Math.Max(beat - 1, 0) * distBetweenQuarters + offset.Get(beat);
            if (!offset.ContainsKey(beat) && beat.BeatLargerThan(0))
            {
                includesRelativeRightOfPrevBeat = GetRelativeRightOfBeatBefore(beat);
                pos += includesRelativeRightOfPrevBeat;
            }
            else
            {
                includesRelativeRightOfPrevBeat = 0;
            }
            return pos;
        }
        /// <summary>
        /// The left extent is normally zero or negative, so the result lies at or to the left of
        /// the beat's position.
        /// </summary>
        public int GetLeftOfBeat(float beat)
        {
            int extraLeft;
                if (relativeBeatRanges.ContainsKey(beat))
                    extraLeft = relativeBeatRanges[beat].From;
                else
                    extraLeft = 0;
            return GetOnBeat(beat) + extraLeft;
        }
        public int GetRightOfBeat(float beat)
        {
            int extraRight;
                if (relativeBeatRanges.ContainsKey(beat))
                    extraRight = relativeBeatRanges[beat].To;
                else
                    extraRight = 0;
            return GetOnBeat(beat) + extraRight;
        }
        public int GetRelativeLeftOfBeat(float beat)
        {
            if (relativeBeatRanges.ContainsKey(beat))
                return relativeBeatRanges[beat].From;
            else
                return 0;
        }
        public int GetRelativeRightOfBeat(float beat)
        {
            if (relativeBeatRanges.ContainsKey(beat))
                return relativeBeatRanges[beat].To;
            else
                return 0;
        }
        /// <summary>
        /// Returns 0 when there is no earlier beat or that beat has no stored extent.
        /// </summary>
        public int GetRelativeRightOfBeatBefore(float beat)
        {
            float beatBefore = GetBeatBefore(beat, true);
            if (!float.IsNaN(beatBefore) && relativeBeatRanges.ContainsKey(beatBefore))
                return relativeBeatRanges[beatBefore].To;
            else
                return 0;
        }
        private int GetRight()
        {
            return GetRightOfBeat(TSOfParentBar.EndOfBar);
        }
        /// <summary>
        /// Takes the later of the offset key before b4 and the largest extent key below b4; NaN
        /// comes back only when neither exists and returnNaNIfNone is set.
        /// </summary>
        private float GetBeatBefore(float b4, bool returnNaNIfNone)
        {
            float keyB4A = offset.GetKeyB4(b4, returnNaNIfNone);
            float keyB4B;
            if (relativeBeatRanges.Any(a => a.Key.BeatSmallerThan(b4)))
            {
                float maxB4;
                maxB4 = relativeBeatRanges.Select(a => a.Key).Where(a => a.BeatSmallerThan(b4)).Max();
                // Handled separately because Math.Max with a NaN argument returns NaN.
                if (float.IsNaN(keyB4A))
                {
                    keyB4B = maxB4;
                }
                else
                    keyB4B = Math.Max(keyB4A, maxB4);
            }
            else
                keyB4B = keyB4A;
            return keyB4B;
        }
        private float GetBeatAfter(float after, bool returnNaNIfNone)
        {
            float keyAftA = offset.GetKeyAfter(after, returnNaNIfNone);
            float keyAftB;
            if (relativeBeatRanges.Any(a=>a.Key.BeatLargerThan(after)))
            {
                float maxAft;
                maxAft = relativeBeatRanges.Select(a => a.Key).Where(a => a.BeatLargerThan(after)).Max();
                if (keyAftA == float.NaN)
                {
                    keyAftB = maxAft;
                }
                else
                    keyAftB = Math.Min(keyAftA, maxAft);
            }
            else
                keyAftB = keyAftA;
            return keyAftB;
        }

        public Dictionary<float, List<VR_MusObj>>.KeyCollection GetRepKeys()
        {
            return reps.Keys;
        }

        public int _RightLastCached;

        /// <summary>
        /// The on-beat distance is corrected by both x offsets; for example, beats 50 px apart with
        /// offsetX_L 5 and offsetX_R 3 give 48.
        /// </summary>
        public int GetWidth(float beatL, int offsetX_L, float beatR, int offsetX_R)
        {
            int onBeatL = GetWidth_OnBeat(beatL, beatR);
            return onBeatL - offsetX_L + offsetX_R;
        }
        public int GetWidth_OnBeat(float beat1, float beat2) 
        {   
            return GetOnBeat(beat2) - GetOnBeat(beat1); 
        }
        public int GetWidth_Widest(float beat1, float beat2)
        {
            return GetRightOfBeat(beat2) - GetLeftOfBeat(beat1);
        }
        public int GetWidth_ToRightBarline(float beatL, int offsetX_L)
        {
            // Measures against the cached right edge, which can lag behind GetRight while
            // recalculation events are suppressed.
            return RightLastSentOut - (GetOnBeat(beatL) + offsetX_L);
        }

        public int GetPos_Rel2LeftBarline(float timing, int offsetX)
        {
            return GetOnBeat(timing) + offsetX;
        }

        internal int GetSpaceAfterRightBarline()
        {
            return GetRelativeRightOfBeat(TSOfParentBar.EndOfBar);
        }

        /// <summary>
        /// GetOnBeat reports the previous beat's right extent when this beat has no offset key; it
        /// is added to the requested amount so that it is kept once the beat gets its own key.
        /// </summary>
        public void AddOffset_CheckPrevBeat(float beat, int offetThisBeatBy)
        {
            int prevOffset; GetOnBeat(beat, out prevOffset);
            offetThisBeatBy += prevOffset;
            AddOffset(offetThisBeatBy, beat);
            // If the previous beat holds objects, the next key is pulled back by the same amount,
            // so beats after this one keep their place.
            if (reps.ContainsKey(GetBeatBefore(beat, true)))
                AddOffsetAfter(-prevOffset, beat);
            // A non-positive offset that leaves this beat exactly at the previous beat's right
            // edge adds nothing, so the key is dropped again.
            if (offetThisBeatBy < 1 && GetWidth_OnBeat(GetBeatBefore(beat, false), beat) == GetRelativeRightOfBeatBefore(beat))
                offset.RemoveKeyWithoutOffsetting(beat);
        }

        /// <summary>
        /// With no later key, nothing is shifted and only the cached right edge is refreshed.
        /// </summary>
        private void AddOffsetAfter(int increaseBy, float increaseAtNextBeatAfter, bool updateCumulativeVals = true)
        {
            float x = offset.GetKeyAfter(increaseAtNextBeatAfter, true);
            if (!float.IsNaN(x))
                AddOffset(increaseBy, x, updateCumulativeVals);
            else
                RightLastSentOut = GetRight();
        }
        
        private void AddOffset(int increaseBy, float increaseAtBeat, bool updateCumulativeVals = true)
        {
            AddOffset(increaseBy, increaseAtBeat, updateCumulativeVals, false);
        }
        private void AddOffset(int increaseBy, float increaseAtBeat, bool updateCumulativeVals, bool forceModifyOffsetIfBeatIsZero)
        {
            offset.Add(increaseBy, increaseAtBeat, updateCumulativeVals);
            OnXValChange(increaseAtBeat, increaseBy);
        }
        public void SetOffset(float key, int val, bool updateCumulativeVals)
        {
            // The position is measured before and after, so the event reports the real movement
            // and not the raw value that was set.
            int posPrevious = GetOnBeat(key);
            offset.Set(key, val, updateCumulativeVals);
            int posNew = GetOnBeat(key);
            int movedBy = posNew - posPrevious;
            OnXValChange(key, movedBy);
        }
        /// <summary>
        /// A new entry gets 0 for the other side.
        /// </summary>
        public void SetRelativeLeftOfBeat(float beat, int val)
        {
            if (relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges[beat].From = val;
            else
                relativeBeatRanges.Add(beat, new Pair_Range_int(val, 0));
        }
        public void SetRelativeRightOfBeat(float beat, int val)
        {
            if(relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges[beat].To = val;
            else
                relativeBeatRanges.Add(beat, new Pair_Range_int(0, val));
        }

        public event AOIRecalc_EventHandler KeyXValChanged;

        public event EventHandler<EventArgs_ChangedGeneric<int>> RightChanged;

        /// <summary>
        /// A null amount is not equal to 0, so calls without an amount always go on to the sync or
        /// event step; only an explicit zero is skipped. The right edge is refreshed in every case.
        /// </summary>
        protected virtual void OnXValChange(float changeOccuredOnBeat, int? movedRightBy = null)
        {
            if (movedRightBy != 0 && !OnXValChange_Sync(changeOccuredOnBeat))
            {
                OnXValChange(new EventArgs_AOIsNeedRecalculating(movedRightBy, this.associatedWithBarsNumbered, int.MaxValue, changeOccuredOnBeat, true));
            }
            RightLastSentOut = GetRight();
        }
        protected virtual void OnXValChange(EventArgs_AOIsNeedRecalculating e)
        {
            if (!SuppressRecalcEvents && KeyXValChanged != null)
            {
                KeyXValChanged(e);
            }
        }
        /// <summary>
        /// A true result means the sync helper has handled the change, and the local KeyXValChanged
        /// event is then not raised.
        /// </summary>
        protected virtual bool OnXValChange_Sync(float changeOccuredOnBeat)
        {
            return syncHelper != null && syncHelper.Synchronise(this);
        }

        public void SetupSyncWith(IEnumerable<XPosCalculator2> x, int minDistBetweenQuarters)
        {
            foreach (var b in x)
            {
                SetupSyncWith(b, minDistBetweenQuarters, section);
            }
        }

        /// <summary>
        /// When neither calculator has a helper, one is taken from the section for x's bar and both
        /// are added to it; otherwise the calculator without a helper joins the existing one, and
        /// x's helper wins when both have one.
        /// </summary>
        public void SetupSyncWith(XPosCalculator2 x, int minDistBetweenQuarters, Section sect)
        {
            if (x.syncHelper == null)
            {
                if (syncHelper == null)
                {
                    XPosCalc2SyncHelper syncHelp = sect.GetSync(x.associatedWithBarsNumbered);
                    syncHelp.AddCalc(this);
                    syncHelp.AddCalc((XPosCalculator2)x);
                    return;
                }
                else
                    syncHelper.AddCalc(x);
            }
            else
            {
                x.syncHelper.AddCalc(this);
            }
        }

        public void UnsubscribeAllXPosCalculatorSyncs()
        {
            if (syncHelper != null)
                syncHelper.RemoveCalc(this);
            // Clears all handlers from these events, including ones added from outside.
            RightChanged = null;
            KeyXValChanged = null;
        }
        protected virtual void SyncsBarlineValChanged(EventArgs_KeyAndValue<float, int> e)
        {
            // Synchronisation is forced off while the barline is applied, so the change is not
            // sent back to the helper, and the previous setting is restored afterwards.
            bool suppressSyncronisationWasSet = SuppressSyncronisationEvent;
            SuppressSyncronisationEvent = true;
            PosOfRightBarline = e.ValueNew;
            SuppressSyncronisationEvent = suppressSyncronisationWasSet;
        }
        protected virtual void SyncsSuppressValChanged(EventArgs_KeyAndValue<string, bool> e)
        {
            bool suppressSyncronisationWasSet = SuppressSyncronisationEvent;
            SuppressSyncronisationEvent = true;
            SuppressRecalcEvents = e.ValueNew;
            SuppressSyncronisationEvent = suppressSyncronisationWasSet;
        }

        public void NotifyAOIChanged(object n, EventArgs_Generic<Tuple<float, RectangleInt>> eventArgs_Generic)
        {
            // Only forwards notifications for objects stored at the reported beat.
            if (reps.ContainsKey(eventArgs_Generic.ProvidedData.Item1) && reps[eventArgs_Generic.ProvidedData.Item1].Contains(n))
            {
                OnObjAOIChanged(n, eventArgs_Generic);
            }
        }
        public void OnObjAOIChanged(object sender, EventArgs_Generic<Tuple<float, RectangleInt>> newAOI)
        {
            // An object already in the list is being removed and re-added, and its notifications
            // are ignored until that finishes.
            if (!suppressAOIChangedForItem.Contains(sender))
            {
                // The right edge and the positions of the beat and of the next offset key are
                // recorded before the object is re-measured, to work out the movements later.
                int right = GetRight();
                float beatAfterLeft = offset.GetKeyAfter(newAOI.ProvidedData.Item1, true);
                int onBeatAfterLeft = float.IsNaN(beatAfterLeft) ? 0 : GetOnBeat(beatAfterLeft);

                int onBeatLeft;
                    onBeatLeft = GetOnBeat(newAOI.ProvidedData.Item1);
                    bool suppressRecalcEvents = SuppressRecalcEvents;
                    SuppressRecalcEvents = true;
                    bool suppressSyncronisationWasSet = SuppressSyncronisationEvent;
                    SuppressSyncronisationEvent = true;
                    suppressAOIChangedForItem.Add(sender);
                    // Removing and re-adding without checks rebuilds the beat's extents from the
                    // object's new area, with no events raised in between.
                    RemoveObject(
                        newAOI.ProvidedData.Item1,
                        sender as VR_MusObj);
                    AddObject(
                        sender as VR_MusObj, 
                        newAOI.ProvidedData.Item1,
                        false);
                    // Only recalculation suppression is restored here; synchronisation stays off
                    // until both movements have been reported.
                    SuppressRecalcEvents = suppressRecalcEvents;

                    int posOfLeftBarline = GetOnBeat(newAOI.ProvidedData.Item1);
                    int movedBy = posOfLeftBarline - onBeatLeft;

                    OnXValChange(newAOI.ProvidedData.Item1, movedBy);

                    if (!float.IsNaN(beatAfterLeft))
                    {
                        int onBeatAfterLeftAfter = float.IsNaN(beatAfterLeft) ? 0 : GetOnBeat(beatAfterLeft);
                        // The next key's shift already includes the beat's own movement, so only
                        // the rest is reported; for example, a beat that moved 4 and a next key
                        // that moved 10 give 6.
                        int movedBy2 = onBeatAfterLeftAfter - onBeatAfterLeft - movedBy;
                        OnXValChange(beatAfterLeft, movedBy2);
                    }
                    SuppressSyncronisationEvent = suppressSyncronisationWasSet;

                    // The sync helper is only called when the overall right edge changed.
                    if (GetRight() != right)
                        Syncronise();
                    suppressAOIChangedForItem.Remove(sender);
            }
        }

        private void MusicRepresentation_BeatChanged(object sender, EventArgs_ChangedGeneric<float> e)
        {
            // The sender has to be an IMusObjPlaceHolder; the object is moved between beats
            // without the duplicate and legality checks.
            VR_MusObj vR_MusObj = (sender as IMusObjPlaceHolder).VR;
            RemoveObject(e.oldValue, vR_MusObj);
            AddObject(vR_MusObj, e.newValue, false);
        }
        public void OfferDispose()
        {
            // Disposes only when no objects are stored at any beat.
            if (!reps.Any())
                this.Dispose();
        }
        public void Dispose()
        {
            // Repeated calls do nothing; disposing unregisters from the sync helper and clears
            // both events.
            if (!IsDisposed)
            {
                IsDisposed = true;
                UnsubscribeAllXPosCalculatorSyncs();
            }
        }
        public void Syncronise()
        {
            if (syncHelper != null && !SuppressSyncronisationEvent)
                syncHelper.Synchronise(this);
        }

        # region Storing Objects/ Changing widths
        public void AddObject(VR_MusObj m, float beat)
        {
            AddObject(m, beat, true);
        }

        private void AddObject(VR_MusObj m, float beat, bool checkifAlreadyAddedAndIfLegal)
        {
            // An object already stored at this beat, or one that fails Legal2Add, is ignored.
            if (checkifAlreadyAddedAndIfLegal)
                if ((reps.ContainsKey(beat) && reps[beat].Contains(m)) || !Legal2Add(m))
                    return;
            bool suppSync = SuppressSyncronisationEvent;
            SuppressSyncronisationEvent = true;

            // The barline position is kept to decide at the end whether to synchronise.
            int oldPosOfRB = PosOfRightBarline;
            RectangleInt rLogical = m.AreaOfInfluence_Group_X;
            int relOffsetForThisPoint; GetOnBeat(beat, out relOffsetForThisPoint);

            int leftMostBeforeRound = 0;
            int rightMostBeforeRound = 0;

            int leftValOfBeat = rLogical.Left;
            int leftValOfBeat_Rel = GetRelativeLeftOfBeat(beat);
            // Only a larger leftward reach changes anything; the growth is stored as a positive
            // amount, for example From -3 and Left -8 give 5.
            if (leftValOfBeat < leftValOfBeat_Rel)
            {
                leftMostBeforeRound = leftValOfBeat_Rel - leftValOfBeat;
                SetRelativeLeftOfBeat(beat, leftValOfBeat);
            }
            int rightValOfBeat = rLogical.Right;
            int rightValOfBeat_Rel = GetRelativeRightOfBeat(beat);
            if (rightValOfBeat > rightValOfBeat_Rel)
            {
                // A right edge left of the beat is clamped to 0, so To is never negative.
                if (rightValOfBeat < 0)
                    rightValOfBeat = 0;
                rightMostBeforeRound = rightValOfBeat - rightValOfBeat_Rel;
                SetRelativeRightOfBeat(beat, rightValOfBeat);
            }


            // For a beat without its own key, the inherited right extent of the previous beat is
            // moved into the beat's offset and taken back out of what is passed on. For example,
            // left growth 8, right growth 12 and inherited extent 5 add 13 at the beat and 20 at
            // the next key.
            leftMostBeforeRound += relOffsetForThisPoint;
            rightMostBeforeRound -= relOffsetForThisPoint;
            AddOffset(leftMostBeforeRound, beat, false, true);
            AddOffsetAfter(leftMostBeforeRound + rightMostBeforeRound, beat);
            // AddRep runs after the offsets, so a first object at a non-zero beat also adds the
            // padding between beats.
            AddRep(beat, m);
            SuppressSyncronisationEvent = suppSync;
            if (!SuppressSyncronisationEvent && oldPosOfRB != PosOfRightBarline)
                Syncronise();
        }

        private bool Legal2Add(VR_MusObj m)
        {
            // Blocked while additions are suppressed, when the object's representation has a
            // parent, or when the object itself says no.
            return !Sups.suppressAddObject.Suppress && m.MusicRepresentation.GetParent() == null && m.IsLegalToAddToPosXCalc;
        }

        private void AddRep(float beat, VR_MusObj m)
        {
            if (!reps.ContainsKey(beat))
            {
                reps.Add(beat, new List<VR_MusObj>());
                // Beat 0 gets no padding; every other first object at a beat adds
                // paddingBetweenBeats once, and RemoveRep_Cleanup takes it away again.
                if (!beat.BeatEquals(0))
                    AddOffset(section.ParentDoc.SessionCurrent.P.paddingBetweenBeats, beat);
            }
            reps[beat].Add(m);
            if (!relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges.Add(beat, new Pair_Range_int(0, 0));
        }

        /// <summary>
        /// This is the inverse of AddRep for a beat whose last object was removed: it drops the
        /// object list and the extents and takes the padding back.
        /// </summary>
        private void RemoveRep_Cleanup(float beat)
        {
            if (!reps[beat].Any())
            {
                reps.Remove(beat);
                relativeBeatRanges.Remove(beat);
                if (!beat.BeatEquals(0))
                    AddOffset(-section.ParentDoc.SessionCurrent.P.paddingBetweenBeats, beat);
            }
        }
        public bool RemoveObject(VR_MusObj m, float beat)
        {
            if (reps.Keys.Contains(beat) && reps[beat].Contains(m))
            {
                RemoveObject(beat, m);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The object must be stored at this beat, because the extents entry is read without a
        /// check; the public overload makes sure of this.
        /// </summary>
        private void RemoveObject(float beat, VR_MusObj m)
        {
            suppressAOIChangedForItem.Add(m);
            if (IsDisposed)
                return;

            bool suppSync = SuppressSyncronisationEvent;
            SuppressSyncronisationEvent = true;
            int oldPosOfRB = PosOfRightBarline;


            // The old left reach is made positive, so it can be compared with the reach of the
            // remaining objects.
            int leftMostBeforeRound = -relativeBeatRanges[beat].From;
            int rightMostBeforeRound = relativeBeatRanges[beat].To;
            reps[beat].Remove(m);
            int limit, rSOfBarstart;
            if (reps[beat].Any())
            {
                // The extents are rebuilt from the objects that remain, clamped so that From stays
                // at or below 0 and To at or above 0, and both are 0 when none remain.
                RectangleInt[] rs = reps[beat].Select(a => a.AreaOfInfluence_Group_X).ToArray();
                limit = rs.Max(a => - a.Left);
                rSOfBarstart = rs.Max(a => a.Right);
                if (rSOfBarstart < 0)
                    rSOfBarstart = 0;
                if (limit < 0)
                    limit = 0;
            }
            else
            {
                limit = 0;
                rSOfBarstart = 0;
            }

            // Negative values move the beat and the following keys back. For example, From -8 and
            // To 12 with one remaining object spanning -3..5 give -5 at the beat and -12 at the
            // next key.
            int movedForHugeOffset = limit - leftMostBeforeRound;
            int movedForHugeOffset2 = rSOfBarstart - rightMostBeforeRound;

            // The new extents are written before the cleanup, which may then remove the whole
            // entry when the beat is empty.
            relativeBeatRanges[beat].From = -limit;
            relativeBeatRanges[beat].To = rSOfBarstart;
            RemoveRep_Cleanup(beat);

            AddOffset(movedForHugeOffset, beat, false, true);
            AddOffsetAfter(movedForHugeOffset + movedForHugeOffset2, beat);

            // An empty beat after beat 0 loses its offset key without shifting the others.
            if (beat.BeatLargerThan(0) && !reps.ContainsKey(beat))
                offset.RemoveKeyWithoutOffsetting(beat);
            suppressAOIChangedForItem.Remove(m);
            SuppressSyncronisationEvent = suppSync;
            if (!SuppressSyncronisationEvent && oldPosOfRB != PosOfRightBarline)
                Syncronise();
        }
        #endregion

        public int[] GetAllPositions()
        {
            int[] retarr;
            float[] beatKeys;//not used
            GetAllPositions(out retarr, out beatKeys);
            return retarr;
        }
        public void GetAllPositions(out int[] positions, out float[] beatKeys)
        {
            // Each offset key gives one position, and one more slot holds the bar's right edge,
            // paired with the last timing break.
            float[] offsetKeys = offset.GetAllKeys();
            beatKeys = new float[offsetKeys.Length + 1];
            positions = new int[offsetKeys.Length + 1];
            for (int i = 0; i < offsetKeys.Length; i++)
            {
                positions[i] = GetOnBeat(offsetKeys[i]);
                beatKeys[i] = offsetKeys[i];
            }
            positions[positions.Length - 1] = GetRight();
            beatKeys[beatKeys.Length - 1] = TSOfParentBar.TimingBreaks.Last();
        }

        #region Mass Action
        bool massaction_recalc;
        bool massaction_sync;
        /// <summary>
        /// Saves both suppression flags and turns them on, so changes made in between raise no
        /// events. There is a single saved pair, so a second call before EndMassAction replaces it.
        /// </summary>
        public void StartMassAction()
        {
            massaction_recalc = SuppressRecalcEvents;
            massaction_sync = SuppressSyncronisationEvent;

            SuppressRecalcEvents = true;
            SuppressSyncronisationEvent = true;
        }

        public void EndMassAction()
        {
            SuppressSyncronisationEvent = massaction_sync;
            SuppressRecalcEvents = massaction_recalc;
            // One recalculation from beat 1 then reports all the changes made during the mass
            // action.
            OnXValChange(1f);
        }
        #endregion
    }
}
