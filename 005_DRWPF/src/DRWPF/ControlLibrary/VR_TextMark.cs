/*
 * Shows a TextMark (bar text, free text, lyrics and similar) through a TextMarkControl, and
 * switches drag, dock, selection, size and bind behaviour on the mark's TMType and its MMR and
 * cres flags. Text moves both ways: the model's TextChanged requests an AOI recalculation and
 * pushes the new string into the control, and NotifyTextChanged copies the text box back into the
 * model. Size and position come from the session's text AOI, moved so any negative white space
 * (overhang) stays inside the bounds. For Text marks, RefreshBarArrangeTo finds the last bar the
 * text reaches and keeps exactly one Mark_Ranging spacer in each covered bar, all made mutually
 * dependent with the text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using DRWPF.SydeRio;
using System.Collections.Generic;
using ProtoBuf;

using Point = System.Windows.Point;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// A visual (Control) representative of TextMark type bar marks (including free text objects).
    /// </summary>
    [ProtoContract]
    public class VR_TextMark : VR_MusObj<TextMark,TextMark,TextMark,TextMarkControl>
    {
        //this is here so as to contain the VR member items created during DeSerialisation_Start
        [ProtoMember(2)]
        public Serialisation_VRMusObjPatch Ser_Patch;

        private int frozenByThis = 0;

        public override float Beat_Arrange_From
        {
            get
            {
                // Only FreeText arranges from its own beat; every other type arranges from the
                // start of the bar.
                if (MRGeneric.TMType == TextMarkType.FreeText) return base.Beat_Arrange_From;
                else return 0;
            }
        }

        protected override DockToParentMode DockToParent
        {
            get
            {
                // MMR text docks to its parent; all other text stands alone.
                if (MRGeneric.IsMMRText == false) return DockToParentMode.Standalone;

                return DockToParentMode.DockToParent;

            }
        }
        public override bool IsLegalToAddToPosXCalc
        {
            get
            {
                // Any type for which IsFreeTextType holds is left out of the X position
                // calculation, so it does not widen bars.
                bool test = MRGeneric.TMType.IsFreeTextType();
                return !test;
            }
        }

        public override Draggability IsDraggable
        {
            get
            {
                // FreeText and cres text cannot be dragged; other text drags together with every
                // mark of the same type.
                if (MRGeneric.TMType == TextMarkType.FreeText || MRGeneric.IsCresText) return Draggability.Never;

                return Draggability.AllOfSameType;
            }
        }

        /// <summary>
        /// Prepares this instance to be serialized
        /// </summary>
        [ProtoBeforeSerialization]
        public override void PreDes()
        {
            // Built just before serialising, so the VR member items go out with this object in
            // protobuf member 2.
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }

        [ProtoAfterDeserialization]
        public override void PostDes()
        {
            // The patch is applied after deserialising and then dropped, so it lives only for that
            // one pass.
            Ser_ApplyPatch(Ser_Patch);
            Ser_Patch = null;
        }

        /// <summary>
        /// Large text and medium text differ by size, and size or height appropriates those leaving this as a bool is okay.
        /// </summary>
        public bool UseLargeText
        {
            get
            {
                // FreeText and MMR text use large text; every other type uses medium text.
                return (MRGeneric.TMType == TextMarkType.FreeText ||
                    MRGeneric.IsMMRText);
               
            }
        }


        public VR_TextMark() { }

        public VR_TextMark(BarVisualRep barOrOther, TextMark m, TextMark mAlt, XPosCalculator2 px) : base(barOrOther, m, mAlt, px)
        {
            this.IsAutomaticallyGenerated = false;
        }
        #region  changes to and from control
        #region with musicrep
        /// <summary>
        /// Subscribes to musicrep events.
        /// </summary>
        protected override void SubcribeToMusicRepresentation()
        {
            // With no model, neither the base subscriptions nor the text handler are hooked up.
            if(MRGeneric != null)
            {
                base.SubcribeToMusicRepresentation();
                MRGeneric.TextChanged += MRGeneric_TextChanged;
            }
            
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            // The base unsubscription always runs; the text handler is only removed when a model
            // is present.
            base.UnSubscribeFromMusicRepresentation();
            if (this.MusicRepresentation != null)
            {
                MRGeneric.TextChanged -= MRGeneric_TextChanged;
            }
        }

        private void MRGeneric_TextChanged(object sender, EventArgs_ChangedGeneric<string> e)
        {
            // The text drives the AOI size, so a recalculation is requested even when no control
            // has been made yet.
            CalcAOI_Request(true);
            if (control != null)
            {
                ControlGeneric.SetText((string)e.newValue);
            }
        }
        #endregion

		protected override void OnCalcAOIRequested()
		{
			base.OnCalcAOIRequested();


		}

        public override void SetImageInfo()
        {
            // The image info is chosen by text type and by whether the mark is grace-note sized.
            this.imageInfo = GetSession().P.GetImageInfo(MRGeneric.TMType, this.MusicRepresentation.IsGraceNoteSize);

        }
        #endregion

        #region customise MusObj behaviour
        public override ControlMusObjBase GenerateControlAndAttach()
        {
            TextMarkControl retVal = new TextMarkControl();
            retVal.Attach(this);
            // Storing the control lets SetText, the edit-mode calls and NotifyTextChanged reach it
            // later.
            ControlGeneric = retVal;
            return retVal;
        }

        /// <summary>
        /// ModeManager starts text editing of this mark: its control lets the text box take clicks.
        /// </summary>
        internal void StartTextEditMode_CallFromModeManagerOnly()
        {
            ControlGeneric.NotifyTextEditModeStarted();
        }

        /// <summary>
        /// ModeManager ended text editing of this mark: its control covers the text box again.
        /// </summary>
        internal void NotifyTextEditModeCompleted()
        {
            ControlGeneric.NotifyTextEditModeEnded();
        }

        private void cont_GotFocus(object sender, RoutedEventArgs e)
        {


        }

        public void NotifyTextChanged()
        {
            // The model is only written when the box text really differs, so an unchanged box
            // never re-sets the model text.
            if (MRGeneric.Text.Equals(ControlGeneric.tb.Text) == false)
            {
                MRGeneric.Text = ControlGeneric.tb.Text;
            }


        }
        #endregion

        #region changes to position

        internal override PointF CalcTopLeftOfBoundsPos_Override()
        {            
            PointF base2 = base.CalcTopLeftOfBoundsPos_Override();
            if (MRGeneric.IsMMRText)
            {
                // MMR text ignores the base Y: it takes the Y of its model's location line
                // measured from a line zero of 0, then rises by ShiftUpTotal.
                float posForHairPins = GetSession().Line2YPos(0, MusicRepresentation.GetLocationY().Line);
                base2.Y = posForHairPins - this.ShiftUpTotal;
                
                
            }

            // The AOI is worked out without changing Width and Height, because this only places
            // the mark.
            Rectangle_ControlAOI aoi = this.CalcAOISize_DontSet();

            PointF result = CalcTopLeftOfBoundsPos_Override_AdjustForOverhang(base2, aoi);


            return result;
        }

        internal static PointF CalcTopLeftOfBoundsPos_Override_AdjustForOverhang(PointF fromTables, Rectangle_ControlAOI aoi)
        {

            // A negative white space means the glyphs stick out past the bounds, so the position
            // moves by that amount; e.g. WhiteSpaceLeft -3 turns X 10 into 13, while zero or
            // positive white space changes nothing.
            if (aoi.WhiteSpaceLeft < 0)
            {
                fromTables.X -= (float)aoi.WhiteSpaceLeft;
            }
            if (aoi.WhiteSpaceTop < 0)
            {
                fromTables.Y -= (float)aoi.WhiteSpaceTop;
            }

            return fromTables;
        }
        #endregion

        protected override Rectangle_ControlAOI CalcAOISize_Override()
        {
            Rectangle_ControlAOI aoi = CalcAOISize_DontSet();

            // This is the only AOI path that also sets the control's Height and Width from the
            // bounds.
            Height = aoi.Bounds.Height;
            Width = aoi.Bounds.Width;

            return aoi;
        }

        public Rectangle_ControlAOI CalcAOISize_DontSet()
        {
           // The AOI depends only on the text string, the grace-note size and UseLargeText.
           return GetSession().P.GetTextAOI(MRGeneric.Text, MRGeneric.IsGraceNoteSize, UseLargeText);
        }
  


        protected override Selectability IsSelectable_Override()
        {
            return Selectability.All;
        }

        internal override float GetChildBindPositionY()
        {
            //for free text, always bind to the top of the AOI

            if (MRGeneric.TMType == TextMarkType.FreeText)
            {
                // Children of free text bind to the top of its double-precision AOI instead of the
                // base bind point.
                Rectangle_ControlAOI aoi = this.AreaOfInfluenceDouble;
                return (float)aoi.AOI.Top;
            }

            return base.GetChildBindPositionY();
        }

        protected override bool MoveControlOverride(Point moveBy, VR_MusObj requestedBy, out double movedByVertically)
        {
            // When the parent moves MMR text, the vertical part of the move is dropped so the text
            // keeps its own height.
            if(MRGeneric.IsMMRText &&  requestedBy == MRGeneric.Parent.VR)
            {
                moveBy.Y = 0;
            }

            return base.MoveControlOverride(moveBy, requestedBy, out movedByVertically);
        }

        internal List<Bar> RefreshBarArrangeTo()
        {
            List<Bar> affectedBars = new List<Bar>();

            // Only Text and Lyrics are handled; for any other type the returned list is empty.
            if (MRGeneric.TMType == TextMarkType.Text)
            {
                RefreshBarArrangeTo_Free(affectedBars);
            }
            else if (MRGeneric.TMType == TextMarkType.Lyrics)
            {
                RefreshBarArrangeTo_Lyrical(affectedBars);
            }

            return affectedBars;
        }

        private void RefreshBarArrangeTo_Free(List<Bar> affectedBars)
        {
            // The width here is the x at which the text ends, measured from the left of its own
            // bar.
            double posX0 = CalcLeftRelativeToBar();

            Rectangle_ControlAOI aoi = CalcAOISize_DontSet();

            double width = posX0 + aoi.AOI.Width;


            Bar rightBar = this.ParentContainer.b;
            double widthLeft = width;

            // Each bar's width is taken from what is left, starting with the text's own bar. E.g.
            // text ending at 250 over bars 100 wide: 150, then 50, then -50, so rightBar is the
            // third bar. If the bars run out first, the last bar is used.
            while (rightBar.NextBar != null)
            {
                widthLeft -= rightBar.PosX.RightLastSentOut;
                if (widthLeft <= 0) break;
                rightBar = rightBar.NextBar;
            }

            // Spacers past rightBar are disposed and the rest are kept, so the group below holds
            // the text, the kept spacers and any new ones.
            List<MusObj_MarkType> spacers_ToKeep = RefreshBarArrangeTo_Sub_UpdateSpacers(affectedBars, rightBar);
            // The capacity is the number of bars from the text's bar to rightBar inclusive.
            List<MusObj_MarkType> newMutualsGroup = new List<MusObj_MarkType>(rightBar.BarNumber - this.ParentContainer.b.BarNumber + 1);
            newMutualsGroup.Add(MRGeneric);
            newMutualsGroup.AddRange(spacers_ToKeep);

            RefreshBarArrangeTo_Sub_CreateSpacers(MarkType.Spacer1, affectedBars, rightBar, spacers_ToKeep, newMutualsGroup);


        }

        private void RefreshBarArrangeTo_Lyrical(List<Bar> affectedBars) 
        {
        }

        private void RefreshBarArrangeTo_Sub_CreateSpacers(MarkType mt, List<Bar> affectedBars, Bar rightBar, List<MusObj_MarkType> spacers_ToKeep, List<MusObj_MarkType> newMutualsGroup)
        {
            // Bar numbers are used directly as indexes into the voice's Bars. Only bars without a
            // kept spacer get a new one, so each covered bar ends with exactly one.
            for (int bNo = ParentContainer.b.BarNumber; bNo <= rightBar.BarNumber; bNo++)
            {
                if (spacers_ToKeep.Any(a => a.ParentBar.BarNumber == bNo) == false)
                {
                    Bar barToAddTo = ParentContainer.b.parentVoice.Bars[bNo];
                    // Each insert runs inside a safe action with no undo level and no graphical
                    // update.
                    barToAddTo.VR.StartSafeAction(UndoLevel.no, SafeActionType.NoGraphicalUpdate);
                    Mark_Ranging spacer = new Mark_Ranging(mt, MRGeneric.line, ParentContainer.b, MRGeneric.beat, rightBar, rightBar.TimeSig.EndOfBar, barToAddTo);
                    barToAddTo.AddMark(spacer);
                    // The new spacer is tied to the text mark on its left side.
                    spacer.SetTM(MRGeneric, LeftOrRight.left);
                    barToAddTo.VR.EndSafeAction();
                    newMutualsGroup.Add(spacer);
                    affectedBars.Add(barToAddTo);
                }
            }

            foreach (Mark_Ranging spacer in spacers_ToKeep)
            {
                // Kept spacers are re-ranged to run from the text's beat to the end of the new
                // rightBar.
                spacer.SetBarsAndBeat(this.MRGeneric.ParentBar, this.MRGeneric.beat, rightBar, rightBar.TimeSig.EndOfBar);
            }

            // The text and all of its spacers become one mutually dependent group.
            MusObj_MarkType.MakeMutuallyDependent(newMutualsGroup, true, true);
        }

        private List<MusObj_MarkType> RefreshBarArrangeTo_Sub_UpdateSpacers(List<Bar> affectedBars, Bar rightBar)
        {
            // Ranging dependants whose bar lies past rightBar go to removeSpacers; the rest are
            // kept.
            GenMethods.Split<MusObj_MarkType>(MRGeneric.GetMutualAOIDependants_MarkType().OfType<Mark_Ranging>(), a => a.ParentBar.BarNumber > rightBar.BarNumber, out List<MusObj_MarkType> removeSpacers, out List<MusObj_MarkType> keepSpacers);
            // Bars that lose a spacer and bars whose spacer is re-ranged are both reported as
            // affected.
            affectedBars.AddRange(removeSpacers.Select(a => a.ParentBar));
            affectedBars.AddRange(keepSpacers.Select(a => a.ParentBar));

            foreach (var removeSpacer in removeSpacers)
            {
                removeSpacer.DeepDispose();
            }

            return keepSpacers;
        }
    }
}
