/*
 * Placeholders stand in for musical objects (noteheads, text marks, marks) and keep a copy of
 * their layout data: beat, tuplet type, stem direction, vertical location, x offset and grace-note
 * size. The abstract base raises BeatChanged and StemDirectionChanged only when a value really
 * changes. It passes dependant additions and removals, DontDraw toggles and line changes on to the
 * attached VR_MusObj. Dependants in aoiDeps take on their owner's stem direction and are disposed
 * with it. SetLine, DeepDispose and ToString (while drawn) all use VR, so SetVisualRep must be
 * called before them.
 */
using System;
using System.Collections.Generic;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public abstract class MusObjPlaceHolder : IMusObjPlaceHolder
    {
        public bool IsGraceNoteSize { get; set; }

        /// <summary>
        /// Raised from the beat setter with the old value first and the new value second.
        /// </summary>
        public event EventHandler<EventArgs_ChangedGeneric<float>> BeatChanged;
        public event EventHandler<EventArgs_Generic<StemDirection>> StemDirectionChanged;

        /// <summary>
        /// Starts at 255, the largest byte value; the public field and GnOrder read and write the
        /// same byte.
        /// </summary>
        public byte _gnOrder = 255;
        public byte GnOrder { get { return _gnOrder; } set { _gnOrder = value; } }

        float _beat;
        public float beat 
        {
            get { return this._beat; }
            // Exact float comparison, so assigning the current value raises no event; b4 keeps the
            // old value, so changing 1.0 to 1.5 reports (1.0, 1.5).
            set { if (this._beat != value) 
                {
                    float b4 = _beat;
                    _beat = value;
                    if (BeatChanged != null)
                        BeatChanged(this, new EventArgs_ChangedGeneric<float>(b4, beat));
                } }
        }
        float _beat_to;
        public float beat_to { get { return this._beat_to; } set { this._beat_to = value; } }

        /// <summary>
        /// Used for cue notes
        /// </summary>
        bool _DontDraw;
        public bool DontDraw { get { return _DontDraw; }
            // The attached visual rep is told only on a real change, and only if one has been
            // attached.
            set { if (_DontDraw != value) { _DontDraw = value; if (VR != null) VR.NotifyDontDrawChanged(); } }
        }
        /// <summary>
        /// Stays null until SetVisualRep assigns it.
        /// </summary>
        public VR_MusObj VR { get; private set; }

        public StemDirection stemDir;
        public LocationY locY;
        public float xOffset;
        public IMusObjPlaceHolder Parent;
        public abstract short AutoArrangePriority { get; }
        AutoArrangeDirection _AutoArrangeDir;
        public AutoArrangeDirection AutoArrangeDir { get { return _AutoArrangeDir; } set { _AutoArrangeDir = value; } }
        public int UID { get { return 0; } }
        /// <summary>
        /// Readonly list of objects whose area of influence depends on this one; its changes reach
        /// the visual rep through aoiDeps_CollectionChanged.
        /// </summary>
        public readonly ObservableCollection2<MusObjPlaceHolder> aoiDeps = new ObservableCollection2<MusObjPlaceHolder>();





        public MusObjPlaceHolder(float timing, TupletType tuptype, StemDirection sd, LocationY loc, float offsetX, bool gracenoteSize)
        {
            this.beat = timing;
            // beat_to starts equal to the beat, so objects without a range span zero beats.
            this.beat_to = timing; // where this isn't allocated normally (eg clef etc)
            this.TupType = tuptype;
            this.stemDir = sd;
            this.locY = loc;
            this.xOffset = offsetX;
            this.IsGraceNoteSize = gracenoteSize;
            this.IsAOIChild = false;
            // Subscribed last, after every field is set; no visual rep exists yet, so construction
            // sends no notifications.
            aoiDeps.CollectionChanged_Suppressable += this.aoiDeps_CollectionChanged;

        }


        /// <summary>
        /// Does nothing without a visual rep. A removal sends one notification without the items,
        /// an addition sends one per new item, and other actions such as a reset are ignored.
        /// </summary>
        private void aoiDeps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs2<MusObjPlaceHolder> e)
        {
            if (VR != null)
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                    VR.NotifyDepRemoved();
                else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    foreach (MusObjPlaceHolder a in e.NewItems)
                        VR.NotifyDepAdded(a);
            }
        }

        public TupletType TupType { get; set; }

        public TupletType GetTupType() { return this.TupType; }

        public float GetBeat() { return this.beat; }

        public void SetStemDir(StemDirection newSD)
        {
            // Dependants are updated before the event fires. Each dependant runs the same check,
            // so the cascade stops at any dependant that already has newSD.
            if (this.stemDir != newSD)
            {
                this.stemDir = newSD;
                foreach (var a in this.aoiDeps)
                    a.SetStemDir(newSD);

                if (StemDirectionChanged != null)
                    StemDirectionChanged(this, new EventArgs_Generic<StemDirection>(newSD));
            }
        }
        public StemDirection GetStemDirection() { return this.stemDir; }
        public float GetOffsetX() { return this.xOffset; }
        public LocationY GetLocationY() { return this.locY; }

        public void SetVisualRep(VR_MusObj vr, bool ignored)
        {
            this.VR = vr;
        }

        /// <summary>
        /// Does nothing when the line is unchanged; otherwise the area of influence is
        /// recalculated, which needs a visual rep.
        /// </summary>
        public void SetLine(sbyte newLine)
        {
            if (this.locY.Line != newLine)
            { this.locY.Line = newLine; VR.CalcAOI(); }
        }
        /// <summary>
        /// Both enumerators return the live aoiDeps collection itself, so callers see later
        /// additions and removals.
        /// </summary>
        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_Yield()
        {
            return aoiDeps;
        }

        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_NonMutual_Yield()
        {
            return aoiDeps;
        }




        public IMusObjPlaceHolder GetParent()
        {
            return Parent;
        }
        /// <summary>
        /// True whenever a parent is set; IsAOIChild is a separate flag that the constructor sets
        /// to false.
        /// </summary>
        public bool IsAOIDependent { get { return this.Parent != null; } }
        public bool IsAOIChild { get; set; }

        public override string ToString()
        {
            // The area-of-influence bounds are read only for drawn objects; invisible ones print a
            // marker instead.
            return "PHolder: " + ToString_GetSubType() + " Beat " + beat.ToString() + " " + (DontDraw ? "<Invisible>" : "Left: " + VR.AreaOfInfluence.Left.ToString() +" Right: " + VR.AreaOfInfluence.Right.ToString() + " Top: " + VR.AreaOfInfluence.Top.ToString() + " Bottom: " + VR.AreaOfInfluence.Bottom.ToString()) + " SD " + this.stemDir.ToString();
        }
        protected abstract string ToString_GetSubType();

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Disposes this recursively and clears this as a collection
        /// NB dependants can include child items such as accents. Sorry
        /// </summary>
        public void DeepDispose()
        {
            // The subclass hook runs on every call, including repeat calls on an object already
            // disposed. IsDisposed is set before recursing, so a dependant chain that loops back
            // here stops. The list is then cleared and the visual rep disposed.
            DisposeStarted();
            if (!IsDisposed)
            {
                IsDisposed = true;
                foreach (var v in aoiDeps)
                    v.DeepDispose();
                aoiDeps.Clear();
                this.VR.Dispose();
            }
        }

        /// <summary>
        /// Required to remove any nested objects (eg accents)
        /// </summary>
        protected virtual void DisposeStarted() {}

    }

    /// <summary>
    /// Stores notehead, including stemflags, jazz entry etc
    /// </summary>
    public class MusObjPlaceHolder_Notehead : MusObjPlaceHolder_NoteType
    {
        /// <summary>
        /// Noteheads return -500, marks return 0.
        /// </summary>
        public override short AutoArrangePriority { get { return -500; } }

        public MusObjPlaceHolder_Notehead(MusObj_NoteType nh, float timing)
            : base(timing, nh.GetTupType(), nh.StemDirection, nh.SymbolType, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {
        }

        public MusObjPlaceHolder_Notehead(float timing, TupletType tuptype, StemDirection sd, Symbol s, LocationY loc, float offsetX, bool gracenoteSize)
            : base(timing, tuptype, sd, s, loc, offsetX, gracenoteSize)
        { }

        protected override string ToString_GetSubType() { return "NH"; }
    }

    public class MusObjPlaceHolder_TextMark : MusObjPlaceHolder
    {
        
        internal TextMarkType TMType;
        internal string Text;

        public MusObjPlaceHolder_TextMark(TextMark nh, float timing) : base(timing, nh.GetTupType(), nh.StemDirection, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {
            TMType = nh.TMType;
            // string.Copy makes a separate string instance, so the placeholder does not share the
            // source's text reference.
            Text = string.Copy(nh.Text);
        }
       
        protected override string ToString_GetSubType() { return "TextMark"; }
        public override short AutoArrangePriority
        {
            get { throw new NotImplementedException("unexpected this would be required"); }
        }
    }


    /// <summary>
    /// Note that marks don;t have to depend on barline position. They can also avoid the barline position. (eg bar-avoiding text)
    /// </summary>
    public class MusObjPlaceHolder_Mark : MusObjPlaceHolder, IMusObjPlaceholder_Mark_Base1, IMusObjPlaceholder_MarkType
    {
        public MarkType Marktype { get; set; }
        public KeySigType ksType;
        public TimeSignature TimeSig { get; set; }
        public float OffsetY;
        public float OffsetY_RHS; // only used for ties
        public AboveBelowAuto PositionOverride; // only used for ties
        /// <summary>
        /// This has the current mark's Midi Data, if its mark type uses any.
        /// </summary>
        public int? MidiData;

        public bool AddAOIDependent_AutoAlignDepsOnly(MusObj_MarkType m, bool copyGNoteStatusToM) { return false; }
        public bool IsAutoAlignDep { get { return false; } }
        public bool IsMutuallyDependantOn4AutoAlignment(MusObj m) { return false; }


        /// <summary>
        /// A key signature copies its key type. Otherwise, a tie's visual rep supplies the
        /// right-hand offset and position override. MidiData stays null unless the mark type uses
        /// MIDI data. OffsetY always comes from the source's visual rep.
        /// </summary>
        public MusObjPlaceHolder_Mark(Mark nh, float timing)
            : base(timing, nh.GetTupType(), nh.StemDirection, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {
            Marktype = nh.Marktype;
            if (nh is KeySignature)
            {
                this.ksType = (nh as KeySignature).KSType;
            }

            else if (nh.VR is VR_Mark_Ranging_Tie)
            {
                VR_Mark_Ranging_Tie vrt = (nh.VR as VR_Mark_Ranging_Tie);
                this.OffsetY_RHS = vrt.YOffsetRight;
                this.PositionOverride = vrt.PositionOverride;
            }
            if (nh.Marktype.UsesMidiData())
                MidiData = nh.GetMidiDataRaw();

            OffsetY = nh.VR.YOffset;
        }

        /// <summary>
        /// Builds a mark with default tuplet, stem and location, zero offset and normal size. Key
        /// type, time signature and MIDI data are set only when passed; TimeSig stays null if ts is
        /// omitted.
        /// </summary>
        public MusObjPlaceHolder_Mark(float timing, MarkType mt, KeySigType? kst = null, TimeSignature.TSType? ts = null, int? midiData = null)
            : base(timing, default(TupletType), default(StemDirection), default(LocationY), 0, gracenoteSize: false)
        {
            Marktype = mt;
            if (kst != null)
                ksType = kst.Value;
            if (ts != null)
                TimeSig = new TimeSignature(ts.Value);
            SymbolAndEnumMethods.MarkTypesAreRelated(mt, MarkType.SadlyNonTabbbableBreath);
            MidiData = midiData;
        }

        public override short AutoArrangePriority { get { return 0; } }
        protected override string ToString_GetSubType() { return "Mark"; }

    }
}
