/*
 * Models a note tail attached to one or more Stem parents, serialized with protobuf-net. Its
 * TailType decides how it is drawn: plain flags, T_connected beams that keep a line state for the
 * 8th, 16th and 32nd levels, and roll types derived from a requested roll target and the first
 * parent stem's shortest tail. Type changes go through SetTType, which clears beam states, toggles
 * never-draw, refreshes visibility and raises TailTypeChanged. Parents register the tail through
 * AddAOIDependent, and on load Ser_Parents and Ser_AddParent rebuild them from UIDs. Static
 * helpers convert between tail types and note durations.
 */
using System;
using System.Linq;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class Tail : MusObj_NoteType, IOwnsParents, IMusObjPlaceHolder_TailExtension
    {
        /// <summary>
        /// Backing field for TType. It changes through SetTType, or through Ser_TType on load,
        /// which skips SetTType's side effects.
        /// </summary>
        private TailType _TType;
        public TailType TType { get { return _TType; } }

        /// <summary>
        /// The roll the caller asked for. Once SetTType has mapped it against the parent stem's
        /// shortest tail, TType may hold a shorter roll or T_none instead.
        /// </summary>
        public TailType RollTarget { get { return _rollTarget; } }

        /// <summary>
        /// Parents in the order given: one element for a single-stem tail, several for a connected
        /// tail, and null when no parents are set. Entries come from an as cast, so a parent that
        /// is not a Stem leaves a null slot.
        /// </summary>
        private Stem[] _parentStems;
        /// <summary>
        /// Beam line states matter only for T_connected; SetTType resets all three to None for any
        /// other type.
        /// </summary>
        private TailConnectedLineState _tailConnectedLineState8th;
        public TailConnectedLineState TailConnectedLineState8th
        {
            get { return _tailConnectedLineState8th; }
            private set { _tailConnectedLineState8th = value; }
        }

        private TailConnectedLineState _tailConnectedLineState16th;
        public TailConnectedLineState TailConnectedLineState16th
        {
            get { return _tailConnectedLineState16th; }
            private set { _tailConnectedLineState16th = value; }
        }

        private TailConnectedLineState _tailConnectedLineState32nd;
        public TailConnectedLineState TailConnectedLineState32nd
        {
            get { return _tailConnectedLineState32nd; }
            private set { _tailConnectedLineState32nd = value; }
        }

        /// <summary>
        /// UIDs read during deserialization. Ser_AddParent looks up each arriving parent here to
        /// find its slot in _parentStems.
        /// </summary>
        private int[] _ser_Parents;

        /// <summary>
        /// Tails refuse the user hide option; their visibility follows TType and the voice setting
        /// instead.
        /// </summary>
        public override bool IsLegalToHide_User { get { return false; } }

        /// <summary>
        /// The ProtoMember numbers identify fields in stored data, so they must stay the same for
        /// saved files to load.
        /// </summary>
        [ProtoMember(1)]
        public TailType Ser_RollTarget { get { return _rollTarget; } set { _rollTarget = value; } }

        [ProtoMember(2)]
        public TailConnectedLineState Ser_TailConnectedLineState8th { get { return _tailConnectedLineState8th; } set { _tailConnectedLineState8th = value; } }
        [ProtoMember(3)]
        public TailConnectedLineState Ser_TailConnectedLineState16th { get { return _tailConnectedLineState16th; } set { _tailConnectedLineState16th = value; } }
        [ProtoMember(4)]
        public TailConnectedLineState Ser_TailConnectedLineState32nd { get { return _tailConnectedLineState32nd; } set { _tailConnectedLineState32nd = value; } }

        /// <summary>
        /// Parents are stored as UIDs. On load the setter only creates empty slots of the right
        /// count, and Ser_AddParent fills them once the referenced stems exist.
        /// </summary>
        [ProtoMember(8)]
        public int[] Ser_Parents
        {
            get
            {
                if (_parentStems == null) { return null; }
                else { return _parentStems.Select(a => { return a.UID; }).ToArray(); }
            }
            set
            {
                _ser_Parents = value;
                _parentStems = new Stem[_ser_Parents.Length];
            }
        }
        /// <summary>
        /// Places a parent at the position of its UID in _ser_Parents, so the stored order holds
        /// whatever order parents arrive in. With _ser_Parents {12, 30}, the stem with UID 30 goes
        /// to slot 1. Only the slot-0 parent is passed on to the base class as its single parent.
        /// </summary>
        protected override void Ser_AddParent(MusObj par)
        {
            int index = GenMethods.IndexOf<int>(_ser_Parents, delegate(int a) { return a == par.UID; });
            _parentStems[index] = par as Stem;
            if (index == 0)
            {
                base.Ser_AddParent(par);
            }
        }

        [ProtoMember(9)]
        public TailType Ser_TType
        {
            get { return _TType; }
            set { _TType = value; }
        }

        public override void AddParentNotes(MusObj[] parentNotes, bool copyParentsStemDir)
        {
            SetParents(parentNotes, copyParentsStemDir);
        }

        /// <summary>
        /// Raised by SetTType with the old and new type when the type really changes. SetTTypeConn
        /// also raises it, passing the same type twice, when only the beam states change.
        /// </summary>
        public event EventHandler<EventArgs_ChangedGeneric<TailType>> TailTypeChanged;

        /////////////////////////////////////////
        /////////////////////////////////////////
        ////////// constructors start ///////////
        /////////////////////////////////////////
        /////////////////////////////////////////
        private TailType _rollTarget=TailType.T_none;
        ///<summary>
        /// Used for serialziation
        /// </summary>
        public Tail()
        {

        }
        /// <summary>
        /// Builds a tail of newTType from an existing one. SetTType runs before Tail_common sets
        /// the parents, so _parentStems is still null and the given type is stored without roll
        /// mapping; this suits Tail2AccompanyingRoll, which computes the type first. A connected
        /// tail keeps tail2Copy's beat span and all new stems, while any other type uses only the
        /// first stem and its span.
        /// </summary>
        public Tail(Tail tail2Copy, TailType newTType, Stem[] newParentStems)
        {
            MusObj_Initial(newParentStems[0].ParentBar.GetSession());
            SetTType(newTType);
            if (newTType == TailType.T_connected)
            {
                Tail_common(tail2Copy.beat, tail2Copy.beat_to, newParentStems);
            }
            else
            {
                Stem parentStem = newParentStems[0];
                SetStemDir(StemDirection, false, false);
                Tail_common(parentStem.beat, parentStem.beat_to, new Stem[] { parentStem });
            }
            
        }
        /// <summary>
        /// Single-stem tail. For a roll other than a flam beam, the request becomes RollTarget and
        /// the stem is set as parent before SetTType runs, so SetTType maps it. If GetShortestTail
        /// returns a T_eighth tail, a T_roll_T_32nd request becomes T_roll_T_16th. Tail_common then
        /// sets the parents again through SetParents.
        /// </summary>
        public Tail(Stem associatedStem, TailType myttype)
        {
            MusObj_Initial(associatedStem.ParentBar.GetSession());

            if (TailTypeIsRoll(myttype) && myttype != TailType.T_flam_beam)
            {
                _rollTarget = myttype;
                _parentStems = new Stem[] { associatedStem };
            }
            

            SetTType(myttype);
            SetStemDir(associatedStem.StemDirection, false, false);

            Tail_common(associatedStem.beat, associatedStem.beat_to, new Stem[] { associatedStem });
        }


        /// <summary>
        /// A connected tail between a left and a right stem.
        /// </summary>
        public Tail(TailConnectedLineState TailConnLineState8th, TailConnectedLineState TailConnLineState16th, TailConnectedLineState TailConnLineState32nd, Stem stemLeft, Stem stemRight)
            : this(TailConnLineState8th, TailConnLineState16th, TailConnLineState32nd, new Stem[] { stemLeft, stemRight })
        {
        }

        /// <summary>
        /// Connected tail across several stems: beat is the earliest stem beat and beat_to the
        /// latest, so stems at 1.0, 1.25 and 1.5 give 1.0 to 1.5. The beam states are stored
        /// directly, without going through SetTType.
        /// </summary>
        public Tail(TailConnectedLineState TailConnLineState8th, TailConnectedLineState TailConnLineState16th, TailConnectedLineState TailConnLineState32nd, Stem[] associatedStems)
        {
            MusObj_Initial(associatedStems[0].ParentBar.GetSession());

            TailConnectedLineState8th = TailConnLineState8th;
            TailConnectedLineState16th = TailConnLineState16th;
            TailConnectedLineState32nd = TailConnLineState32nd;

            float timing = associatedStems.Min(a => a.beat);
            float timing_to = associatedStems.Max(a => a.beat);
            Tail_common(timing, timing_to, associatedStems);
        }

        /// <summary>
        /// Final step shared by the constructors: marks the object as a Tail, attaches the parents,
        /// then runs the base setup with the beat span.
        /// </summary>
        private void Tail_common(float timing, float timing_to, Stem[] associatedStems)
        {
            Type = MusObjType.Tail;
            SetParents(associatedStems, true);

            MusObj_common(timing, timing_to, associatedStems, false);
        }
        /////////////////////////////////////////
        /////////////////////////////////////////
        ////////// constructors end /////////////
        /////////////////////////////////////////
        /////////////////////////////////////////

        public void SetTType(TailType tt)
        {
            // Once parents exist, roll types other than the flam beam are not stored as given.
            // They are replaced by the roll that fits the first parent's shortest tail and
            // RollTarget. Without parents, the value is stored unchanged.
            if (TailTypeIsRoll(tt) && tt != TailType.T_flam_beam && _parentStems != null)
            {
                tt = Tail2AccompanyingRollType(_parentStems[0].GetShortestTail(), RollTarget, _parentStems[0]);
            }


            // When the resulting type equals the current one, nothing happens, including the
            // event.
            if (tt != TType)
            {
                TailType oldTType = TType;
                _TType = tt;
                if (_TType != TailType.T_connected)
                {
                    TailConnectedLineState8th = TailConnectedLineState.None;
                    TailConnectedLineState16th = TailConnectedLineState.None;
                    TailConnectedLineState32nd = TailConnectedLineState.None;
                }
                // T_notWH and T_none are never drawn. Leaving either one clears that flag, while a
                // change between two drawn types leaves it alone.
                if (TType == TailType.T_notWH || TType == TailType.T_none)
                {
                    SetDontDraw_NeverDraw(true);
                }
                else if (oldTType == TailType.T_notWH || oldTType == TailType.T_none)
                {
                    SetDontDraw_NeverDraw(false);
                }

                RefreshVisibility();

                if (TailTypeChanged != null)
                {
                    TailTypeChanged(this, new EventArgs_ChangedGeneric<TailType>(oldTType, TType));
                }
            }
        }

        /// <summary>
        /// Also reapplies an unchanged target while the current type is T_flam_beam, so a flam-beam
        /// tail can return to its mapped roll.
        /// </summary>
        public void SetRollTarget(TailType val) 
        {
            if (_rollTarget != val || TType==TailType.T_flam_beam)
            {
                _rollTarget = val; 
                SetTType(RollTarget);
            }
        }
        /// <summary>
        /// Updates a connected tail's beam states without touching TType; the event then carries
        /// equal old and new types.
        /// </summary>
        public void SetTTypeConn(TailConnectedLineState a8th, TailConnectedLineState a16th, TailConnectedLineState a32nd)
        {
            if (TailConnectedLineState8th != a8th || TailConnectedLineState16th != a16th || TailConnectedLineState32nd != a32nd)
            {
                TailConnectedLineState8th = a8th;
                TailConnectedLineState16th = a16th;
                TailConnectedLineState32nd = a32nd;

                if (TailTypeChanged != null)
                {
                    TailTypeChanged(this, new EventArgs_ChangedGeneric<TailType>(TType, TType));
                }
            }
        }

        internal Stem[] GetParents_Stem() { return _parentStems; }

        public IMusObjPlaceHolder[] GetParents()
        {
            return GetParents_Stem().Select(a=>(IMusObjPlaceHolder)a).ToArray();
        }

        /// <summary>
        /// Returns the earliest parent by beat using BeatComparer, with GnOrder breaking ties.
        /// First needs at least one parent.
        /// </summary>
        public IMusObjPlaceHolder_StemExtension GetParentLeft() { return GetParents_Stem().OrderBy(a => a.beat, Comparers.BeatComparer).ThenBy(a => a.GnOrder).First(); }

        /// <summary>
        /// Null with a single parent; otherwise the latest parent, using the same ordering as
        /// GetParentLeft.
        /// </summary>
        public IMusObjPlaceHolder_StemExtension GetParentRight()
        {
            if (GetParents_Stem().Length <= 1) { return null; }
            return GetParents_Stem().OrderBy(a => a.beat, Comparers.BeatComparer).ThenBy(a => a.GnOrder).Last();
        }

        /// <summary>
        /// Recomputes a roll tail after its stem's plain tail changes; T_none counts as a roll
        /// here. A flam beam keeps its type and only calls RefreshRollAlignment. Other rolls are
        /// mapped from nonRollType. When SetTType leaves the type as it was, it does nothing, so
        /// the alignment refresh is called directly.
        /// </summary>
        internal void UpdateRollTailType(Tail nonRollType, Stem myParStem)
        {
            if (TailTypeIsRoll(this))
            {
                if (TType == TailType.T_flam_beam)
                {
                    VR.RefreshRollAlignment(nonRollType);
                }
                else
                {
                    TailType rollTtype = Tail2AccompanyingRollType(nonRollType, myParStem);
                    TailType oldTtype = TType;
                    SetTType(rollTtype);
                    if (TType == oldTtype)
                    {
                        VR.RefreshRollAlignment(nonRollType);
                    }
                }
            }
        }


        public void SetParents(MusObj newParents, bool copyParentsStemDir)
        {
            SetParents(new MusObj[] { newParents }, copyParentsStemDir);
        }
        public void SetParents(IMusObjPlaceHolder_StemExtension[] newParents)
        {
            SetParents(newParents.Where(a => a != null).Select(a => a as MusObj).ToArray(), true);
        }
        /// <summary>
        /// Replaces all parents. Old parents are unregistered first, beat and beat_to follow the
        /// left and right parents, and each new parent gets this tail through AddAOIDependent.
        /// suppressAOICalculations is saved and restored around the registrations, so an outer
        /// suppression is kept. Finally, the earliest-beat parent becomes the base single parent.
        /// </summary>
        public void SetParents(MusObj[] newParents, bool copyParentsStemDir)
        {
            RemoveParents();
            if (newParents != null && newParents.Length > 0)
            {
                bool origSuppressValue = suppressAOICalculations;
                suppressAOICalculations = true;
                _parentStems = newParents.Select(a => a as Stem).ToArray();

                if (GetParentLeft() is IMusObjPlaceHolder_NoteType)
                {
                    SetBeat(((IMusObjPlaceHolder)GetParentLeft()).beat, true);
                    IMusObjPlaceHolder parentRight = GetParentRight() as IMusObjPlaceHolder;
                    if (parentRight != null)
                    {
                        // With a right parent, the span runs from the left stem's beat to the
                        // right stem's beat; with one parent, beat_to is not changed here.
                        beat_to = ((IMusObjPlaceHolder)parentRight).beat;
                    }
                }

                for (int i = 0; i < newParents.Length; i++)
                {
                    if (newParents[i] != null)
                    {
                        newParents[i].AddAOIDependent(this, copyParentsStemDir);
                    }
                }

                suppressAOICalculations = origSuppressValue;

                SetParent(GenMethods.Min(newParents, a => a.beat), copyParentsStemDir);
            }
        }

        /// <summary>
        /// Calls RemoveAOIDependent on every stem before dropping the array, then clears the base
        /// parent. The base parent is cleared even when _parentStems was already null.
        /// </summary>
        public void RemoveParents()
        {
            if (_parentStems != null)
            {
                foreach (Stem parentStem in _parentStems)
                {
                    parentStem.RemoveAOIDependent(this, false);
                }
                _parentStems = null;
            }
            RemoveParent();
        }


        /// <summary>
        /// ParentBar can be null before the tail joins a bar, and RefreshVisibility then does
        /// nothing, so it runs again here.
        /// </summary>
        internal override void OnAddToParentBarCompleted()
        {
            
            RefreshVisibility();
            base.OnAddToParentBarCompleted();
        }

        /// <summary>
        /// Plain flags, connected beams, T_notWH and T_packed are hidden as helper notes when the
        /// voice setting HideStemsAndStandardTails is on. Rolls, flam beams and T_none are never
        /// hidden by that flag. Without a ParentBar nothing happens.
        /// </summary>
        public void RefreshVisibility()
        {
            if (ParentBar!=null)
            {
                if (TailTypeIsStandardType(TType) || TType==TailType.T_packed)
                {
                    SetDontDraw_SingleFlag(DontDraw_Reasons.Hidden_HelperNote, ParentBar.parentVoice.settings.HideStemsAndStandardTails);
                }
                else
                {
                    SetDontDraw_SingleFlag(DontDraw_Reasons.Hidden_HelperNote, false);
                }
            }
        }

        /// <summary>
        /// The base parent is the earliest-beat stem, matching what SetParents passes to SetParent.
        /// </summary>
        public override IMusObjPlaceHolder GetParent() { return GenMethods.Min(GetParents_Stem(), a => a.beat); }

        /// <summary>
        /// Roll tails, which here include T_none and flam beams, keep their own stem direction when
        /// copied; other types use the ordinary object rule.
        /// </summary>
        protected override CopyRule GetCopyRule_Override()
        {
            if (!TailTypeIsRoll(TType)) { return CopyRule.MusObject; } else { return CopyRule.EnforceSelfStemDirection; }
        }

        /// <summary>
        /// Marks the tail disposed and unregisters it from its stems before the base class
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            _isDisposed = true;
            RemoveParents();
            
            base.Dispose();
        }

        /// <summary>
        /// The area returned is VR's AreaOfInfluence after VR.CalcAOI has run.
        /// </summary>
        protected override RectangleInt CalcAOI()
        {
            VR.CalcAOI();
            return VR.AreaOfInfluence;
        }

        /// <summary>
        /// Each listed TailType is accepted without change; any other value throws
        /// NotSupportedException.
        /// </summary>
        public static void SetAutoArrangeParams(Tail t)
        {

            switch (t.TType)
            {
                case TailType.T_connected:
                    break;
                case TailType.T_none:
                    break;
                case TailType.T_packed:
                    break;
                case TailType.T_roll_T_8th:
                    break;
                case TailType.T_roll_T_16th:
                    break;
                case TailType.T_roll_T_32nd:
                    break;
                case TailType.T_notWH:
                    break;
                case TailType.T_eighth:
                    break;
                case TailType.T_sixteenth:
                    break;
                case TailType.T_thirtysecond:
                    break;
                case TailType.T_flam_beam:
                    break;
                default:
                    throw new NotSupportedException("Tail type type not supported in this version");
            }
        }

        public static bool TailTypeIsRoll(Tail t)
        {
            return TailTypeIsRoll(t.TType);
        }
        /// <summary>
        /// T_none and T_flam_beam count as rolls here, so a roll that mapped to T_none is still
        /// remapped by SetTType later.
        /// </summary>
        public static bool TailTypeIsRoll(TailType t)
        {
            switch (t)
            {
                case TailType.T_connected:
                    return false;
                case TailType.T_none:
                    return true;
                case TailType.T_packed:
                    return false;
                case TailType.T_roll_T_8th:
                    return true;
                case TailType.T_roll_T_16th:
                    return true;
                case TailType.T_roll_T_32nd:
                    return true;
                case TailType.T_notWH:
                    return false;
                case TailType.T_eighth:
                    return false;
                case TailType.T_sixteenth:
                    return false;
                case TailType.T_thirtysecond:
                    return false;
                case TailType.T_flam_beam:
                    return true;
                default:
                    throw new NotSupportedException("tailtype type not supported in this version");
            }
        }
        /// <summary>
        /// Standard types are the plain flags, T_notWH and T_connected; RefreshVisibility hides
        /// these when HideStemsAndStandardTails is set.
        /// </summary>
        public static bool TailTypeIsStandardType(TailType t)
        {
            switch (t)
            {
                case TailType.T_connected:
                    return true;
                case TailType.T_none:
                    return false;
                case TailType.T_packed:
                    return false;
                case TailType.T_roll_T_8th:
                    return false;
                case TailType.T_roll_T_16th:
                    return false;
                case TailType.T_roll_T_32nd:
                    return false;
                case TailType.T_notWH:
                    return true;
                case TailType.T_eighth:
                    return true;
                case TailType.T_sixteenth:
                    return true;
                case TailType.T_thirtysecond:
                    return true;
                case TailType.T_flam_beam:
                    return false;
                default:
                    throw new NotSupportedException("tailtype type not supported in this version");
            }
        }

        /// <summary>
        /// T_roll_T_32nd, T_flam_beam and any unlisted value, including non-roll types, fall
        /// through to THIRTYSECOND.
        /// </summary>
        public static DurationLengthType RollToDurationLengthType(TailType assocRoll)
        {
            switch (assocRoll)
            {
                case TailType.T_none:
                    return DurationLengthType.NONE;
                case TailType.T_roll_T_8th:
                    return DurationLengthType.EIGHTH;
                case TailType.T_roll_T_16th:
                    return DurationLengthType.SIXTEENTH;
                case TailType.T_roll_T_32nd:
                case TailType.T_flam_beam:
                default:
                    return DurationLengthType.THIRTYSECOND;
            }
        }
        /// <summary>
        /// 1/32=32, 1/4t=4, see enum DurationLengthType for values
        /// </summary>
        public static DurationLengthType TailType2DurationLengthTypeUnDotted_tup(Tail t, Stem parentStem2BRolled)
        {
            // A null tail counts as T_notWH, which gives QUARTER. Roll types map in reverse order:
            // T_roll_T_8th gives SIXTEENTH, T_roll_T_16th gives EIGHTH and T_roll_T_32nd gives
            // QUARTER, while T_packed gives NONE.
            switch (t == null ? TailType.T_notWH : t.TType)
            {

                case TailType.T_connected:
                    return TailType2DurationLengthTypeUnDotted_tup_connected(t, parentStem2BRolled);
                case TailType.T_roll_T_16th:
                case TailType.T_eighth:
                    return DurationLengthType.EIGHTH;
                case TailType.T_none:
                case TailType.T_roll_T_32nd:
                case TailType.T_notWH:
                case TailType.T_flam_beam:
                    return DurationLengthType.QUARTER;
                case TailType.T_roll_T_8th:
                case TailType.T_sixteenth:
                    return DurationLengthType.SIXTEENTH;
                case TailType.T_thirtysecond:
                    return DurationLengthType.THIRTYSECOND;
                case TailType.T_packed:
                    return DurationLengthType.NONE;
                default:
                    throw new NotSupportedException("Tail type type not supported in this version");
            }
        }
        /// <summary>
        /// Finds the shortest beam level that touches the given stem. The stem at the tail's start
        /// beat looks for Joiner states, any other stem looks for Splitter, and a NonCapped level
        /// touches both. Levels are checked from 32nd up to 8th, so a start stem with a Splitter
        /// 32nd and a Joiner 16th gives SIXTEENTH. A stem touched by no level throws.
        /// </summary>
        private static DurationLengthType TailType2DurationLengthTypeUnDotted_tup_connected(Tail t, Stem parentStem2BRolled)
        {
            if (t.TType == TailType.T_connected)
            {
                var tts = GenMethods.BeatEquals(parentStem2BRolled.beat, t.beat) ? TailConnectedLineState.Joiner : TailConnectedLineState.Splitter;
                if (t.TailConnectedLineState32nd == TailConnectedLineState.NonCapped || t.TailConnectedLineState32nd == tts)
                {
                    return DurationLengthType.THIRTYSECOND;
                }
                else if(t.TailConnectedLineState16th == TailConnectedLineState.NonCapped || t.TailConnectedLineState16th == tts)
                {
                    return DurationLengthType.SIXTEENTH;
                }
                else if(t.TailConnectedLineState8th == TailConnectedLineState.NonCapped || t.TailConnectedLineState8th == tts)
                {
                    return DurationLengthType.EIGHTH;
                }
                else
                {
                    throw new Exception("Specified stem does not touch any connected tail");
                }
            }
            else
            {
                throw new NotSupportedException("Tail type type not supported in this version (Tail Type must be T_connected)");
            }
        }


        public static TailType Tail2AccompanyingRollType(Tail nonRollType, Stem parentStem2BRolled)
        {
            return Tail2AccompanyingRollType(nonRollType, TailType.T_roll_T_32nd, parentStem2BRolled);
        }

        /// <summary>
        /// Quarter notes and longer keep the target roll. On an eighth, T_roll_T_32nd becomes
        /// T_roll_T_16th and T_roll_T_16th becomes T_roll_T_8th. On a sixteenth, T_roll_T_32nd
        /// becomes T_roll_T_8th. Every other combination gives T_none, and a flam beam target is
        /// returned unchanged.
        /// </summary>
        public static TailType Tail2AccompanyingRollType(Tail nonRollType, TailType target, Stem parentStem2BRolled)
        {
            if (target == TailType.T_flam_beam)
            {
                return TailType.T_flam_beam;
            }

            switch (TailType2DurationLengthTypeUnDotted_tup(nonRollType, parentStem2BRolled))
            {
                case DurationLengthType.WHOLE:
                case DurationLengthType.HALF:
                case DurationLengthType.QUARTER:
                    return target;
                case DurationLengthType.EIGHTH:
                    if (target == TailType.T_roll_T_32nd)
                    {
                        return TailType.T_roll_T_16th;
                    }
                    else if (target == TailType.T_roll_T_16th)
                    {
                        return TailType.T_roll_T_8th;
                    }
                    else
                    {
                        return TailType.T_none;
                    }
                case DurationLengthType.SIXTEENTH:
                    if (target == TailType.T_roll_T_32nd)
                    {
                        return TailType.T_roll_T_8th;
                    }
                    else
                    {
                        return TailType.T_none;
                    }
                case DurationLengthType.THIRTYSECOND:
                    return TailType.T_none;
                case DurationLengthType.NONE:
                    return TailType.T_none;
                default:
                    throw new NotSupportedException("Tail type type not supported in this version");
            }
        }

        /// <summary>
        /// Builds the roll tail for parentStem with a T_roll_T_32nd target through the copying
        /// constructor, which stores the computed type without remapping it.
        /// </summary>
        public static Tail Tail2AccompanyingRoll(Tail nonRollType, Stem parentStem)
        {
            TailType rollType = Tail2AccompanyingRollType(nonRollType, parentStem);
            return new Tail(nonRollType, rollType, new Stem[] { parentStem });
        }

        /// <summary>
        /// Picks one note's flag from its duration in beats. A value of 1 or more gives T_notWH,
        /// 0.5 or dotted 0.75 an eighth, 0.25 or 0.375 a sixteenth, and 0.125 or 0.1875 a
        /// thirty-second. Grace-note-sized notes are forced to 0.5, giving an eighth with
        /// addFlamStrike set. Other values, such as 1/3, throw.
        /// </summary>
        public static TailType DurationTup2TailType_Singular(float dur_tup, bool isGraceNoteSized, out bool addFlamStrike)
        {
            addFlamStrike = false;

            if (isGraceNoteSized) { dur_tup = .5f; }

            if (GenMethods.Beat1LargerThanOrEqual(dur_tup, 1))
            {
                return TailType.T_notWH;
            }
            else if (GenMethods.BeatsEqual(dur_tup, .5f) || GenMethods.BeatsEqual(dur_tup, .75f))
            {
                if (isGraceNoteSized) { addFlamStrike = true; }
            
                return TailType.T_eighth;
            }
            else if (GenMethods.BeatsEqual(dur_tup, .25f) || GenMethods.BeatsEqual(dur_tup, .375f))
            {
                return TailType.T_sixteenth;
            }
            else if (GenMethods.BeatsEqual(dur_tup, .125f) || GenMethods.BeatsEqual(dur_tup, .1875f))
            {
                return TailType.T_thirtysecond;
            }
            else
            {
                throw new NotSupportedException("Note duration '" + dur_tup + "' not supported");
            }

        }

        /// <summary>
        /// Counts the beam lines of a connected tail that reach the stem at parentBeat. The 8th
        /// line always counts. The 16th and 32nd lines count when NonCapped or when they match the
        /// stem's end: Splitter if the tail ends at or before parentBeat, Joiner otherwise. With
        /// beat_to 2.0, parentBeat 2.0, a Splitter 16th and a Joiner 32nd, the result is 2.
        /// </summary>
        public static int NoConnTailsTouchingParentStem(Tail t, float parentBeat)
        {
            TailConnectedLineState thisTI;
            if (GenMethods.BeatSmallerThanOrEqual(t.beat_to, parentBeat)) { thisTI = TailConnectedLineState.Splitter; } else { thisTI = TailConnectedLineState.Joiner; }



            int output = 1;
            if (t.TailConnectedLineState16th == TailConnectedLineState.NonCapped || t.TailConnectedLineState16th == thisTI) { output++; }
            if (t.TailConnectedLineState32nd == TailConnectedLineState.NonCapped || t.TailConnectedLineState32nd == thisTI) { output++; }

            return output;
        }



    }
}
