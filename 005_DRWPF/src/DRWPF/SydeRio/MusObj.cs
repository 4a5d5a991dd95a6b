/*
 * Holds one object placed in a bar, such as a notehead, rest, stem, tail, mark or text, with a
 * beat range, a staff line, a stem direction, draw-suppression flags and a grace-note order, and
 * links it to the dependants whose area of influence (AOI) follows it. Setters for beat, line,
 * stem direction, grace order and hide flags push each change down the dependant tree before the
 * visual representation recomputes areas. Changes to any sorting value are wrapped in paired
 * before/after events. ProtoBuf writes state through the Ser_ members, and a two-pass
 * post-deserialisation step relinks parents, dependants in other bars and mutual dependants, then
 * settles UIDs with the session.
 */
using System;
using System.Linq ;
using Drawing = System.Drawing;
using System.Collections.Generic;
using System.Windows.Media;
using ProtoBuf;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The ProtoInclude tags 25 and 26 pick the subtype on the wire and share one number space with
    /// the ProtoMember tags below (1 to 22 are in use), so a new member or subtype needs a number
    /// that is free in both.
    /// </summary>
    [ProtoContract()]
    [ProtoInclude ( 25 , typeof ( MusObj_MarkType ))]
    [ProtoInclude ( 26 , typeof ( MusObj_NoteType ))]
    public abstract class MusObj : IOwnsParentBar , IDeepCloneable , IDisposable2 , IMusObjPlaceHolder , IOwnsParent , IProtoSerialisable_HeirachialPostMod
    {
        #region Fields (private)
        #region Standard
        /// <summary>
        /// Visual representation of this object. AOI calculation, dependant notifications and hide
        /// notifications are all routed through it, and most callers check it for null first.
        /// </summary>
        private VR_MusObj _VR ;
        private Bar _ParentBar ;
        /// <summary>
        /// The primary parent, the first entry passed to AddParentNotes. Any further parents only
        /// list this object as a dependant and are not recorded here.
        /// </summary>
        protected MusObj _parent ;
        #endregion ;

        #region Performance

            #region AOI
                /// <summary>
                /// Bit masks of MusObjType values that this object moves away from when they
                /// overlap it vertically or horizontally. The defaults hold all seven object-kind
                /// bits and leave out AttackPlateue, FOr8AndHyphen and Verse.
                /// </summary>
                private MusObj.MusObjType _AutoArrangeMoveIfOverlapType_Vertical = MusObj.MusObjType.Note | MusObj.MusObjType.Rest | MusObj.MusObjType.Mark | MusObj.MusObjType.Stem | MusObj.MusObjType.Tail | MusObj.MusObjType.Text | MusObj.MusObjType.GraceNote ;
                private MusObj.MusObjType _AutoArrangeMoveIfOverlapType_Horizontal = MusObj.MusObjType.Note | MusObj.MusObjType.Rest | MusObj.MusObjType.Mark | MusObj.MusObjType.Stem | MusObj.MusObjType.Tail | MusObj.MusObjType.Text | MusObj.MusObjType.GraceNote ;
            #endregion ;

        #endregion ;

        #region Dirty
            /// <summary>
            /// Kept at or below _beat_to by SetBeat and the beat_to setter; the Ser_ setters write
            /// both fields with no such check.
            /// </summary>
            private float _beat ;               // where the musical object begins
            private float _beat_to ;            // where the musical object ends ;

            /// <summary>
            /// Staff line as a signed byte. SetLine moves dependants by the difference between the
            /// old and new value, so a dependant keeps its offset from this object.
            /// </summary>
            protected sbyte _line ;

            protected StemDirection _stemDirection ;

            /// <summary>
            /// Bit set of reasons not to draw. Each bit is set or cleared by
            /// SetDontDraw_SingleFlag, and DontDraw is true while any reason other than Drawable
            /// remains.
            /// </summary>
            private DontDraw_Reasons _dontDraw_Flags ;

            private byte _gnOrder ;     // was GraceNotes but that prevented rolls from being placed in chords defines which group of grace notes this note belongs to.

        #endregion ;

        #region Musical Structure ;

            protected bool _isDisposed ;
            /// <summary>
            /// Created lazily by the AOIDependents_Note property. Read-only paths test the field
            /// for null so they do not allocate an empty list.
            /// </summary>
            private List_NoteType _AOIDependents_Note ;
            private List_MarkType _AOIDependents_Mark ;
            /// <summary>
            /// Number of objects whose dependant lists hold this object. AddAOIDependent raises it
            /// and RemoveAOIDependent lowers it, and IsAOIDependent is true while it is above zero.
            /// </summary>
            internal int noAOIParents ;
            private Int32 _UID ;

            /// <summary>
            /// Set to -1 by MusObj_Initial. For grace noteheads SetGraceNoteOrder overwrites it
            /// with -300 minus the grace order.
            /// </summary>
            private short _AutoArrangePriority ;
            private AutoArrangeDirection _AutoArrangeDir ;

        #endregion ;

        #region Storage ;

            private MusObjType _type ;

        #endregion ;

        #region SerialisationHelper;

            /// <summary>
            /// Counts Dot marks among the mark dependants. isDotted reads it, and AddAOIDependent
            /// and RemoveAOIDependent keep it in step as dots are added and removed.
            /// </summary>
            private int noDottedDependants ;

            /// <summary>
            /// Set by Prepare4Disposal so that code reading it can skip area calculations while the
            /// object is being torn down.
            /// </summary>
            internal bool suppressAOICalculations ;

            protected bool suppressLineChangedEvent ;

            /// <summary>
            /// True for objects built only through the parameterless constructor, as ProtoBuf
            /// builds them. MusObj_Initial clears it, and pass 2 of post-deserialisation uses it to
            /// give such objects a UID and then clears it.
            /// </summary>
            private bool createdInDeserialisation ;
            /// <summary>
            /// Pairs of (bar index in the parent voice, UID) naming mark dependants held in other
            /// bars. Set by the Ser_AOIDependents_Mark setter, used and then set to null by
            /// Ser_AddDepsFromOtherBars in pass 1.
            /// </summary>
            protected Tuple<int, int>[] Ser_DepsInOtherBars;


        #endregion ;

        #endregion ;

        #region  Constructors (2)

        /// <summary>
        /// Derives Type from the runtime class. The tests run in order and the first match wins, so
        /// a class matching more than one test gets the earliest, with Notehead_Grace tested before
        /// Notehead. A class matching none keeps Empty.
        /// </summary>
        public MusObj()
        {
            if ( this is Notehead_Grace )
                _type = MusObjType.GraceNote ;
            else if ( this is Mark )
                _type = MusObjType.Mark ;
            else if ( this is Notehead )
                _type = MusObjType.Note ;
            else if ( this is Rest )
                _type = MusObjType.Rest ;
            else if ( this is Stem )
                _type = MusObjType.Stem ;
            else if ( this is Tail )
                _type = MusObjType.Tail ;
            else if ( this is TextMark )
                _type = MusObjType.Text ;

            // Stays true for deserialised objects. Constructors that go on to call MusObj_Initial
            // clear it again.
            createdInDeserialisation = true ;
        }

        /// <summary>
        /// Setup for objects made in code rather than by deserialisation. It takes a fresh UID
        /// without deregistering one first, because none has been registered yet.
        /// </summary>
        protected void MusObj_Initial( Session sess )
        {
            this.SetUIDs ( false , sess ) ;

            createdInDeserialisation = false ;

            // 255 means normal size. IsGraceNoteSize tests for any other value, and in the BeatB4
            // family a lower order sorts earlier, so grace notes at the same beat come first.
            _gnOrder = 255 ;

            _AutoArrangePriority = -1 ;
            _AutoArrangeDir = AutoArrangeDirection.None ;
        }

        /// <summary>
        /// A single timing gives a zero-length object (beat equals beat_to). The parent is wrapped
        /// in an array and always registered, and a null parent is skipped by AddParentNotes.
        /// </summary>
        protected void MusObj_common ( float timing , MusObj parentNote = null )
        { this.MusObj_common ( timing , timing , parentNote ) ; }

        protected void MusObj_common ( float timing , MusObj [ ] parentNotes , bool makeThisAOIDependentOnParent)
        { this.MusObj_common ( timing , timing , parentNotes , makeThisAOIDependentOnParent) ; }

        protected void MusObj_common ( float timing , float timing_to , MusObj parentNote )
        { this.MusObj_common ( timing , timing_to , new MusObj[] { parentNote } , true ) ; }

        /// <summary>
        /// _beat_to must be set before SetBeat runs, because SetBeat throws when the new beat
        /// exceeds beat_to without shifting. Example: timing 2, timing_to 3 passes, but with
        /// beat_to still at its default of 0, SetBeat(2) would throw. Partial stops existing
        /// dependants from being moved, but BeatChanged still fires when the beat changes.
        /// </summary>
        protected void MusObj_common ( float timing , float timing_to , MusObj [ ] parentNotes, bool makeThisAOIDependentOnParent )
        {
            _beat_to = timing_to;
            this.SetBeat ( timing , false , UpdateType.Partial ) ;

            if ( makeThisAOIDependentOnParent )
                this.AddParentNotes( parentNotes, true);
        }

        #endregion ;

        #region Properties (16)

        #region Product Properties ;

        public VR_MusObj VR { get { return _VR ; } }
        public Bar ParentBar { get { return _ParentBar ; } }
        public MusObj Parent { get { return _parent ; } }

        #endregion ;

        #region Timing & Position ;

        public float beat { get { return _beat ; } }
        /// <summary>
        /// Throws when the new end lies before beat. An exactly equal value returns before any
        /// notification. Otherwise dependants in the same bar whose end matched the old value are
        /// moved along with it through OnBeatToChanged.
        /// </summary>
        public float beat_to { get { return _beat_to; }
            set { if ( GenMethods.Beat1SmallerThan( value, this.beat ) ) throw new Exception ( "Value must be greater or equal to than beat" );
                if ( this._beat_to.Equals( value ))
                    return;

                var old = _beat_to;
                _beat_to = value;
                this.OnBeatToChanged( old, UpdateType.Full);
            }
        }

        public sbyte line { get { return _line ; } }
        public StemDirection StemDirection { get { return _stemDirection ; } }
        public DontDraw_Reasons DontDraw_Flags { get { return _dontDraw_Flags ; } }

        /// <summary>
        /// Reads the flags through DontDraw_Flags, while DontDraw_IgnoreViewSettings reads the
        /// field itself. The two give the same result as long as that property returns the field
        /// unchanged.
        /// </summary>
        public bool DontDraw { get { return this.DontDraw_Flags != DontDraw_Reasons.Drawable; } }
        public bool DontDraw_IgnoreViewSettings { get { return _dontDraw_Flags != DontDraw_Reasons.Drawable; } }

        public bool IsGraceNoteSize { get { return _gnOrder != 255 ; } }
        public byte GnOrder { get { return _gnOrder ; } }
        public bool IsDisposed { get { return _isDisposed ; } }
        #endregion ;

        #region AOI ;

        public RectangleInt AreaOfInfluence { get { return this.VR.AreaOfInfluence ; } }

        /// <summary>
        /// Creates the list on first access, so any read through this property allocates. Use the
        /// field or the _IEnum properties to test for dependants without allocating.
        /// </summary>
        protected List_NoteType AOIDependents_Note { get {
            if ( _AOIDependents_Note == null )
                _AOIDependents_Note = new List_NoteType() ;
            return _AOIDependents_Note ; } set { _AOIDependents_Note = value ; } }

        protected List_MarkType AOIDependents_Mark { get {
            if ( _AOIDependents_Mark == null )
                _AOIDependents_Mark = new List_MarkType () ;
            return _AOIDependents_Mark ; } set { _AOIDependents_Mark = value ; } }

        /// <summary>
        /// Returns an empty sequence, not a new list, when no mark dependant has ever been added or
        /// the list was dropped by RemoveAllAOIDependent.
        /// </summary>
        public IEnumerable<MusObj_MarkType> AOIDeps_MarkType_IEnum {
            get
            {
                if ( this._AOIDependents_Mark == null )
                    return Enumerable.Empty<MusObj_MarkType>();

                return this._AOIDependents_Mark.AsEnumerable();
            }
        }

        public IEnumerable<MusObj_NoteType> AOIDeps_NoteType_IEnum {
            get
            {
                if ( this._AOIDependents_Note == null )
                    return Enumerable.Empty<MusObj_NoteType>();

                return this._AOIDependents_Note.AsEnumerable();
            }
        }

        /// <summary>
        /// Typed views over the note-dependant list, each empty when the list field is null.
        /// </summary>
        public IEnumerable<Notehead> AOIDeps_Noteheads { get { return _AOIDependents_Note != null ? _AOIDependents_Note.Notes.AsEnumerable() : Enumerable.Empty<Notehead>(); } }
        public IEnumerable<Rest> AOIDeps_Rests { get { return _AOIDependents_Note != null ? _AOIDependents_Note.Rests.AsEnumerable() : Enumerable.Empty<Rest>(); } }
        public IEnumerable<Stem> AOIDeps_Stems { get { return _AOIDependents_Note != null ? _AOIDependents_Note.Stems.AsEnumerable() : Enumerable.Empty<Stem>(); } }
        public IEnumerable<Tail> AOIDeps_Tails { get { return _AOIDependents_Note != null ? _AOIDependents_Note.Tails.AsEnumerable() : Enumerable.Empty<Tail>(); } }

        /// <summary>
        /// The null check reads the field, so the property is only touched when the list already
        /// exists and nothing is allocated.
        /// </summary>
        public IEnumerable<Mark> AOIDeps_Marks { get { return _AOIDependents_Mark != null ? AOIDependents_Mark.Marks.AsEnumerable() : Enumerable.Empty<Mark>(); } }
        public IEnumerable<TextMark> AOIDeps_TextMarks { get { return _AOIDependents_Mark != null ? AOIDependents_Mark.TextMarks.AsEnumerable() : Enumerable.Empty<TextMark>(); } }

        public bool IsAOIDependent { get { return noAOIParents > 0 ; } }
        /// <summary>
        /// Virtual so subclasses can widen or narrow what counts as a child. The base rule is
        /// simply having at least one AOI parent.
        /// </summary>
        public virtual bool IsAOIChild { get { return this.IsAOIDependent ; } }

        public Int32 UID { get { return _UID ; } }

        /// <summary>
        /// The setter raises the before and after sorting events around the store, even when the
        /// value does not change.
        /// </summary>
        public short AutoArrangePriority
        {
            get { return _AutoArrangePriority; }
            set { this.OnSortingParameterToBeChanged();
                _AutoArrangePriority = value;
                this.OnSortingParameterChangeCompleted();
            }
        }
        public AutoArrangeDirection AutoArrangeDir { get { return _AutoArrangeDir ; } }
        protected MusObjType AutoArrangeMoveIfOverlapType_Vertical { get { return _AutoArrangeMoveIfOverlapType_Vertical ; } set { _AutoArrangeMoveIfOverlapType_Vertical = value ; } }
        protected MusObjType AutoArrangeMoveIfOverlapType_Horiz { get { return _AutoArrangeMoveIfOverlapType_Horizontal ; } set { _AutoArrangeMoveIfOverlapType_Horizontal = value ; } }

        #endregion ;

        #region Storage ;
        /// <summary>
        /// Set by the constructor from the runtime class. The public setter allows it to be
        /// overwritten, and AddAOIDependent(MusObj, ...) dispatches on this value rather than on
        /// the runtime type.
        /// </summary>
        public MusObjType Type { get { return _type ; } set { _type = value ; } }
        #endregion ;

        #region SerialisationHelper

        public bool isDotted { get { return this.noDottedDependants > 0 ; } }
        /// <summary>
        /// A user may hide the object unless it is Locked or AutoHidden. SetDontDraw_SingleFlag
        /// refuses ChordHidden when this is false.
        /// </summary>
        public virtual bool IsLegalToHide_User { get { return !this.DontDraw_Flags.HasFlag( DontDraw_Reasons.Locked ) && !this.DontDraw_Flags.HasFlag(DontDraw_Reasons.AutoHidden); } }

        #endregion

        #endregion ;

        #region  Methods (162)

        #region Serialisation methods;

        /// <summary>
        /// ProtoBuf field numbers identify values in stored data, so changing a number stops older
        /// data from being read back. These setters write the fields directly, with no sorting
        /// events, range checks or propagation to dependants.
        /// </summary>
        [ProtoMember ( 1 ,IsRequired = true)] public int Ser_UID { get { return _UID ; } set { _UID = value ; } }
        [ProtoMember ( 2 )] public float Ser_beat { get { return _beat ; } set { _beat = value; } }
        [ProtoMember ( 3 )] public float Ser_beat_to { get { return _beat_to ; } set { _beat_to = value ; } }
        [ProtoMember ( 5 )] public sbyte Ser_line { get { return _line ; } set { _line = value; } }
        [ProtoMember ( 6 )] public StemDirection Ser_stemDirection { get { return _stemDirection ; } set { _stemDirection = value ; } }

        /// <summary>
        /// The whole flag set travels as one byte, so DontDraw_Reasons must keep its bits within 8
        /// bits for the cast to hold.
        /// </summary>
        [ProtoMember ( 7 )] public byte Ser_DontDraw { get { return (byte) this.DontDraw_Flags ; } set { _dontDraw_Flags = (DontDraw_Reasons) value ; } }
        [ProtoMember ( 9 )] public byte Ser_GnOrder { get { return _gnOrder ; } set { _gnOrder = value ; } }

        /// <summary>
        /// The getter builds a new helper on each read. It passes Unknown as the context when the
        /// list is null or there is no parent bar, because GetSession walks the parent bar. The
        /// setter fills the list, creating it lazily, only when the helper holds any entry.
        /// </summary>
        [ProtoMember ( 10 , OverwriteList =  true )] public SerialiserHelper_NoteList Ser_AOIDependents_Note {
            get {
                var sh = new SerialiserHelper_NoteList ();
                sh.PrepareForReading(_AOIDependents_Note, _AOIDependents_Note == null || this.ParentBar == null? SerialisationContext.Unknown : this.GetSession().Serialiser.Context);
                return sh ;
            }
            set {
                var v = value ;
                if ( v.AnyNotNull() )
                    v.FinishWriting(this.AOIDependents_Note);
            } }

        /// <summary>
        /// Besides filling the list, the setter keeps the helper's references to dependants in
        /// other bars. Those objects may not exist yet while this bar is read, so they are resolved
        /// in pass 1 of post-deserialisation. Bar number 0 is sent when there is no parent bar.
        /// </summary>
        [ProtoMember ( 11 , OverwriteList = true)] public SerialiserHelper_MarkList Ser_AOIDependents_Mark { get {
            var sh = new SerialiserHelper_MarkList();
            var b = this.ParentBar == null;
            sh.PrepareForReading(_AOIDependents_Mark, b? 0: this.ParentBar.BarNumber, b? SerialisationContext.Unknown : this.GetSession().Serialiser.Context);
            return sh ;
        } set {
            var sh = value ; if ( sh.AnyNotNull())
            {
                sh.FinishWriting(this.AOIDependents_Mark) ;
                this.Ser_DepsInOtherBars = sh.DepsInOtherBars;
            }
        } }

        public Bar Ser_ParentBar { get { return _ParentBar ; } set { _ParentBar = value ; } }

        /// <summary>
        /// this only really is needed for DataContract serialisation, ProtoBuf can just set the _parent field directly.
        /// </summary>
        /// <param name="par"></param>
        protected virtual void Ser_AddParent(MusObj par) { _parent = par ; }
        /// <summary>
        /// The VR travels wrapped in a helper, and the setter replaces _VR with whatever ReadOut
        /// returns. Pass 1 then points the VR back at this object.
        /// </summary>
        [ProtoMember ( 14 )] public SerialisationHelper_MusObjVR Ser_VR {
            get {
                var sh = new SerialisationHelper_MusObjVR () ;
                sh.Setup ( this._VR ) ;
                return sh ;
            }
            set { _VR = value.ReadOut () ; } }
        /// <summary>
        /// Goes through a virtual property so subclasses can redirect where the parent count is
        /// stored and restored.
        /// </summary>
        [ProtoMember ( 16 )] public int Ser_noAOIParents { get { return this.Ser_NoAOIParents_Override ; } set { this.Ser_NoAOIParents_Override = value ; } }
        protected virtual int Ser_NoAOIParents_Override { get { return noAOIParents; } set { noAOIParents = value ; } }
        [ProtoMember ( 17 )] public short Ser_AutoArrangePriority { get { return this._AutoArrangePriority ; } set { _AutoArrangePriority = value ; } }
        [ProtoMember ( 18 )] public AutoArrangeDirection  Ser_AutoArrangeDir { get { return this._AutoArrangeDir ; } set { _AutoArrangeDir = value ; } }
        [ProtoMember ( 19 )] public MusObjType Ser_AutoArrangeMoveIfOverlapType_Vertical { get { return this._AutoArrangeMoveIfOverlapType_Vertical ; } set { _AutoArrangeMoveIfOverlapType_Vertical = value ; } }
        [ProtoMember ( 20 )] public MusObjType Ser_AutoArrangeMoveIfOverlapType_Horizontal { get { return this._AutoArrangeMoveIfOverlapType_Horizontal ; } set { _AutoArrangeMoveIfOverlapType_Horizontal = value ; } }
        [ProtoMember ( 22 )] public int Ser_noDottedDependants { get { return noDottedDependants ; } set { noDottedDependants = value ; } }

        /// <summary>
        /// Returns the passes that this object supports.
        /// </summary>
        public int [ ] ExecuteOnPassNo { get { return new [ ] { 1 ,2 } ; } }
        /// <summary>
        /// IProtoSerialisable_HeirachialPostMod interface. Re-registers only UIDs assigned to this object and its children (Currently only visualrep), optionally sets the UID to be the new value. Sets needed info 
        /// in the dependantObjects. Only to be used in post-serialisation editing.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown ( int pass , UndoLevel level , SerialisationContext context )
        {
            // Pass 1 rebuilds links: the VR back-pointer, then dependants held in other bars, then
            // mutual dependants, then each dependant's parent reference. Mutual mark dependants
            // returned by AddMutuals are skipped when setting parents, because they are excluded
            // from that step.
            if ( pass == 1 )
            {

                this.VR.Ser_SetParent ( this ) ;

                // link new object with its dependants in other bars.
                this.Ser_AddDepsFromOtherBars();

                var PreAddedMutualDeps = this.AddMutuals();

                if ( this._AOIDependents_Note != null )
                    foreach ( var d in _AOIDependents_Note )
                        d.Ser_AddParent ( this ) ;

                if ( this._AOIDependents_Mark != null )
                    foreach ( var d in this._AOIDependents_Mark )
                    {
                        if ( PreAddedMutualDeps.Contains ( d ) )
                            continue;

                        d.Ser_AddParent ( this ) ;
                    }
            }

            if ( pass == 2 )
            {
                // Only objects made by the parameterless constructor get a UID here. When
                // AssignNewUIDs.Suppress is set the object draws a fresh UID from the session;
                // otherwise it keeps its stored UID and registers it. Clearing the flag keeps
                // later calls from repeating this.
                if ( this.createdInDeserialisation )
                {
                    var sess = this.GetSession();
                    if ( sess.Serialiser.AssignNewUIDs.Suppress)
                        this.SetUID(sess.GetNextUID(sess.Serialiser.RegisterUIDsWhenNewValueAssigned.Suppress), false, false, sess);
                    // this sets it to a new UID
                    else
                        this.SetUID(this.UID, false, true, sess);
                    createdInDeserialisation = false ;
                }
            }
            // The subclass hook runs on every pass, after the base work for that pass.
            this.PostDeserialisation_TopDown_Override ( pass ) ;
        }

        /// <summary>
        /// Requires a parent bar, which is dereferenced before the check. Each pair looks up its
        /// bar by index and its mark by UID with First, so a mark that cannot be found throws.
        /// Clearing the array makes a second call do nothing.
        /// </summary>
        void Ser_AddDepsFromOtherBars()
        {
            if (this.ParentBar.parentVoice == null || Ser_DepsInOtherBars == null)
                return;

            foreach (var curDep in this.Ser_DepsInOtherBars)
            {
                var d = this.ParentBar.parentVoice.Bars [ curDep.Item1 ].MyMarks.First(a => a.UID == curDep.Item2);
                this.AOIDependents_Mark.Add ( d ) ;
            }
            Ser_DepsInOtherBars = null;
        }

        /// <summary>
        /// Only mark-type objects have mutual dependants. When no serialised mutual list exists the
        /// mutuals come from GetMutualAOIDependants_MarkType; otherwise they come from the
        /// serialised list, are added to the mark list unless already present, and that list is
        /// then cleared. The returned list tells pass 1 which dependants to skip when setting
        /// parents.
        /// </summary>
        private List<MusObj_MarkType> AddMutuals()
        {
            var PreAddedMutualDeps = new List<MusObj_MarkType>();
            // handle mutual dependants
            if ( this is MusObj_MarkType )
            {
                var a = this as MusObj_MarkType;

                if ( a._ser_MutualDeps == null )
                    PreAddedMutualDeps.AddRange( a.GetMutualAOIDependants_MarkType ());
                else
                {
                    // here, we duplicate code from MusObj_MarkType.GetMutualAOIDependants_MarkType()
                    PreAddedMutualDeps.AddRange( a.Ser_GetMutualAOIDependants_MarkType());
                    foreach ( var d in PreAddedMutualDeps)
                        if (!this.AOIDeps_MarkType_IEnum.Contains(d))
                            this.AOIDependents_Mark.Add(d);
                    a._ser_MutualDeps = null ;
                }
            }

            return PreAddedMutualDeps;
        }
        /// <summary>
        /// IProtoSerialisable_HeirachialPostMod interface. Re-registers only UIDs assigned to this object and its children (Currently only visualrep), optionally sets the UID to be the new value. Sets needed info 
        /// in the dependantObjects. Only to be used in post-serialisation editing.
        /// </summary>
        protected virtual void PostDeserialisation_TopDown_Override(int pass ){ }

        /// <summary>
        /// IProtoSerialisable_HeirachialPostMod interface
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            // The VR is this object's only child in the post-deserialisation tree, so it is
            // visited after this object.
            return new IProtoSerialisable_HeirachialPostMod [ ] { this.VR } ;
        }

        /// <summary>
        /// IProtoSerialisable_HeirachialPostMod interface
        /// </summary>
        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return this.ParentBar ;
        }

        #endregion ;

        #region Assigning, Registering & De-registering UIDs ;

        public void SetUIDs ( Session sess ) { this.SetUIDs ( true , sess ) ; }

        /// <summary>
        /// When already registered, the old UID is deregistered before a new one is drawn. The UID
        /// is a sorting parameter, so the draw is wrapped in the before and after events.
        /// </summary>
        protected void SetUIDs ( bool thisIsAlreadyRegistered , Session sess )
        {
            if ( thisIsAlreadyRegistered)
                sess.DeregisterUID ( this.UID ) ;

            this.OnSortingParameterToBeChanged();
            this._UID = sess.GetNextUID(true);
            this.OnSortingParameterChangeCompleted();
        }

        public void SetUID ( Int32 ID , bool deregisterOldUID , Session sess ) { this.SetUID ( ID , deregisterOldUID , true, sess); }

        /// <summary>
        /// Sorting events fire only when the UID actually changes. Deregistering the old UID and
        /// registering the new one are independent switches, so pass 2 can register a stored UID
        /// without deregistering anything.
        /// </summary>
        public void SetUID ( Int32 ID , bool deregisterOldUID , bool regiNewUID, Session sess )
        {
            if ( deregisterOldUID)
                sess.DeregisterUID ( this.UID ) ;
            var old = _UID;
            if ( old != ID)
                this.OnSortingParameterToBeChanged();
            _UID = ID ;
            if ( old != ID)
                this.OnSortingParameterChangeCompleted();

            if ( regiNewUID)
                sess.RegisterUID ( ID ) ;
        }

        #endregion ;

        #region AOI ;


        /// 
        /// <summary>
        /// Updates the Area of Influence Object.
        /// </summary>
        internal virtual void SetAOI () { this.SetAOI ( UpdateType.Full ) ; }

        /// <summary>
        /// The object's own area is recomputed first, so dependants that derive their areas from it
        /// read the updated value.
        /// </summary>
        internal virtual void SetAOI ( UpdateType updateAOIsOfWhichDependants )
        {
            if ( this.VR != null ) this.VR.CalcAOI () ;
            this.SetAOIDependentsAOIs ( updateAOIsOfWhichDependants) ;
        }

        /// <summary>
        /// Full recomputes every dependant through its own SetAOI(), which is Full again, so the
        /// whole dependant tree below is refreshed. Partial leaves dependants alone.
        /// ConstantOverXAxis and any other value throw.
        /// </summary>
        internal virtual void SetAOIDependentsAOIs ( UpdateType updateAOIsOf )
        {
            switch ( updateAOIsOf)
            {
                case UpdateType.ConstantOverXAxis:
                    throw new NotSupportedException( "UpdateType type not supported by this type of object");

                case UpdateType.Full:
                    this.AOIDeps_NoteType_IEnum.ForEach ( a => a.SetAOI () ) ;
                    this.AOIDeps_MarkType_IEnum.ForEach ( a => a.SetAOI () ) ;
                    break;

                default:
                    throw new NotSupportedException( "UpdateType type not supported In this version");

                case UpdateType.Partial:
                    // do nothing
                    break ;
            }
        }

        /// <summary>
        /// Returns false when no tail dependant matches. Otherwise the result is whether the
        /// removal itself succeeded.
        /// </summary>
        internal bool RemoveAOIDependent_First ( Func<Tail , bool>  pred , bool disposeItem)
        {
            var i = this.AOIDeps_Tails.FirstOrDefault(pred);
            return i != null && this.RemoveAOIDependent ( i , disposeItem);
        }

        /// <summary>
        /// Chooses the list by runtime type and tests it with Any first so the lazy getter does not
        /// create an empty list. The parent count of m falls only when m was really in the list. A
        /// removed Dot lowers the dot count, and the VR is told only after an actual removal.
        /// </summary>
        internal virtual bool RemoveAOIDependent ( MusObj m , bool disposeItem )
        {
           var toRet = false;
           if ( m is MusObj_NoteType )
           {
               if ( this.AOIDeps_NoteType_IEnum.Any() && this.AOIDependents_Note.Remove ( m as MusObj_NoteType , disposeItem ))
               {
                       toRet = true;
                       m.noAOIParents -- ;
                    }
                } else if ( m is MusObj_MarkType )
                {
                    if ( AOIDeps_MarkType_IEnum.Any() && this.AOIDependents_Mark.Remove(m as MusObj_MarkType , disposeItem))
                    {
                        toRet = true;
                        m.noAOIParents -- ;

                        if ( isDotted && m is Mark && ((Mark) m).Marktype == MarkType.Dot )
                                noDottedDependants -- ;
                    }
                } else
                    throw new NotSupportedException ( "MusObj type not supported in this version" ) ;


           // a removal has occurred so we need to signal to that.
            if ( toRet)
                this.VR.NotifyDepRemoved();

           return toRet;
        }

        /// <summary>
        /// Removes any objects that are dependant on the area of influence of this object.
        /// </summary>
        internal void RemoveAllAOIDependent ( bool disposeDependents )
        {
            // The lists are dropped, not kept empty, so the _IEnum views go back to returning
            // empty sequences without allocating.
            if ( this._AOIDependents_Note != null)
            {
                this.AOIDependents_Note.RemoveAll( a => true , disposeDependents);
                this._AOIDependents_Note = null;
            }

            if ( this._AOIDependents_Mark != null )
            {
                this.AOIDependents_Mark.RemoveAll( a => true, disposeDependents);
                this._AOIDependents_Mark = null ;
            }
        }

        /// <summary>
        /// Returns all notes that are dependant on the area of influence of this object, of a timing equal to timing.
        /// </summary>
        /// <param name="beat"></param>
        /// <returns></returns>
        internal List<MusObj> GetAllAOIDependants_OnBeat ( float beat )
        {
            // Note-type matches come first, then mark-type matches. Beat equality is decided by
            // FindAll_BeatEqualTo in the list classes.
            var toRet = new List<MusObj> () ;
            if ( this._AOIDependents_Note != null)
                toRet.AddRange ( this._AOIDependents_Note.FindAll_BeatEqualTo ( beat ) ) ;

            if ( this._AOIDependents_Mark != null )
                toRet.AddRange ( this._AOIDependents_Mark.FindAll_BeatEqualTo ( beat ) ) ;

            return toRet ;
        }

        internal List<MusObj_NoteType> GetAllAOIDependants_OnBeat_NoteType ( float beat )
        {
            if ( this._AOIDependents_Note != null)
                return this._AOIDependents_Note.FindAll_BeatEqualTo ( beat ) ;

            return new List<MusObj_NoteType> () ;
        }

        internal List<MusObj_MarkType> GetAllAOIDependants_OnBeat_MarkType ( float beat )
        {
            // Tests with Any on the read-only view so the lazy getter allocates only when
            // dependants already exist.
            if ( this.AOIDeps_MarkType_IEnum.Any() )
                return this.AOIDependents_Mark.FindAll_BeatEqualTo ( beat ) ;

            return new List<MusObj_MarkType> () ;
        }

        /// <summary>
        /// Yields lazily from the live lists, notes first and then marks, so the lists are read
        /// only while the caller iterates.
        /// </summary>
        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_Yield()
        {
            foreach (var item in this.AOIDeps_NoteType_IEnum)
                yield return item;

            foreach (var item in this.AOIDeps_MarkType_IEnum)
                yield return item;
        }

        /// <summary>
        /// Using yield return do not call simultaneously to any other GetAllAOIDependants method, dependants are yielded in no particular order.
        /// </summary>
        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_NonMutual_Yield()
        {
            foreach (var item in this.AOIDeps_NoteType_IEnum)
                yield return item;
            // Marks that are mutually dependent with this object for auto-alignment are left out.
            // SetDontDraw_SingleFlag relies on this so that a flag pushed to a mutual partner is
            // not pushed back again.
            foreach (var item in this.AOIDeps_MarkType_IEnum)
                if ( !item.IsMutuallyDependantOn4AutoAlignment(this))
                    yield return item;
        }

        public IEnumerable<MusObj> GetAllAOIDependants()
        {
            // Marks come before notes here, the opposite of GetAllAOIDependants_AsList.
            return this.AOIDeps_MarkType_IEnum.Select ( a => a as MusObj ).Concat ( this.AOIDeps_NoteType_IEnum );
        }

        public List<MusObj> GetAllAOIDependants_AsList()
        {
            // The capacity is the sum of both list counts, with 0 for a missing list, so the two
            // AddRange calls do not grow the list.
            var toRet = new List<MusObj> ( ( _AOIDependents_Mark == null? 0 : _AOIDependents_Mark.Count) + (_AOIDependents_Note == null ? 0 : _AOIDependents_Note.Count)) ;
            toRet.AddRange ( this.AOIDeps_NoteType_IEnum );
            toRet.AddRange ( this.AOIDeps_MarkType_IEnum );
            return toRet ;
        }
        /// <summary>
        /// Note-type dependants are searched first, so when both lists hold a match the note-type
        /// one is returned.
        /// </summary>
        internal MusObj GetAOIDependant ( Func<MusObj , bool> pred )
        {
            MusObj toRet = this.AOIDeps_NoteType_IEnum.FirstOrDefault(pred);
            if ( toRet == null )
                toRet = this.AOIDeps_MarkType_IEnum.FirstOrDefault(pred);
            return toRet;
        }

        /// <summary>
        /// Anything that is neither mark-type nor note-type throws instead of returning false.
        /// </summary>
        internal bool ContainsAOIDependant ( MusObj m )
        {
            if ( m is MusObj_MarkType )
                return this.AOIDeps_MarkType_IEnum.Contains(m);
            if ( m is MusObj_NoteType )
                return this.AOIDeps_NoteType_IEnum.Contains(m);
            throw new NotSupportedException ( "MusObj Type not supported in this version" ) ;
        }

        /// <summary>
        /// Dispatches on the stored Type, not the runtime class. For note kinds copyGNoteStatusToM
        /// is not passed on, because that overload always copies the grace order.
        /// </summary>
        internal virtual void AddAOIDependent ( MusObj m , bool copyStemDirectionToM , bool copyGNoteStatusToM )
        {
            switch (m.Type)
            {
                case MusObjType.Note:
                case MusObjType.Rest:
                case MusObjType.Stem:
                case MusObjType.Tail:
                case MusObjType.GraceNote:
                    this.AddAOIDependent ( m as MusObj_NoteType , copyStemDirectionToM) ;
                    break;

                case MusObjType.Mark:
                case MusObjType.Text:
                    this.AddAOIDependent ( m as MusObj_MarkType , copyStemDirectionToM, copyGNoteStatusToM );
                    break;

                default:
                    throw new NotSupportedException ( "MusObj not supported in this version");
                }
        }

        /// <summary>
        /// The dependant always takes this object's grace order, with propagation to its own
        /// dependants. A Stem also takes this object's line. The dependant's parent count is raised
        /// after it joins the list.
        /// </summary>
        internal virtual void AddAOIDependent ( MusObj_NoteType m , bool copyStemDirectionToM )
        {
            m.SetGraceNoteOrder ( this.GnOrder , true);
            if ( copyStemDirectionToM )
                m.SetStemDir(this.StemDirection, true, false, false, UpdateType.Full);

            if (m is Stem)
                m.SetLine ( this.line, false ,true, UpdateType.Full);

            this.AOIDependents_Note.Add ( m as MusObj_NoteType ) ;
            m.noAOIParents ++;

            // .. if a roll is added make sure any other tails are overidden.
            if ( m is Tail )
            {
                //.. now grab the tail
                var t = m as Tail;
                // A newly added roll tail makes the first other roll tail among the dependants be
                // removed and disposed. Example: with roll R1 present, adding roll R2 removes R1,
                // leaving R2 as the roll.
                if ( Tail.TailTypeIsRoll(t))
                    this.RemoveAOIDependent_First(a => a != t && Tail.TailTypeIsRoll ( a ), true) ;
            }

            this.AddAOICommon ( m ) ;
        }

        /// <summary>
        /// Copying stem direction to a Mark reads settings from the parent voice and its muso, so a
        /// parent bar with a voice must be set when copyStemDirectionToM is true.
        /// </summary>
        internal virtual void AddAOIDependent ( MusObj_MarkType m , bool copyStemDirectionToM, bool copyGNoteStatusToM )
        {
            if ( copyGNoteStatusToM )
                m.SetGraceNoteOrder ( this.GnOrder , true);

            if ( copyStemDirectionToM )
                if ( m is Mark)
                    (m as Mark).SetStemDir(this.StemDirection, true, false, false, UpdateType.Full, this.ParentBar.parentVoice.settings, this.ParentBar.parentVoice.ParentMuso.Settings);
                else
                    m.SetStemDir(this.StemDirection, true, false, false, UpdateType.Full);

            this.AOIDependents_Mark.Add ( m) ;
            m.noAOIParents ++;

            // The dot count is only raised while no dot is recorded, so through this method it
            // goes from 0 to 1 and no further.
            if ( ! isDotted && m is Mark && ((Mark) m).Marktype == MarkType.Dot)
                    noDottedDependants ++ ;

            AddAOICommon(m);
        }

        /// <summary>
        /// Tells the VR about each added dependant so it can refresh. The VR may be null here,
        /// unlike in RemoveAOIDependent.
        /// </summary>
        protected void AddAOICommon( MusObj m)
        {
            //.. a change to my dependant since i should be dependant property has occured I need to signal to that.
            if ( this.VR != null )
                this.VR.NotifyDepAdded ( m ) ;
        }

        public virtual List<MusObj> GetAllDependants()
        {
            return this.GetAllAOIDependants_AsList () ;
        }

        /// <summary>
        /// Returns null when no note dependant has ever been added, as well as when no stem
        /// matches.
        /// </summary>
        public Stem GetDependantStem(Func<Stem , bool> pred )
        {
            if ( this._AOIDependents_Note == null) return null ;
            return this._AOIDependents_Note.Stems.FirstOrDefault(pred);
        }
        internal virtual void RowOrPageChanged ( UpdateType u ,bool updateAOI)
        {
            if (updateAOI)
                this.SetAOI ( u) ;
        }


        #endregion ;

        #region General Methods ;
            /// <summary>
            /// Clears the bits of ddr and asks whether any other reason remains. Example: flags
            /// Locked and NeverDraw, ignoring NeverDraw, leaves Locked, so the result is true.
            /// </summary>
            public bool DontDraw_IgnoreFlag (DontDraw_Reasons ddr) { return ( ( byte)this.DontDraw_Flags & (~ (byte) ddr) ) != (byte)DontDraw_Reasons.Drawable; }

        #region Properties Pass through ;
        public StemDirection GetStemDirection () { return this.StemDirection ; }
        public float GetBeat () { return this.beat; }
        public LocationY GetLocationY () { return new LocationY(line, 0); }
        public float GetOffsetX () { return 0.0f ; }
        public virtual IMusObjPlaceHolder GetParent () { return this.Parent ; }
        #endregion ;

        #region Beat Compares ;
        public bool IsBefore ( MusObj m) { return IsBefore ( m.ParentBar , m.beat) ; }
        /// <summary>
        /// Earlier if the bar number is lower, or if this is the same bar instance and the beat is
        /// smaller. An equal beat in the same bar is not earlier.
        /// </summary>
        public bool IsBefore ( Bar b , float timing ) { return this.ParentBar.BarNumber < b.BarNumber || this.ParentBar == b && GenMethods.BeatSmallerThan(this.beat,timing) ; }

        #endregion ;

        #region Parenting ;
        /// <summary>
        /// Walks parent bar, voice, muso, section and document, so a break anywhere in that chain
        /// throws. GetSession and every method that calls it therefore need the object to sit in a
        /// bar.
        /// </summary>
        public Document_Silverlight GetParentDoc () { return this.ParentBar.parentVoice.ParentMuso.ParentSection.ParentDoc; }
        public Session GetSession () { return this.GetParentDoc().SessionCurrent; }

        #endregion ;
            public virtual TupletType GetTupType () { return this.ParentBar.VR.GetTupletType ( this.beat ) ; }
        public CopyRule GetCopyRule () { return this.GetCopyRule_Override () ; }
        protected abstract CopyRule GetCopyRule_Override ();

        #region Property Setters ;

        /// <summary>
        /// A later beat than beat_to throws unless shiftBeatToIfMatching is set. The change goes
        /// through the sorting events and OnBeatChanged. If the old beat equalled beat_to, the end
        /// moves too. Example: beat and beat_to both 1, SetBeat(2, true) gives 2 and 2. A value
        /// equal to the current beat does nothing.
        /// </summary>
        public void SetBeat ( float value, bool shiftBeatToIfMatching, UpdateType u = UpdateType.Full )
        {
            if ( value > beat_to && !shiftBeatToIfMatching)
                throw new Exception ( "Value must be less or equal to than beat_to" );

            if ( !GenMethods.BeatEquals ( value , beat ) )
            {
                var old = _beat;
                this.OnSortingParameterToBeChanged();
                _beat = value;
                this.OnSortingParameterChangeCompleted();
                this.OnBeatChanged( old, u);

                if ( shiftBeatToIfMatching && GenMethods.BeatEquals(old, this.beat_to ))
                    this.beat_to = value;
            }
        }

        public void SetStemDir_DontUpdateAOIDirectly(StemDirection newSD)
        { this.SetStemDir(newSD, true, false, false, UpdateType.Full); }

        public void SetStemDir(StemDirection newSD)
        { SetStemDir(newSD, true, true, true, UpdateType.Full); }

        /// <summary>
        /// changed is worked out before the store, so the event and the AOI update run only on a
        /// real change. Dependants are updated for Full even when nothing changed, and they never
        /// update their own areas. This object then recomputes its area, with Full reaching the
        /// whole tree when updateDependentsAOIs is set.
        /// </summary>
        internal virtual void SetStemDir( StemDirection newSD, bool setSDOfDependants, bool updateThisAOI, bool updateDependentsAOIs = false, UpdateType uForAOIAndSD = UpdateType.Full)
        {
            var changed = ! ( _stemDirection == newSD) ;

            _stemDirection = newSD ;

            if ( setSDOfDependants)
            {
                if ( uForAOIAndSD == UpdateType.Full)
                {
                    if (_AOIDependents_Note != null)
                        _AOIDependents_Note.ForEach(a => a.SetStemDir(newSD, true, false, false, uForAOIAndSD));

                    if (_AOIDependents_Mark != null)
                        AOIDependents_Mark.ForEach( a =>
                                {
                                    a.SetStemDir(newSD, true, false, false, uForAOIAndSD);
                                });

                } else if ( uForAOIAndSD == UpdateType.ConstantOverXAxis)
                {
                    throw new NotImplementedException();
                }
            }

            if ( updateThisAOI)
                // if the stem dir has defintiely changed then the areas of influence need updating.
                // and if we are controlling the AOI for this object then we should update it,
                // if we are updating the depedents this will also need to be updated
                if ( changed )
                    this.SetAOI( updateDependentsAOIs? UpdateType.Full : UpdateType.Partial);

            // Fired after the dependants and the area have been updated, so handlers see a
            // consistent tree.
            if ( changed && StemDirectionChanged != null)
                StemDirectionChanged ( this , new EventArgs_Generic<StemDirection>( newSD ) ) ;
        }

        /// <summary>
        /// Raised once this object's stem direction has changed, with the new direction.
        /// </summary>
        public event EventHandler<EventArgs_Generic<StemDirection>> StemDirectionChanged;

        internal virtual void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            this.SetLine((sbyte)(this.line + addThisManyLines), updateAOI, updateDependentsAOIs, u);
        }

        public virtual void SetLine ( sbyte newLine )
        { this.SetLine ( newLine , true , true, UpdateType.Full) ; }

        internal virtual void SetLine ( sbyte newLine , bool updateThisAOI , bool updateDependentsAOIs , UpdateType u = UpdateType.Full)
        {
            // The difference is taken before _line is overwritten, because dependants are shifted
            // by that difference. Example: 2 to 5 gives +3 for every dependant.
            var addThisManyLines = (sbyte) ( newLine - this.line );

            // sort order itself is unchange by things further down the chain but in terms of when it updates
            // it must be accurate.
            this.OnSortingParameterToBeChanged();
            _line = newLine ;
            this.OnSortingParameterChangeCompleted();

            // notes use the area of influence to determine whether their dependants
            // will be moved areos also so that they retain their relationships
            // so, for objects being shifted up lines, we need to shift all their dependants
            // and not update AOI directly ourselves since that will happen in the dependant call.
            if ( u == UpdateType.Full)
            {
                // Dependants are shifted with area updates off and nothing passed further down,
                // which avoids recomputing areas at every level. The single SetAOI below, with
                // Full when requested, covers the tree once all lines have moved.
                if ( _AOIDependents_Note != null)
                    _AOIDependents_Note.ForEach ( a => a.SetLine ( addThisManyLines, u, false, false));

                if ( _AOIDependents_Mark != null)
                    _AOIDependents_Mark.ForEach ( a => a.SetLine ( addThisManyLines, u, false, false));

            } else if ( u == UpdateType.ConstantOverXAxis)
            {
                throw new NotImplementedException();
            }

            // if a notes changes lines,
            // then its AOIs need to be updated
            // so we put this further down after the AOIDeps have been updated.
            if ( updateThisAOI)
                this.SetAOI( updateDependentsAOIs? UpdateType.Full : UpdateType.Partial);

            // Raised even when the line did not change, unless suppressLineChangedEvent is set.
            this.OnLineChanged() ;
        }

        /// <summary>
        /// Does nothing when the order already matches, so propagation stops at any dependant that
        /// already has the value. For grace noteheads the priority field is written directly,
        /// inside the same sorting bracket. Example: order 0 gives -300, order 2 gives -302.
        /// </summary>
        internal virtual void SetGraceNoteOrder ( Byte value ,bool updateDeps)
        {
            if ( _gnOrder != value )
            {
                this.OnSortingParameterToBeChanged();
                _gnOrder = value ;
                if ( this is Notehead_Grace)
                    this._AutoArrangePriority = (short)( -300 - value );
                this.OnSortingParameterChangeCompleted();

                if ( updateDeps)
                {
                    if ( this._AOIDependents_Note != null )
                        this._AOIDependents_Note.ForEach ( a => a.SetGraceNoteOrder ( value, true)) ;

                    if ( this._AOIDependents_Mark != null )
                        this._AOIDependents_Mark.ForEach ( a => a.SetGraceNoteOrder ( value, true)) ;
                }
            }
        }

        /// <summary>
        /// When the flag is true the old VR is deregistered from the parent bar, which must
        /// therefore be set. DeepClone passes false because the clone has no VR of its own to
        /// deregister.
        /// </summary>
        public void SetVisualRep ( VR_MusObj ivr, bool deregisterOldVR_ShouldBeTrueUnlessCloning)
        {
            if ( deregisterOldVR_ShouldBeTrueUnlessCloning)
                this.ParentBar.DeRegisterVR( this , this.VR );
            _VR = ivr ;
        }

        /// <summary>
        /// The VR is notified only on a real change, and only if one exists.
        /// </summary>
        public virtual void SetAutoArrangeDir ( AutoArrangeDirection value )
        {
            if ( _AutoArrangeDir != value )
            {
                _AutoArrangeDir = value ;
                if ( this.VR != null )
                    this.VR.NotifyAutoArrangeDirectionChanged () ;
            }
        }

        /// <summary>
        /// NeverDraw is set or cleared on this object alone. Partial keeps it from spreading to
        /// dependants.
        /// </summary>
        public void SetDontDraw_NeverDraw ( bool val ) { SetDontDraw_SingleFlag ( DontDraw_Reasons.NeverDraw , val , false , UpdateType.Partial );}

        /// <summary>
        /// Goes through the names GetNames returns for allFlags, parses each back to a flag and
        /// skips Drawable. Each remaining flag is set when allFlags holds it and cleared otherwise,
        /// using the same force and propagation options.
        /// </summary>
        public void SetDontDraw_AllFlags ( DontDraw_Reasons allFlags, bool forceNotifyVR, UpdateType updatedeps = UpdateType.Full)
        {
            var d = allFlags.GetNames ();

            foreach ( var b in d)
            {
                var c = (DontDraw_Reasons) Enum.Parse ( typeof ( DontDraw_Reasons ) , b );
                if ( c == DontDraw_Reasons.Drawable)
                    continue;
                SetDontDraw_SingleFlag(c, allFlags.HasFlag(c), forceNotifyVR, updatedeps);
            }
        }

        public void SetDontDraw_SingleFlag ( DontDraw_Reasons singleFlagToSet, bool setTo, bool forceNotifyVR = false, UpdateType updatedeps = UpdateType.Full)
        {
            // ChordHidden is silently ignored on objects the user may not hide, which are Locked
            // or AutoHidden ones.
            if ( singleFlagToSet == DontDraw_Reasons.ChordHidden && !this.IsLegalToHide_User)
                return;

            var vis = this.DontDraw;

            var old = this._dontDraw_Flags.HasFlag(singleFlagToSet);

            if ( setTo)
                _dontDraw_Flags |= singleFlagToSet;
            else
                _dontDraw_Flags &= ~ singleFlagToSet;

            // changed compares only the target bit before and after. forceNotifyVR makes the VR
            // and the parent bar be told even when that bit did not change.
            var changed = old != _dontDraw_Flags.HasFlag( singleFlagToSet);

            if ( this.VR != null && ( forceNotifyVR || changed))
                this.VR.NotifyDontDrawChanged();

            if ( changed || forceNotifyVR)
                if ( this.ParentBar != null)
                    this.ParentBar.NotifyVisibleDuringPublishChanged ( this , singleFlagToSet );

            // For Full, the same flag is pushed recursively to every non-mutual dependant through
            // the bar VR's safe-action wrapper, even when nothing changed here. Leaving out mutual
            // dependants keeps two partners from pushing the flag to each other forever.
            if ( updatedeps == UpdateType.Full)
                BarVisualRep.PerformASafeAction( this.GetAllAOIDependants_NonMutual_Yield().Select ( a => a as MusObj ), a => a.ParentBar.VR , a => a.SetDontDraw_SingleFlag(singleFlagToSet, setTo, forceNotifyVR, UpdateType.Full ) , UndoLevel.None, SafeActionType.UpdateVisualsOnly);
        }

        #endregion ;

        #region Applied Property Comps ;

        /// <summary>
        /// Orders by beat, with grace order as the tie-break at equal beats. Example: an object at
        /// beat 2 with order 0, compared with timing 2 and order 255, is before, because 0 is below
        /// 255.
        /// </summary>
        public bool BeatB4 ( float timing, byte timing_gnOrder ) { return GenMethods.BeatSmallerThan ( this.beat , timing ) || GenMethods.BeatEquals ( this.beat , timing ) && this.GnOrder < timing_gnOrder ; }
        public bool BeatOn ( float timing , byte timing_gnOrder ) { return GenMethods.BeatEquals ( this.beat , timing ) && this.GnOrder == timing_gnOrder ; }
        public bool BeatOnOrAfter ( float timing, byte timing_gnOrder) { return GenMethods.BeatLargerThan ( this.beat , timing ) || GenMethods.BeatEquals ( this.beat , timing ) && this.GnOrder >= timing_gnOrder ; }
        public bool BeatOnOrB4 ( float timing , byte timing_gnOrder ) { return GenMethods.BeatSmallerThan ( this.beat , timing ) || GenMethods.BeatEquals ( this.beat , timing ) && this.GnOrder <= timing_gnOrder ; }
        public bool BeatAfter ( float timing, byte timing_gnOrder) { return GenMethods.BeatLargerThan ( this.beat , timing ) || GenMethods.BeatEquals ( this.beat , timing ) && this.GnOrder > timing_gnOrder ; }

        #endregion ;

        public override string ToString()
        {
            var gnOrStr = this.IsGraceNoteSize? " (grace)" : "";
            var isDispStr = this.IsDisposed? " DISPOSED " : " ";
            var sdStr = this.StemDirection.ToString();
            var autoAlignDirStr = this.AutoArrangeDir.ToString();

            // Example output: "Note (grace) 1.5 SD: <direction> AAD: None AAP: -1 ", with "
            // <Invisible> " added after the beat when DontDraw is true.
            return this.Type.ToString() + gnOrStr + isDispStr + this.beat + ( DontDraw ? " <Invisible> " : "" ) + " SD: " + sdStr + " AAD: " + autoAlignDirStr + " AAP: " + this.AutoArrangePriority + " " ;
        }

        /// <summary>
        /// True when the other object's Type bit is in this object's mask. With the default masks
        /// every notehead, rest, mark, stem, tail, text and grace-note type returns true.
        /// </summary>
        internal virtual bool AutoArrangeMoveIfOverlapping_Vertical ( MusObj m ) { return this.AutoArrangeMoveIfOverlapType_Vertical.HasFlag(m.Type); }
        internal virtual bool AutoArrangeMoveIfOverlapping_Horiz ( MusObj m ) { return this.AutoArrangeMoveIfOverlapType_Horiz.HasFlag ( m.Type); }

        /// <summary>
        /// Detaches from the old bar through RemoveParentBar before storing the new one, inside the
        /// sorting bracket. A non-null new bar triggers a Full area recalculation.
        /// </summary>
        public virtual void SetParentBar ( Bar newParent )
        {
            if(this.ParentBar != newParent )
            {
                this.OnSortingParameterToBeChanged();
                RemoveParentBar();
                        _ParentBar = newParent ;
                this.OnSortingParameterChangeCompleted();

                if ( newParent != null)
                    this.RowOrPageChanged(UpdateType.Full, true);
            }
        }

        /// <summary>
        /// handles all logic for removing the parent bar.
        /// </summary>
        public void RemoveParentBar()
        {
            // Calls RemoveItem on the bar with false before clearing the reference.
            if ( this.ParentBar != null)
            {
                this.ParentBar.RemoveItem(this, false);
                this._ParentBar = null;
            }
        }

        public virtual void Prepare4Disposal()
        {
            this.suppressAOICalculations = true;
            if ( this.VR != null)
                VR.Prepare4Disposal();
        }
        public virtual void DeepDispose()
        {
            // The disposed flag is set before recursing, so a dependant whose tree leads back here
            // stops at the IsDisposed check. The dependants are copied into an array first because
            // disposing them changes the lists being walked.
            this.Prepare4Disposal();
            this._isDisposed = true ;
            foreach ( var item in this.GetAllAOIDependants().ToArray())
                if ( ! item.IsDisposed)
                    item.DeepDispose();

            // The dependants have already been disposed above, so they are only dropped from the
            // lists here, with false.
            if ( this._AOIDependents_Mark != null)
                this._AOIDependents_Mark.RemoveAll ( a => true , false) ;

            if ( this._AOIDependents_Note != null)
                this._AOIDependents_Note.RemoveAll ( a => true , false ) ;

            this.Dispose();
        }
        public virtual void Dispose ()
        {
            // The session is fetched first because RemoveParentBar clears the bar, and GetSession
            // needs the bar to reach the document.
            var sess = this.GetSession();
            this._isDisposed = true;
            NullifyEventHandlers();

            RemoveParent();
            RemoveParentBar ();

            if ( VR != null)
                VR.Dispose();

            sess.DeregisterUID(this.UID);
        }


        #endregion ;

        #region Adding Parent Notes;

        /// <summary>
        /// Parent notes are those whose character determine the position &amp; character of this note, Defines this note as the dependant note,
        /// the upper AOI that this note must watch for changes in character. Cannot be set to this or null.
        /// </summary>
        /// <param name="parentNote"></param>
        public void AddParentNotes(MusObj parentNote, bool copyParentsStemDir) { this.AddParentNotes(new MusObj[]{parentNote}, copyParentsStemDir); }
        /// <summary>
        /// Registers this object with every non-null parent, copying grace status. Only the first
        /// entry becomes Parent, and if that entry is null the object ends with no primary parent.
        /// SetParent is called without re-adding, so the first parent does not list this object
        /// twice.
        /// </summary>
        public virtual void AddParentNotes(MusObj [ ] parentNotes, bool copyParentsStemDir)
        {
            if ( parentNotes == null || parentNotes.Length == 0)
                return;

            foreach ( var parentNote in parentNotes)
                if ( parentNote != null)
                    parentNote.AddAOIDependent ( this , copyParentsStemDir , true ) ;

            this.SetParent ( parentNotes [ 0 ] , copyParentsStemDir ) ;
        }

        public void SetParent(MusObj newParent, bool copyParentsStemDir) { this.SetParent(newParent, copyParentsStemDir , false); }
        /// <summary>
        /// After the override runs, OnAddToParentsComplete copies the parent's ChordHidden state
        /// down to this object.
        /// </summary>
        public void SetParent(MusObj newParent, bool copyParentsStemDir, bool add2ParentsList)
        {
            SetParent_Override(newParent , copyParentsStemDir , add2ParentsList) ;
            this.OnAddToParentsComplete();
        }

        protected virtual void SetParent_Override(MusObj newParent, bool copyParentsStemDir, bool add2ParentsList)
        {
            // Leaves the old parent first, so the old parent drops this object from its dependants
            // before the new reference is stored.
            this.RemoveParent();

            _parent = newParent;

            if ( add2ParentsList && newParent != null)
                newParent.AddAOIDependent(this, copyParentsStemDir, false);
        }

        protected void OnAddToParentsComplete()
        {
            // Forced and Full, so the VR and bar are notified and the new chord-hidden state
            // reaches this object's dependants as well.
            if ( this.Parent != null && this.IsLegalToHide_User)
                this.SetDontDraw_SingleFlag ( DontDraw_Reasons.ChordHidden , this.Parent.DontDraw_Flags.HasFlag( DontDraw_Reasons.ChordHidden), true, UpdateType.Full );
            OnAddToParentsComplete_Override();
        }

        protected virtual void OnAddToParentsComplete_Override() { }

        #endregion ;

        #region Removing Parent Notes ;

        public virtual void RemoveParent()
        {
            if ( this.Parent != null)
            {
                // Removes this object from the parent's list without disposing it, which also
                // lowers this object's parent count.
                this.Parent.RemoveAOIDependent(this, false);
                this._parent = null;
            }
        }

        #endregion ;

        internal virtual void OnAddToParentBarCompleted () { }

        internal virtual void OnRemoveFromParentBarCompleted ( Bar oldParent ) { }

        #region Message Events ;
            /// <summary>
            /// signals that the object's sort order type, an essential element that the very first ordering of the bar depends on, is about to change.
            /// useful for bar visual rep to say it calcualtions are about to change...
            /// </summary>
            internal event EventHandler<EventArgs> SortingParameterToBeChanged;
            /// <summary>
            /// Paired with OnSortingParameterChangeCompleted around every change to beat, line,
            /// UID, grace order, priority or parent bar, so listeners can drop the object from an
            /// ordering before the change and place it again after.
            /// </summary>
            internal void OnSortingParameterToBeChanged()
            {
                if ( SortingParameterToBeChanged != null)
                    SortingParameterToBeChanged ( this , new EventArgs ()  ) ;
            }

            /// <summary>
            /// signals that the object's sort order type, an essential element that the very first ordering of the bar depends on, has just changed.
            /// useful for bar visual rep to action upon new calcualtions being successful.
            /// </summary>
            internal event EventHandler<EventArgs> SortingParameterChangeCompleted;
            internal void OnSortingParameterChangeCompleted()
            {
                if ( SortingParameterChangeCompleted != null)
                    SortingParameterChangeCompleted ( this , new EventArgs ()  ) ;
            }

            /// <summary>
            /// Event signalling that this object has had its beat changed.
            /// </summary>
            public event EventHandler<EventArgs_ChangedGeneric<float>> BeatChanged;
            /// <summary>
            /// Partial changes skip dependants. Otherwise dependants in the same bar that started
            /// on the old beat are moved with SetBeat, dragging a matching end along, and those
            /// that ended on it without being zero-length get their end moved. Both sets are
            /// gathered before any change, so moved items are not found twice.
            /// </summary>
            internal virtual void OnBeatChanged ( float old, UpdateType u )
            {
                if ( u != UpdateType.Partial)
                {
                    // first pass is for similar dependants, we want to disassociate these groups so that 
                    // they dont try and hog each others ownership since the all get all the information.

                    var thisNotums = this.GetAllAOIDependants().Where(a => a.ParentBar == this.ParentBar && a.beat.BeatEquals( old)).ToArray();
                    var thisNotumsTo = this.GetAllAOIDependants().Where(a => a.ParentBar == this.ParentBar && a.beat_to.BeatEquals( old) && !a.beat.BeatEquals(a.beat_to)).ToArray();

                    foreach ( var item in thisNotums)
                        item.SetBeat(this.beat, true, u);

                    foreach ( var item in thisNotumsTo)
                        item.beat_to = this.beat;
                }
                // then as to not interupt its group of similar dependants
                // we trigger the subscription of this event in the similar dependants.


                if ( BeatChanged != null)
                BeatChanged ( this , new EventArgs_ChangedGeneric<float>( old, this.beat ) ) ;
            }

            /// <summary>
            /// Event signalling that this object has had its beat_to changed.
            /// </summary>
            internal virtual void OnBeatToChanged ( float old, UpdateType u )
            {
                if ( u != UpdateType.Partial)
                {
                    // Only dependants in the same bar whose end matched the old value follow.
                    // Their start is left alone.
                    foreach ( var item in this.GetAllAOIDependants().Where(a => a.ParentBar == this.ParentBar && a.beat_to.BeatEquals( old)).ToArray())
                        item.beat_to = this.beat_to;
                }
            }

        public event EventHandler<EventArgs_Generic<sbyte>> LineChanged;
        protected virtual void OnLineChanged () { if ( !this.suppressLineChangedEvent && LineChanged != null ) LineChanged ( this , new EventArgs_Generic<sbyte> ( line ) ) ; }

        protected object [ ] GetAllEvents () { return new object [ ] { SortingParameterToBeChanged, SortingParameterChangeCompleted, LineChanged } ; }
        /// <summary>
        /// Clears four handler lists. Dispose and DeepClone both call this, so a clone does not
        /// inherit the original's subscribers.
        /// </summary>
        protected void NullifyEventHandlers ()
        {
            SortingParameterChangeCompleted = null;
            SortingParameterToBeChanged = null;
            BeatChanged = null;
            LineChanged = null;
        }

        #endregion ;

        #region ICloneable Members
        public virtual IDeepCloneable DeepClone ()
        {
            // MemberwiseClone shares the original's dependant lists, VR and parent references. The
            // steps below give the clone no VR, no bar, a fresh UID and its own copies of the
            // dependants.
            var toRet = (MusObj) this.MemberwiseClone();
            toRet.NullifyEventHandlers();
            toRet.BeatChanged = null;

                // visual rep doesnt really get cloned, first it is no longer connected to the new destination, also it too would have to be cloned which would
                // cause a copy of the object to be taking place between the original object and its iORVR, which then in turn causes his dependnats to be copied too,
                // and the alieated dependants of his original VR - His dependants, so we unlink his VR.
            toRet.SetVisualRep( null , false );
            toRet.RemoveParentBar();
            // The session comes from the original's bar, because the clone's bar has just been
            // removed, so only objects placed in a bar can be cloned.
            toRet.SetUIDs(false, this.ParentBar.GetSession());

            // Copy AOIDependants
            DeepCopyDependants(this, toRet, false, true);

            return toRet ;
        }

        protected static void DeepCopyDependants(MusObj copyFrom, MusObj copyTo , bool disposeOldDependants, bool addNewDependantsToBar)
        {
            // After the list references are copied, CloneNotesList and CloneMarksList deep-clone
            // them and replace them on copyTo, so copyFrom keeps its original lists. SetUIDs(true)
            // then deregisters copyTo's current UID and draws a new one.
            copyTo._AOIDependents_Mark = copyFrom._AOIDependents_Mark;
            copyTo._AOIDependents_Note = copyFrom._AOIDependents_Note;
            copyTo.CloneNotesList(addNewDependantsToBar);
            copyTo.CloneMarksList(addNewDependantsToBar);

            copyTo.SetUIDs(true, copyFrom.GetSession());
        }

        protected static void ShallowCopyDependants(MusObj copyFrom, MusObj copyTo , bool disposeOldDependants)
        {

            // Unlike DeepCopyDependants, the two objects end up sharing the same list instances,
            // so a change through either is seen by both.
            copyTo.RemoveAllAOIDependent(disposeOldDependants);
            copyTo._AOIDependents_Mark = copyFrom._AOIDependents_Mark;
            copyTo._AOIDependents_Note = copyFrom._AOIDependents_Note;
            copyTo.SetUIDs(true, copyFrom.GetSession());
        }

        protected void CloneNotesList(bool setParentBarAndAddToParentBar)
        {
            // clone the musical structure;
            if ( this._AOIDependents_Note != null)
            {
                // The old list is deep-cloned and a fresh list put in its place. Each clone is
                // then added back through AddAOIDependent or the tail's SetParents, so parent
                // counts, grace order and VR notifications are set up again for the copy.
                var oldNotes = (List_NoteType) this._AOIDependents_Note.DeepClone();
                this._AOIDependents_Note = new List_NoteType();

                foreach ( var item in oldNotes)
                {
                    switch ( item.Type )
                    {
                        case MusObjType.Note:
                        case MusObjType.GraceNote:
                        case MusObjType.Rest:
                            this.AddAOIDependent ( item , false ) ;
                            break;

                        case MusObjType.Stem:
                            this.AddAOIDependent ( item , false) ;
                            break;

                        case MusObjType.Tail:
                            (item as Tail).SetParents( this, false);
                            break;

                        case MusObjType.Mark:
                        case MusObjType.Text:

                        default:
                            // Mark and Text items cannot sit in a note-dependant list; one
                            // appearing here throws.
                            throw new NotSupportedException ( "MusObj not supported in this version");
                    }
                }

                // When this object has no bar, as in DeepClone, each cloned dependant is detached
                // from any bar. Otherwise each is added to this object's bar.
                if ( setParentBarAndAddToParentBar)
                {
                    if ( this.ParentBar == null)
                    {
                        foreach ( var item in this.AOIDeps_NoteType_IEnum)
                            item.SetParentBar(null);
                    } else
                    {
                        foreach ( var item in this.AOIDeps_NoteType_IEnum)
                            this.ParentBar.AddNote_Unsafe( item);
                    }
                }
            }
        }

        protected void CloneMarksList(bool setParentBarAndAddToParentBar)
        {
            // Clone marks
            if ( this._AOIDependents_Mark  != null)
            {
                // Same scheme as CloneNotesList. Marks reattach through their own SetParents, text
                // items through AddAOIDependent with grace status copied, and any other type
                // throws.
                var oldMarks = ( ( List_MarkType) this.AOIDependents_Mark.DeepClone()).ToList(a => true);
                this.AOIDependents_Mark = new List_MarkType();

                foreach ( var item in oldMarks)
                {
                    switch ( item.Type )
                    {
                        case MusObjType.Mark:
                            (item as Mark).SetParents( this, false);
                            break;

                        case MusObjType.Text:
                            this.AddAOIDependent(item, false, true);
                            break;

                        default:
                            throw new NotSupportedException ( "MusObj not supported in this version");
                        }
                }

                if ( setParentBarAndAddToParentBar)
                {
                    if ( this.ParentBar == null)
                    {
                        foreach ( var item in this.AOIDeps_MarkType_IEnum)
                            item.SetParentBar(null);
                    } else
                    {
                        foreach ( var item in this.AOIDeps_MarkType_IEnum)
                            this.ParentBar.AddMark ( item , false);
                    }
                }

            }
        }

        #endregion

        #region Statics

        /// <summary>
        /// Half-open range [start, end). True when the start or the end lies inside it. Example
        /// with range 1 to 2: an object from 0.5 to 1.5 matches, but one from 0.5 to 2 does not,
        /// even though it spans the range.
        /// </summary>
        public static bool StartsOrEndsBetweenBeats_Exclusive (IMusObjPlaceHolder obj , float beatRangeStart_Inclusive , float beatRangeEndExclusive)
        {
            return ( GenMethods.BeatLargerThanOrEqual ( obj.beat , beatRangeStart_Inclusive ) && GenMethods.BeatSmallerThan ( obj.beat , beatRangeEndExclusive ) )
                    || ( GenMethods.BeatLargerThanOrEqual ( obj.beat_to , beatRangeStart_Inclusive ) && GenMethods.BeatSmallerThan ( obj.beat_to , beatRangeEndExclusive ) ) ;
        }

        /// <summary>
        /// True when the object starts on the beat, or starts before it and ends on or after it.
        /// Example: 1 to 3 matches beat 2, but 1 to 1.5 does not.
        /// </summary>
        public static bool FallsOnOrAroundBeat ( IMusObjPlaceHolder obj, float beat )
        {
            return obj.beat.BeatsEqual( beat) || (GenMethods.Beat1SmallerThan(obj.beat, beat) && GenMethods.Beat1LargerThanOrEqual(obj.beat_to, beat));
        }
        /// <summary>
        /// Same test, using the arranged beat range held by the VR instead of beat and beat_to.
        /// </summary>
        public static bool FallsOnOrAroundBeat_Arrange ( IMusObjPlaceHolder obj , float beat ) { return obj.VR.Beat_Arrange_From.BeatsEqual(beat) || ( GenMethods.Beat1SmallerThan(obj.VR.Beat_Arrange_From, beat) && GenMethods.Beat1LargerThanOrEqual(obj.VR.Beat_Arrange_To, beat)); }

        /// <summary>
        /// Sorts objects in one bar into true independents, sub-parents, their dependants, and
        /// mutual dependants. Example: A holds B and B holds C. B and C become dependants and A and
        /// B sub-parents. A then leaves the true independents because it is a sub-parent, and B
        /// leaves the sub-parents because it is a dependant, giving true {}, sub-parents {A},
        /// dependants {B, C}, mutual {}.
        /// </summary>
        public static void GetAOIIndependants ( IEnumerable<MusObj> allObjsOcnSameBeat, int limit2BarNo,bool requireObjsHaveOverlappingBeatsToBeConsideredMutuallyDependent, out List<MusObj> AOIIndependants_true , out List<MusObj> AOIIndependants_subParents , out List<MusObj> dependantsOfSubParents , out List<MusObj> mutualDependants )
        {
            var byBar = allObjsOcnSameBeat.Where(a => a.ParentBar.BarNumber == limit2BarNo);

             AOIIndependants_true = new List<MusObj>();
             AOIIndependants_subParents = new List<MusObj>();
             dependantsOfSubParents = new List<MusObj>();
             mutualDependants = new List<MusObj>();

            foreach ( var item in byBar)
            {
                // An object with no AOI parents at all is a true independent at once.
                if ( !item.IsAOIDependent)
                {
                    AOIIndependants_true.Add(item);
                    continue;
                }
                bool isChildOfCandidateParent = false;
                bool isCandidateParentBasic = false;

                // now we go look for things that the current item may contain or be contained in
                foreach ( var candidateParent in byBar)
                {
                    // check candidate parent is my parent:
                    if ( !candidateParent.ContainsAOIDependant(item))
                        continue;

                    // is the inverse as well, therefore the two are mutual dependants
                    if ( item.ContainsAOIDependant(candidateParent)
                        && ( !requireObjsHaveOverlappingBeatsToBeConsideredMutuallyDependent || GenMethods_More.BeatRangeOverlaps(item , candidateParent)))
                    {
                        // Mutual containment, and where required overlapping beats, marks the pair
                        // as mutual. If the object also has a one-way parent, mutual still wins
                        // when it is classed below.
                        isCandidateParentBasic = true;
                        continue;
                    }

                    isChildOfCandidateParent = true;
                    AOIIndependants_subParents.Add(candidateParent);
                }

                // did I contain something? do I have a parent? tell me what I am?
                if ( isCandidateParentBasic)
                    mutualDependants.Add(item);
                else if ( isChildOfCandidateParent)
                    dependantsOfSubParents.Add(item);
                else
                    AOIIndependants_true.Add(item);
            }

            // Removing duplicates matters because a parent with several children is added once per
            // child.
            AOIIndependants_subParents = AOIIndependants_subParents.Distinct().ToList();

            foreach ( var item in AOIIndependants_subParents)
                AOIIndependants_true.Remove(item);

            foreach ( var item in dependantsOfSubParents)
                AOIIndependants_subParents.Remove(item);

        }

        #endregion ;

        /// <summary>
        /// Each kind has its own bit, so kinds can be combined into masks such as the auto-arrange
        /// masks and tested with HasFlag. Empty is 0, the Type of an object whose class matched no
        /// constructor test.
        /// </summary>
        [Flags]
        public enum MusObjType : ushort
        {
            Empty   = 0 ,
            Note    = 0x1 ,
            Rest    = 2 ,
            Mark    = 4 ,
            Stem    = 8 ,
            Tail    = 16 ,
            Text    = 32 ,
            GraceNote = 64 ,
            AttackPlateue = 128,
            FOr8AndHyphen = 256,
            Verse = 512
        }
        #endregion ;
    }
}
