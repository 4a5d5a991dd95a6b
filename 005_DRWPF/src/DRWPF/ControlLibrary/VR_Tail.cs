/*
 * Visual for a note tail, which is either a Normal tail stretched between a left and a right stem
 * or a standalone tail or roll mark. The tail type and its 8th, 16th and 32nd connection states
 * are reduced to two strings, a duration state and an association-type state, which drive
 * GoToState and the image info lookup. The constructor, tail-type changes and roll refreshes all
 * go through TailTypeChangeSetup, which sizes Normal tails on the control, hooks x-position events
 * and recomputes the states. suppressStateChange blocks visual state changes while several states
 * are being set. Normal tails restretch whenever either stem moves, and FonKRollTail tails shift
 * vertically by the left stem's saved offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;
using DRWPF.ControlLibrary.SupportClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProtoBuf;

namespace DRWPF.ControlLibrary
{
    using Ser_Types;
    using TailConnectedLineState = SydeRio.TailConnectedLineState;

    [ProtoContract]
    public class VR_Tail : VR_MusObj_NoteType<MusObjPlaceHolder_Tail, Tail, IMusObjPlaceHolder_TailExtension, TailControl>, IRangingControl
    {
        // ### Static ###

        [ThreadStatic]
        static ItemControlGenerator<TailControl, VR_Tail> _controlGenerator;
        /// <summary>
        /// Lazily created and ThreadStatic, so each thread gets its own generator.
        /// </summary>
        public static ItemControlGenerator<TailControl, VR_Tail> ControlGenerator
        {
            get
            {
                if (_controlGenerator == null)
                    _controlGenerator = new ItemControlGenerator<TailControl, VR_Tail>() { RecordItemsGivenContainer = false };
                
                return _controlGenerator;
            }
            set
            {
                _controlGenerator = value;
            }
        }
        // ### Independent Vars ###
        internal TailConnectedLineState Line32nd
        {
            get
            {
                return MRGeneric.TailConnectedLineState32nd;
            }
        }

        internal TailConnectedLineState Line16th
        {
            get
            {
                return MRGeneric.TailConnectedLineState16th;
            }
        }

        internal TailConnectedLineState Line8th
        {
            get
            {
                return MRGeneric.TailConnectedLineState8th;
            }
        }


        string _State_Duration;
        /// <summary>
        /// Setting either state string triggers a state and AOI refresh once loading is complete;
        /// before that only the field changes.
        /// </summary>
        private string State_Duration
        {
            get { return _State_Duration; }
            set {
                _State_Duration = value;
                if (LoadComplete)
                    RefreshStateAndAOI(true);
            }
        }

        string _state_AssocType;
        public string State_AssocType
        {
            get { return _state_AssocType; }
            set {
                _state_AssocType = value;
                if (LoadComplete)
                    RefreshStateAndAOI(true);
            }
        }


        /// <summary>
        /// Exposed through PosXSubscribedTo for the IRangingControl helpers that hook and unhook
        /// x-position events.
        /// </summary>
        readonly List<XPosCalculator2> _PosXSubscribedTo = new List<XPosCalculator2>();


        protected override DockToParentMode DockToParent { get { return DockToParentMode.DockToParent; } }




        #region Specialised IRangingControl Methods
        public bool IsInModeThatRanges
        {
            get
            {
                // Only full-size Normal tails range across x-positions; grace-size tails and every
                // other type do not.
                return MRGeneric.TType == TailType.Normal && !MRGeneric.IsGraceNoteSize;
            }
        }

        public List<XPosCalculator2> PosXSubscribedTo
        {
            get
            {
                return _PosXSubscribedTo;
            }
        }



        #endregion
        // #### Serialisation ####

        public override bool RecyclesControl { get { return true; } }
        /// <summary>
        /// The serialised properties write the fields directly, bypassing the refresh that the
        /// State_ setters trigger.
        /// </summary>
        [ProtoMember(1)]
        public string Ser_State_Duration
        {
            get { return _State_Duration; }
            set { _State_Duration = value; }
        }
        [ProtoMember(3)]
        public string Ser_AssocType
        {
            get { return _state_AssocType; }
            set { _state_AssocType = value; }
        }

        [ProtoMember(2)]
        public Serialisation_VRMusObjPatch Ser_Patch;
        [ProtoBeforeSerialization]
        public override void PreDes()
        {
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }
        [ProtoAfterDeserialization]
        public override void PostDes()
        {
            Ser_ApplyPatch(Ser_Patch);
            Ser_Patch = null;
        }
        // #####################

        #region Loading

        public VR_Tail() : base()
        {

        }

        public VR_Tail(BarVisualRep barOrOther,  Tail tail,MusObjPlaceHolder_Tail t, XPosCalculator2 px) : 
            base(barOrOther, tail,t, px)
        {
            // Suppression keeps any refresh reached from the state setters during setup from
            // applying visual states; the caller's previous flag value is restored afterwards.
            bool suppressTmp = suppressStateChange;
            suppressStateChange = true;
            TailTypeChangeSetup(null);
            suppressStateChange = suppressTmp;
        }

        public override ControlMusObjBase GenerateControlAndAttach()
        {
            bool _;
            return ControlGenerator.GetOrGenerateNext(this, out _);
        }

        #endregion

        #region AOI Calc

        protected override void SetUpAOIInitialStarted()
        {
            base.SetUpAOIInitialStarted();
            SetConnTailProportionalWidth();
        }

        private void SetConnTailProportionalWidth()
        {
            // With no control, no template or an unloaded control, the work is wrapped in an
            // ActionRequest for RequestAct whose lambda calls this method again; otherwise the
            // three line states go straight to the control.
            if (GetControlIsNotReady())
            {
                Action<VR_MusObj> f = (VR_MusObj a) =>
                {
                    SetConnTailProportionalWidth();
                };
                
                ActionRequest async = new ActionRequest(ActionRequestType.GenericFunc, f);
                RequestAct(async, true);
            }
            else
            {
                ControlGeneric.SetConnTailProportionalWidth(Line8th, Line16th, Line32nd);
            }
        }

        private bool GetControlIsNotReady()
        {
            return Control == null || Control.Template == null || !control.LoadComplete;
        }

        #endregion

        private void SetDurationState(Tail nonRollTailAssocWithThisIFThisIsARollOrNullForAuto)
        {
            IMusObjPlaceHolder_TailExtension relevantAssocTail=null;
            TailType ttype;
            // A roll has no duration of its own, so it borrows one from a non-roll tail: the one
            // passed in, or the parent stem's shortest tail, and with neither it is treated as
            // NoTail.
            bool tailIsRoll = Tail.TailTypeIsRoll(MRGeneric.TType);
            if (!tailIsRoll)
            {
                relevantAssocTail = MRGeneric;
                ttype = MRGeneric.TType;
            }
            else
            {
                relevantAssocTail = nonRollTailAssocWithThisIFThisIsARollOrNullForAuto != null ? nonRollTailAssocWithThisIFThisIsARollOrNullForAuto :
                    ((Stem)MusicRepresentation.GetParent()).GetShortestTail();
                if (relevantAssocTail == null)
                    ttype = TailType.NoTail;
                else
                    ttype = relevantAssocTail.TType;
            }

            

            bool suppressTmp = suppressStateChange;
            suppressStateChange = true;
            switch (ttype)
            {
                case TailType.Normal:
                    // FonKRollTail shows ThirtySecond when NoConnTailsTouchingParentStem returns
                    // 3; other rolls associated with a Normal tail get None.
                    if (MRGeneric.TType == TailType.FonKRollTail && Tail.NoConnTailsTouchingParentStem(relevantAssocTail as Tail, MusicRepresentation.beat) == 3)
                        State_Duration = "ThirtySecond";
                    else if (tailIsRoll)
                    {
                        State_Duration = "None";
                    }
                    else
                    {
                        // the checks run from 32nd down to 8th because a note with a
                        // thirty second tail may also show the other tails.
                        if (relevantAssocTail.TailConnectedLineState32nd != TailConnectedLineState.NConnectTail)
                            State_Duration = "ThirtySecond";
                        else if (relevantAssocTail.TailConnectedLineState16th != TailConnectedLineState.NConnectTail)
                            State_Duration = "Sixteenth";
                        else if (relevantAssocTail.TailConnectedLineState8th != TailConnectedLineState.NConnectTail)
                            State_Duration = "Eighth";
                        else
                            State_Duration = "None";
                    }
                    break;
                case TailType.EightNote:
                    State_Duration = "Eighth";
                    break;
                case TailType.NoTail:
                    State_Duration = "None";
                    break;
                case TailType.SixteenthNote:
                    State_Duration = "Sixteenth";
                    break;
                case TailType.ThirtySecondNote:
                    State_Duration = "ThirtySecond";
                    break;
                case TailType.DoubleRollTail:
                    State_Duration = "None";
                    break;
                default:
                    throw new NotSupportedException("Tail type type not supported in this version");
            }
            // Suppression covers only State_Duration; the State_AssocType assignment after the
            // flag is restored can trigger the one refresh, which then applies both states.
            suppressStateChange = suppressTmp;

            // ConnType only when the effective type, including a roll's associated tail, is
            // Normal.
            State_AssocType = ttype == TailType.Normal ? "ConnType" : "NotConnType";
        }
        #region Methods
        protected override void RefreshStateAndAOI_Override()
        {
            if (!suppressStateChange)
            {
                base.RefreshStateAndAOI_Override();
                GoToState(State_Duration, VR_StateFamily.Duration);

                // RollTail is shown with the NoTail visual state; every other type maps to itself.
                TailType designatedType = MRGeneric.TType == TailType.RollTail ? TailType.NoTail : MRGeneric.TType;
                GoToState(designatedType, VR_StateFamily.TailType);
                GoToState(State_AssocType, VR_StateFamily.AssocTailType);
                GoToState(MusicRepresentation.GetStemDirection(), VR_StateFamily.StemDir);
            }
        }


        protected override string[] GetAllStatesRelevantToAOIAndBounds()
        {
            // These two strings are also passed to GetImageInfo, so changing them changes the
            // image info chosen.
            return new string[] {State_Duration, State_AssocType};
        }

        public override void SetImageInfo()
        {
            imageInfo = GetSession().P.GetImageInfo(MRGeneric.TType, MusicRepresentation.IsGraceNoteSize, GetAllStatesRelevantToAOIAndBounds());
        }

        public override void Dispose()
        {
            // Events are removed before base disposal, while posX is still available.
            this.RemovePosXEvents();
            base.Dispose();
        }
        #endregion
        #region Overrides/Subscription

        internal override System.Drawing.PointF CalcTopLeftOfBoundsPos_Override()
        {
            System.Drawing.PointF f = base.CalcTopLeftOfBoundsPos_Override();

            // FonKRollTail moves by the left stem's extension minus its saved line offset, negated
            // for stems down. Example: extension 6 and offset 2.4 give 3.6, rounded to 4, so Y
            // rises by 4 for stems up and falls by 4 for stems down.
            if (MRGeneric.TType == TailType.FonKRollTail)
            {
                // Requires the left parent to be a Stem whose visual is a VR_Stem, or the cast
                // throws.
                var s = (VR_Stem)((Stem)MRGeneric.GetParentLeft()).VR;

                int offset;
                if (StemDir == StemDirection.Down)
                {
                    offset = (int)Math.Round(s.HeightExtendedByMatchHeight - s.HeightOffsetFromLine_LastSaved);
                    offset = -offset;
                }
                else
                {
                    offset = (int)Math.Round((s.HeightExtendedByMatchHeight - s.HeightOffsetFromLine_LastSaved));
                }

                f.Y += offset;
            }

            return f;
        }

        protected override void PositionAdditionalSteps()
        {
            base.PositionAdditionalSteps();
            // Normal tails stretch to the right stem after the usual positioning.
            if (MRGeneric.TType == TailType.Normal)
            {
                StretchToRightParent();
            }
        }

        internal override bool MoveControl(Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup)
        {
            // A move requested by the right stem only restretches the width, one by the left stem
            // repositions the whole tail, and any other request uses the base move. In every
            // branch the reported vertical movement is recomputed from the group's top before and
            // after, replacing what the base call produced.
            double startTop = AreaOfInfluenceDouble_Group_X.Top;
            bool b;
            if (MRGeneric.TType == TailType.Normal
                            && requestedBy.MusicRepresentation == MRGeneric.GetParentRight())
            {
                StretchToRightParent();
                b = true;
            }

            else if (MRGeneric.TType == TailType.Normal &&
                requestedBy.MusicRepresentation == MRGeneric.GetParentLeft())
            {
                Position();
                b = true;
            }

            else
            {
                b = base.MoveControl(moveBy, requestedBy, out movedByVertically_AOIGroup);
            }
            movedByVertically_AOIGroup = AreaOfInfluenceDouble_Group_X.Top - startTop;
            return b;
        }

        internal void StretchToRightParent()
        {
            // Each end is its stem's child bind X added to the x of the tail's start or end beat.
            // Example: 100 + 3 and 160 + 3 give width 60; a right end left of the left end gives
            // 0.
            float p1 = ((VR_Stem)((IMusObjPlaceHolder)MRGeneric.GetParentLeft()).VR).GetChildBindPositionX();
            float p2 = ((VR_Stem)((IMusObjPlaceHolder)MRGeneric.GetParentRight()).VR).GetChildBindPositionX();

            double left = posX.GetOnBeat(MusicRepresentation.beat) + p1;
            double right = posX.GetOnBeat(MusicRepresentation.beat_to) + p2;

            double width;

            {
                // Suppression is switched on around the width, AOI and group updates so they run
                // as one change, and RollBack is called once the groups are recalculated.
                suppressAOIRequestsAndCalcs.Suppress = true;
                width = Math.Max(right - left, 0);
                Width = width;

                // New rectangles keep their heights and take the stretched width.
                AreaOfInfluenceDouble = new Rectangle_ControlAOI(
                    GenMethods.ExpandRectangle(AreaOfInfluenceDouble.Bounds, width, AreaOfInfluenceDouble.Bounds.Height),
                    GenMethods.ExpandRectangle(AreaOfInfluenceDouble.AOI, width, AreaOfInfluenceDouble.AOI.Height)
                    );

                Recalc_AOI_Groups();
                suppressAOIRequestsAndCalcs.RollBack();
            }

            return;
        }
        private void MusicRepresentation_StemDirectionChanged(object sender, EventArgs_Generic<StemDirection> e)
        {
            if (LoadComplete)
                RefreshStateAndAOI(true);
        }

        protected override void SubcribeToMusicRepresentation()
        {
            base.SubcribeToMusicRepresentation();
            if (MusicRepresentation != null)
            {
                MRGeneric.TailTypeChanged += MRTailTypeChanged;
                
            }
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            base.UnSubscribeFromMusicRepresentation();
            if (MusicRepresentation != null)
            {
                MRGeneric.TailTypeChanged -= MRTailTypeChanged;
                
            }
        }

        private void MRTailTypeChanged(object ignored, EventArgs_ChangedGeneric<TailType> ttypes)
        {
            // Non-Normal types take their size from the current image info; Normal tails keep
            // their stretched width.
            if (ttypes.oldValue != ttypes.newValue
                && ttypes.newValue != TailType.Normal)
            {
                Height = imageInfo.BoundsHeight;
                Width = imageInfo.BoundsWidth;
            }

            // The refresh runs before TailTypeChangeSetup, whose state setters may refresh again
            // once loading is complete.
            RefreshStateAndAOI(true);

            TailTypeChangeSetup(null);
        }

        public override void RefreshRollAlignment(Tail nonRollTailOrNullForAuto)
        {
            // Realigning a roll only recomputes its two state strings, using the given non-roll
            // tail or, when null, the stem's shortest tail.
            SetDurationState(nonRollTailOrNullForAuto);
        }

        private void TailTypeChangeSetup(Tail nonRollTailIfRollOrNullForAuto)
        {
            // Only Normal tails get proportional widths from the line states.
            if (MRGeneric.TType == TailType.Normal)
                SetConnTailProportionalWidth();

            this.SetupPosXEvents();

            SetDurationState(nonRollTailIfRollOrNullForAuto);
        }

        internal override void SetPosXCalc(XPosCalculator2 newCalcORNull)
        {
            // Events are removed while the old calculator is still set and set up again once the
            // new one, possibly null, is stored.
            this.RemovePosXEvents();
            _posX = null;
            _posX = newCalcORNull;
            this.SetupPosXEvents();
        }
        #endregion

        public XPosCalculator2[] GetPosXToSubscribeTo()
        {
            // With no calculator the array is empty, so there is nothing to subscribe to.
            if (posX != null)
                return new XPosCalculator2[] { posX };
            else
                return new XPosCalculator2[] { };
        }
        #region Unused Overrides

        protected override Selectability IsSelectable_Override()
        {
            // Tails cannot be selected, overriding the note-type default.
            return Selectability.None;
        }

        #endregion

        public override void RecycleControl()
        {
            if (Control != null)
            {
                // Same recycle rule as the stem: only when a control exists, clearing both control
                // fields.
                ControlGenerator.Recycle(this);
                ControlGeneric = null;
            }
        }
        internal void SetControl(TailControl v)
        {
            ControlGeneric = v;
            // A newly attached control receives the line states at once, since earlier calls may
            // have found no ready control.
            SetConnTailProportionalWidth();
        }
    }
}
