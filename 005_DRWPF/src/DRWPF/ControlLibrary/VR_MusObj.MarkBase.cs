/*
 * Gives marks a shared visual representation that picks, at construction, how each mark docks to
 * its parent from its mark type, and stores that mode as a byte for serialisation. Refreshing
 * state moves the control to a visual state keyed on the mark type and barline connection. A
 * handler on the mark's type-change event reruns that refresh, and it is attached and detached
 * together with the base subscription. Vertical moves can be clamped to the mark's line limits
 * according to stem direction, and the mark type alone decides selectability.
 */
using System;
using System.Windows;
using DRWPF;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public abstract class VR_Mark_Base<TSHOULDBMARK, ISpecialisedMarkType, TControl
        > : VR_MusObj<TSHOULDBMARK, TSHOULDBMARK, ISpecialisedMarkType, TControl>
        where
        TSHOULDBMARK : Mark, ISpecialisedMarkType
        where ISpecialisedMarkType : IMusObjPlaceholder_Mark_Base
        where TControl : ControlMusObjBase
    {

        /// <summary>
        /// Set by the constructor or through Ser_DockToParent, and returned unchanged by the
        /// DockToParent override.
        /// </summary>
        private DockToParentMode _DockToParent;

        /// <summary>
        /// False here, and part of the state key in RefreshStateAndAOI_Override, so a derived type
        /// that returns true reaches a different visual state.
        /// </summary>
        public virtual bool IsConnectedBarline { get { return false; } }


        public MarkType State_MarkType { get { return MRGeneric.Marktype; } }

        protected override DockToParentMode DockToParent
        {
            get
            {
                return _DockToParent;
            }
        }

        /// <summary>
        /// Exposes the docking mode as a byte. The setter casts without a range check, so any byte
        /// value is stored as the enum.
        /// </summary>
        public byte Ser_DockToParent
        {
            get { return (byte)_DockToParent; }
            set { _DockToParent = (DockToParentMode)value; }
        }

        /// <summary>
        /// Leaves _DockToParent at the enum's default until Ser_DockToParent assigns it.
        /// </summary>
        public VR_Mark_Base()//serialisation constructor.
        {

        }

        public VR_Mark_Base(BarVisualRep barOrOther, TSHOULDBMARK musobjOrNull, TSHOULDBMARK placeholderOrNull,
            XPosCalculator2 px)
            : base(barOrOther, musobjOrNull, placeholderOrNull, px)
        {

            // Crescendo and decrescendo hairpins dock to their parent. Any other type is
            // Standalone if IsStandalone says so, and AutoArrange otherwise.
            if (MRGeneric.Marktype == MarkType.CrescendoHairpin || MRGeneric.Marktype == MarkType.DecrescendoHairpin)
                this._DockToParent = DockToParentMode.DockToParent;
            else
            {
                // The mark type is read through MRGeneric, so a null music object with a
                // placeholder is supported.
                _DockToParent = (MRGeneric.Marktype.IsStandalone()) ? DockToParentMode.Standalone : DockToParentMode.AutoArrange;
            }



            // Standalone mark types are flagged as not automatically generated.
            if (MRGeneric.Marktype.IsStandalone())
            {
                IsAutomaticallyGenerated = false;
            }


        }

        public override void SetImageInfo()
        {
            // The image is looked up by mark type and by whether the music representation is
            // grace-note sized.
            imageInfo = GetSession().P.GetImageInfo(MRGeneric.Marktype, MusicRepresentation.IsGraceNoteSize);
        }




        protected override void RefreshStateAndAOI_Override()
        {
            // While suppressStateChange is set, neither the base refresh nor the mark-type state
            // change runs.
            if (!suppressStateChange)
            {


                base.RefreshStateAndAOI_Override();



                // In this base the key is (mark type, false); types that override
                // IsConnectedBarline get the true variant.
                GoToState(new Tuple<MarkType, bool>(State_MarkType, IsConnectedBarline),
                                          VR_StateFamily.MarkType
                                          );

            }



        }






        /// <summary>
        /// Returns false when the vertical part was clamped. Example: Top 10 and moveBy.Y 5 give a
        /// target top of 15. Unclamped, the base then receives a vertical move of 15 - 10 = 5.
        /// </summary>
        internal override bool MoveControl(Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup)
        {

            bool movedAmountAsked = true;

            double movedByVertically = (AreaOfInfluence.Top + moveBy.Y);

            var movingBarline = MusicRepresentation as Mark;
            // The clamp applies only when there is no leftmost parent or when the request comes
            // from that leftmost parent's representation. Moves requested by other parents are
            // passed on unrestricted.
            movingBarline.GetParents_LeftAndRightMost(out var leftMost, out var rightMost);

            //rightkeeping obj
            if (leftMost == null || requestedBy.MusicRepresentation == leftMost)
            {
                MoveControl_RestrictVertically(ref movedAmountAsked, ref movedByVertically);
            }

            base.MoveControl(new Point(moveBy.X, movedByVertically - AreaOfInfluence.Top), requestedBy, out movedByVertically_AOIGroup); ;

            return movedAmountAsked;
        }

        /// <summary>
        /// With stem up, the top is capped at distBetweenLines * MaxLine - ShiftUp; otherwise it is
        /// floored at distBetweenLines * MinLine - ShiftUp. Example: spacing 4, MaxLine 5 and
        /// ShiftUp 2 give a cap of 18, so a requested top of 20 becomes 18 and movedAmountAsked
        /// turns false.
        /// </summary>
        protected void MoveControl_RestrictVertically(ref bool movedAmountAsked, ref double newTop)
        {
            if (StemDir == StemDirection.UP)
            {
                float maxmum = GetSession().P.distBetweenLines * (MRGeneric as Mark).MaxLine - this.ShiftUp;

                if (newTop > maxmum)
                {
                    newTop = maxmum;
                    movedAmountAsked = false;
                }

            }
            else
            {
                float minimum = GetSession().P.distBetweenLines * (MRGeneric as Mark).MinLine - this.ShiftUp;

                if (newTop < minimum)
                {
                    newTop = minimum;
                    movedAmountAsked = false;
                }
            }
        }

        protected override void SubcribeToMusicRepresentation()
        {
            base.SubcribeToMusicRepresentation();

            if (this.MusicRepresentation != null)
            {
                // Attached only when a music object exists, and the unsubscribe below checks the
                // same condition.
                MRGeneric.MarkTypeChanged += new EventHandler<EventArgs_Generic<MarkType>>(MusicRepresentation_MarkTypeChanged);
            }
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            base.UnSubscribeFromMusicRepresentation();

            // Removing a fresh delegate instance still detaches the handler, because delegate
            // equality compares target and method.
            if (this.MusicRepresentation != null)
                MRGeneric.MarkTypeChanged -= new EventHandler<EventArgs_Generic<MarkType>>(MusicRepresentation_MarkTypeChanged);
        }


        private void MusicRepresentation_MarkTypeChanged(object sender, EventArgs_Generic<MarkType> e)
        {

            // Once loading is complete the ordinary refresh runs; before that,
            // RefreshStateAndAOI_Complete is used instead.
            if (LoadComplete)
                RefreshStateAndAOI(true);
            else RefreshStateAndAOI_Complete(true);
        }




        protected override Selectability IsSelectable_Override()
        {

            // Barlines are selectable as separators. The listed modulation, mensural proportion,
            // hairpin and numbered time-signature types cannot be selected, and every other type
            // is fully selectable.
            if (MRGeneric.Marktype.IsBarline())
                return Selectability.Seperators | Selectability.PZWithSeperators;
            else if (MRGeneric.Marktype == MarkType.ModulationMark
         || MRGeneric.Marktype == MarkType.TimeSig_Mensural_3Proportion
         || MRGeneric.Marktype == MarkType.TimeSig_Mensural_3Proportion_CutC
         || MRGeneric.Marktype == MarkType.CrescendoHairpin
                                          || MRGeneric.Marktype == MarkType.DecrescendoHairpin
                     ||            MRGeneric.Marktype == MarkType.Modulation_Metric_NotaPrimam
         || MRGeneric.Marktype == MarkType.ModulationMark_Hyper
                                          || MRGeneric.Marktype == MarkType.ModulationMark_Super
                     ||            MRGeneric.Marktype == MarkType.NumberedTimeSig)
                return Selectability.None;

            return Selectability.All;
        }





    }


}
