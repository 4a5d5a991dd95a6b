using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using ProtoBuf;
namespace DRWPF.SydeRio
{
    /// <summary>
    /// This is a value type. Copies are independent except that they share the TimingBreaks array.
    /// A default instance has null TimingBreaks, so the members that read it throw until MyType is
    /// set.
    /// </summary>
    [ProtoContract]
    public struct TimeSignature
    {
        private TSType _myType;
        private byte topNumber;
        private byte bottomNumber;
        private float[] _timingBreaks;

        [ProtoMember(1)]
        public TSType MyType
        {
            get {return _myType;}
            set 
            {
                // Setting MyType is the only way the numbers and breaks get recomputed, so they
                // always follow the type.
                _myType = value;
                Type2Numbers(_myType, out topNumber, out bottomNumber);
                _timingBreaks = Type2TimingBreaks(TopNumber, BottomNumber);
            }
        }

        /// <summary>
        /// The number of groupings of notes in the time signature.
        /// </summary>
        public byte noNoteGroups
        {
            // One group per gap between breaks. For 7/x the grouping is {3,2,2}, which gives 3.
            get { return (byte)(TimingBreaks.Length - 1); }
        }

        /// <summary>
        /// The length of the time signature in quarters. E.g. 4/4 = 4
        /// </summary>
        public float noQuartersPerBar
        {
            // The span from the first to the last break. In 4/4 the breaks are 1..5, which gives
            // 4.
            get { return TimingBreaks[TimingBreaks.Length - 1] - TimingBreaks[0]; }
        }

        /// <summary>
        /// The number that goes before the line.
        /// </summary>
        public byte TopNumber
        {
            get { return topNumber; }
        }

        /// <summary>
        /// The number that goes after the line.
        /// </summary>
        public byte BottomNumber
        {
            get { return bottomNumber; }
        }

        /// <summary>
        /// The beat number of the first beat after the end of this TimeSignature (if it were on Start Beat 1).
        /// </summary>
        public float EndOfBar
        {
            // 4/4 gives 5, the beat where the next bar starts.
            get { return 1f + noQuartersPerBar; }
        }

        public float[] TimingBreaks { get {return _timingBreaks;} }

        public TimeSignature(TSType type)
        {
            // A struct constructor must assign every field before calling a property setter on
            // this.
            _myType = 0;
            _timingBreaks = null;
            topNumber = 0;
            bottomNumber = 0;

            MyType = type;
        }

        /// <summary>
        /// Note, no longer creates Visible time signatures. Non-visible ones can be created later using "VisibilityOff"
        /// </summary>
        public TimeSignature(TSType type, bool visibl)
        {
            _myType = 0;
            _timingBreaks = null;
            topNumber = 0;
            bottomNumber = 0;

            MyType = type;
        }

        /// <summary>
        /// Note, no longer creates Visible time signatures. Non-visible ones can be created later using "VisibilityOff"
        /// </summary>
        public TimeSignature(byte topLine, byte bottomLine)
        {
            _myType = 0;
            _timingBreaks = null;
            topNumber = 0;
            bottomNumber = 0;

            // Builds the enum name, for example 3 and 4 become "a3_4". 4/4 parses to a4_4, not
            // CommonTime. Combinations that are not listed throw.
            if (Enum.TryParse("a" + topLine + "_" + bottomLine, out _myType) == false)
            {
                throw new Exception("Time signature is incorrectly formatted");
            }

            MyType = this._myType;
        }

        public TimeSignature(byte topLine, byte bottomLine, bool visibl)
        {
            _myType = 0;
            _timingBreaks = null;
            topNumber = 0;
            bottomNumber = 0;

            if (Enum.TryParse("a" + topLine + "_" + bottomLine, out _myType) == false)
            {
                throw new Exception("Time signature is incorrectly formatted");
            }

            MyType = this._myType;
        }

        public TimeSignature(string text, bool visibl)
        {
            char[] ch = new char[] { '/' };
            string[] st;

            // "3/4" splits into "3" and "4". A missing or non-byte part fails in the try block
            // below, and any part after the second is ignored.
            st = text.Split(ch);

            try
            {
                byte topLine = Byte.Parse(st[0], System.Globalization.CultureInfo.InvariantCulture);
                byte bottomLine = Byte.Parse(st[1], System.Globalization.CultureInfo.InvariantCulture);

                // Assigning to this is legal inside a struct constructor and replaces every field.
                this = new TimeSignature(topLine, bottomLine, visibl);
            }
            catch { throw new Exception("Creation of time signature failed: text incorrectly formatted"); }
        }

        /// <summary>
        /// Returns the length of the Timing Break that beatOfNote is in (identified with anything that is smaller than or equal to beatOfNote compared to TimingBreaks).
        /// </summary>
        public float GetTimingBreakLength(float beatOfNote)
        {
            int timingBreakNo = TimingBreaks.Max_Pos(a => a <= beatOfNote);
            
            return GetTimingBreakLength(timingBreakNo);
        }

        public float GetTimingBreakLength(int timingBreakNo)
        {
            // Valid indexes run from 0 to Length-2, because each length needs the following break.
            if (timingBreakNo < TimingBreaks.Length - 1 && timingBreakNo > -1){
                return TimingBreaks[timingBreakNo + 1] - TimingBreaks[timingBreakNo];
            }

            throw new Exception("Invalid input: number must be between zero and (TimingBreaks.Length - 1)");
        }

        public void ToGroupDefinitions(out byte noteTypes, out byte[] inGroupsOf, out float totalTupletLengthInQuarters)
        {
            noteTypes = BottomNumber;
            // For example, 7/8 gives note type 8, groups {3,2,2}, and a total of seven of those
            // notes.
            inGroupsOf = NumbersToGroupedIn(TopNumber);

            float noteDurationQ = GenMethods.DurationType2DurationTup(noteTypes);
            totalTupletLengthInQuarters = noteDurationQ * TopNumber;
        }

        public bool Equals(TimeSignature TS)
        {
            // Only the type is compared, so CommonTime and a4_4 count as different.
            if (TS.MyType == this.MyType) return true;
            else return false;
        }

        public override string ToString()
        {
            return TopNumber.ToString(CultureInfo.InvariantCulture) + "/" + BottomNumber.ToString(CultureInfo.InvariantCulture);
        }

        internal Dictionary<float, TupletType> ToTuplets(float startAt, VoiceSettings vs)
        {
            return ToTuplets(startAt, vs.Tuplets_ForceSplitDefault);
        }
        internal Dictionary<float, TupletType> ToTuplets(float startAt, ForceSplitOption fso)
        {
            // The bar is walked tuplet by tuplet, and each one starts where the previous one
            // ended. The keys use BeatComparer, so starting beats are matched through its beat
            // comparison.
            float curBeat = startAt;
            float endBeat = this.EndOfBar;

            Dictionary<float, TupletType> toRet = new Dictionary<float, TupletType>(new BeatComparer());
            while (curBeat.BeatSmallerThan(endBeat))
            {
                TupletType t = ToTupletType(curBeat, fso == ForceSplitOption.On, false);
                t.timingStartOn = curBeat;
                
                // A tuplet that would run past the end of the bar is replaced by one cut to end
                // exactly at EndOfBar.
                if (t.GetTimingBreaks_Real().Last().BeatLargerThan(endBeat))
                {
                    t = ToTupletType(curBeat, endBeat, fso);
                }
                toRet.Add(t.timingStartOn, t);
                curBeat = t.GetTimingBreaks_Real().Last();
            }
            return toRet;
        }

        /// <summary>
        /// Converts a section of the time signature back to a TupletType. 
        /// </summary>
        /// <param name="beatNum">
        /// Beat where time signature should begin. 
        /// </param>
        public TupletType ToTupletType(float beatNum, bool forceSplitTuplet_settingsDefault, bool mustStartSameBeat /* if true, if beatnum must exactly equal the breaks time*/)
        {
            return ToTupletType(beatNum, DurationLengthType.quarterDuration, forceSplitTuplet_settingsDefault == true ? ForceSplitOption.On : ForceSplitOption.Off, mustStartSameBeat);
        }

        /// <summary>
        /// Converts a section of the time signature back to a TupletType. 
        /// </summary>
        /// <param name="beatNum">
        /// Beat where time signature should begin. 
        /// </param>
        public TupletType ToTupletType(float beatNum, VoiceSettings parVoiceSettings, bool mustStartSameBeat = false /* if true, if beatnum must exactly equal the breaks time*/)
        {
            return ToTupletType(beatNum, DurationLengthType.quarterDuration, parVoiceSettings, mustStartSameBeat);
        }

        /// <summary>
        /// Converts a section of the time signature back to a TupletType. 
        /// </summary>
        /// <param name="beatNum">
        /// Beat where time signature should begin. 
        /// </param>
        /// <param name="groupzOf"> if this is not Defnults.quarterDuration, it means this method will return a tuplet that weirdly consists of only one type of length - to avoid being forced into larger durations. </param>
        /// <param name="parVoiceSettings">From this we get whether to 'forceSplit' the tuplet (i.e., split into longest possible notes) or not.</param>
        public TupletType ToTupletType(float beatNum, DurationLengthType groupzOf, VoiceSettings parVoiceSettings, bool mustStartSameBeat = false /* if true, if beatnum must exactly equal the breaks time*/)
        {
            return ToTupletType(beatNum, groupzOf, parVoiceSettings.tuplets_splitByDefault == true ? ForceSplitOption.On : ForceSplitOption.Off, mustStartSameBeat);
        }


        private TupletType ToTupletType(float beatNum, DurationLengthType groupzOf, ForceSplitOption forceSplitTuplet_settingsDefault, bool mustStartSameBeat /* if true, if beatnum must exactly equal the breaks time*/)
        {
            byte groupBy;

            // quarterDuration means "use the time signature's own note type". Any other value is
            // used as the note type directly.
            if (groupzOf == DurationLengthType.quarterDuration) groupBy = this.BottomNumber;
            else groupBy = (byte)groupzOf;


            byte notesPerTuplet;
            float beatLength, startAt;
            // A beat before the first break gives an empty one-note tuplet at 0.
            if (beatNum < this.TimingBreaks[0])
            {
                beatLength = 0;
                startAt = 0;
                notesPerTuplet = 1;
            }
            else
            {
                // Unless an exact start is required, the tuplet starts at the last break at or
                // before beatNum.
                startAt = mustStartSameBeat == true ? beatNum : TimingBreaks.Where(a => a.BeatSmallerThanOrEqual(beatNum)).Max();

                //Returns the next time break after the one containing beatNum
                float next = TimingBreaks.Where(a => a.BeatLargerThan(beatNum)).Min();

                //Durations will increase until one timing break is found
                float durationLengthTup, totalTupLengthDividedByDurationLengthTup;
                // The note type is halved in length (groupBy doubled) until the span holds a whole
                // number of notes, at least one.
                while (true)
                {
                    durationLengthTup = GenMethods.DurationType2DurationTup(groupBy);
                    totalTupLengthDividedByDurationLengthTup = (next - startAt) / durationLengthTup;

                    // The tolerance of 0.001 absorbs float error in fractional beats.
                    if (Math.Abs(totalTupLengthDividedByDurationLengthTup - (float)Math.Round(totalTupLengthDividedByDurationLengthTup)) <= 0.001f && Math.Round(totalTupLengthDividedByDurationLengthTup) >= 1.0)
                    {
                        break;
                    }
                    else
                    {
                        if (groupBy > byte.MaxValue / 2)
                            throw new Exception("No note type divides the span into a whole number of notes");
                        groupBy *= 2;
                    }
                }

                notesPerTuplet = (byte)Math.Round(totalTupLengthDividedByDurationLengthTup);

                //Get the length of that timing break.
                beatLength = (next - startAt);
            }
            // A bottom number of 8 or 16 is passed as true for the flag argument.
            return new TupletType(groupBy, notesPerTuplet, beatLength, startAt, forceSplitTuplet_settingsDefault, BottomNumber == 8 || BottomNumber == 16, BeamingRule.Single_Beat);
        }
                
        /// <summary>
        /// Converts a section of the time signature back to a TupletType. 
        /// </summary>
        public TupletType ToTupletType(float startsOn, float endsOnBeat, VoiceSettings parVoiceSettings)
        {
            return ToTupletType(startsOn, endsOnBeat, parVoiceSettings.Tuplets_ForceSplitDefault);
        }

        /// <summary>
        /// Converts a section of the time signature back to a TupletType. 
        /// </summary>
        public TupletType ToTupletType(float startsOn, float endsOnBeat, ForceSplitOption parVoiceSettings_Tuplets_ForceSplitDefault)
        {
            byte groupBy = this.BottomNumber;
            byte notesPerTuplet;
            float beatLength, startAt;

            // startAt is only assigned in the else branch. The tuplet is built from startsOn
            // directly.
            if (startsOn < this.TimingBreaks[0])
            {
                beatLength = 0;
                notesPerTuplet = 1;
            }
            else
            {
                startAt = startsOn;

                //Returns the next time break after the one containing beatNum
                float next = endsOnBeat;

                // The group size and note count are derived from the span length by
                // TupletType.DurationToTupletParams.
                TupletType.DurationToTupletParams((next - startAt), this.BottomNumber, out groupBy, out notesPerTuplet);
                
                //Get the length of that timing break.
                beatLength = (next - startAt);
            }

            return new TupletType(groupBy, notesPerTuplet, beatLength, startsOn, parVoiceSettings_Tuplets_ForceSplitDefault, BottomNumber == 8 || BottomNumber == 16, BeamingRule.Single_Beat);
        }

        public bool Convertible2NewTS(TimeSignature newTS)
        {
            bool ret = false;
            // Only the bar length in quarters is compared, so the beat grouping may differ.
            if (this.noQuartersPerBar.BeatEquals(newTS.noQuartersPerBar)) ret = true;
            return ret;
        }

        private static float[] Type2TimingBreaks(byte topNo, byte bottomNo)
        {
            float noteLength = GenMethods.DurationType2DurationTup(bottomNo);
            byte[] noteGrouping = NumbersToGroupedIn(topNo);
            float[] ar = new float[noteGrouping.Length + 1];
            // Breaks start at beat 1. Each later break adds the running group sum times the note
            // length, so 7/x with {3,2,2} gives 1, 1+3n, 1+5n and 1+7n.
            ar[0] = 1;

            for (int i = 1; i < ar.Length; i++)
            {
                float Sum = noteGrouping.Take(i).Sum(a => a) * noteLength;
                ar[i] = 1 + Sum;
            }
            return ar;
        }

        public static byte[] allowedTop = {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16};
        public static byte[] allowedBottom = {2,4,8,16};

        /// <summary>
        /// Tops 1 to 4 are single-note groups. Larger tops use groups of 3 first, then 2s for the
        /// remainder. Values outside 1..16 throw.
        /// </summary>
        public static byte[] NumbersToGroupedIn(byte topNum)
        {
            switch (topNum)
            {
                case 1:
                    return new byte[] { 1 };
                case 2:
                    return new byte[] { 1, 1 };
                case 3:
                    return new byte[] { 1, 1, 1 };
                case 4:
                    return new byte[] { 1, 1, 1, 1 };
                case 5:
                    return new byte[] { 3, 2 };
                case 6:
                    return new byte[] { 3, 3 };
                case 7:
                    return new byte[] { 3, 2, 2 };
                case 8:
                    return new byte[] { 3, 3, 2 };
                case 9:
                    return new byte[] { 3, 3, 3 };
                case 10:
                    return new byte[] { 3, 3, 2, 2 };
                case 11:
                    return new byte[] { 3, 3, 3, 2 };
                case 12:
                    return new byte[] { 3, 3, 3, 3 };
                case 13:
                    return new byte[] { 3, 3, 3, 2, 2 };
                case 14:
                    return new byte[] { 3, 3, 3, 3, 2 };
                case 15:
                    return new byte[] { 3, 3, 3, 3, 3 };
                case 16:
                    return new byte[] { 3, 3, 3, 3, 2, 2 };

                default:
                    throw new NotSupportedException("top number not supported");
            }
        }

        public static void Type2Numbers(TSType t, out int top, out int bottom)
        {
            // The two named types have no numbers in their names, so they are mapped by hand.
            if (t == TSType.CommonTime)
            {
                top = 4;
                bottom = 4;
            }
            else if (t == TSType.CutCommon)
            {
                top = 2;
                bottom = 2;
            }
            else
            {
                // A name such as "a7_8" splits into "a7" and "8". The leading "a" is dropped,
                // giving 7 and 8.
                string[] ar = t.ToString().Split('_');
                top = Int32.Parse(ar[0].Substring(1), System.Globalization.CultureInfo.InvariantCulture);
                bottom = Int32.Parse(ar[1], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public static void Type2Numbers(TSType t, out byte top, out byte bottom)
        { 
            if(t == TSType.CommonTime)
            {
                top = 4;
                bottom = 4;
            }
            else if (t == TSType.CutCommon)
            {
                top = 2;
                bottom = 2;
            }
            else
            {
                string[] ar = t.ToString().Split('_');
                top = Byte.Parse(ar[0].Substring(1), System.Globalization.CultureInfo.InvariantCulture);
                bottom = Byte.Parse(ar[1], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public static TSType TypeFromNumbers(byte top, byte bottom)
        {
                string theText = "a" + top.ToString() + "_"+bottom.ToString();

                // Throws if the combination has no member. 4/4 gives a4_4, never CommonTime.
                return (TSType)Enum.Parse(typeof(TSType), theText, false);
        }

        /// <summary>
        /// protobuf-net stores enums by numeric value, so inserting or reordering members changes
        /// the meaning of saved files.
        /// </summary>
        public enum TSType
            {
                a16_2 = 1,  
                a15_2,
                a14_2,
                a13_2,
                a12_2,
                a11_2,
                a10_2,
                a9_2,
                a8_2,
                a7_2,
                a6_2,
                a5_2,
                a4_2,
                a3_2,
                a2_2,
                CutCommon,
                a1_2,

                a16_4,
                a15_4,
                a14_4,
                a13_4,
                a12_4,
                a11_4,
                a10_4,
                a9_4,
                a8_4,
                a7_4,
                a6_4,
                a5_4,
                a4_4,
                CommonTime,
                a3_4,
                a2_4,
                a1_4,

                a16_8,
                a15_8,
                a14_8,
                a13_8,
                a12_8,
                a11_8,
                a10_8,
                a9_8,
                a8_8,
                a7_8,
                a6_8,
                a5_8,
                a4_8,
                a3_8,
                a2_8,
                a1_8,
                
                a16_16,
                a15_16,
                a14_16,
                a13_16,
                a12_16,
                a11_16,
                a10_16,
                a9_16,
                a8_16,
                a7_16,
                a6_16,
                a5_16,
                a4_16,
                a3_16,
                a2_16,
                a1_16,
                // Other spellings of members above; each takes that member's value.
                C = CommonTime
            }
    }
}
