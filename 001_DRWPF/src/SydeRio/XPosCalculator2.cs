/*
 * Maps beats in one bar to horizontal pixel positions and widens the layout as music objects are
 * placed on beats. A position is the beats past beat 1 times DistBtweenQuarters, plus the
 * cumulative offset at that beat, plus the previous beat's right extent when the beat has no
 * offset key of its own. Adding or removing an object updates that beat's extents and object list,
 * then shifts the offset at the beat and at the next offset key. Every change ends in
 * OnXValChange, which tries the sync helper first, otherwise raises KeyXValChanged, and then
 * republishes the right edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    public partial class XPosCalculator2: IDisposable
    {
        /// <summary>
        /// Cumulative per-beat pixel offsets; GetOnBeat adds offset.Get(beat) to the linear spacing
        /// term.
        /// </summary>
        CompoundCounter_Int2 offset;
        private TimeSignature _tSOfParentBar;
        /// <summary>
        /// Sets the time signature directly, without moving the dynamic padding or raising any
        /// change, unlike TSOfParentBar.
        /// </summary>
        public TimeSignature Ser_TSOfParentBar
        {
            get
            {
                return _tSOfParentBar;
            }
            set
            {
                _tSOfParentBar = value;
            }
        }
        public TimeSignature TSOfParentBar
        {
            get
            {
                return _tSOfParentBar;
            }
            set
            {
                // Moves the dynamic padding from the old bar end to the new one before replacing
                // the signature, then reports a change from beat 1 so the whole bar is recomputed.
                MoveDynamicGuidePadding(_tSOfParentBar, value);
                _tSOfParentBar = value;

                OnXValChange(1, null);
            }
        }
        /// <summary>
        /// Bar number carried in recalculation events and used to pick the section's sync helper
        /// when pairing calculators.
        /// </summary>
        public int associatedWithBarsNumbered;
        
        public XPosCalc2SyncHelper syncHelper;
        /// <summary>
        /// Created in the constructor only when no sync helper is given; the suppression properties
        /// read and write through it.
        /// </summary>
        internal XPosCalcSuppressions Sups;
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
            get { return Sups.suppressSyncronisation; }
            set{ Sups.suppressSyncronisation = value; }
        }
        public SuppressionStateHolder SuppressAddObject
        {
            get { return Sups.suppressAddObject; }
        }
        /// <summary>
        /// Suppression flags saved by StartMassAction and restored by EndMassAction.
        /// </summary>
        bool massaction_recalc;
        bool massaction_sync;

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
                // Any spacing change moves every beat, so the change is reported from beat 1 with
                // a null shift, which OnXValChange treats as non-zero.
                OnXValChange(1, null);
            }
        }
        public int PosOfRightBarline
        {
            get
            {
                return GetOnBeat(TSOfParentBar.TimingBreaks.Last());
            }
            set
            {
                var endOfBar = TSOfParentBar.EndOfBar;

                // Solves for the spacing that puts EndOfBar at the requested pixel: spacing =
                // (value - position of EndOfBar with zero spacing) / (EndOfBar - 1). For EndOfBar
                // 5, value 200 and a fixed part of 40, the spacing becomes 160 / 4 = 40.
                float offsetDist = Math.Max((float)(endOfBar - 1), 0);

                int relativeDistFromLastBeat;
                DistBtweenQuarters = (value - GetOnBeat_SpecDistBtween_DontRound((float)endOfBar, 0, out relativeDistFromLastBeat)) / (float)offsetDist;
            }
        }

        public int _RightLastCached;
        public int RightLastSentOut
        {
            get
            {
                return _RightLastCached;
            }
            private set
            {
                // Raises RightChanged only when the value differs and recalc events are not
                // suppressed; while suppressed the cache keeps its old value, so the next
                // unsuppressed update compares with and reports from that older value.
                if (_RightLastCached != value
                    && !SuppressRecalcEvents)
                {
                    int oldValue = _RightLastCached;
                    _RightLastCached = value;
                    if(RightChanged != null)
                        RightChanged(this, new EventArgs_ChangedGeneric<int>(oldValue, value));
                }
            }
        }
        
        /// <summary>
        /// Position of beat 1; its spacing term is max(1 - 1, 0) * spacing = 0, so the value is
        /// made only of offsets and extents before beat 1.
        /// </summary>
        public int HeaderWidth_IgnoringPaddingLeft
        {
            get
            {
                return GetOnBeat(1);
            }
        }
         /// <summary>
         /// Current right-side padding placed at EndOfBar - 0.003; SetDynamicGuidePadding applies
         /// only the difference from this stored value.
         /// </summary>
         int _dynamicGuidePadding;
         private Section section;

        public int PaddingLeft
        {
            get { return  offset.GetStep(1f); }
            set
            {
                // Applies only the difference at beat 1, e.g. going from 10 to 16 adds 6.
                var dif = value - PaddingLeft;
                AddOffset(dif, 1f, true);
            }
        }

        public bool IsDisposed { get; private set; }
        

        /// <summary>
        /// Per-beat left (From) and right (To) pixel extents of the objects on that beat, relative
        /// to the beat position; keys compare through BeatComparer.
        /// </summary>
        SortedListDR<float, Pair_Range_int> relativeBeatRanges = new SortedListDR<float, Pair_Range_int>(new BeatComparer());
        /// <summary>
        /// Objects placed on each beat; RemoveRep_Cleanup drops a beat's list once it becomes
        /// empty.
        /// </summary>
        Dictionary<float, List<VR_MusObj>> reps = new Dictionary<float, List<VR_MusObj>>(new BeatComparer());

        public XPosCalculator2()
        {
        }

        /// <summary>
        /// Starts from the session's minimum quarter spacing, then adds the two left paddings at
        /// beats 0.05 and 0.99 and the dynamic right padding. These additions fire OnXValChange, so
        /// the sync helper and Sups are set up first. With a helper, Sups is not created here and
        /// the suppression properties depend on what AddCalc leaves in it.
        /// </summary>
        public XPosCalculator2(int barNo, TimeSignature parentBarsTS, XPosCalc2SyncHelper syncOrNull, Section parSection)
        {
            section = parSection;
            _DistBtweenQuarters = parSection.ParentDoc.SessionCurrent.P.minDistBetweenQuarters;
            offset = new CompoundCounter_Int2();
            offset.SetFirst(0, 0, false);

            _tSOfParentBar = parentBarsTS;
            associatedWithBarsNumbered = barNo;
            if (syncOrNull == null)
            {
                Sups = new XPosCalcSuppressions();
            }
            else
            {
                syncOrNull.AddCalc(this); 
            }

            Session mpd = section.ParentDoc.SessionCurrent;
            AddOffset(mpd.P.barPaddingL_1, 0.05f, true);
            AddOffset(mpd.P.barPaddingL_2, 0.99f, true);
            SetDynamicGuidePadding(mpd.P.barPaddingR_Dyn);
        } 

        public int GetBeforeDynamicPadding1()
        {
            // Falls back to beat 0 when no beat lies before 0.28.
            float before = GetBeatBefore(0.28f, true);
            if (float.IsNaN(before))
                before = 0;
            return GetRightOfBeat(before);
        }
        public int GetAfterDynamicPadding1()
        {
            return GetLeftOfBeat(0.29f);
        }

        public int GetOnBeat(float beat)
        {
            int dontCare;
            return GetOnBeat(beat, out dontCare);
        }
        public int GetOnBeat(float beat, out int includesRelativeRightOfPrevBeat)
        {
            return GetOnBeat_SpecDistBtween(beat, DistBtweenQuarters, out includesRelativeRightOfPrevBeat);
        }
        internal int GetOnBeat_SpecDistBtween(float beat, float distBetweenQuarters, out int includesRelativeRightOfPrevBeat)
        {
            return (int)Math.Round(GetOnBeat_SpecDistBtween_DontRound(beat, distBetweenQuarters, out includesRelativeRightOfPrevBeat));
        }
        internal float GetOnBeat_SpecDistBtween_DontRound(float beat, float distBetweenQuarters, out int includesRelativeRightOfPrevBeat)
        {
            // Beats at or before 1 get no spacing term; e.g. beat 3 with spacing 20 gives 2 * 20 =
            // 40 plus offset.Get(3).
            float x = Math.Max(beat - 1, 0) * distBetweenQuarters + offset.Get(beat);
            // A beat without its own offset key also sits after the previous beat's right extent;
            // that amount is returned so a caller that later creates a key here can fold it into
            // the offset.
            if (!offset.ContainsKey(beat) && beat.BeatLargerThan(0))
            {
                includesRelativeRightOfPrevBeat = GetRelativeRightOfBeatBefore(beat);
                x += includesRelativeRightOfPrevBeat;
            }
            else
                includesRelativeRightOfPrevBeat = 0;
            return x;
        }

        public int GetLeftOfBeat(float beat)
        {

            // AddObject and RemoveObject keep From at or below zero, so adding it moves the result
            // left of the beat.
            var relativeWidths = (relativeBeatRanges.ContainsKey(beat)
                    ? relativeBeatRanges[beat].From
                    : 0);
            return GetOnBeat(beat) + relativeWidths;
        }
        public int GetRightOfBeat(float beat)
        {
            var relativeWidths = (relativeBeatRanges.ContainsKey(beat)
                    ? relativeBeatRanges[beat].To
                    : 0);
            return GetOnBeat(beat) + relativeWidths;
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
        /// Right extent of the nearest earlier beat that has an offset key or an extent entry, or 0
        /// when that beat has no extent entry.
        /// </summary>
        public int GetRelativeRightOfBeatBefore(float beat)
        {
            float before = GetBeatBefore(beat, true);
            if (before != float.NaN)
                if (relativeBeatRanges.ContainsKey(before))
                    return relativeBeatRanges[before].To;
                else
                    return 0;
            else
                return 0;

        }



        private int GetRight()
        {
            return GetRightOfBeat(TSOfParentBar.EndOfBar);
        }

        private float GetBeatBefore(float b4, bool returnNaNIfNone)
        {
            // Takes the larger of the nearest offset key and the nearest extent key below b4; a
            // NaN from the offset counter leaves only the extent key.
            float val, fromOff = offset.GetKeyB4(b4, returnNaNIfNone);

            if (relativeBeatRanges.Any(a => a.Key.BeatSmallerThan(b4)))
            {
                float fromReps = relativeBeatRanges.Select(a => (float)a.Key).Where(a => a.BeatSmallerThan(b4)).Max();
                if (float.IsNaN(fromOff))
                    val = fromReps;
                else
                    val = (float)Math.Max(fromOff, fromReps);
            }
            else
                val = fromOff;
            return val;
        }
        private float GetBeatAfter(float after, bool returnNaNIfNone)
        {
            float val, fromOff = offset.GetKeyAfter(after, returnNaNIfNone);
            if (relativeBeatRanges.Any(a => a.Key.BeatLargerThan(after)))
            {
                float fromReps = relativeBeatRanges.Select(a => (float)a.Key).Where(a => a.BeatLargerThan(after)).Max();
                if (float.IsNaN(fromOff))
                    val = fromReps;
                else
                    val = (float)Math.Min(fromOff, fromReps);
            }
            else
                val = fromOff;
            return val;
        }
        public Dictionary<float, List<VR_MusObj>>.KeyCollection GetRepKeys()
        {
            return reps.Keys;
        }


        public int GetWidth(float beatL, int offsetX_L, float beatR, int offsetX_R)
        {

            return GetWidth_OnBeat(beatL, beatR) - offsetX_L + offsetX_R;
        }
        public int GetWidth_OnBeat(float beat1, float beat2)
        {
            return GetOnBeat(beat2) - GetOnBeat(beat1);
        }
        public int GetWidth_Widest(float beat1, float beat2)
        {
            return (int)GetRightOfBeat(beat2) - (int)GetLeftOfBeat(beat1);
        }
        public int GetWidth_ToRightBarline(float beatL, int offsetX_L)
        {
            // Measured against the last published right edge, not a fresh GetRight call, so it
            // lags while recalc events are suppressed.
            return RightLastSentOut - (GetOnBeat(beatL) + offsetX_L);

        }
        public int GetPos_Rel2LeftBarline(float timing, int offsetX)
        {
            return GetOnBeat(timing) + offsetX;
        }

        /// <summary>
        /// If the beat had no key, GetOnBeat included the previous beat's right extent, so that
        /// amount is folded into the new key's offset to keep the beat where it was.
        /// </summary>
        public void AddOffset_CheckPrevBeat(float beat, int offetThisBeatBy)
        {
            int prevWidth_DontAdd;
            GetOnBeat(beat, out prevWidth_DontAdd);
            offetThisBeatBy += prevWidth_DontAdd;

            AddOffset(offetThisBeatBy, beat, true);

            // When reps has objects on the preceding beat, the folded-in amount is subtracted
            // again at the next offset key, or only the right edge is republished when there is
            // none.
            if (reps.ContainsKey(GetBeatBefore(beat, true)))
                AddOffsetAfter(-prevWidth_DontAdd, beat, true);
            // A total below 1 leaves a key that adds nothing beyond the previous beat's extent;
            // when the gap from that beat equals the extent, the key is dropped without shifting
            // other beats.
            if (offetThisBeatBy < 1)
            {
                if (GetWidth_OnBeat(GetBeatBefore(beat, false), beat) == GetRelativeRightOfBeatBefore(beat))
                    offset.RemoveKeyWithoutOffsetting(beat);
            }
        }
        /// <summary>
        /// Applies the change at the first offset key after the given beat; with no later key the
        /// amount is not stored, and only the right edge is republished.
        /// </summary>
        private void AddOffsetAfter(int increaseBy, float increaseAtNextBeatAfter, bool updateCumulativeVals)
        {
            float after = offset.GetKeyAfter(increaseAtNextBeatAfter, true);
            if (!float.IsNaN(after))
                AddOffset(increaseBy, after, updateCumulativeVals);
            else
            {
                RightLastSentOut = GetRight();
            }
        }
        private void AddOffset(int increaseBy, float increaseAtBeat, bool updateCumulativeVals)
        {
            AddOffset(increaseBy, increaseAtBeat, updateCumulativeVals, false);
        }
        private void AddOffset(int increaseBy, float increaseAtBeat, bool updateCumulativeVals, bool forceModifyOffsetIfBeatIsZero)
        {
            // Each offset change is reported through OnXValChange with its beat and amount.
            offset.Add(increaseBy, increaseAtBeat, updateCumulativeVals);
            OnXValChange(increaseAtBeat, increaseBy);
        }
        public void SetOffset(float key, int val, bool updateCumulativeVals)
        {
            // Reports the beat's actual movement, measured before and after, because Set replaces
            // a value rather than adding to it.
            var prev = GetOnBeat(key);
            offset.Set(key, val, updateCumulativeVals);
            int beatDiff = GetOnBeat(key) - prev;
            OnXValChange(key, beatDiff);
        }
        public void SetRelativeLeftOfBeat(float beat, int val)
        {
            // Creates the entry with the other side at 0 when the beat has none.
            if (relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges[beat].From = val;
            else
                relativeBeatRanges.Add(beat, new Pair_Range_int(val, 0));
        }
        public void SetRelativeRightOfBeat(float beat, int val)
        {
            if (relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges[beat].To = val;
            else
                relativeBeatRanges.Add(beat, new Pair_Range_int(0, val));
        }
        public void MoveDynamicGuidePadding(TimeSignature oldTS, TimeSignature newTS)
        {
            // Zeroes the padding at the old bar end, which also resets the stored value to 0, so
            // the second call adds the full saved amount at the new end.
            var dynPad = _dynamicGuidePadding;
            SetDynamicGuidePadding(0, oldTS.EndOfBar - 0.003f);
            SetDynamicGuidePadding(dynPad, newTS.EndOfBar - 0.003f);
        }
        public void AddDynamicGuidePadding(int addHowMuch)
        {
            SetDynamicGuidePadding(_dynamicGuidePadding + addHowMuch);
        }
        private void SetDynamicGuidePadding(int value)
        {
            SetDynamicGuidePadding(value, _tSOfParentBar.EndOfBar - 0.003f);
        }
        private void SetDynamicGuidePadding(int value, float beat)
        {
            // Negative values clamp to 0; only the difference is applied, e.g. going from 10 to 25
            // adds 15.
            if (value < 0)
                value = 0;
            int valueToAdd = value - _dynamicGuidePadding;

            AddOffset_CheckPrevBeat(beat, valueToAdd);

            _dynamicGuidePadding = value;
        }
        public void ResetDynamicGuidePadding()
        {
            // Reads the default from Session.SessionCurrent rather than from this bar's section.
            SetDynamicGuidePadding(Session.SessionCurrent.P.barPaddingR_Dyn);
        }


        public event AOIRecalc_EventHandler KeyXValChanged;

        public event EventHandler<EventArgs_ChangedGeneric<int>> RightChanged;

        /// <summary>
        /// does the syncronising first</summary>
        /// <param name="changeOccuredOnBeat"></param>
        /// <param name="movedRightBy"></param>
        protected virtual void OnXValChange(float changeOccuredOnBeat, int? movedRightBy)
        {
            // A null shift compares as not equal to 0, so a change of unknown size is always
            // reported, while a zero shift is skipped. When the sync helper handles the change, no
            // event is raised here. The right edge is republished in every case.
            if (movedRightBy != 0 && !OnXValChange_Sync(changeOccuredOnBeat))
                OnXValChange(
                new EventArgs_AOIsNeedRecalculating(movedRightBy, associatedWithBarsNumbered, int.MaxValue, changeOccuredOnBeat, true)
                    );


            RightLastSentOut = GetRight();
        }
        protected virtual void OnXValChange(EventArgs_AOIsNeedRecalculating e)
        {
            if (!SuppressRecalcEvents
                && KeyXValChanged != null
                )
                KeyXValChanged(e);
        }
        protected virtual bool OnXValChange_Sync(float changeOccuredOnBeat)
        {
            // True only when a helper exists and its Synchronise returns true.
            return syncHelper != null && syncHelper.Synchronise(this);
        }
        public void SetupSyncWith(IEnumerable<XPosCalculator2> x, int minDistBetweenQuarters)
        {
            foreach (var y in x)
                SetupSyncWith(y, minDistBetweenQuarters, section);
        }
        public void SetupSyncWith(XPosCalculator2 x, int minDistBetweenQuarters, Section sect)
        {
            // If neither calculator has a helper, both join the section's helper for x's bar; if
            // only this one has a helper, x joins it; if x has one, this joins x's helper.
            if (x.syncHelper == null)
            {
                if (syncHelper == null)
                {
                    var xpc = sect.GetSync(x.associatedWithBarsNumbered);
                    xpc.AddCalc(this);
                    xpc.AddCalc(x);
                    return;
                }
                syncHelper.AddCalc(x);
            }
            else
                x.syncHelper.AddCalc(this);
        }


        public void UnsubscribeAllXPosCalculatorSyncs()
        {
            if (syncHelper != null)
                syncHelper.RemoveCalc(this);
            // Drops every subscriber to both events, not only the sync helper's.
            RightChanged = null;
            KeyXValChanged = null;
        }
        protected virtual void SyncsBarlineValChanged(EventArgs_KeyAndValue<float, int> e)
        {
            bool temp = SuppressSyncronisationEvent; // we could be in Massaction, so we dont want to needlessly set this variable, which will cause a change event
            // Sync is suppressed so a value received from the helper is not echoed back; the
            // previous flag is restored rather than cleared.
            SuppressSyncronisationEvent = true;
            PosOfRightBarline = e.ValueNew;
            SuppressSyncronisationEvent = temp;
        }
        protected virtual void SyncsSuppressValChanged(EventArgs_KeyAndValue<string, bool> e)
        {
            bool temp = SuppressSyncronisationEvent; // we could be in Massaction, so we dont want to needlessly set this variable, which will cause a change event
            SuppressSyncronisationEvent = true;
            SuppressRecalcEvents = e.ValueNew;
            SuppressSyncronisationEvent = temp;
        }
        public void NotifyAOIChanged(object n, EventArgs_Generic<Tuple<float, RectangleInt>> eventArgs_Generic)
        {
            // Forwards only when the sender is registered on the beat carried in the event.
            if (reps.ContainsKey(eventArgs_Generic.ProvidedData.Item1)
                && reps[eventArgs_Generic.ProvidedData.Item1].Contains<object>(n))
                OnObjAOIChanged(n, eventArgs_Generic);
        }
        List<object> suppressAOIChangedForItem = new List<object>();
        /// <summary>
        /// Re-places an object whose area changed by removing and re-adding it with events
        /// suppressed, then reports the beat's own shift and the next key's extra shift. The sender
        /// stays in suppressAOIChangedForItem during the work, so nested notifications for it are
        /// ignored.
        /// </summary>
        public void OnObjAOIChanged(object sender, EventArgs_Generic<Tuple<float, RectangleInt>> newAOI)
        {
            if (!suppressAOIChangedForItem.Contains(sender))
            {
                int rightBefore = GetRight();
                GetRelativeLeftOfBeat(newAOI.ProvidedData.Item1);
                float beatAfter = offset.GetKeyAfter(newAOI.ProvidedData.Item1, true);

                var startWidth = (float.IsNaN(beatAfter) ? 0 : GetOnBeat(beatAfter));

                var widthBefore = GetRelativeRightOfBeat(newAOI.ProvidedData.Item1);

                var widthNow = GetOnBeat(newAOI.ProvidedData.Item1);


                bool temp = SuppressRecalcEvents;
                SuppressRecalcEvents = true;
                bool temp2 = SuppressSyncronisationEvent;
                SuppressSyncronisationEvent = true;
                suppressAOIChangedForItem.Add(sender);


                RemoveObject(newAOI.ProvidedData.Item1, sender as VR_MusObj);

                AddObject(sender as VR_MusObj, newAOI.ProvidedData.Item1, false);


                // Recalc events are restored before reporting so the two OnXValChange calls can
                // reach listeners, while sync stays suppressed until after them.
                SuppressRecalcEvents = temp;

                var widthRelLeftAfter = GetRelativeLeftOfBeat(newAOI.ProvidedData.Item1);

                var widthRelRightAfter = GetRelativeRightOfBeat(newAOI.ProvidedData.Item1);

                var wideness = GetOnBeat(newAOI.ProvidedData.Item1) - widthNow;

                OnXValChange(newAOI.ProvidedData.Item1, wideness);

                if (!float.IsNaN(beatAfter))
                {
                    var widthLastNow = (float.IsNaN(beatAfter) ? 0 : GetOnBeat(beatAfter))
                        - (startWidth);
                    // Reports only the next key's extra movement, e.g. beat moved 5 and next key
                    // moved 12 gives 7.
                    OnXValChange(beatAfter, widthLastNow - wideness);

                }

                SuppressSyncronisationEvent = temp2;

                // Synchronises once at the end, and only when the right edge moved.
                if (GetRight() != rightBefore)
                    Syncronise();

                suppressAOIChangedForItem.Remove(sender);
            }
        }



        private void MusicRepresentation_BeatChanged(object sender, EventArgs_ChangedGeneric<float> e)
        {
            // Moves the object to its new beat and skips the duplicate and legality checks.
            var obj = (sender as IMusObjPlaceHolder).VR;
            RemoveObject(e.oldValue, obj);
            AddObject(obj, e.newValue, false);
        }

        public void OfferDispose()
        {
            // Disposes only when no objects remain on any beat.
            if (!reps.Any())
                Dispose();
        }
        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                UnsubscribeAllXPosCalculatorSyncs();
            }
        }
        public void Syncronise()
        {
            if (syncHelper != null && !SuppressSyncronisationEvent)
            {
                syncHelper.Synchronise(this);
            }
        }

        public void AddObject(VR_MusObj m, float beat)
        {
            AddObject(m, beat, true);
        }
        /// <summary>
        /// Widens the beat to fit the object's horizontal area. If the object reaches further left
        /// than the beat's left extent, the beat shifts right by the difference, e.g. extent 0 and
        /// object left -12 give a shift of 12. Growth on the right shifts the next key by the extra
        /// width.
        /// </summary>
        private void AddObject(VR_MusObj m, float beat, bool checkifAlreadyAddedAndIfLegal)
        {
            if (checkifAlreadyAddedAndIfLegal)
                if ((reps.ContainsKey(beat) && reps[beat].Contains(m))
                    || !Legal2Add(m)
                    )
                    return;
            bool temp = SuppressSyncronisationEvent;
            // Holds off sync so the several offset changes below are not synchronised one by one;
            // one Syncronise runs at the end if the barline moved.
            SuppressSyncronisationEvent = true;

            int oldBarlineVal = PosOfRightBarline;

            var mAreaOfInf = m.AreaOfInfluence_Group_X;

            int includedRelativeRight, offsetToAdd, widthToAdd;
            GetOnBeat(beat, out includedRelativeRight);
            offsetToAdd = 0;
            widthToAdd = 0;

            var mLeft = mAreaOfInf.Left;
            var beatsLeft = GetRelativeLeftOfBeat(beat);
            if (mLeft < beatsLeft)
            {
                offsetToAdd = beatsLeft - mLeft;
                SetRelativeLeftOfBeat(beat, mLeft);
            }

            var mRight = mAreaOfInf.Right;
            var beatsRight = GetRelativeRightOfBeat(beat);
            if (mRight > beatsRight)
            {
                if (mRight < 0)
                    mRight = 0;
                widthToAdd = mRight - beatsRight;
                SetRelativeRightOfBeat(beat, mRight);
            }

            // If the beat had no key, its position included the previous beat's right extent;
            // moving that amount into the beat's own offset keeps it in place, and subtracting it
            // from the width leaves the next key's total shift unchanged.
            offsetToAdd += includedRelativeRight;
            widthToAdd -= includedRelativeRight;

            AddOffset(offsetToAdd, beat, false, true);

            // The next key moves by both the left shift and the right growth, e.g. 12 + 8 = 20.
            AddOffsetAfter(offsetToAdd + widthToAdd, beat, true);


            AddRep(beat, m);
            SuppressSyncronisationEvent = temp;



            if (!SuppressSyncronisationEvent && oldBarlineVal != PosOfRightBarline)
                Syncronise();
        }

        private bool Legal2Add(VR_MusObj m)
        {
            // Rejects objects while adding is suppressed, objects whose representation has a
            // parent, and objects that report themselves as not legal to add.
            return
                !Sups.suppressAddObject.Suppress
                && m.MusicRepresentation.GetParent() == null
                && m.IsLegalToAddToPosXCalc
                ;
        }
        private void AddRep(float beat, VR_MusObj m)
        {
            // A new non-zero beat gets the session's padding between beats once; the beat also
            // gets a zero extent entry if it lacks one, and from here on the object's beat changes
            // are followed.
            if (!reps.ContainsKey(beat))
            {
                reps.Add(beat, new List<VR_MusObj>());

                if (!beat.BeatEquals(0))
                    AddOffset(section.ParentDoc.SessionCurrent.P.paddingBetweenBeats, beat, true);
            }
            reps[beat].Add(m);
            if (!relativeBeatRanges.ContainsKey(beat))
                relativeBeatRanges.Add(beat, new Pair_Range_int(0, 0));
            m.MusicRepresentation.BeatChanged += MusicRepresentation_BeatChanged;
        }
        private void RemoveRep_Cleanup(float beat)
        {
            // Undoes AddRep's padding when the last object leaves a beat, and drops the beat's
            // extent entry.
            if (!reps[beat].Any())
            {
                reps.Remove(beat);
                relativeBeatRanges.Remove(beat);
                if (!beat.BeatEquals(0))
                    AddOffset(-section.ParentDoc.SessionCurrent.P.paddingBetweenBeats, beat, true);
            }
        }
        public bool RemoveObject(VR_MusObj m, float beat)
        {
            if (reps.Keys.Contains(beat) && reps[beat].Contains(m))
            {
                RemoveObject(beat, m);
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Shrinks the beat's extents to the largest areas among the remaining objects and pulls
        /// the beat and the next key back by the freed amounts, mirroring AddObject.
        /// </summary>
        private void RemoveObject(float beat, VR_MusObj m)
        {
            suppressAOIChangedForItem.Add(m);
            m.MusicRepresentation.BeatChanged -= MusicRepresentation_BeatChanged;

            if (IsDisposed)
                return;

            int removePosition;
            GetOnBeat(beat, out removePosition);


            bool temp = SuppressSyncronisationEvent; // OnXValChange called on list of beats, not just current, so we're kinda inbetween everything if we dont do this
            SuppressSyncronisationEvent = true;
            int oldBarlineVal = PosOfRightBarline;

            // From is at or below zero, so it is negated to get a positive left width.
            int leftRelativeWidthTaken = -relativeBeatRanges[beat].From;
            int rightRelativeWidthTaken = relativeBeatRanges[beat].To;

            reps[beat].Remove(m);

            int newLeftNeeded, newRightNeeded;

            if (reps[beat].Any())
            {
                var allAoirs = reps[beat].Select(a => a.AreaOfInfluence_Group_X).ToArray();
                newLeftNeeded = allAoirs.Max(a => -a.Left);
                newRightNeeded = allAoirs.Max(a => a.Right);
                if (newRightNeeded < 0)
                    newRightNeeded = 0;// otherwise, we would be taking away from the relative left
                if (newLeftNeeded < 0)
                    newLeftNeeded = 0;// otherwise, we would be taking away from the relative left
            }
            else
            {
                newLeftNeeded = 0;
                newRightNeeded = 0;
            }

            // Both differences are zero or negative when extents shrink, e.g. a stored left width
            // of 12 with 4 still needed gives -8.
            int offsetToTakeAway = newLeftNeeded - leftRelativeWidthTaken;
            int widthToTakeAway = newRightNeeded - rightRelativeWidthTaken;

            relativeBeatRanges[beat].From = -newLeftNeeded;
            relativeBeatRanges[beat].To = newRightNeeded;





            // Cleanup runs before the offset changes, so an emptied beat also loses its padding
            // between beats.
            RemoveRep_Cleanup(beat);

            AddOffset(offsetToTakeAway, beat, false, true);
            AddOffsetAfter(offsetToTakeAway + widthToTakeAway, beat, true);


            // An emptied beat's key is dropped without shifting other beats.
            if (beat.BeatLargerThan(0) && !reps.ContainsKey(beat))
                offset.RemoveKeyWithoutOffsetting(beat);

            suppressAOIChangedForItem.Remove(m);

            SuppressSyncronisationEvent = temp;



            if (!SuppressSyncronisationEvent && oldBarlineVal != PosOfRightBarline)
                Syncronise();

        }

        public int[] GetAllPositions()
        {
            int[] x; float[] y;
            GetAllPositions(out x, out y);
            return x;
        }
        /// <summary>
        /// One entry per offset key, plus a final entry for the right edge paired with the last
        /// timing break.
        /// </summary>
        public void GetAllPositions(out int[] positions, out float[] beatKeys)
        {
            var dictKeys = offset.GetAllKeys();
            beatKeys = new float[dictKeys.Length + 1];
            positions = new int[dictKeys.Length + 1];

            for (int i = 0; i < dictKeys.Length; i++)
            {
                positions[i] = GetOnBeat((dictKeys[i]));
                beatKeys[i] = dictKeys[i];
            }

            positions[positions.Length - 1] = GetRight();
            beatKeys[beatKeys.Length - 1] = TSOfParentBar.TimingBreaks.Last();
        }

        public void StartMassAction()
        {
            // Saves both flags and suppresses both; calls must pair up, because a second Start
            // before End overwrites the saved flags with already-suppressed values.
            massaction_recalc = SuppressRecalcEvents;
            massaction_sync = SuppressSyncronisationEvent;
            SuppressRecalcEvents = true;
            SuppressSyncronisationEvent = true;
        }
        public void EndMassAction()
        {
            // Restores the saved flags, then reports one change from beat 1 with a null shift so
            // listeners recompute the whole bar once.
            SuppressSyncronisationEvent = massaction_sync;
            SuppressRecalcEvents = massaction_recalc;
            OnXValChange(1, null);
        }
    }
}
