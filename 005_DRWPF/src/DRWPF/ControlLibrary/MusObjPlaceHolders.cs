/*
 * Lightweight placeholders stand in for noteheads, stems and marks, each carrying a beat, tuplet
 * type, stem direction, vertical location and horizontal offset. Placeholders form a tree of
 * area-of-influence dependants through aoiDeps. A visual representation attached with SetVisualRep
 * is told when dependants are added or removed and when DontDraw changes, and it is asked to
 * recalculate when the line changes. A stem adds itself to its notehead's dependants when it is
 * built. Stem direction changes spread down the tree, and DeepDispose tears the tree down
 * recursively. Mark placeholders either copy their data from an existing Mark or are built from a
 * mark type and optional key, time signature and MIDI values.
 */
using DRWPF.SydeRio;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.ControlLibrary
{

    public abstract class MusObjPlaceHolder : IMusObjPlaceHolder
    {
        #region Not Lazy

        public StemDirection stemDir;
        public LocationY locY;
        public float xOffset;
        public IMusObjPlaceHolder Parent;
        public abstract short AutoArrangePriority { get; }
        protected abstract string ToString_GetSubType();
        public bool IsGraceNoteSize { get; set; }
        public byte GnOrder { get => _gnOrder; set => _gnOrder = value; }
        /// <summary>
        /// The grace-note order defaults to 255 until it is set.
        /// </summary>
        public byte _gnOrder = 255;
        private float _beat;
        private float _beat_to;
        private bool _DontDraw;

        #endregion

        #region Properties

        public float beat
        {
            get => _beat;

            set
            {
                // BeatChanged is raised only on a real change, and its arguments carry both the
                // old and the new beat.
                if (_beat != value)
                {
                    float old = _beat;
                    _beat = value;
                    BeatChanged?.Invoke(this, new EventArgs_ChangedGeneric<float>(old, beat));
                }
            }
        }
        public float beat_to
        {
            get => _beat_to;

            set
            {
                // Unlike beat, changes here raise no event.
                _beat_to = value;
            }
        }
        public bool DontDraw
        {
            get => _DontDraw;
            set
            {
                if (_DontDraw != value)
                {
                    _DontDraw = value;
                    // If no visual representation is attached yet, the change is stored but not
                    // reported.
                    VR?.NotifyDontDrawChanged();
                }
            }
        }
        public VR_MusObj VR { get; private set; }
        private AutoArrangeDirection _AutoArrangeDir;
        public AutoArrangeDirection AutoArrangeDir { get => _AutoArrangeDir; set => _AutoArrangeDir = value; }
        /// <summary>
        /// Every placeholder reports a UID of 0.
        /// </summary>
        public int UID => 0;

        #endregion

        /// <summary>
        /// Child placeholders whose layout depends on this one; changes to the list are forwarded
        /// to VR by aoiDeps_CollectionChanged.
        /// </summary>
        public readonly ObservableCollection2<MusObjPlaceHolder> aoiDeps = new ObservableCollection2<MusObjPlaceHolder>();

        public MusObjPlaceHolder(float timing, TupletType tuptype, StemDirection sd, LocationY loc, float offsetX, bool gracenoteSize)
        {
            beat = timing;
            beat_to = timing;
            TupType = tuptype;
            stemDir = sd;
            locY = loc;
            xOffset = offsetX;
            IsGraceNoteSize = gracenoteSize;
            IsAOIChild = false;
            aoiDeps.CollectionChanged_Suppressable += aoiDeps_CollectionChanged;
        }

        private void aoiDeps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs2<MusObjPlaceHolder> e)
        {
            // Changes made before SetVisualRep are not reported to any visual representation.
            if (VR != null)
            {
                // A removal is reported without the removed items, while an addition is reported
                // once per new item; other collection actions are not forwarded.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    VR.NotifyDepRemoved();
                }
                else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    foreach (MusObjPlaceHolder m in e.NewItems)
                    {
                        VR.NotifyDepAdded(m);
                    }
                }
            }
        }

        #region AOI Alignment

        public TupletType TupType
        {
            get; set;
        }

        public float GetBeat()
        {
            return beat;
        }

        public event System.EventHandler<EventArgs_ChangedGeneric<float>> BeatChanged;

        public void SetStemDir(StemDirection newSD)
        {
            // Propagation stops at any node that already has the new direction; dependants raise
            // their own events before this node raises StemDirectionChanged.
            if (stemDir != newSD)
            {
                stemDir = newSD;

                foreach (MusObjPlaceHolder dep in aoiDeps)
                {
                    dep.SetStemDir(newSD);
                }

                StemDirectionChanged?.Invoke(this, new EventArgs_Generic<StemDirection>(newSD));
            }
        }

        public event System.EventHandler<EventArgs_Generic<StemDirection>> StemDirectionChanged;

        public StemDirection GetStemDirection()
        {
            return stemDir;
        }

        public TupletType GetTupType()
        {
            return TupType;
        }

        public float GetOffsetX()
        {
            return xOffset;
        }

        public LocationY GetLocationY()
        {
            return locY;
        }

        /// <summary>
        /// The second argument has no effect here.
        /// </summary>
        public void SetVisualRep(VR_MusObj vr, bool ignored)
        {
            VR = vr;
        }
        public void SetLine(sbyte newLine)
        {
            // CalcAOI runs only when the line actually changes, and by then a visual
            // representation must be attached.
            if (locY.Line != newLine)
            {
                locY.Line = newLine;

                VR.CalcAOI();
            }
        }

        #endregion

        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_Yield()
        {
            return aoiDeps;
        }

        /// <summary>
        /// Both dependant queries return the same aoiDeps collection.
        /// </summary>
        public IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_NonMutual_Yield()
        {
            return aoiDeps;
        }

        public IMusObjPlaceHolder GetParent()
        {
            return Parent;
        }

        public bool IsAOIDependent => IsAOIChild;
        public bool IsAOIChild { get; set; }
        public bool IsDisposed { get; private set; }

        public void DeepDispose()
        {
            // The DisposeStarted hook runs on every call, even when the object is already
            // disposed.
            DisposeStarted();

            if (!IsDisposed)
            {
                // IsDisposed is set before recursing, so a repeat call skips disposal of the
                // dependants and of the visual representation.
                IsDisposed = true;

                foreach (MusObjPlaceHolder ph in aoiDeps)
                {
                    ph.DeepDispose();
                }

                aoiDeps.Clear();
                // A visual representation must be attached by this point.
                VR.Dispose();
            }
        }

        protected virtual void DisposeStarted() { }



        public override string ToString()
        {
            // Reading the area of influence needs VR to be attached unless DontDraw is set.
            string dont_draw_text = DontDraw ? "<Invisible>" : ("Left: " + VR.AreaOfInfluence.Left + " Right: " + VR.AreaOfInfluence.Right + " Top: " + VR.AreaOfInfluence.Top + " Bottom: " + VR.AreaOfInfluence.Bottom);

            return "PHolder: " + ToString_GetSubType() + " Beat " + beat + " " + dont_draw_text + " SD " + stemDir;
        }
    }

    public class MusObjPlaceHolder_Stem : MusObjPlaceHolder_NoteType, IMusObjPlaceHolder_StemExtension
    {
        private int _height;

        /// <summary>
        /// The priority values here are -290 for a stem, -500 for a notehead and 0 for a mark.
        /// </summary>
        public override short AutoArrangePriority => -290;

        public MusObjPlaceHolder_Stem(float timing, TupletType tuptype, StemDirection sd, Symbol s, LocationY loc, float offsetX, bool gracenoteSize, MusObjPlaceHolder_Notehead parent, Session sess)
            : base(timing, tuptype, sd, s, loc, offsetX, gracenoteSize)
        {
            // The default stem height comes from the session's drawing parameters, using the
            // grace-note size when IsGraceNoteSize is set.
            _height = sess.P.GetStemHeight_def(IsGraceNoteSize);

            Parent = parent;

            // Adding the stem raises the parent's collection change, so the parent's visual
            // representation, if attached, receives NotifyDepAdded for this stem.
            parent.aoiDeps.Add(this);

            IsAOIChild = true;
        }

        public int Height
        {
            get => _height;

            set
            {
                if (_height != value) 
                {
                    int old = _height;
                    _height = value;
                    HeightChanged?.Invoke(this, new EventArgs_ChangedGeneric<int>(old, _height));
                }
            }
        }

        public event System.EventHandler<EventArgs_ChangedGeneric<int>> HeightChanged;

        public T[] GetAllTails<T>() where T : class, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_TailExtension
        {
            // Each dependant is cast with "as", so any dependant that is not a T appears as a null
            // entry and the array length always equals the number of dependants.
            return GetAllAOIDependants_Yield().Select(a => a as T).ToArray();
        }

        public IMusObjPlaceHolder_TailExtension[] GetAllTails()
        {
            return GetAllAOIDependants_Yield().Select(a => a as IMusObjPlaceHolder_TailExtension).ToArray();
        }

        protected override string ToString_GetSubType()
        {
            return "Stem";
        }
    }

    public abstract class MusObjPlaceHolder_NoteType : MusObjPlaceHolder, IMusObjPlaceHolder_NoteType
    {
        public event System.EventHandler<EventArgs_Generic<Symbol>> SymbolChanged;

        public Symbol symbolType;

        public Symbol SymbolType
        {
            get => symbolType;

            set
            {
                // SymbolChanged fires only on a real change, after the new symbol has been stored.
                bool wasChanged = symbolType != value;
                symbolType = value;

                if (wasChanged)
                {
                    OnSymbolChanged();
                }
            }
        }

        internal void OnSymbolChanged()
        {
            SymbolChanged?.Invoke(this, new EventArgs_Generic<Symbol>(SymbolType));
        }

        public MusObjPlaceHolder_NoteType(float timing, TupletType tuptype, StemDirection sd, Symbol s, LocationY loc, float offsetX, bool gracenoteSize)
            : base(timing, tuptype, sd, loc, offsetX, gracenoteSize)
        {
            symbolType = s;
        }
    }

    public class MusObjPlaceHolder_Notehead : MusObjPlaceHolder_NoteType
    {
        public override short AutoArrangePriority => -500;

        /// <summary>
        /// Copies timing-independent data from an existing note-type object, while the beat is
        /// supplied separately.
        /// </summary>
        public MusObjPlaceHolder_Notehead(MusObj_NoteType nh, float timing)
            : base(timing, nh.GetTupType(), nh.StemDirection, nh.SymbolType, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {
        }

        public MusObjPlaceHolder_Notehead(float timing, TupletType tuptype, StemDirection sd, Symbol s, LocationY loc, float offsetX, bool gracenoteSize)
            : base(timing, tuptype, sd, s, loc, offsetX, gracenoteSize)
        {
        }
        protected override string ToString_GetSubType()
        {
            return "NH";
        }
    }

    public class MusObjPlaceHolder_Mark : MusObjPlaceHolder, IMusObjPlaceholder_Mark_Base1, IMusObjPlaceholder_MarkType
    {
        public MarkType Marktype { get; set; }
        public KeySigType ksType;
        public float OffsetY;
        public float OffsetY_RHS;
        public AboveBelowAuto PositionOverride;
        public TimeSignature TimeSig { get; set; }
        public int? MidiData;

        public bool AddAOIDependent_AutoAlignDepsOnly(MusObj_MarkType m, bool copyGNoteStatusToM)
        {
            // Marks accept no auto-align dependants, so this always returns false.
            return false;
        }

        public bool IsAutoAlignDep => false;

        public bool IsMutuallyDependantOn4AutoAlignment(MusObj m)
        {
            return false;
        }

        public MusObjPlaceHolder_Mark(Mark nh, float timing)
            : base(timing, nh.GetTupType(), nh.StemDirection, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {
            Marktype = nh.Marktype;

            // A key signature keeps its key type, while a mark shown as a ranging tie copies the
            // right-hand offset and the position override from its visual representation.
            if (nh is KeySignature)
            {
                ksType = (nh as KeySignature).KSType;
            }
            else if (nh.VR is VR_Mark_Ranging_Tie)
            {
                VR_Mark_Ranging_Tie vt = nh.VR as VR_Mark_Ranging_Tie;
                OffsetY_RHS = vt.YOffsetRight;
                PositionOverride = vt.PositionOverride;
            }

            // The vertical offset is read from the source mark's visual representation in every
            // case, so that representation must exist.
            OffsetY = nh.VR.YOffset;
        }

        /// <summary>
        /// For IntelliPasting
        /// </summary>
        /// <param name="timing"></param>
        /// <param name="mt"></param>
        /// <param name="kst"></param>
        /// <param name="ts"></param>
        /// <param name="midiData"></param>
        public MusObjPlaceHolder_Mark(float timing, MarkType mt, KeySigType? kst = null, TimeSignature.TSType? ts = null, int? midiData = null)
            : base(timing, default, default, default, 0.0f, false)
        {
            Marktype = mt;

            // Optional values are copied only when given; a time signature is built fresh from its
            // type.
            if (kst != null)
            {
                ksType = kst.Value;
            }

            if (ts != null)
            {
                TimeSig = new TimeSignature(ts.Value);
            }

            MidiData = midiData;
        }

        private const string subType = "Mark";
        public override short AutoArrangePriority => 0;

        protected override string ToString_GetSubType()
        {
            return subType;
        }
    }
}
