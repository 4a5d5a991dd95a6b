using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DRWPF.SydeRio
{
    // no less than a struct, to stop deep copying stopping us  
    // nb: structs are passed by vakue, not reference. Profoud to realise this!!
    [ProtoBuf.ProtoContract]
    public struct TupletType
    {
        #region Fields

        #region Values to serialize

        // Member values of group - these are the ones serialized, nevessary to regenerate structure

        [ProtoBuf.ProtoMember(1)]
        public float timingStartOn; // Should not change externally. For instance, if timing changes due to time signature change 
                                    // it will be recalculated elsewhere, and will not remain unchanged

        [ProtoBuf.ProtoMember(2)]
        public ForceSplitOption forceSplit; // splits the group up into separate beams, rather than single beam - always advisable it would seem

        #endregion

        #region Derived fields

        byte _groupsOf;     // attributes can't be auto viariables, so backing varaibles required 
        /// <summary>
        /// What type of note defines the rhythm
        /// For instance, with a regular triplet group is Quarters, with 8:6 group is eighths
        /// </summary>
        public byte GroupsOf { get { return _groupsOf; } }

        byte _groupedIn;
        /// <summary>
        /// Number of notes (durations) in group (e.g. 3 in a t riplet)
        /// </summary>
        public byte GroupedIn { get { return _groupedIn; } }

        /// <summary>
        /// Number of notes (durations) which equal the length of the tuplet when not tuplet, e.g.  
        ///  +4 for 3:2
        ///  +2 for 6:4
        ///  +4/3 for 9:8
        /// Basically,  needs to be divided or multiplied by type when converting durations between tuplet and real
        /// </summary>
        public float GroupsOf_AsDurationTup { get { return 4f / _groupsOf; } }

        private float _totalLengthReal; // in quarter notes, note this is real dur length, not _Real
        /// <summary>
        /// Score timing length of the tuplet in beats e.g. 2.0 for a triplet, or 3.0 for a 6/8 tuplets
        /// Note doesnt tuplet length, but how long it will take in non-tuplet length, so invariant on changes in groupedIn. e.g.
        /// 3:2 = 2 (beats) = 3 (note separations)
        /// 5:4 = 2 (beats) = 3 (note separations)
        /// 6:4 = 3 (beats) = 5 (note separations)
        /// 7:3 = 3 (beats) = 4 (note separations)
        /// </summary>
        // Not serialized - saved as total tuplet length
        public float TotalLengthReal { get { return _totalLengthReal; } }

        private bool _isATuplet; // tuplet or normal group of non-tuplets
                                 /// <summary>
                                 /// Returns true or tuplet, false if simple nesting of a time signature.If this holds, we usually want the whole group tuplet, otherwhise not,  
                                 /// unless the user has maually overwritten the group via ForceGroup 
                                 /// 
                                 /// For instance, does a simialr function to the EIGHTH_8 stuff we had before in VB.Net, specating whejae to display or simply to initialize our 
                                 /// state (see SetForceTupUD() and SetGroupType(Tools.GroupTypes GroupType), but also how to draw the Group at all (e.g..AsBottom2Cons_Val()))
                                 /// </summary>
                                 // Not serialized - determine when creating tuplet
        public bool IsATuplet { get { return _isATuplet; } }

        private BeamingRule _beaming;
        /// <summary>
        /// Gets the beam over non-music for this tuplet, or whether this is overridden to be split up by rests
        /// </summary>
        public BeamingRule BeamingRequested { get { return _beaming; } }

        /// <summary>
        /// If ForceSplit is ON, then changes BeamingRule.BeamOverRests, otherwise, returns BeamOverRests
        /// </summary>
        public BeamingRule BeamingRule
        {
            get
            {
                // MustForceSplit always wins over the stored beaming rule. BeamingRequested still
                // returns what was asked for.
                return BeamingRuleOverridden() ? BeamingRule.SplitByMusObjects : _beaming;
            }
        }


        /// <summary>
        /// returns start+length from start
        /// </summary>
        public float End { get { return timingStartOn + _totalLengthReal; } }
        #endregion

        // Ser_  values (for Protobuf) are versions of the above fields (e.g. .Round value instead of raw) that are etermined whn TupletType is created, so wqill never change, unless say we change roounding etc.
        #region Serialization (_Ser) properties

        /// <summary>
        /// The Group you want to use - e.g. quarter triplet, eighth triplet, eighth 6:4
        /// This determines the type of duration that the beats are measured in (e.g. quarters or eigth?
        /// </summary>
        /// <value></value>
        [ProtoBuf.ProtoMember(3)]
        public byte Ser_GroupsOf { get { return _groupsOf; } set { _groupsOf = value; } }

        /// <summary>
        /// Number of notes in group you need to fit before a new beat cycle can be sensibly started
        /// For instance, liek for 6/8, no note can start on beat 2 - the group above 3 must finish
        /// same as groupedIn with non-tuplets pf eights
        /// </summary>
        /// <value></value>
        [ProtoBuf.ProtoMember(4)]
        public byte Ser_GroupedIn { get { return _groupedIn; } set { _groupedIn = value; } }


        /// <summary>
        ///  new field - saves length from member rather than derived from grouping - more robust
        /// </summary>
        /// <value></value>
        [ProtoBuf.ProtoMember(5)]
        public float Ser_TotalTupLength { get { return _totalLengthReal; } set { _totalLengthReal = value; } }


        /// <summary>
        ///  new field - saves length from member rather than derived from grouping - more robust

        /// </summary>
        /// <value></value>
        [ProtoBuf.ProtoMember(6)]
        public bool Ser_IsATuplet { get { return _isATuplet; } set { _isATuplet = value; } }


        /// <summary>
        /// new field - 
        /// </summary>
        /// <value></value>
        [ProtoBuf.ProtoMember(7)]
        public byte Ser_BeamingRule { get { return (byte)_beaming; } set { _beaming = (BeamingRule)value; } }
        #endregion

        #endregion

        #region Constructors

        public enum Type : byte
        {
            // Compatibility to toolstate legacy data (v1.0 & v2.0)
            None,

            Whole1_nonTup, // not supported in DR v2.0
            Half1_nonTup,
            Quarter1_nonTup,
            Eighth1_nonTup,
            Sixteenth1_nonTup,

            Half3_nonTup,
            Quarter3_nonTup,
            Eighth3_nonTup,
            Sixteenth3_nonTup,

            Half2,
            Quarter2,
            Eighth2,
            Sixteenth2,

            Whole3,
            Half3,
            Quarter3,
            Eighth3,
            Sixteenth3,

            Half4,
            Quarter4,
            Eighth4,
            Sixteenth4,

            Whole5,
            Half5,
            Quarter5,
            Eighth5,
            Sixteenth5,

            Whole6,
            Half6,
            Quarter6,
            Eighth6,
            Sixteenth6,

            Whole7,
            Half7,
            Quarter7,
            Eighth7,
            Sixteenth7,

            Whole9,
            Half9,
            Quarter9,
            Eighth9,
            nonTuplet,
            // Other spellings of members above; each takes that member's value.
            Quaver2 = Eighth2,
            Hemi5 = Half5,
            Quaver2_nonTup = Quarter1_nonTup,
            NONE = None
        }

        /// <summary>
        /// Builds the group from a named Type. Type.None is rejected because it has no fixed
        /// parameters.
        /// </summary>
        public TupletType(TupletType.Type groupingType, float startBeat, ForceSplitOption forceTupSplit = ForceSplitOption.None, BeamingRule beamingRule = 0)
        {
            if (groupingType == Type.None)
            {
                throw new Exception("Use TimeSignature.ToTupletType() instead");
            }

            // All derived fields must be set before Legal2ForceSplit below, since it reads
            // GroupedIn and _isATuplet.
            Type2GroupParams(groupingType, out this._groupsOf, out this._groupedIn, out this._totalLengthReal, out this._isATuplet);

            this.timingStartOn = startBeat;
            // This assignment is needed because a struct constructor must assign every field
            // before calling an instance method.
            this.forceSplit = ForceSplitOption.ForceSplitOK;
            this._beaming = beamingRule;

            // Cannot be overridden to normal tuplet by user when TScontext is unknown, but we can set it to make it forecd split automatically
            this.forceSplit = this.Legal2ForceSplit(false, forceTupSplit);
        }

        /// <summary>
        /// n.b tuplets will break convention here form our constantyl used durations
        /// e.g. 1 triplet, in 2, quarter notes, will have groupsOf = 4 (like triplet) and groupedIn = 2 (using grouping for a triplet I'm sorry)
        /// also totalTupletLengthInQuarters_Real is real length, not in terms of grouping of notes
        /// </summary>
        /// <param name="groupzOf"></param>
        /// <param name="groupdIn"></param>
        /// <param name="totalLengthInQuarters_Real"></param>
        /// <param name="startBeat"></param>
        /// <param name="forceTupSplit"></param>
        public TupletType(byte groupzOf, byte groupdIn, float totalLengthInQuarters_Real, float startBeat, ForceSplitOption forceTupSplit, BeamingRule beamingRule = 0)
        {
            this._groupsOf = groupzOf;
            this._groupedIn = groupdIn;
            // A group is a tuplet exactly when its notes do not add up to the stated length. For
            // example 3 eighths (3*0.5 = 1.5) against length 1 gives a tuplet, while against 1.5
            // it gives a regular group.
            this._isATuplet = !GenMethods.BeatEquals(GenMethods.DurationType2DurationTup(this._groupsOf) * this._groupedIn, totalLengthInQuarters_Real);
            this._totalLengthReal = totalLengthInQuarters_Real;
            this.timingStartOn = startBeat;
            this._beaming = beamingRule;

            // NB LEAVE UNDER beamingRule CHECK
            this.forceSplit = forceTupSplit;
        }

        // A special ts was sent through to TUplet type defaine if ts were overridden for a TS - we need to use that as well
        public TupletType(byte groupzOf, byte groupdIn, float totalTupletLengthInQuarters, float startBeat, ForceSplitOption forceTupSplit, TimeSignature tsOfBarToDetermineWhetherForceSplitIsLegal, VoiceSettings parVoiceSettings, BeamingRule beamingRule = 0)
        {
            // Methods used before constructor is complete, so value is set here too
            this._groupsOf = groupzOf;
            this._groupedIn = groupdIn;
            this._totalLengthReal = totalTupletLengthInQuarters;
            // The VoiceSettings argument is not read here. forceSplit is checked against the
            // bar's time signature below.
            this._isATuplet = !GenMethods.BeatEquals(GenMethods.DurationType2DurationTup(this._groupsOf) * this._groupedIn, totalTupletLengthInQuarters);

            this.timingStartOn = startBeat;
            this._beaming = beamingRule;

            this.forceSplit = ForceSplitOption.ForceSplitOK;
            this.forceSplit = this.Legal2ForceSplit(tsOfBarToDetermineWhetherForceSplitIsLegal, forceTupSplit);
        }

        public TupletType(byte groupzOf, byte groupdIn, float totalTupletLengthInQuarters, float startBeat, ForceSplitOption forceTupSplit, bool isTSDefaultForBarWithBottomNumber8OR16, BeamingRule beamingRule = 0)
        {
            this._groupsOf = groupzOf;
            this._groupedIn = groupdIn;
            this._totalLengthReal = totalTupletLengthInQuarters;
            // The bool argument is not read here. forceSplit is stored as passed.
            this._isATuplet = !GenMethods.BeatEquals(GenMethods.DurationType2DurationTup(this._groupsOf) * this._groupedIn, totalTupletLengthInQuarters);
            this._beaming = beamingRule;

            this.timingStartOn = startBeat;
            this.forceSplit = forceTupSplit;
        }
        #endregion

        #region Methods

        public bool Legal2ForceSplit_Force(TimeSignature parBarTS)
        {
            return Legal2ForceSplit(parBarTS, ForceSplitOption.MustForceSplit) == ForceSplitOption.MustForceSplit;
        }

        /// <summary>
        /// returns legal value of forceTupSplit (must be same bool) wrt passed TS
        /// qtuplets and etuplets are not affeced by TS, always appear the sme, but simple tuplets in normla time, e.g. triplets in base 4, would default to not spliting in 4/4, because they're already in groups of 3
        /// gets timesig of that bar and sees if this.timing ends on the start of a bar or the start of beat 3?, also would not be legal if sxi or twelth tuplet in 6/8
        /// </summary>
        public ForceSplitOption Legal2ForceSplit(TimeSignature parBarTS, ForceSplitOption fsType)
        {
            // Passing false, false asks the time signature for its default non-tuplet grouping at
            // this start beat, and compares only grouping and start. Split and beaming are left
            // out of the comparison.
            bool isTSDefaultForBarWithBottomNumber8OR16 = parBarTS.ToTupletType(timingStartOn, false, false).Equals(this, false, true, false);
            return Legal2ForceSplit(isTSDefaultForBarWithBottomNumber8OR16, fsType);
        }

        public ForceSplitOption Legal2ForceSplit(bool isTSDefaultForBarWithBottomNumber8OR16, ForceSplitOption fsType)
        {
            switch (fsType)
            {
                // In a real tuplet, found on TS, so format in groups of either 2,3 or 4, then split force is allwoed, so return
                case ForceSplitOption.MustForceSplit:
                    {
                        // A default TimeSignature is passed because named Types never read the
                        // time signature in MatchesTupletType.
                        var TSOdding = default(TimeSignature);
                        // Forced splitting is allowed only for groups of more than one note that
                        // are tuplets, the bar's default grouping, or 3-note eighth or sixteenth
                        // groups.
                        if (GroupedIn > 1 && ((_isATuplet | isTSDefaultForBarWithBottomNumber8OR16) || MatchesTupletType(Type.Eighth3_nonTup, TSOdding) || MatchesTupletType(Type.Sixteenth3_nonTup, TSOdding)))
                            return ForceSplitOption.MustForceSplit;
                        break;
                    }
            }

            // Normal with a group in 3 in the time signautre:
            // if this group is a standard 6:4, 9:8 style grouping, then don't force to stop double
            // ending up with groups of 3 in 4/4.
            if (GroupedIn == 3 && !_isATuplet) return ForceSplitOption.ForceSplitNO;
            // Also reached when MustForceSplit was requested but is not allowed, so the request is
            // downgraded.
            return ForceSplitOption.ForceSplitOK;
        }

        /// <summary>
        /// Determines whether the field _forceSplit holds
        /// </summary>
        internal bool BeamingRuleOverridden()
        {
            return forceSplit == ForceSplitOption.MustForceSplit;
        }

        public bool TraversesOverBeat(float beat, bool firstBeatInclusive)
        {
            float endBeat = timingStartOn + _totalLengthReal;
            // With firstBeatInclusive the start beat counts as traversed. In both cases the end
            // beat is excluded.
            if (firstBeatInclusive && GenMethods.Beat1LargerThanOrEqual(beat, timingStartOn) && GenMethods.Beat1SmallerThan(beat, endBeat))
            {
                return true;
            }
            if (!firstBeatInclusive && GenMethods.Beat1LargerThan(beat, timingStartOn) && GenMethods.Beat1SmallerThan(beat, endBeat))
            {
                return true;
            }
            else return false;
        }

        public bool OverlapsTuplet(TupletType tt)
        {
            return GenMethods.BeatRangesOverlap_ExclusiveTo(this.timingStartOn, this.timingStartOn + this.TotalLengthReal, tt.timingStartOn, tt.timingStartOn + tt.TotalLengthReal);
        }

        /// <summary>
        /// firstBeat1 whether, or whether first break is timingStartOn
        /// </summary>        
        public float[] GetTimingBreaks_Tup(bool firstBeat1)
        {
            var grp = this.ToTupletType();

            // Three-note half and quarter non-tuplets have no inner breaks, so only the start and
            // end are returned.
            if (grp == Type.Half3_nonTup || grp == Type.Quarter3_nonTup)
            {
                // With firstBeat1 set, breaks are taken relative to beat 1 instead of
                // timingStartOn.
                return new float[] { firstBeat1 ? 1 : timingStartOn, timingStartOn + _totalLengthReal };
            }

            float[] ret = new float[_groupedIn + 1];
            if (firstBeat1) ret[0] = 1; else ret[0] = timingStartOn;

            // Steps by the tuplet-time note length 4/groupsOf, not the real length. Quarter
            // triplet breaks from beat 1 are 2, 3, 4.
            var duration = GroupsOf_AsDurationTup;
            var cuml = ret[0];
            for (int i = 1; i < ret.Length; i++)
            {
                cuml += duration;
                // Rounding to 3 places here, against 4 places in GetTimingBreaks_Real, keeps
                // repeated float addition from drifting off exact beats.
                ret[i] = (float)Math.Round(cuml, 3);
            }

            return ret;
        }

        public IOrderedEnumerable<Tuple<float, bool>> GetTimingBreaks_Real_MustSplitOn_ExludeLast()
        {
            GetTimingBreaks_Real_MustSplitOn_ExludeLast(out var b1a, out var c1a);
            return c1a.Select(a => new Tuple<float, bool>(a, true)).Concat(b1a.Select(a => new Tuple<float, bool>(a, false))).OrderBy(a => a.Item1);
        }

        public IOrderedEnumerable<Tuple<float, bool>> GetTimingBreaks_Real_MustSplitOn()
        {
            GetTimingBreaks_Real_MustSplitOn(out var b1, out var c1);
            return c1.Select(a => new Tuple<float, bool>(a, true)).Concat(b1.Select(a => new Tuple<float, bool>(a, false))).OrderBy(a => a.Item1);
        }

        /// <summary>
        /// Last item is end of tuplet, which technically doesn't have a notehead, so shouldn't be caught by mustHaveNoteOrRestOn, but allows easy calculations given no rest can start at the end of a tuplet in any case
        /// </summary>
        /// <param name="mustHaveSomethingOnOrNoteRangingOver"></param>
        /// <param name="mustHaveNoteOrRestOn"></param>
        public void GetTimingBreaks_Real_MustSplitOn_ExludeLast(out float[] mustHaveSomethingOnOrNoteRangingOver, out IEnumerable<float> mustHaveNoteOrRestOn)
        {
            this.GetTimingBreaks_Real_MustSplitOn(out mustHaveSomethingOnOrNoteRangingOver, out var a);

            // Drops only the final entry, which is the tuplet end, since no note or rest can start
            // there.
            mustHaveNoteOrRestOn = a.Take(a.Length - 1);
        }

        /// <summary>
        /// Last item is end of tuplet, which technically doesn't have a notehead, so shouldn't be caught by mustHaveNoteOrRestOn, but allows easy calculations given no mustHaveSomethingOnOrNoteRangingOver can start at the end of a tuplet in any case
        /// </summary>
        public void GetTimingBreaks_Real_MustSplitOn(out float[] mustHaveSomethingOnOrNoteRangingOver, out float[] mustHaveNoteOrRestOn)
        {
            switch (forceSplit)
            {
                case ForceSplitOption.MustForceSplit:
                    {
                        // Forced split means every inner break needs its own note or rest, so no
                        // break is left for notes to span.
                        mustHaveSomethingOnOrNoteRangingOver = new float[0];
                        mustHaveNoteOrRestOn = GetTimingBreaks_Real();
                        break;
                    }
                case ForceSplitOption.ForceSplitNO:
                    {
                        mustHaveNoteOrRestOn = new float[] { timingStartOn, timingStartOn + _totalLengthReal};
                        // Called without the override, so three-note half and quarter groups still
                        // give their inner breaks.
                        var a = GetTimingBreaks_Real(false);
                        // Keeps only the second-to-last break. For breaks 1, 1.5, 2, 2.5 that is
                        // 2. This value must be covered by a note or rest, either starting on it
                        // or ranging over it.
                        mustHaveSomethingOnOrNoteRangingOver = a.Skip(a.Length - 2).Take(1).ToArray(); // between first and end will not have a note wholly in it (ending on or less than first has;
                        break;
                    }
                case ForceSplitOption.ForceSplitOK:
                default:
                    {
                        mustHaveSomethingOnOrNoteRangingOver = new float[0];
                        mustHaveNoteOrRestOn = new float[] { timingStartOn, timingStartOn + _totalLengthReal };
                        break;
                    }
            }
        }

        public float[] GetTimingBreaks_Real()
        {
            return this.GetTimingBreaks_Real(true);
        }

        /// <summary>
        /// break includes first beat if required
        /// Breaks into note groupings, rather than returning a single break point of tuplet length. i.e. not timingStartsOn, timingStartOn + _totalTupletLength
        /// </summary>
        /// <param name="allowOverride"></param>
        /// <returns></returns>
        public float[] GetTimingBreaks_Real(bool allowOverride)
        {
            var grp = this.ToTupletType();

            if (allowOverride)
            {
                if (grp == Type.Half3_nonTup || grp == Type.Quarter3_nonTup)
                {
                    return new float[] { timingStartOn, timingStartOn + _totalLengthReal };
                }
            }

            float[] ret = new float[_groupedIn + 1];
            ret[0] = timingStartOn;

            // Converts one grouping note to real time. Quarter triplet: 4/4 of a quarter, times
            // 2/3, gives a step of 2/3.
            var duration = TupletDuration2RealDuration((float)GroupsOf_AsDurationTup, this, false);

            var cuml = ret[0];
            for (int i = 1; i < ret.Length; i++)
            {
                cuml += duration;
                // For a quarter triplet from 1 this gives 1, 1.6667, 2.3333, 3. Rounding to 4
                // places keeps the end equal to timingStartOn + length.
                ret[i] = (float)Math.Round(cuml, 4);
            }

            return ret;
        }

        /// <summary>
        ///  Timings within a note of the passed length, including the start but not including the end, i.e. going up to but not including tuplet end
        ///  1, 1.25, 1.5, 1.75,.... 
        /// </summary>
        public float[] GetTimings_Real(DurationLengthType splitInto_tupDur, bool includeStartOfNextTuplet = false)
        {
            var dur = (double)GetRealDuration(splitInto_tupDur);
            // Rounds the number of steps and keeps at least one, so a note longer than the tuplet
            // still yields the start beat.
            var numSpacings = (int)Math.Max(Math.Round(_totalLengthReal / dur), 1);

            if (includeStartOfNextTuplet) numSpacings++;

            var ret = new float[numSpacings];

            ret[0] = timingStartOn;
            var cum = (double)ret[0];
            for (int i = 1; i < ret.Length; i++)
            {
                cum += dur;
                ret[i] = (float)cum;
            }

            // The extra slot is forced to End and is not computed, so accumulated error cannot
            // leave it slightly off.
            if (includeStartOfNextTuplet) ret[numSpacings - 1] = End;
            return ret;
        }

        /// <summary>
        /// Starting beat to ending beat duration, not physical duration
        /// If a regular note has length 2 triplet quarter will have doration 1.333
        /// </summary>
        /// <returns></returns>
        public float GetTotalLength_Tup()
        {
            return TupletType.RealDuration2TupletDuration(this.TotalLengthReal, this);
        }

        /// <summary>
        /// Returns pyshical (not considering context song BPM) ength if type is a minim = 2, etc
        /// </summary>
        /// <param name="splitInto_tupDur"></param>
        /// <returns></returns>
        public double GetRealDuration(DurationLengthType splitInto_tupDur)
        {
            return TupletDuration2RealDuration_Double(GenMethods.DurationType2DurationTup(splitInto_tupDur), this, true);
        }

        public float GetLastLegalBeatForNote_Real()
        {
            // The last legal start is one semiquaver of this tuplet's time before the end.
            return (float)(timingStartOn + TotalLengthReal - GetRealDuration(DurationLengthType._5film_idx_dur_Semiquaver));
        }

        public float NextTupTimingBreakOrTupEnd_Real(float beat, bool restTrueNoteheadFalse)
        {
            return this.NextTupTimingBreakOrTupEnd_Real(beat, (IEnumerable<float>)null, restTrueNoteheadFalse);
        }

        public float NextTupTimingBreakOrTupEnd_Real(float beat, float additionalTupletBreak, bool restTrueNoteheadFalse)
        {
            return this.NextTupTimingBreakOrTupEnd_Real(beat, new float[] { additionalTupletBreak }, restTrueNoteheadFalse);
        }

        /// <summary>
        /// I think this doesn;t do very well when query beat = end of tuplet 
        /// </summary>
        /// <param name="beat"></param>
        /// <param name="restTrueNoteheadFalse"></param>
        /// <returns></returns>
        public float NextTupTimingBreakOrTupEnd_Real(float beat, IEnumerable<float> additionalTupletBreak, bool restTrueNoteheadFalse)
        {
            this.GetTimingBreaks_Real_MustSplitOn(out var mustHaveSomethingOn, out var withoutNoteHeadOrRest);

            // The tuplet end is included, so a query past every inner break returns the end.
            var dummy = new List<float>(withoutNoteHeadOrRest);
            if (restTrueNoteheadFalse)
            {
                dummy.AddRange(mustHaveSomethingOn);
            }

            if (additionalTupletBreak != null)
            {
                dummy.AddRange(additionalTupletBreak);
            }

            // Strictly greater, so a beat that lies on a break moves on to the next one.
            return GenMethods.MinWithCriteria(dummy, a => GenMethods.Beat1LargerThan(a, beat));
        }

        public float PrevOrSameTupTimingBreak_MustSplitOn_Real(float beat, bool includeRestBreaks)
        {
            // Max throws on an empty sequence, so the beat must be at or after timingStartOn.
            return GetTimingBreaks_Real_MustSplitOn_ExludeLast().Where(a => (a.Item2 || includeRestBreaks) && GenMethods.BeatSmallerThanOrEqual(a.Item1,beat)).Select(a => a.Item1).Max(); // include since this allows us to determine a note set over a tuplet end
        }
        /// <param name="parVoiceSettings">This will probably be used in some guise</param>
        /// <returns>Returns a new tuplet type, adjusted as best possible to match the previous timing signature</returns>
        public TupletType Convert2NewTS(TimeSignature newTS, TimeSignature oldTS, float beatOfMusObj, VoiceSettings parVoiceSettings)
        {
            // Requires the tuplet, using its stored real length, to end by the new bar's last
            // timing break.
            if (this.timingStartOn + this._totalLengthReal <= newTS.TimingBreaks[newTS.TimingBreaks.Length - 1])
            {
                // if base time signature, convert to time signature that ocntains tuplet. otherwise just return unchanged
                if (this.IsStandardBeatInTS(oldTS))
                {
                    return newTS.ToTupletType(beatOfMusObj, parVoiceSettings, false);
                }
                else
                {
                    return this;
                }
            }

            // NB: these will automatically be incorporated into a tuplet when re-generated anyway, as the timing for the tuplet will be maintained
            throw new Exception(" Tuplet cannot be converted to the new time signature, because the Tuplet will extend over the end of the bar (e.g. tuplet from beat 5 in 5/4 --> can't be converted to a tuplet in 4/4");

        }

        public bool IsStandardBeatInTS(TimeSignature timeSig)
        {
            if (timeSig.ToTupletType(this.timingStartOn, false, false).Equals(this, false, true, false))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compares grouping and start timing, ignoring split and beaming
        /// </summary>
        /// <param name="T2"></param>
        /// <returns></returns>
        [Obsolete("Use method with explicit arguments")]
        public bool Equals(TupletType T2)
        {
            return Equals(T2, false, true, false);
        }

        /// <summary>
        /// Note: force split 
        /// </summary>
        /// <param name="T2"></param>
        /// <param name="includeSplit"></param>
        /// <param name="includeTimingStartsOn"></param>
        /// <param name="includeBeamOverRests"></param>
        /// <returns></returns>
        public bool Equals(TupletType T2, bool includeSplit, bool includeTimingStartsOn, bool includeBeamOverRests)
        {
            bool fs, ts, bes;

            if (includeSplit)
            {
                fs = T2.forceSplit == this.forceSplit;
            }
            else
            {
                fs = true;
            }
            if (includeTimingStartsOn)
            {
                ts = GenMethods.BeatEquals(this.timingStartOn, T2.timingStartOn);
            }
            else
            {
                ts = true;
            }
            if (includeBeamOverRests)
            {
                bes = T2.BeamingRequested == this.BeamingRequested;
            }
            else
            {
                bes = true;
            }

            // Grouping and length are always compared. The three flags only add split, start beat
            // and requested beaming to the comparison.
            return fs && ts && bes && _groupedIn == T2._groupedIn && _groupsOf == T2._groupsOf && GenMethods.BeatEquals(this.TotalLengthReal, T2.TotalLengthReal);
        }

        /// <summary>
        /// n.b if inclusion of next tup start, use to difference set to give timings in tup, really more of a tup break list
        /// </summary>
        /// <returns></returns>
        public float[] GetLegalTimings_Real(bool includeStartOfNextTuplet = false)
        {
            return GetTimings_Real(DurationLengthType._5film_idx_dur_Semiquaver,includeStartOfNextTuplet);
        }


        /// <returns>The matching Type, or Type.None when the grouping has no named type</returns>
        public Type ToTupletType()
        {
            string u = null;
            // This multiplies groupsOf back to the undivided note value before naming it. For
            // example groupsOf 8 with groupedIn 5 as a tuplet gives 8*0.5 = 4, so the name is
            // "Quarter5". A product that is not a whole power of two truncates in the byte cast
            // and can fall through to the default case.
            switch ((byte)(_groupsOf * GetTupletLengthMultiplier(this)))
            {
                // NB< string names manually typed (not using strings becauase of TextSavers use of these), so avoid mispelling
                case 1:
                    {
                        u = "Whole";
                        break;
                    }
                case 2:
                    {
                        u = "Half";
                        break;
                    }
                case 4:
                    {
                        u = "Quarter";
                        break;
                    }
                case 8:
                    {
                        u = "Eighth";
                        break;
                    }
                case 16:
                    {
                        u = "Sixteenth";
                        break;
                    }
                case 32:
                    {
                        u = "ThirtySecond";
                        break;
                    }
                default:
                    {
                        throw new NotSupportedException("Duration not supported in this version. 101 and 102 should not be used for tuplets (they should be 3 quarters or 3 minims)");
                    }
            }
            // The string is built to match Type member names exactly, so renaming an enum member
            // silently makes that grouping parse as None.
            u = u + _groupedIn.ToString();

            if (!_isATuplet) u += "_nonTup";

            // Names with no member, such as "ThirtySecond3" or "Quarter2_nonTup", give None
            // instead of throwing.
            if (!Enum.TryParse<TupletType.Type>(u, false, out var val)) val = Type.None;
            return val;
        }

        public bool MatchesTupletType(Type groupingType, TimeSignature ts)
        {
            return MatchesTupletType(groupingType, ts, false);
        }

        /// <summary>
        /// Throws exception when passed an unknown AND known gropuing (i.e. isATuplet = true
        /// </summary>
        /// <param name="groupingType"></param>
        /// <param name="ts"></param>
        /// <param name="tsValMustStartSameBeat">n.b true vals merely mean that the beat grouping (groupedIn) need not match the timing, only the beats themselves. This means we can always default to simpler times, e.g. 4/4 for 8:4, in case we don't care to draw the resylt</param>
        /// <returns></returns>
        public bool MatchesTupletType(Type groupingType, TimeSignature ts, bool tsValMustStartSameBeat)
        {
            byte groupzOf2, groupdIn2;
            float totalLengthInQuarters_Real2;
            bool isATuplet2;

            if (groupingType == Type.None)
            {
                // With None, the comparison target is the time signature's own grouping at this
                // start beat.
                var ts2 = ts.ToTupletType(this.timingStartOn, this.IsATuplet, tsValMustStartSameBeat);
                isATuplet2 = ts2.IsATuplet;
                groupzOf2 = ts2.GroupsOf;
                groupdIn2 = ts2.GroupedIn;
                totalLengthInQuarters_Real2 = ts2.TotalLengthReal;
            }
            else
            {
                Type2GroupParams(groupingType, out groupzOf2, out groupdIn2, out totalLengthInQuarters_Real2, out isATuplet2);
            }

            return _isATuplet == isATuplet2 && _groupedIn == groupdIn2 && _groupsOf == groupzOf2 && GenMethods.BeatEquals(this.TotalLengthReal, totalLengthInQuarters_Real2);
        }

        /// <summary>
        /// If obj is butted against the end
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool MusObjStartsOrEndsWithinTuplet(IMusObjPlaceHolder obj)
        {
            // A range that starts before and ends after the tuplet matches neither test. An end
            // exactly on End does not count.
            return (GenMethods.BeatLargerThanOrEqual(obj.beat, timingStartOn) && GenMethods.BeatSmallerThan(obj.beat, End))
                || (GenMethods.BeatLargerThanOrEqual(obj.beat_to, timingStartOn) && GenMethods.BeatSmallerThan(obj.beat_to, End));
        }

        public bool MusObjStartsOrEndsWithinTuplet_MustStartAfterFirstBeat(IMusObjPlaceHolder obj)
        {
            return (GenMethods.BeatLargerThan(obj.beat, timingStartOn) && GenMethods.BeatSmallerThan(obj.beat, End))
                || (GenMethods.BeatLargerThan(obj.beat_to, timingStartOn) && GenMethods.BeatSmallerThan(obj.beat_to, End));
        }

        public static void DurationToTupletParams(float newTupDuration_Tup, out byte groupsOf, out byte groupedIn)
        {
            DurationToTupletParams(newTupDuration_Tup, (byte)1, out groupsOf, out groupedIn);
        }

        public static void DurationToTupletParams(float newTupDuration_Tup, byte maxGroupsOfDuration, out byte groupsOf, out byte groupedIn)
        {
            groupsOf = 0;
            groupedIn = 0;

            int g_i = 0;
            while (true)
            {
                var dl = (DurationLengthType)(maxGroupsOfDuration);

                // Presumably sets g_i to how many notes of dl fill the duration. A duration that
                // never divides evenly loops forever, and the byte doubling wraps to zero after
                // 128.
                if (GenMethods.DurationDividesByEvenly(newTupDuration_Tup, dl, ref g_i))
                {
                    groupsOf = maxGroupsOfDuration;
                    groupedIn = (byte)g_i;

                    break;
                }
                else
                {
                    maxGroupsOfDuration = (byte)(maxGroupsOfDuration * 2); // 2, 4, 8
                }
            }
        }

        #region Static Type methods
        /// <summary>
        /// 2* this? can this be used to calculate the others below. Or is this soon to be less useful, given we roper specification of tuplet strength?
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static float Type2Length_Real(TupletType.Type type)
        {
            Type2GroupParams(type, out var a, out var b, out var c, out var d);
            return c;
        }

        /// <summary>
        /// Converts enum type (legacy up until after v2.09.23)
        /// </summary>
        /// <param name="groupedIn"></param>
        /// <param name="drawTripletMarks"></param>
        /// <param name="type"></param>
        /// <param name="groupsOf"></param>
        /// <param name="totalTupletLength_Real">This is Toost Tup, and as such isn't multiplied by the groupsOf - (i.e. legacy tuplet for 6:4 would be 1.5, whereas now it would by 2 so the tuplet type factors this in
        /// Hence, this is deprecated, and possibly not even used, we can for instance calc on fly and not store. Retained for code safety check, when save Tup file if code stablilizes  </param>
        public static void Type2GroupParams(Type type, out byte groupsOf, out byte groupedIn, out float totalTupletLength_Real, out bool drawTripletMarks)
        {
            // This starts true, so any case that does not clear it is treated as a tuplet and
            // takes the 8/groupsOf length rule.
            bool onTripletHalfForce = true;
            bool NpleofEighths = false;

            // Assigned before the switch so the out parameter is set on every path. The default
            // case throws before this value can be used.
            totalTupletLength_Real = 0;

            switch (type)
            {
                case Type.Eighth2:
                    {
                        groupsOf = 8;
                        groupedIn = 2;
                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Eighth1_nonTup:
                    {
                        groupsOf = 8;
                        groupedIn = 1;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Eighth3_nonTup:
                    {
                        groupsOf = 8;
                        groupedIn = 3;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Eighth3:
                    {
                        groupsOf = 8;
                        groupedIn = 3;
                        break;
                    }
                case Type.Eighth4:
                    {
                        groupsOf = 8;
                        groupedIn = 4;

                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Eighth5:
                    {
                        groupsOf = 8;
                        groupedIn = 5;
                        break;
                    }
                case Type.Eighth6:
                    {
                        groupsOf = 8;
                        groupedIn = 6;
                        break;
                    }
                case Type.Eighth7:
                    {
                        groupsOf = 8;
                        groupedIn = 7;
                        break;
                    }
                case Type.Eighth9:
                    {
                        groupsOf = 8;
                        groupedIn = 9;
                        break;
                    }
                // Halves
                case Type.Half1_nonTup:
                    {
                        groupsOf = 2;
                        groupedIn = 1;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Half2:
                    {
                        groupsOf = 2;
                        groupedIn = 2;

                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Half3_nonTup:
                    {
                        groupsOf = 2;
                        groupedIn = 3;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Half3:
                    {
                        groupsOf = 2;
                        groupedIn = 3;
                        break;
                    }
                case Type.Half4:
                    {
                        groupsOf = 2;
                        groupedIn = 4;
                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Half5:
                    {
                        groupsOf = 2;
                        groupedIn = 5;
                        break;
                    }
                case Type.Half6:
                    {
                        groupsOf = 2;
                        groupedIn = 6;
                        break;
                    }
                case Type.Half7:
                    {
                        groupsOf = 2;
                        groupedIn = 7;
                        break;
                    }
                case Type.Half9:
                    {
                        groupsOf = 2;
                        groupedIn = 9;
                        break;
                    }
                // Quarters
                case Type.Quarter1_nonTup:
                    {
                        groupsOf = 4;
                        groupedIn = 1;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Quarter3_nonTup:
                    {
                        groupsOf = 4;
                        groupedIn = 3;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Quarter2:
                    {
                        groupsOf = 4;
                        groupedIn = 2;
                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Quarter3:
                    {
                        groupsOf = 4;
                        groupedIn = 3;
                        break;
                    }
                case Type.Quarter4:
                    {
                        groupsOf = 4;
                        groupedIn = 4;

                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Quarter5:
                    {
                        groupsOf = 4;
                        groupedIn = 5;
                        break;
                    }
                case Type.Quarter6:
                    {
                        groupsOf = 4;
                        groupedIn = 6;
                        break;
                    }
                case Type.Quarter7:
                    {
                        groupsOf = 4;
                        groupedIn = 7;
                        break;
                    }
                case Type.Quarter9:
                    {
                        groupsOf = 4;
                        groupedIn = 9;
                        break;
                    }
                // Sixteenths
                case Type.Sixteenth1_nonTup:
                    {
                        groupsOf = 16;
                        groupedIn = 1;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Sixteenth3_nonTup:
                    {
                        groupsOf = 16;
                        groupedIn = 3;
                        onTripletHalfForce = false;
                        break;
                    }

                case Type.Sixteenth2:
                    {
                        groupsOf = 16;
                        groupedIn = 2;
                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Sixteenth3:
                    {
                        groupsOf = 16;
                        groupedIn = 3;
                        break;
                    }
                case Type.Sixteenth4:
                    {
                        groupsOf = 16;
                        groupedIn = 4;

                        onTripletHalfForce = true;
                        NpleofEighths = true;
                        break;
                    }
                case Type.Sixteenth5:
                    {
                        groupsOf = 16;
                        groupedIn = 5;
                        break;
                    }
                case Type.Sixteenth6:
                    {
                        groupsOf = 16;
                        groupedIn = 6;
                        break;
                    }
                case Type.Sixteenth7:
                    {
                        groupsOf = 16;
                        groupedIn = 7;
                        break;
                    }
                // Wholes
                case Type.Whole1_nonTup:
                    {
                        groupsOf = 1;
                        groupedIn = 1;
                        onTripletHalfForce = false;
                        break;
                    }
                case Type.Whole3:
                    {
                        groupsOf = 1;
                        groupedIn = 3;
                        break;
                    }
                case Type.Whole5:
                    {
                        groupsOf = 1;
                        groupedIn = 5;
                        break;
                    }
                case Type.Whole6:
                    {
                        groupsOf = 1;
                        groupedIn = 6;
                        break;
                    }
                case Type.Whole7:
                    {
                        groupsOf = 1;
                        groupedIn = 7;
                        break;
                    }
                case Type.Whole9:
                    {
                        groupsOf = 1;
                        groupedIn = 9;
                        break;
                    }
                default:
                    // None and any enum value without a case end up here. This includes
                    // Sixteenth9, which has no case.
                    throw new System.NotSupportedException("Tuplet type not supported in this version");
            }

            if (NpleofEighths)
            {
                // Groups flagged NpleofEighths last three notes of groupsOf before the divisor
                // below is applied, e.g. Quarter2 gives 4/4*3 = 3 beats and Eighth4 gives 4/8*3 =
                // 1.5 beats.
                totalTupletLength_Real = 4f / groupsOf * 3;
            }
            else if (onTripletHalfForce)
            {
                // Other tuplets last two notes of the undivided groupsOf, e.g. Quarter3 gives 8/4
                // = 2 beats and Eighth5 gives 8/8 = 1 beat.
                totalTupletLength_Real = 8f / groupsOf;
            }
            else
            {
                // Non-tuplets fill exactly groupedIn notes, e.g. Eighth3_nonTup gives 4/8*3 = 1.5
                // beats.
                totalTupletLength_Real = 4f / groupsOf * groupedIn;
            }

            // The length above must be computed before groupsOf is divided here, because it uses
            // the undivided value. For example Quarter5 has length 8/4 = 2 and groupsOf 4/0.5 = 8.
            // The multiplier uses onTripletHalfForce rather than isATuplet, so groups flagged
            // false keep groupsOf unchanged.
            groupsOf = (byte)(groupsOf / GetTupletLengthMultiplier(groupedIn, onTripletHalfForce));

            // return results
            drawTripletMarks = onTripletHalfForce;
        }

        public static float RealDuration2TupletDuration(float duration, TupletType tupletInfo)
        {
            // Zero returns early. A zero _groupedIn would still divide by zero for any other
            // input.
            if (duration == 0f)
            {
                return 0f;
            }
            // 4/groupsOf is the length, in quarters, of one grouping note, e.g. 4/8 = 0.5 for
            // eighths.
            double tupleToQuNoteLen = 4f / tupletInfo._groupsOf; // i.e. 1:2 - e.g. 4f / 2 = 2i.e. how many quarternotes to get back to a regualr quarter
            // This is the real time each tuplet note takes. For a quarter triplet (groupsOf 4,
            // groupedIn 3, length 2) it is 2/3.
            double durationOfEachTupNote = tupletInfo._totalLengthReal / (double)tupletInfo._groupedIn;
            // Quarter triplet example: real 2/3 / (2/3) * 1 = 1 tuplet quarter. Real 2 gives 3
            // quarters.
            return (float)(duration / durationOfEachTupNote * tupleToQuNoteLen);
        }

        public static float TupletDuration2RealDuration(float tupDuration, TupletType tupletInfo, bool dontRound)
        {
            // Returns before 4f/tupDuration would divide by zero.
            if (tupDuration == 0f)
            {
                return 0f;
            }
            // Real time per tuplet note, e.g. 2/3 for a quarter triplet.
            double d3 = (double)tupletInfo._totalLengthReal / (double)tupletInfo._groupedIn;
            // groupsOf / (4/tupDuration) is how many grouping notes tupDuration holds. A tuplet
            // quarter in an eighth-based group gives 8/(4/1) = 2.
            double d2 = (double)tupletInfo._groupsOf / (double)(4f / tupDuration);
            // dontRound is ignored, and the result is only narrowed to float.
            return (float)(d3 * d2);
        }

        public static double TupletDuration2RealDuration_Double(double tupDuration, TupletType tupletInfo, bool dontRound)
        {
            // Returns before 4d/tupDuration would divide by zero.
            if (tupDuration == 0d)
            {
                return 0d;
            }
            double d3 = (double)tupletInfo._totalLengthReal / (double)tupletInfo._groupedIn;
            double d2 = (double)tupletInfo._groupsOf / (double)(4d / tupDuration);
            // This is the same formula as the float version, kept in double so accumulated timings
            // in GetTimings_Real drift less.
            return d3 * d2;
        }


        /// <summary>
        /// if a single beat has N notes after beaming, they need to be shorter to accomodate the time extra beat(s). This provides a value greater thatn one used t o
        /// modify duration by it
        /// null = non-tuplet = 1
        /// </summary>
        /// <param name="ttOrNullForStandardTuplet"></param>
        /// <returns></returns>
        public static float GetTupletLengthMultiplier(TupletType? ttOrNullForStandardTuplet)
        {
            if (ttOrNullForStandardTuplet != null)
            {
                return GetTupletLengthMultiplier(ttOrNullForStandardTuplet.Value._groupedIn, ttOrNullForStandardTuplet.Value.IsATuplet);
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// groupedIn = 4,5,6 or 7 => .5
        /// groupedIn > 8 => .25
        /// </summary>
        /// <param name="groupedIn"></param>
        /// <param name="isTuplet"></param>
        /// <returns></returns>
        public static float GetTupletLengthMultiplier(byte groupedIn, bool isTuplet)
        {
            if (isTuplet)
            {
                // 4 to 7 notes are squeezed into half as long a note value, so groupsOf is doubled
                // relative to the named type.
                if (groupedIn >= 4 && groupedIn < 8)
                {
                    return .5f;
                }
                else if (groupedIn > 8)
                {
                    return .25f;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                return 1;
            }
        }
        #endregion
        #endregion
    }
     /// <summary>
     /// Holds one undo step. It owns ms and disposes it, which also disposes the stream taken from
     /// the UndoState it was built from.
     /// </summary>
     public class UndoOperation : IDisposable
    {
        public LocationDoc_Doc loc;
        public UndoLevel level;

        /// <summary>
        /// May be null if level = deletion
        /// </summary>
        public MemoryStream ms;

        public UndoOperation() { }

        public UndoOperation(UndoLevel lev, Tuple<UndoState, LocationDoc_Doc> rec) : this(lev, rec.Item1, rec.Item2) { }

        public UndoOperation(UndoLevel lev, UndoState us, LocationDoc_Doc rec)
        {
            level = lev;
            loc = rec;
            // The stream is shared with the UndoState, not copied.
            this.ms = us.ms;
        }
        public UndoOperation DeepClone()
        {
            var a = new UndoOperation() { level = level, loc = loc };
            if (ms != null)
            {
                // ToArray copies the whole buffer whatever the current Position is. The clone owns
                // its own stream.
                var b = new MemoryStream(ms.ToArray());
                // Rewinds the source stream so it can be read from the start after cloning.
                ms.Position = 0;
                a.ms = b;
            }
            return a;
        }

        public void Dispose()
        {
            if (ms != null)
            {
                ms.Dispose();
            }
        }
    }
    /// <summary>
    /// A snapshot that can have nested child snapshots. Dispose releases this stream and those of
    /// all children.
    /// </summary>
    public class UndoState : IDisposable
    {
        public readonly List<UndoState> Children = new List<UndoState>();
        /// <summary>
        /// May be null if level = deletion
        /// </summary>
        public MemoryStream ms;

        // Need to record undos so we can load section containing change to make undo
        public int SectionLoaded = -1;

        public void Dispose()
        {
            if (ms != null)
            {
                ms.Dispose();
            }
            Children.ForEach(a => a.Dispose());
            Children.Clear();
        }

        public UndoState ShallowClone(MemoryStream newMS)
        {
            // MemberwiseClone shares the Children list, so disposing either copy empties and
            // disposes the other's children.
            var u = (UndoState)MemberwiseClone();
            u.ms = newMS;
            return u;
        }
    }
}
