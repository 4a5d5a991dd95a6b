/*
 * Visual for a note stem whose height is its music data's height plus an extra length set through
 * HeightExtendedByMatchHeight. Both the music data's HeightChanged event and that property lead to
 * StemHeightChanged, which recomputes Height and the area of influence (AOI) only when the value
 * differs; CalcAOISize_Override then forces the AOI and bounds to that height. Controls come from
 * a per-thread generator and are recycled. Tails read the stem's attachment points, its saved line
 * offset and whether a thirty-second tail needs extra length.
 */
using DRWPF.ControlLibrary.SupportClasses;
using DRWPF.SydeRio;
using ProtoBuf;
using System;
using System.Linq;
using System.Windows;


namespace DRWPF.ControlLibrary
{
    using Ser_Types;
    [ProtoContract]
    public class VR_Stem : VR_MusObj_NoteType<MusObjPlaceHolder_Stem, Stem, IMusObjPlaceHolder_StemExtension, StemControl>
    {
        // ### Static ###

        [ThreadStatic]
        static ItemControlGenerator<StemControl, VR_Stem> _controlGenerator;
        /// <summary>
        /// Created on first read; the backing field is ThreadStatic, so each thread gets its own
        /// generator and a value set on one thread is not seen on another.
        /// </summary>
        public static ItemControlGenerator<StemControl, VR_Stem> ControlGenerator
        {
            get
            {
                if (_controlGenerator == null)
                    _controlGenerator = new ItemControlGenerator<StemControl, VR_Stem>() { RecordItemsGivenContainer = false };
                
                return _controlGenerator;
            }
            set
            {
                _controlGenerator = value;
            }
        }

        // ### Independant Variables ###

        double heightExtendedBy;

        int heightExtendedByMatchHeight = 0;
        public int HeightExtendedByMatchHeight
        {
            get
            {
                return heightExtendedByMatchHeight;
            }
            set
            {
                if (value != heightExtendedByMatchHeight)
                {
                    // StemHeightChanged rebuilds Height from the totals, e.g. a music height of 30
                    // with this value set to 5 gives 35.
                    int lengthIncreasedBy = value - heightExtendedByMatchHeight;
                    heightExtendedByMatchHeight = value;
                    StemHeightChanged(lengthIncreasedBy);
                }
            }
        }

        // ### Serialisation ###

        protected override DockToParentMode DockToParent { get { return DockToParentMode.DockToParent; } }

        protected override bool invalidateArrangeIfAOIMoves { get { return true; } }

        public override bool RecyclesControl { get { return true; } }
        [ProtoMember(1)]
        public Serialisation_VRMusObjPatch Ser_Patch;
        [ProtoBeforeSerialization]
        public override void PreDes()
        {
            // Captures base visual state into a patch just before protobuf writes it; PostDes
            // applies the same patch after reading and drops it.
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }
        [ProtoAfterDeserialization]
        public override void PostDes()
        {
            Ser_ApplyPatch(Ser_Patch);
            Ser_Patch = null;
        }

        // ########################################################

        // ### Targeted ###

        public VR_Stem() : base()
        {

        }


        public VR_Stem(BarVisualRep barOrOther,
            Stem stem, MusObjPlaceHolder_Stem s, XPosCalculator2 px) :
            base(barOrOther, stem, s, px)
        {

            // Runs after the base constructor has set the music representation and common setup,
            // so the container receives a fully initialised stem.
            ParentContainer.RequestTailAndControlForControl(this);
        }

        public override ControlMusObjBase GenerateControlAndAttach()
        {
            bool _;
            // The generator's out flag is discarded; only the control is returned.
            return ControlGenerator.GetOrGenerateNext(this, out _);
        }

        #region AOI Calc

        protected override void SetUpAOIInitialStarted()
        {
            base.SetUpAOIInitialStarted();
            // Height here excludes HeightExtendedByMatchHeight; the extension is only added when
            // StemHeightChanged runs.
            Width = GetSession().P.stemWidth;
            Height = MRGeneric.Height;
        }

        protected override void SetUpAOI_Initial_SetSize()
        {
            Width = GetSession().P.stemWidth;
            Height = MRGeneric.Height;
        }

        #endregion

        public Point GetNoteheadAttachmentPosition()
        {
            // Noteheads attach at the AOI top unless the stem points up, then at the bottom; X is
            // the AOI centre, e.g. left 10 and width 2 give X 11.
            double aiY = MusicRepresentation.GetStemDirection() != StemDirection.Up ? AreaOfInfluenceDouble.AOI.Top : AreaOfInfluenceDouble.AOI.Bottom;
            double aiX = AreaOfInfluenceDouble.AOI.Left + AreaOfInfluenceDouble.AOI.Width / 2;
            return new Point(aiX, aiY);
        }

        protected override string[] GetAllStatesRelevantToAOIAndBounds()
        {
            // No visual states change the stem's AOI or bounds.
            return new string[]{};
        }

        public override void SetImageInfo()
        {
            // The stem image depends only on the "Stem" name and grace-note size, not on
            // direction.
            imageInfo = GetSession().P.GetImageInfo_NoModifiers("Stem", MusicRepresentation.IsGraceNoteSize);
        }

        #region Overrides/Subscription

        protected override void MRStemDirChanged(object sender, EventArgs_Generic<StemDirection> newBeat)
        {
            // Image info is refreshed before the base handler so it works with the image for the
            // new direction.
            SetImageInfo();
            base.MRStemDirChanged(sender, newBeat);
        }
        internal override float GetChildBindPositionY()
        {
            return imageInfo.BindY_Child(AreaOfInfluence.Top, (float)AreaOfInfluence.Height, MusicRepresentation.GetStemDirection());
        }


        public Point GetTailBindingPos_RelativeToAOI()
        {
            // The tail binds at the end opposite the notehead, moved inward by heightExtendedBy;
            // e.g. stem down, AOI bottom 100 and heightExtendedBy 4 give Y 96.
            double aiY = StemDir != StemDirection.Up ? AreaOfInfluenceDouble.AOI.Bottom - heightExtendedBy : AreaOfInfluenceDouble.AOI.Top + heightExtendedBy;
            double aiX = AreaOfInfluenceDouble.AOI.Left + AreaOfInfluenceDouble.AOI.Width / 2;
            return new Point(aiX, aiY);
        }

        protected override void SubcribeToMusicRepresentation()
        {
            base.SubcribeToMusicRepresentation();
            if (MusicRepresentation != null)
            {
                // Guarded by the null check so a visual with no representation subscribes to
                // nothing extra.
                MRGeneric.HeightChanged += StemHeightChanged;
            }
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            base.UnSubscribeFromMusicRepresentation();
            if (MusicRepresentation != null)
            {
                MRGeneric.HeightChanged -= StemHeightChanged;
            }
        }

        private void StemHeightChanged(object sender, EventArgs_ChangedGeneric<int> e)
        {
            // The event's difference is passed on, but the overload below recomputes Height from
            // current values rather than applying it.
            StemHeightChanged(e.oldValue - e.newValue);
        }

        private void StemHeightChanged(int lengthIncreasedBy)
        {
            double newHeight = MRGeneric.Height + HeightExtendedByMatchHeight;
            // Equal heights skip CalcAOI, avoiding a redundant AOI pass.
            if (Height != newHeight)
            {
                Height = newHeight;
                CalcAOI();
            }
        }
        
        protected override Rectangle_ControlAOI CalcAOISize_Override()
        {
            Rectangle_ControlAOI size = base.CalcAOISize_Override();

            // Overrides the base-computed size so the AOI and bounds follow Height, including any
            // extension.
            if (size.Bounds.Height != Height)
            {
                size.Bounds.Height = Height;
                size.AOI.Height = Height;
            }

            return size;
        }

        protected override Selectability IsSelectable_Override()
        {
            // Replaces the All default from the note-type base: stems cannot be selected.
            return Selectability.None;
        }
        #endregion

        // ### Additional Properties ###

        internal float HeightOffsetFromLine_LastSaved;

        // ### Internal ###

        internal float CalculateAndSaveOffsetFromLine()
        {
            float targetVertPos = MusicRepresentation.GetParent().GetLocationY().Line * GetSession().P.distBetweenLines;
            float offset = (float)((MusicRepresentation.GetStemDirection() == StemDirection.Up) ?
                (AreaOfInfluence.Bottom - targetVertPos) :
                -(AreaOfInfluence.Top - targetVertPos));

            HeightOffsetFromLine_LastSaved = offset;
            return offset;
        }

        internal bool RequiresExtendFor32NoteTail()
        {
            // True when any dependant tail is a thirty-second-note tail, or a Normal tail whose
            // 32nd line state is anything but NConnectTail.
            return MusicRepresentation.GetAllAOIDependants_Yield().
                Where(a => a is IMusObjPlaceHolder_TailExtension).
                Select(a => a as IMusObjPlaceHolder_TailExtension).
                Where(a => (a.TType == TailType.Normal && a.TailConnectedLineState32nd != TailConnectedLineState.NConnectTail)
                    || a.TType == TailType.ThirtySecondNote).Any();
        }

        public override void RecycleControl()
        {
            // Recycling happens only when a control exists; clearing ControlGeneric also clears
            // the base control field.
            if (Control != null)
            {
                ControlGenerator.Recycle(this);
                ControlGeneric = null;
            }
        }

        internal void SetControl(StemControl v)
        {
            // Goes through the ControlGeneric setter so the base control field is updated too.
            ControlGeneric = v;
        }
    }
}
