/*
 * Represents a key signature mark whose pitch sets come from its KeySigType and whose drawn
 * accidentals are placed on staff lines chosen by the preceding clef in the parent bar. Setting
 * KSType rebuilds Pitches, Accidentals, PitchesAll and FlattensNotes, then the line arrays. After
 * deserialisation, the first post-load pass does the same rebuild, because Ser_KSType sets only
 * the backing field. Update keeps the mark's line in step with its clef, and disposes the mark
 * when it repeats the previous key signature under an equivalent clef. When the mark is added to a
 * bar, it refreshes its lines and runs Update, then registers with the bar's KeySigManager only if
 * it survived; on removal it unregisters only if it was registered.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF;
using ST.SydeRio;
using System.Windows;
using ST;

namespace DRWPF {
    /// <summary>
    /// NB The behaviour of KeySigs is non-standard, ie not like other Marks. Once created, only the specified line may be used,
    /// and this is ultimately defined by the KeySignature's parent bar's clef, not the KeySignature itself.
    /// 
    /// In the code, the KeySignature's Line property and SetLine methods are essentially redundant,
    /// and in their place is the KeySignature's parent bar's clef's Line.
    /// </summary>
    [ProtoContract]
    public class KeySignature : Mark {
        private KeySigType _KSType;
        private sbyte[] _accidentalLines_Visible = new sbyte[0];
        private sbyte[] _accidentalLines = new sbyte[0];
        /// <summary>
        /// NB SetPitchesAndAccidentals must run before RefreshLines, because placing the lines
        /// reads Accidentals and FlattensNotes.
        /// </summary>
        public KeySigType KSType {
            get {
                return _KSType;
            }
            set {
                _KSType = value;
                SetPitchesAndAccidentals();
                RefreshLines();
            }
        }
        // NB Necessary to provide anything more than just the Accidentals as the enharmonic accidental may have multiple members,
        // eg two flats are required to convert locrian into its left hand neighbour (superlocrian, E flat superlocrian)
        public PitchSimple[] Pitches {
            get;
            private set;
        }
        public PitchSimple[] Accidentals {
            get;
            private set;
        }
        public Pitch[] PitchesAll {
            get;
            private set;
        }
        public sbyte[] AccidentalLines_Visible {
            get {
                return _accidentalLines_Visible;
            }
        }
        public sbyte[] AccidentalLines {
            get {
                return _accidentalLines;
            }
        }
        /// <summary>
        /// May either be musb or mush
        /// </summary>
        public MarkType Accidental {
            get;
            private set;
        }
        public bool FlattensNotes {
            get {
                return _flattensNotes;
            }
            // Also picks Accidental: musb for flat keys, musn for C and mush for the rest; it
            // reads KSType, so _KSType must already hold the new value.
            private set {
                _flattensNotes = value;
                if (_flattensNotes)
                    Accidental = MarkType.musb;
                else {
                    if (KSType == KeySigType.C)
                        Accidental = MarkType.musn;
                    else
                        Accidental = MarkType.mush;
                }
            }
        }
        private bool _flattensNotes;
        [ProtoMember(9)]
        public KeySigType Ser_KSType {
            get {
                return _KSType;
            }
            set {
                _KSType = value;
            }
        }
        /// <summary>
        /// Set by Prepare4Disposal so that a later Update does nothing.
        /// </summary>
        public bool suppressUpdates = false;
        /// <summary>
        /// Set by Update just before DeepDispose when the mark duplicates the previous key
        /// signature.
        /// </summary>
        public bool selfDestructed = false;
        [ProtoMember(10)]
        public bool Ser_Registered {
            get {
                return Registered;
            }
            set {
                Registered = value;
            }
        }
        private bool Registered = false;
        protected override void PostDeserialisation_TopDown_Override(int pass) {
            base.PostDeserialisation_TopDown_Override(pass);
            // The rebuild runs once, on the first pass only.
            if (pass == ExecuteOnPassNo.First()) {
                SetPitchesAndAccidentals();
                RefreshLines();
            }
        }

        public KeySignature() { }
        public KeySignature(float timing, KeySigType kst, Session sess)
          : base(MarkType.ksig, timing, 0, sess) {
            KSType = kst;
        }

        public void Update() {
            if (!this.IsDisposed && !suppressUpdates) {
                // The line is forced to the associated clef's line and the accidental lines are
                // recomputed, so the KeySignature's own line never diverges from the clef's.
                Mark prevClef = GetAssocClef();
                if (prevClef.line != this.line) {
                    SetLine(prevClef.line, false, false);
                    this.RefreshLines();
                }
                bool shouldDispose;
                // After DeepDispose the method returns at once, so nothing else runs on the
                // disposed mark.
                if (CalcIsSameAsPreviousKS(prevClef, out shouldDispose)) {
                    selfDestructed = true;
                    DeepDispose();
                    return;
                } else {
                    // A same-type signature under a non-equivalent clef is kept but given the
                    // RedundantKS DontDraw flag; every other surviving case clears that flag.
                    if (shouldDispose)
                        SetDontDraw_SingleFlag(DontDraw_Reasons.RedundantKS, true);
                    else
                        SetDontDraw_SingleFlag(DontDraw_Reasons.RedundantKS, false);
                }

                // A C signature draws the previous key's accidentals, so its lines change whenever
                // the preceding signature does.
                if (KSType == KeySigType.C)
                    RefreshLines();
                this.SetAOI();
            }
        }

        private void SetPitchesAndAccidentals() {
            Pitches = PitchMethods_Base.GetPitches(_KSType, false).ToArray();
            PitchesAll = GetPitchesAll(_KSType, false).ToArray();
            Accidentals = PitchMethods_Base.GetPitches(_KSType, true).ToArray();
            // FlattensNotes is set last so that the Accidental it chooses uses the current KSType.
            FlattensNotes = SymbolAndEnumMethods.KSFlattensNotes(KSType);
        }
        private void RefreshLines() {
            // Without a parent bar there is no clef or previous signature to place against, so the
            // lines keep their old values.
            if (ParentBar != null) {
                KeySignature prev = ParentBar.GetPrevKS(beat, this);
                Mark prevClef = ParentBar.GetPrevClef(beat);
                RefreshLines_Override(prevClef.Marktype, prevClef.line, prev);
            }
        }
        public void RefreshLines_Override(MarkType prevClefMt, sbyte prevClefLine, KeySignature prevKSOrNull) { // < exposed for use during load time
            // The visible lines must be computed first, because GetAllAccidentalLines expands
            // them.
            this._accidentalLines_Visible = GenerateAccidentals2Draw(prevKSOrNull, prevClefMt, prevClefLine);
            this._accidentalLines = GetAllAccidentalLines();
        }
        /// <summary>
        /// * This method returns a bool, IF the keysigs are similar, the new one should dispose, BUT there's the factor
        /// that the ND_Signatures are similar for 2 functionally equivalent clefs, yet there's the
        /// need to detect sameKSButDiffClef values so that these marks themselves can be displayed.
        /// </summary>
        /// <param name="preClef"></param>
        /// <param name="sameTypeButDontDispose"></param>
        /// <returns></returns>
        public bool CalcIsSameAsPreviousKS(Mark preClef, out bool sameTypeButDontDispose) {
            KeySignature prevKS = ParentBar.GetPrevKS(beat, this);
            return CalcIsSameAsPreviousKS(this.KSType, preClef, prevKS, out sameTypeButDontDispose);
        }
        public static bool CalcIsSameAsPreviousKS(KeySigType thisKSType, Mark preClef, KeySignature prevKS, out bool sameTypeButDontDispose) {
            bool result;
            // Same type with C always counts as a duplicate. Same type with another key is a
            // duplicate only if both clefs are equivalent; otherwise sameTypeButDontDispose is
            // true. A different type, or no previous signature, gives false for both outputs.
            if (prevKS != null && prevKS.KSType == thisKSType) {
                if (thisKSType == KeySigType.C) // NB if two Cs on the same line, always deem the new one to be the same as the previous one.
                    result = true;
                else {
                    Mark prevprevClef = prevKS.GetAssocClef();
                    result = ClefsAreFunctionallyEquivalentForKS(preClef, prevprevClef);
                }
                sameTypeButDontDispose = !result;
            } else {
                sameTypeButDontDispose = false;
                result = false;
            }
            return result;
        }

        public static bool ClefsAreFunctionallyEquivalentForKS(Mark clef1, Mark clef2) {
            // Null clefs are never equivalent. Otherwise the types must be related and the
            // middle-C lines must differ by a multiple of 7: a gap of 7 or 0 passes, a gap of 3
            // does not.
            return clef1 != null && clef2 != null && SymbolAndEnumMethods.RelatedClefTypes(clef1.Marktype).Contains(clef2.Marktype) && (PitchMethods.LineOfMiddleC_CMaj(clef1) - PitchMethods.LineOfMiddleC_CMaj(clef2)) % 7 == 0;
        }
        public sbyte GetDefaultLine() {
            return 0;
        }
        public Mark GetAssocClef() {
            return ParentBar.GetPrevClef(beat, this, false);
        }
        public SortedSet<Pitch> GetPitchesAll(KeySigType k, bool onlyReturnAccidentals) {
            // Uses this instance's Accidentals and Pitches arrays together with k, not values
            // derived from k alone.
            return PitchMethods_Base.GetPitchesAll(Accidentals, Pitches, k, onlyReturnAccidentals);
        }
        /// <summary>
        /// Simple method which returns true if the pitch p needs neutralising due to being enharmonic to one of the key sig's pitches.
        ///
        /// (But don't need to when it's a KSig member)
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool Replaces(PitchSimple p) {
            if (this.KSType == KeySigType.C) // NB there's no need to call this method, and in this case
                                             // neutralising a note against a C major key signature is not allowed
                return false;
            // The pitch is moved to its enharmonic neighbour in the key's direction (lower for
            // flat keys, higher otherwise). It is replaced if that neighbour is one of the key's
            // accidentals.
            PitchSimple p2 = FlattensNotes ? PitchMethods_Base.ToLowerPitch(p) : PitchMethods_Base.ToHigherPitch(p);
            return Accidentals.Contains(p2);
        }
        /// <summary>
        /// Returns the pitch to which the supplied pitch is going to map to
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Pitch Modify(Pitch p) {
            // Pitches that are themselves key accidentals are left alone. Other enharmonic matches
            // move one Pitch step: down for sharp keys and up for flat keys.
            if (Replaces(p.Pitch2SimplePitch()) && !Accidentals.Contains(p.Pitch2SimplePitch()))
                if (!FlattensNotes)
                    return (Pitch)((short)p - 1);
                else
                    return (Pitch)((short)p + 1);
            else
                return p;
        }
        public Pitch Unmodify(Pitch p) {
            return p.Unmodify(Accidentals, FlattensNotes);
        }
        private sbyte[] GetAllAccidentalLines() {
            List<int> outLines = new List<int>();
            // Each visible line is copied at every octave (7 lines) within the sbyte range. For
            // example, 3 gives 3, 10, …, 122 and -4, -11, …, -123. The int counter keeps the
            // additions from wrapping. Duplicates are not removed, and the result is sorted
            // ascending.
            for (int i = 0; i < AccidentalLines_Visible.Length; i++) {
                int lineOfAccidental = AccidentalLines_Visible[i];
                // Iterate down from the line_visible
                while (lineOfAccidental <= sbyte.MaxValue) {
                    outLines.Add(lineOfAccidental);
                    lineOfAccidental += 7;
                }
                // Iterate up from (line_visible - 7)
                lineOfAccidental = AccidentalLines_Visible[i] - (int)7;
                while (lineOfAccidental >= sbyte.MinValue) {
                    outLines.Add(lineOfAccidental);
                    lineOfAccidental -= 7;
                }
            }
            outLines.Sort();
            return outLines.Select(a => (sbyte)a).ToArray();
        }
        public bool RequiresRHSPadding() {
            // Padding is needed unless the bar holds a Time mark at beat 0.5 while this signature
            // sits at beat 0.2. Without a parent bar, no padding is needed.
            return (null != ParentBar &&
                    !(ParentBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.Time && a.beat.BeatEquals(0.5f) && beat.BeatEquals(0.2f))));
        }
        /// <summary>
        /// Used by the C case to reproduce the previous signature's lines, so its naturals are
        /// drawn where that key's accidentals were.
        /// </summary>
        public void GenerateAccidentals2Draw(out sbyte[] lines) {
            KeySignature prev = ParentBar.GetPrevKS(beat, this);
            Mark prevClef = ParentBar.GetPrevClef(beat);
            lines = GenerateAccidentals2Draw(prev, prevClef.Marktype, prevClef.line);
        }
        private sbyte[] GenerateAccidentals2Draw(KeySignature prev, MarkType prevClefmt, sbyte prevClefLine) {
            GenerateAccidentals2Draw(this, prev, prevClefmt, prevClefLine, out sbyte[] lines, out MarkType accidentalType);
            return lines;
        }
        /// <summary>
        /// Exposed for use at load-time by KSM
        /// </summary>
        /// <param name="KSType"></param>
        /// <param name="prevKS"></param>
        /// <param name="prevClefmt"></param>
        /// <param name="prevClefLine"></param>
        /// <param name="lines"></param>
        /// <param name="accidentalType"></param>
        public static void GenerateAccidentals2Draw(
          KeySignature KSType, KeySignature prevKS, MarkType prevClefmt, sbyte prevClefLine, out sbyte[] lines, out MarkType accidentalType) {
            // A C signature gets naturals on the previous key's lines, or no lines if there is no
            // previous key or it is also C.
            if (KSType.KSType == KeySigType.C) {
                GenerateAccidentals2Draw_C(prevKS, out lines);
                accidentalType = MarkType.musn;
            } else {
                lines = new sbyte[KSType.Accidentals.Length];
                accidentalType = KSType.FlattensNotes ? MarkType.musb : MarkType.mush;
                // These bounds depend on the clef type and on flat versus sharp. For a treble clef
                // with sharps they are 9 and 1.
                sbyte mustBeAboveLine = AccidentalsMustBeAboveLine(prevClefmt, prevClefLine, KSType.FlattensNotes);
                sbyte mustBeBelowLine = AccidentalsMustBeBelowLine(prevClefmt, prevClefLine, KSType.FlattensNotes);
                // MINIMUM_LINE holds the last placed line. Starting it at sbyte.MaxValue makes the
                // first Math.Min fall back to mustBeAboveLine.
                sbyte MINIMUM_LINE = sbyte.MaxValue;
                bool alternateUpdowns = !KSType.FlattensNotes;
                for (int i = 0; i < KSType.Accidentals.Length; i++) {
                    PitchSimple p = KSType.Accidentals[i];
                    bool moveDown;
                    // For sharp keys moveDown is true at i = 0, 2, 4…; for flat keys it is true at
                    // i = 1, 3…. A moving-down accidental searches from the lower of the previous
                    // line and the bound, which produces the zigzag.
                    if ((i + 1) % 2 == 0)
                        moveDown = !alternateUpdowns;
                    else
                        moveDown = alternateUpdowns;
                    sbyte lineAbove = PitchMethods.GetLineOfNextAbove(moveDown ? Math.Min(MINIMUM_LINE, mustBeAboveLine) : mustBeAboveLine, p, prevClefmt, prevClefLine, KSType);
                    // The chosen line is raised by octaves until it lies strictly above
                    // mustBeBelowLine. For example, with a bound of 1 a result of 1 becomes 8.
                    while (lineAbove <= mustBeBelowLine)
                        lineAbove += 7;
                    lines[i] = lineAbove;
                    MINIMUM_LINE = lineAbove;
                }
            }
        }
        private static void GenerateAccidentals2Draw_C(KeySignature prev, out sbyte[] lines) {
            if (prev == null || prev.KSType == KeySigType.C)
                lines = new sbyte[0];
            else
                prev.GenerateAccidentals2Draw(out lines);
        }
        private static sbyte AccidentalsMustBeAboveLine(MarkType prevClefmt, sbyte prevClefLine, bool KSFlattensNotes) {
            // Any mark type that is not listed throws NotSupportedException, so the previous mark
            // passed in must be one of these clefs.
            switch (prevClefmt) {
                case MarkType.bass:
                    return KSFlattensNotes ? (sbyte)10 : (sbyte)8;
                case MarkType.treble:
                case MarkType.tenor:
                case MarkType.alto:
                case MarkType.treblemv8:
                case MarkType.treblePmv8:
                    return KSFlattensNotes ? (sbyte)11 : (sbyte)9;
                case MarkType.crotchetSTemNeUC:
                case MarkType.crotchetSTemPosCorNUC:
                case MarkType.crotchetSTemPosCorrUC:
                case MarkType.crotchetSTemPosDisrUC:
                case MarkType.crotchetSTemPosCarrUC:
                case MarkType.crotchetSTemPosCnsnUC:
                case MarkType.crotchetSTemPosDissUC:
                case MarkType.crotchetSTemPosCarsUC:
                    return KSFlattensNotes ? (sbyte)9 : (sbyte)7;
                default: throw new System.NotSupportedException("Mark is not a clef or MarkType not supported in this version");
            }
        }
        private static sbyte AccidentalsMustBeBelowLine(MarkType prevClefmt, sbyte prevClefLine, bool KSFlattensNotes) {
            switch (prevClefmt) {
                case MarkType.bass: return (sbyte)0;
                case MarkType.treble:
                case MarkType.tenor:
                case MarkType.alto:
                case MarkType.treblemv8:
                case MarkType.treblePmv8:
                    return KSFlattensNotes ? (sbyte)3 : (sbyte)1;
                case MarkType.crotchetSTemNeUC:
                case MarkType.crotchetSTemPosCorNUC:
                case MarkType.crotchetSTemPosCorrUC:
                case MarkType.crotchetSTemPosDisrUC:
                case MarkType.crotchetSTemPosCarrUC:
                case MarkType.crotchetSTemPosCnsnUC:
                case MarkType.crotchetSTemPosDissUC:
                case MarkType.crotchetSTemPosCarsUC:
                    return KSFlattensNotes ? (sbyte)1 : (sbyte)(-1);
                default: throw new System.NotSupportedException("Mark is not a clef or MarkType not supported in this version");
            }
        }
        public override void SetParentBar(Bar newParent) {
            base.SetParentBar(newParent);
            // Reparenting resets the line to 0; Update later moves it to the clef's line.
            SetLine(GetDefaultLine(), true, true);
        }
        internal override void OnAddToParentBarCompleted() {
            base.OnAddToParentBarCompleted();
            // Update may dispose the mark, so registration and invalidation happen only if it
            // survived.
            RefreshLines();
            Update();
            if (!this._isDisposed) {
                this.Registered = true;
                ParentBar.KeySigManager.NotifyKSAdded(this);
                ParentBar.InvalidateHighestLowestLegalLines();
            }
        }
        internal override void OnRemoveFromParentBarCompleted(Bar oldParent) {
            if (this.Registered) {
                // The KeySigManager is notified before the base removal completes, while oldParent
                // is still passed in.
                oldParent.KeySigManager.NotifyKSRemoved(this);
                oldParent.InvalidateHighestLowestLegalLines();
            }
            base.OnRemoveFromParentBarCompleted(oldParent);
        }
        public override void Prepare4Disposal() {
            base.Prepare4Disposal();
            this.suppressUpdates = true;
        }
    }
}
