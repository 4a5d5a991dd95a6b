/*
 * Keeps a key signature mark on a bar and works out which staff lines its accidentals sit on, from
 * its key type, the preceding clef and the previous key signature. Setting KSType, or the first
 * post-deserialisation pass, rebuilds the pitch and accidental arrays and then the line arrays.
 * Update aligns the mark with its clef and either disposes it or hides it when it repeats the
 * previous signature. Joining a bar refreshes and updates before registering with the bar's
 * KeySigManager, and removal unregisters only what was registered; Prepare4Disposal blocks further
 * updates.
 */
using ProtoBuf;
using ST.DRShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Not clonable, should be either cloned or deleted during a bar clone
    /// To dispose, prepare for dispose, wait for resume and then dispose
    /// </summary>
    [ProtoContract]
    public class KeySignature : Mark
    {

        #region Associated Fields

        private KeySigType _KSType;
        /// <summary>
        /// Serialised key type; setting it only stores the value, skipping the recomputation the
        /// KSType setter does, which is left to the post-deserialisation pass.
        /// </summary>
        [ProtoMember(9)]
        public KeySigType Ser_KSType
        {
            get
            {
                return _KSType;
            }
            set
            {
                _KSType = value;
            }
        }

        /// <summary>
        /// Suppresses updates, not meant to be set by the user, exists to granulise the dispose process for object sync
        /// MUST BE SET THROUGH PREPARE FOR DISPOSAL VIRTUAL FUNCTION
        /// </summary>
        public bool suppressUpdates = false;
        /// <summary>
        /// Flags that the key signature object has removed itself from its parent because it was not needed 
        /// </summary>
        public bool selfDestructed = false;

        /// <summary>
        /// Serialises Registered so a restored object still knows whether KeySigManager was told
        /// about it, which decides whether removal sends NotifyKSRemoved.
        /// </summary>
        [ProtoMember(10)]
        public bool Ser_Registered
        {
            get
            {
                return Registered;
            }
            set
            {
                Registered = value;
            }
        }

        private bool Registered = false;

        #endregion Associated Fields

        #region Properties and OO

        /// <summary>
        /// Start empty so the line properties return no null before the first RefreshLines;
        /// Pitches, Accidentals and PitchesAll stay null until SetPitchesAndAccidentals runs.
        /// </summary>
        private sbyte[] _accidentalLines_Visible = new sbyte[0];
        private sbyte[] _accidentalLines = new sbyte[0];

        public KeySigType KSType
        {
            get
            {
                return _KSType;
            }
            // Order matters: RefreshLines reads Accidentals and FlattensNotes, so they are rebuilt
            // first; RefreshLines does nothing while there is no ParentBar.
            set
            {
                _KSType = value;
                SetPitchesAndAccidentals();

                RefreshLines();
            }
        }

        public PitchSimple[] Pitches
        {
            get;
            private set;
        }


        public PitchSimple[] Accidentals
        {
            get;
            private set;
        }

        public Pitch[] PitchesAll
        {
            get;
            private set;
        }

        /// <summary>
        /// When sharps are used, this typically only generates the second of the pair of lines. Does not include inital horizonatls
        /// </summary>
        public sbyte[] AccidentalLines_Visible
        {
            get
            {
                return _accidentalLines_Visible;
            }
        }

        /// <summary>
        /// Contains all of the lines that an accidental was generated for, not just the last example
        /// </summary>
        public sbyte[] AccidentalLines
        {
            get
            {
                return _accidentalLines;
            }
        }

        public MarkType Accidental
        {
            get;
            private set;
        }

        /// <summary>
        /// Setting it also picks the Accidental mark: flat for flattening keys, double flat for C
        /// major, sharp otherwise; the C major test reads KSType, so _KSType must already hold the
        /// new key.
        /// </summary>
        public bool FlattensNotes
        {
            get
            {
                return _flattensNotes;
            }
            private set
            {
                _flattensNotes = value;
                if (_flattensNotes)
                {
                    Accidental = MarkType.FlatAccidental;
                }
                else
                {
                    if (KSType == KeySigType.C_major)
                    {
                        Accidental = MarkType.DoubleFlatAccidental;
                    }
                    else
                    {
                        Accidental = MarkType.SharpAccidental;
                    }
                }
            }
        }
        private bool _flattensNotes;

        #endregion Properties and OO


        #region Deserialisation
        protected override void PostDeserialisation_TopDown_Override(int pass)
        {
            base.PostDeserialisation_TopDown_Override(pass);
            // Only the first pass rebuilds the derived arrays and lines, because the serialised
            // setters skipped that work.
            if (pass == ExecuteOnPassNo.First())
            {
                SetPitchesAndAccidentals();

                RefreshLines();
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves KSType and the pitch arrays unset until a key is supplied.
        /// </summary>
        public KeySignature()
        {

        }

        public KeySignature(float timing, KeySigType kst, Session sess)
            : base(MarkType.KeySignatureSign, timing, 0, sess)
        {
            KSType = kst;
        }



        public KeySignature(float timing, KeySigType kst, Session sess, bool isStubObj)
            : base(MarkType.KeySignatureSign, timing, 0, sess)
        {
            // IsStubObject is set before KSType so it is already in place when the setter
            // recomputes.
            IsStubObject = isStubObj;
            KSType = kst;
        }

        #endregion

        #region Update

        /// <summary>
        /// Does nothing once disposed or after Prepare4Disposal; otherwise it follows the clef's
        /// line, may dispose itself as a duplicate, toggles the SameAsPreviousKS hide flag and
        /// finally calls SetAOI.
        /// </summary>
        public void Update()
        {
            if (!IsDisposed)
            {
                if (!suppressUpdates)
                {


                    Mark precedingClef = GetAssocClef();

                    // The mark takes its clef's line, and RefreshLines then recomputes the
                    // accidental lines against the current clef.
                    if (precedingClef.line != line)
                    {
                        SetLine(precedingClef.line, false, false, UpdateType.CleanupBITX_Suppress);
                        RefreshLines();
                    }

                    bool sameButDontDispose;

                    // True when this key repeats the previous signature under an equivalent clef;
                    // the object flags selfDestructed, deep-disposes and returns, so nothing below
                    // may touch it.
                    if (CalcIsSameAsPreviousKS(precedingClef, out sameButDontDispose))//self destruct
                    {
                        selfDestructed = true;

                        DeepDispose();
                        return;
                    }

                    // Same key under a non-equivalent clef: the mark stays in the bar but is
                    // flagged not to be drawn; otherwise the flag is cleared.
                    if (sameButDontDispose)
                    {
                        SetDontDraw_SingleFlag(DontDraw_Reasons.SameAsPreviousKS, true, false, UpdateType.MarkSymbolXYAbsBITX_Suppress);
                    }
                    else
                    {
                        SetDontDraw_SingleFlag(DontDraw_Reasons.SameAsPreviousKS, false, false, UpdateType.CleanupBITX_Suppress);
                    }



                    // C major draws at the previous signature's accidental lines, so they are
                    // recomputed every update in case that signature changed.
                    if (KSType == KeySigType.C_major)
                    {
                        RefreshLines();
                    }

                    SetAOI();
                }
            }
        }

        #endregion

        #region Process Accidentals

        private void SetPitchesAndAccidentals()
        {
            Pitches = PitchMethods_Base.GetPitches(_KSType, false).ToArray();
            PitchesAll = GetPitchesAll(_KSType, false).ToArray();
            Accidentals = PitchMethods_Base.GetPitches(_KSType, true).ToArray();
            FlattensNotes = SymbolAndEnumMethods.KSFlattensNotes(KSType);
        }

        /// <summary>
        /// Needs a ParentBar to find the previous key signature and clef; with no bar the line
        /// arrays keep their old contents. The bar must return a clef before this beat, since its
        /// type and line are read directly.
        /// </summary>
        private void RefreshLines()
        {
            if (ParentBar != null)
            {
                KeySignature prevKS = ParentBar.GetPrevKS(beat, this);

                Mark prevClef = ParentBar.GetPrevClef(beat, null, false);


                RefreshLines_Override(prevClef.Marktype, prevClef.line, prevKS);
            }
        }

        /// <summary>
        /// Visible lines must be computed first, because GetAllAccidentalLines expands them.
        /// </summary>
        public void RefreshLines_Override(MarkType prevClefMt, sbyte prevClefLine, KeySignature prevKSOrNull)
        {
            _accidentalLines_Visible = GenerateAccidentals2Draw(prevKSOrNull, prevClefMt, prevClefLine);
            _accidentalLines = GetAllAccidentalLines();
        }

        /// <summary>
        /// For this function to work, the previous clef must be perfect. If its not perfect and you can't fix it, check is skipped
        /// </summary>
        /// <param name="sameTypeButDontDispose">signals that further clef alterations MUST result in this object removing itself</param>
        public bool CalcIsSameAsPreviousKS(Mark preClef, out bool sameTypeButDontDispose)
        {
            // Stub objects on either side never count as repeats, so both flags come back false
            // for them.
            KeySignature prevKS = ParentBar.GetPrevKS(beat, this);
            if (IsStubObject || (prevKS != null && prevKS.IsStubObject))
            {
                sameTypeButDontDispose = false;
                return false;
            }
            else
            {
                return CalcIsSameAsPreviousKS(KSType, preClef, prevKS, out sameTypeButDontDispose);
            }
        }

        /// <summary>
        /// True when the previous signature has the same key and, unless it is C major, sits under
        /// a functionally equivalent clef; sameTypeButDontDispose is true only when the keys match
        /// but the clefs do not, and with no previous signature both are false.
        /// </summary>
        public static bool CalcIsSameAsPreviousKS(KeySigType thisKSType, Mark preClef, KeySignature prevKS, out bool sameTypeButDontDispose)
        {
            bool same;
            if (prevKS != null && prevKS.KSType == thisKSType)
            {
                // C major has no accidentals of its own to place, so a repeat counts as the same
                // whatever the clefs.
                if (thisKSType == KeySigType.C_major)
                {
                    same = true;
                }
                else
                {
                    Mark prevClef = prevKS.GetAssocClef();

                    same = ClefsAreFunctionallyEquivalentForKS(preClef, prevClef);
                }
                sameTypeButDontDispose = !same;
            }
            else
            {
                sameTypeButDontDispose = false;
                same = false;
            }
            return same;
        }


        /// <summary>
        /// Only works for Key Signatures
        /// 
        /// This function effectively identifies clefs that produce the same key signature accces, that is clefs that produce
        /// the same accidental positions for a given key signature
        /// 
        /// However, for some key signatures, this isn't enough, as such, if having different accidentals positions is important, this function 
        /// should not be used
        /// </summary>
        public static bool ClefsAreFunctionallyEquivalentForKS(Mark clef1, Mark clef2)
        {
            return clef1 != null && clef2 != null && SymbolAndEnumMethods.RelatedClefTypes(clef1.Marktype).Contains(clef2.Marktype) &&
                (PitchMethods.LineOfMiddleC_CMaj(clef1) - PitchMethods.LineOfMiddleC_CMaj(clef2)) % 7 == 0;
        }

        public sbyte GetDefaultLine()
        {
            return 0;
        }

        public Mark GetAssocClef()
        {
            return ParentBar.GetPrevClef(beat, this, false);
        }

        public SortedSet<Pitch> GetPitchesAll(KeySigType k, bool onlyReturnAccidentals)
        {
            return PitchMethods_Base.GetPitchesAll(Accidentals, Pitches, k, onlyReturnAccidentals);
        }


        /// <summary>
        /// Maps p through ToLowerPitch for flattening keys or ToHigherPitch otherwise and reports
        /// whether the result is one of this key's accidentals; C major replaces nothing.
        /// </summary>
        public bool Replaces(PitchSimple p)
        {
            if (KSType == KeySigType.C_major)
            {
                return false;
            }

            PitchSimple coreCandidate = FlattensNotes ? PitchMethods_Base.ToLowerPitch(p) : PitchMethods_Base.ToHigherPitch(p);
            return Accidentals.Contains(coreCandidate);
        }

        /// <summary>
        /// Shifts p's numeric value by +1 for flattening keys and -1 otherwise, only when Replaces
        /// holds and p's simple pitch is not itself an accidental; value 40 in a flattening key
        /// becomes 41, and every other pitch is returned unchanged.
        /// </summary>
        public Pitch Modify(Pitch p)
        {
            return Replaces(PitchMethods_Base.Pitch2SimplePitch(p)) && !Accidentals.Contains(PitchMethods_Base.Pitch2SimplePitch(p)) ? FlattensNotes ? (Pitch)((short)p + 1) : (Pitch)((short)p - 1) : p;
        }

        public Pitch Unmodify(Pitch p)
        {
            return PitchMethods_Base.Unmodify(p, Accidentals, FlattensNotes);
        }

        private sbyte[] GetAllAccidentalLines()
        {
            List<int> possibleAccidentalLines = new List<int>();

            for (int i = 0; i < AccidentalLines_Visible.Length; i++)
            {
                int j;
                for (j = AccidentalLines_Visible[i]; j <= sbyte.MaxValue; j += 7)
                {
                    possibleAccidentalLines.Add(j);
                }

                for (j = AccidentalLines_Visible[i] - 7; j >= sbyte.MinValue; j -= 7)
                {
                    possibleAccidentalLines.Add(j);
                }
            }

            possibleAccidentalLines.Sort();

            return possibleAccidentalLines.Select(a => (sbyte)a).ToArray();
        }


        /// <summary>
        /// No ParentBar means no padding. A mark at beat 0.2 in a bar with a time signature at beat
        /// 0.5 counts as prepared for the next bar and never pads; otherwise a stub pads unless it
        /// sits at the bar's end, and any other mark pads.
        /// </summary>
        public bool RequiresRHSPadding()
        {
            if (ParentBar != null)
            {
                bool isPreppedForNextBar = GenMethods.BeatEquals(beat, 0.2f) && ParentBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.TimeSigSign && GenMethods.BeatEquals(a.beat, 0.5f));
                if (IsStubObject)
                {
                    return !GenMethods.BeatEquals(beat, ParentBar.TimeSig.EndOfBar) && !isPreppedForNextBar;
                }
                else
                {
                    return !isPreppedForNextBar;
                }
            }
            return false;
        }
        #endregion

        #region Accidentals

        /// <summary>
        /// Divided this way so we can reuse the code. The parameter list can get out of hand pretty fast, so setting it up as a static function is ideal for reusage,
        /// or, alternatively, set it up as a non-static but which assumes the instance is something its not
        /// </summary>
        public void GenerateAccidentals2Draw(out sbyte[] lines)
        {
            // Reads the previous signature and clef from this mark's own bar, which is how a C
            // major signature gets the lines its predecessor uses.
            KeySignature prevKS = ParentBar.GetPrevKS(beat, this);
            Mark prevClef = ParentBar.GetPrevClef(beat, null, false);

            lines = GenerateAccidentals2Draw(prevKS, prevClef.Marktype, prevClef.line);
        }

        private sbyte[] GenerateAccidentals2Draw(KeySignature prev, MarkType prevClefmt, sbyte prevClefLine)
        {
            
            GenerateAccidentals2Draw(this, prev, prevClefmt, prevClefLine, out sbyte[] lines, out MarkType accidentalType);
            return lines;
        }

        /// <summary>
        /// GenerateAccidentals2Draw for a let set of preproccessed parameters. Why? because its how we CAN if we have to, save accidentals between bars
        /// </summary>
        public static void GenerateAccidentals2Draw(KeySignature KSType, KeySignature prevKS, MarkType prevClefmt, sbyte prevClefLine, out sbyte[] lines, out MarkType accidentalType)
        {
            // Works from its arguments and the given KeySignature's KSType, Accidentals and
            // FlattensNotes, so it can place accidentals for a signature outside this bar; it
            // yields one line per accidental, in Accidentals order.
            if (KSType.KSType == KeySigType.C_major)
            {
                // C major reuses the previous signature's lines, or none, and marks them with
                // DoubleFlatAccidental.
                GenerateAccidentals2Draw_C(prevKS, out lines);
                accidentalType = MarkType.DoubleFlatAccidental;
                return;
            }

            lines = new sbyte[KSType.Accidentals.Length];
            accidentalType = KSType.FlattensNotes ? MarkType.FlatAccidental : MarkType.SharpAccidental;

            // mustBeAbove starts each search and every result must end above mustBeBelow; a treble
            // clef with sharps gives 8 and 0.
            sbyte mustBeAbove = AccidentalsMustBeAboveLine(prevClefmt, prevClefLine, KSType.FlattensNotes);
            sbyte mustBeBelow = AccidentalsMustBeBelowLine(prevClefmt, prevClefLine, KSType.FlattensNotes);

            sbyte prevLine = sbyte.MaxValue;
            // firstAccidental is true for sharps, so useFMPLogic holds at indexes 0, 2, 4 for
            // sharps and 1, 3, 5 for flats. When it holds, the search may start from the previous
            // accidental's line if that is lower; at index 0 prevLine is sbyte.MaxValue, so
            // mustBeAbove wins.
            bool firstAccidental = !KSType.FlattensNotes;
            for (int i = 0; i < KSType.Accidentals.Length; i++)
            {
                PitchSimple accidental = KSType.Accidentals[i];
                bool useFMPLogic = (i + 1) % 2 == 0 ? !firstAccidental : firstAccidental;
                sbyte line = PitchMethods.GetLineOfNextAbove(useFMPLogic ? Math.Min(prevLine, mustBeAbove) : mustBeAbove, accidental, prevClefmt, prevClefLine, KSType);

                // Raises the line by whole octaves of 7 until it is above mustBeBelow: with a
                // bound of 0, a line of -2 becomes 5.
                while (line <= mustBeBelow)
                {
                    line += 7;
                }

                lines[i] = line;
                prevLine = line;
            }
        }

        /// <summary>
        /// No previous signature, or a previous C major, leaves nothing to draw, so the result is
        /// empty; otherwise the previous signature computes its lines from its own bar and clef.
        /// </summary>
        private static void GenerateAccidentals2Draw_C(KeySignature prev, out sbyte[] lines)
        {
            if (prev == null || prev.KSType == KeySigType.C_major)
            {
                lines = new sbyte[0];
            }
            else
            {
                prev.GenerateAccidentals2Draw(out lines);
            }
        }

        /// <summary>
        /// Search start by clef family, two lines higher for flats than sharps; any other mark type
        /// throws NotSupportedException, so line generation fails unless the previous mark is one
        /// of these clefs.
        /// </summary>
        private static sbyte AccidentalsMustBeAboveLine(MarkType prevClefmt, sbyte prevClefLine, bool KSFlattensNotes)
        {
            switch (prevClefmt)
            {
                case MarkType.TrebleClefSign:
                // The other treble clefs, the neutral (drum) clefs and TAB take the treble places.
                case MarkType.ClefTreble8H:
                case MarkType.ClefTreble8L:
                case MarkType.ClefTreble15H:
                case MarkType.ClefTreble15L:
                case MarkType.ClefNeutral1:
                case MarkType.ClefNeutral2:
                case MarkType.ClefTAB:
                    return KSFlattensNotes ? (sbyte)10 : (sbyte)8;

                case MarkType.BassClef18LSign:
                case MarkType.BassClef17LSign:
                case MarkType.BassClef19LSign:
                case MarkType.BassClef20LSign:
                case MarkType.BassClef21LSign:
                    return KSFlattensNotes ? (sbyte)11 : (sbyte)9;

                case MarkType.AltoClef22LSign:
                    return KSFlattensNotes ? (sbyte)9 : (sbyte)7;

                default:
                    throw new NotSupportedException("Mark is not a clef or MarkType not supported in this version");
            }
        }

        /// <summary>
        /// Lower bound by clef family: treble group 0, bass 3 or 1, alto 1 or -1, for flats and
        /// sharps.
        /// </summary>
        private static sbyte AccidentalsMustBeBelowLine(MarkType prevClefmt, sbyte prevClefLine, bool KSFlattensNotes)
        {
            switch (prevClefmt)
            {
                case MarkType.TrebleClefSign:
                // The other treble clefs, the neutral (drum) clefs and TAB take the treble places.
                case MarkType.ClefTreble8H:
                case MarkType.ClefTreble8L:
                case MarkType.ClefTreble15H:
                case MarkType.ClefTreble15L:
                case MarkType.ClefNeutral1:
                case MarkType.ClefNeutral2:
                case MarkType.ClefTAB:
                    return 0;

                case MarkType.BassClef18LSign:
                case MarkType.BassClef17LSign:
                case MarkType.BassClef19LSign:
                case MarkType.BassClef20LSign:
                case MarkType.BassClef21LSign:
                    return KSFlattensNotes ? (sbyte)3 : (sbyte)1;

                case MarkType.AltoClef22LSign:
                    return KSFlattensNotes ? (sbyte)1 : (sbyte)(-1);

                default:
                    throw new NotSupportedException("Mark is not a clef or MarkType not supported in this version");
            }
        }
        #endregion Accidentals

        #region ParentBar

        /// <summary>
        /// Resets the line whenever the parent changes; the next Update restores the clef's line.
        /// </summary>
        public override void SetParentBar(Bar newParent)
        {
            base.SetParentBar(newParent);
            SetLine(GetDefaultLine(), true, true, UpdateType.CleanupBITX_Suppress);
        }

        /// <summary>
        /// RefreshLines runs before Update so lines match the new bar; Update may dispose the mark
        /// as a duplicate, so only a surviving mark is registered and invalidates the bar's
        /// legal-line range.
        /// </summary>
        internal override void OnAddToParentBarCompleted()
        {
            base.OnAddToParentBarCompleted();
            RefreshLines();
            Update();
            if (!_isDisposed)
            {
                Registered = true;
                ParentBar.KeySigManager.NotifyKSAdded(this);
                ParentBar.InvalidateHighestLowestLegalLines();
            }
        }

        internal override void OnRemoveFromParentBarCompleted(Bar oldParent)
        {
            // Notifying only when Registered keeps KeySigManager's add and remove calls paired,
            // since a mark disposed during its add was never announced.
            if (Registered)
            {
                oldParent.KeySigManager.NotifyKSRemoved(this);
                oldParent.InvalidateHighestLowestLegalLines();
            }
            base.OnRemoveFromParentBarCompleted(oldParent);
        }
        #endregion ParentBar

        #region Dispose stuff

        /// <summary>
        /// Setting suppressUpdates turns Update into a no-op while disposal is pending.
        /// </summary>
        public override void Prepare4Disposal()
        {
            base.Prepare4Disposal();

            suppressUpdates = true;
        }
        #endregion
    }
}
