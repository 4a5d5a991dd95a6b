/*
 * Wraps one Mark for display. Its on-screen control comes from a generator shared per thread and
 * goes back to that generator when recycled. The mark type drives most behaviour: clefs pick a
 * normal or small image and resize to its bounds, and barlines report whether their stave connects
 * them. A drum mark re-picks its image when the mark's line changes, and the listed types change
 * draggability, position calculation, selectability or publishing. For protobuf, a patch is built
 * just before serialising, then applied and cleared after deserialising, so Ser_Patch holds state
 * only around those calls.
 */
using System;
using DRWPF.SydeRio;
using ProtoBuf;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    [ProtoContract]
    public class VR_Mark_Simple : VR_Mark_Base<Mark, IMusObjPlaceholder_Mark_SingleParent, MarkControl_Simple>
    {
        /// <summary>
        /// ThreadStatic gives each thread its own generator, so the getter's lazy creation runs
        /// once per thread; a field initialiser would only run on one thread.
        /// </summary>
        [ThreadStatic]
        static ItemControlGenerator<MarkControl_Simple, VR_Mark_Simple> _controlGenerator;
        public static ItemControlGenerator<MarkControl_Simple, VR_Mark_Simple> ControlGenerator
        {
            get
            {
                if (_controlGenerator == null)
                {
                    _controlGenerator = new ItemControlGenerator<MarkControl_Simple, VR_Mark_Simple>();
                    // Set before the generator is handed out, so every generator created here has
                    // it off; one assigned through the setter keeps whatever setting it already
                    // has.
                    _controlGenerator.RecordItemsGivenContainer = false;
                }

                return _controlGenerator;
            }

            set { _controlGenerator = value; }
        }

        #region Draggable

        public override Draggability IsDraggable
        {
            get
            {
                // Clefs use WhenAlone regardless of the base rule; all other types fall through to
                // the base.
                if (MRGeneric.Marktype.IsClef()) return Draggability.WhenAlone;

                return base.IsDraggable;
            }
        }

        public override bool IsLegalToAddToPosXCalc
        {
            get
            {
                // b_line marks are kept out of the x-position calculation; other types defer to
                // the base.
                if (MRGeneric.Marktype == MarkType.b_line)
                    return false;

                return base.IsLegalToAddToPosXCalc;
            }
        }
        #endregion

        #region Serialisation
        /// <summary>
        /// The property is redeclared with new only so it can carry ProtoMember(1); reads and
        /// writes go straight to the base value.
        /// </summary>
        [ProtoMember(1)]
        public new byte Ser_DockToParent { get => base.Ser_DockToParent; set => base.Ser_DockToParent = value; }
        [ProtoMember(2)]
        public Serialisation_VRMusObjPatch Ser_Patch;

        [ProtoBeforeSerialization()]
        public override void PreDes()
        {
            // Rebuilt from current state on every serialisation, so the patch never carries stale
            // data.
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }

        [ProtoAfterDeserialization()]
        public override void PostDes()
        {
            Ser_ApplyPatch(Ser_Patch);
            // Cleared once applied so the patch object isn't kept alive until the next
            // serialisation rebuilds it.
            Ser_Patch = null;
        }
        #endregion

        public override bool RecyclesControl
        {
            get
            {
                return true;
            }
        }

        public override bool IsConnectedBarline
        {
            get
            {
                // Short-circuits, so only barline marks walk up through the parent bar's section
                // and voice to ask whether their stave has a connected barline.
                return MRGeneric.Marktype.IsBarline() && ParentContainer.b.GetParentSection().StaveHasConnBarline(ParentContainer.b.parentVoice.ParentMuso);
            }
        }

        #region Constructors
        public VR_Mark_Simple() { }

        public VR_Mark_Simple(BarVisualRep barOrOther, Mark m, Mark mAlt, XPosCalculator2 px) : base(barOrOther, m, mAlt, px) { }

        #endregion

        public override ControlMusObjBase GenerateControlAndAttach()
        {
            bool b;
            // The out flag from the generator is discarded; whether the control was new or reused,
            // it is returned the same way.
            return ControlGenerator.GetOrGenerateNext(this, out b);
        }

        internal void SetControl(MarkControl_Simple v)
        {
            ControlGeneric = v;
        }

        #region Control Recycling
        public override void RecycleControl()
        {
            // Recycles only when a control exists; ControlGeneric is then cleared so this item no
            // longer points at a control the generator may hand to another item.
            if (Control != null)
            {
                ControlGenerator.Recycle(this);
                ControlGeneric = null;
            }
        }

        protected override void SubcribeToMusicRepresentation()
        {
            base.SubcribeToMusicRepresentation();

            (MRGeneric as Mark).LineChanged += MRLineChanged;
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            // The handler is removed before base unsubscription runs, the reverse of the subscribe
            // order, where base runs first.
            if (MusicRepresentation != null)
                (MRGeneric as Mark).LineChanged -= MRLineChanged;

            base.UnSubscribeFromMusicRepresentation();
        }

        void MRLineChanged(object sender, EventArgs_Generic<sbyte> e)
        {
            // Only this drum type's image depends on line parity, so line changes are ignored for
            // every other type.
            if (MRGeneric.Marktype == MarkType.b_drum_notesize_and_unbeamedrests) SetImageInfo();
        }
        #endregion

        public override void NotifyAutoArrangeDirectionChanged()
        {
            base.NotifyAutoArrangeDirectionChanged();
            if (ControlGeneric != null)
                ControlGeneric.SetAutoArrangeDirection(MusicRepresentation.AutoArrangeDir);
        }



        public override void SetImageInfo()
        {
            if (MRGeneric.Marktype.IsClef())
            {
                // A clef at beat 0.1 gets the default image; any other beat uses the SmallSize
                // variant.
                if (MusicRepresentation.beat.BeatEquals(0.1f))
                    imageInfo = GetSession().P.GetImageInfo(MRGeneric.Marktype, MusicRepresentation.IsGraceNoteSize); 
                else
                    imageInfo = GetSession().P.GetImageInfo(MRGeneric.Marktype, MusicRepresentation.IsGraceNoteSize, "SmallSize");
                
                // Size is written only when the image bounds differ from the current size.
                if (imageInfo.BoundsHeight != Height || imageInfo.BoundsWidth != Width)
                {   // Width or height have changed
                    Height = imageInfo.BoundsHeight;
                    Width = imageInfo.BoundsWidth;
                }
            }
            else if (MRGeneric.Marktype == MarkType.b_drum_notesize_and_unbeamedrests)
            {
                var oldInf = imageInfo;

                var adot = ((Mark)MRGeneric).GetParentDoc().S.DotDursOnOddLinesGoWhere;

                if (adot == AboveBelowAuto.Auto || MusicRepresentation.GetLocationY().Line % 2 == 0)
                    imageInfo = GetSession().P.GetImageInfo(MRGeneric.Marktype, MusicRepresentation.IsGraceNoteSize);
                else
                    imageInfo = GetSession().P.GetImageInfo(MRGeneric.Marktype, MusicRepresentation.IsGraceNoteSize, adot == AboveBelowAuto.Above ? "OddLineMoveUp" : "OddLineMoveDown");
                
                // An area recalculation is requested only when the chosen image info compares
                // unequal to the previous one.
                if (oldInf != imageInfo)
                    CalcAOI_Request(true);
            }
            else
                base.SetImageInfo();
        }


        internal override State_Focus CalcIsFocussedState(bool thisIsFocussed)
        {
            var b = base.CalcIsFocussedState(thisIsFocussed);

            // An activated but unfocussed mark whose type is never published becomes DoNotPublish;
            // every other state passes through unchanged.
            if (b == State_Focus.ActivatedAndNotFocussed && MRGeneric.Marktype.IsNeverPublished())
                return State_Focus.DoNotPublish;

            return b;
        }

        internal static bool SupportsMarkType(MarkType markType)
        {
            // Returns false for exactly the listed types and true for any other mark type.
            return !(markType == MarkType.b_drum_notesize || markType == MarkType.f_above_and_below_chording_line
                || markType == MarkType.b_bcVerticalNormalSpaced || markType == MarkType.b_trill
                || markType == MarkType.b_trMordentUp || markType == MarkType.b_trMordentDown
                || markType == MarkType.b_mordentDown || markType == MarkType.b_mordentUp

                || markType == MarkType.f_piano_pedal_change_Pedal || markType == MarkType.b_bcVerticalCloseNoInterveningSpaces 
                
                || markType == MarkType.b_brithFlat || markType == MarkType.b_brithSharp || markType == MarkType.c_bracket
                || markType == MarkType.b_SplLayoutDupl_area_leadin || markType == MarkType.b_SplLayoutDupl_clef_leadin
                || markType == MarkType.b_topAlignedNaturalSwell || markType == MarkType.b_topAlignedCrescendoAndDecrescendo);
        }

        protected override Selectability IsSelectable_Override()
        {
            // These four types are unselectable whatever the base rule says.
            if (MRGeneric.Marktype == MarkType.b_dairesisonupperelement || MRGeneric.Marktype == MarkType.b_invtrillsharp
                || MRGeneric.Marktype == MarkType.b_trillnatur || MRGeneric.Marktype == MarkType.b_invtrillnatur)
                return Selectability.None;
            
            return base.IsSelectable_Override();
        }
    }
}
