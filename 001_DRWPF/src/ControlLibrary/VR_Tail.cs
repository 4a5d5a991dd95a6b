/*
 * Builds and drives the on-screen tail for a note. It takes a control from one of two per-thread
 * generators, a separate one for placeholder music objects, and turns the tail type into duration
 * and association visual-state strings. It also stretches connection tails between their left and
 * right parent stems and shifts flam bounds vertically. The suppressStateChange flag is shared
 * across these steps: the constructor and SetDurationState raise it while state strings change,
 * and RefreshStateAndAOI_Override does nothing while it is set. A tail-type change refreshes the
 * visuals first and then reruns TailTypeChangeSetup, which re-subscribes to the position
 * calculator and recomputes the duration state.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Drawing;
using System.Linq;

namespace DRWPF.ControlLibrary
{
    [ProtoBuf.ProtoContract]
	public class VR_Tail : VR_MusObj_NoteType<MusObjPlaceHolder_Tail, Tail, IMusObjPlaceHolder_TailExtension, TailControl>, IRangingControl
    {
        #region propeties
        
        /// <summary>
        /// ThreadStatic gives each thread its own generator, and a field initializer would run on
        /// only one thread, so the getter creates the generator lazily instead.
        /// </summary>
        [ThreadStatic ]
        private static ControlLibrary.ItemControlGenerator<TailControl, VR_Tail> _controlGenerator;
        /// <summary>
        /// Used only when the music object is a placeholder; RecycleControl applies the same test,
        /// so a control returns to the generator that produced it.
        /// </summary>
        [ThreadStatic]
        private static ControlLibrary.ItemControlGenerator<TailControl, VR_Tail> _controlGenerator_Guide;

        /// <summary>
        /// Assigning null through the setter is harmless: the next get builds a fresh generator
        /// with RecordItemsGivenContainer turned off.
        /// </summary>
        public static ItemControlGenerator<TailControl, VR_Tail> ControlGenerator
        {
            get
            {
                if (_controlGenerator == null)
                {
                    _controlGenerator = new ItemControlGenerator<TailControl, VR_Tail>();
                    _controlGenerator.RecordItemsGivenContainer = false;
                }
                return _controlGenerator;
            }
            set
            {
                VR_Tail._controlGenerator = value;
            }
        }

        public static ItemControlGenerator<TailControl, VR_Tail> ControlGenerator_Guide
        {
            get
            {
                if (_controlGenerator_Guide == null)
                {
                    _controlGenerator_Guide = new ItemControlGenerator<TailControl, VR_Tail>();
                    _controlGenerator_Guide.RecordItemsGivenContainer = false;
                }
                return _controlGenerator_Guide;
            }
            set
            {
                VR_Tail._controlGenerator_Guide = value;
            }
        }

        /// <summary>
        /// Does not include roll/flam
        /// </summary>
        internal TailConnectedLineState Line32nd
        {
            get
            {
                // The three line-state properties read straight from the music object;
                // SetConnTailProportionalWidth passes all three to the control together.
                return this.MRGeneric.TailConnectedLineState32nd;
            }
        }

        /// <summary>
        /// Does not include roll/flam
        /// </summary>
        internal TailConnectedLineState Line16th
        {
            get
            {
                return this.MRGeneric.TailConnectedLineState16th;
            }
        }

        /// <summary>
        /// Does not include roll/flam
        /// </summary>
        internal TailConnectedLineState Line8th
        {
            get
            {
                return this.MRGeneric.TailConnectedLineState8th;
            }
        }

        /// <summary>
        /// Ser_State_Duration writes this field directly, so deserialization sets the state without
        /// triggering the refresh in the property setter.
        /// </summary>
        private string _State_Duration;

		/// <summary>
		/// The setter refreshes only once LoadComplete is true, and the refresh has no effect while
		/// suppressStateChange is raised.
		/// </summary>
		private string State_Duration
        {
            get
            {
                return _State_Duration;
            }
            set
            {
                _State_Duration = value;
                if (this.LoadComplete)
                {
                    this.RefreshStateAndAOI(true);
                }
            }
        }

        private string _state_AssocType;

        /// <summary>
        /// SetDurationState assigns this after restoring suppressStateChange, so this setter's
        /// refresh is the one that applies both new state strings together.
        /// </summary>
        public string State_AssocType
        {
            get
            {
                return _state_AssocType;
            }
            set
            {
                _state_AssocType = value;

                if (LoadComplete)
                {
                    RefreshStateAndAOI(true);
                }
            }
        }

        #endregion

        protected override VR_MusObj.DockToParentMode DockToParent
        {
            get { return VR_MusObj.DockToParentMode.DockToParent; }
        }

        /// <summary>
        /// Returns true if the tail is in a default tail mode that ranges with other notes on beats
        /// </summary>
        public bool IsInModeThatRanges
        {
            get
            {
                // Only auto-connected tails at normal size range; a grace-note-size auto tail
                // returns false.
                return MRGeneric.TType == TailType.AutoConnection
                    && !MRGeneric.IsGraceNoteSize;
            }
        }

        /// <summary>
        /// The readonly list instance is never replaced; it is exposed through PosXSubscribedTo as
        /// part of IRangingControl.
        /// </summary>
        private readonly List<XPosCalculator2> _PosXSubscribedTo
            = new List<XPosCalculator2>();

        public List<XPosCalculator2> PosXSubscribedTo
        {
            get { return _PosXSubscribedTo; }
        }

        public override bool RecyclesControl
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The serialized properties use the backing fields, not the refreshing properties, so
        /// loading them causes no visual work.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string Ser_State_Duration
        { get => _State_Duration; set => _State_Duration = value; }

        [ProtoBuf.ProtoMember(2)]
        public Serialisation_VRMusObjPatch Ser_Patch;
        
        [ProtoBuf.ProtoMember(3)]
        public string Ser_AssocType
        { get => _state_AssocType; set => _state_AssocType = value; }

        /// <summary>
        /// The patch exists only for a round trip: it is built just before serialization, then
        /// applied and cleared after deserialization.
        /// </summary>
        [ProtoBuf.ProtoBeforeSerialization]
        public override void PreDes()
        {
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }

        [ProtoBuf.ProtoAfterDeserialization()]
        public override void PostDes()
        {
            Ser_ApplyPatch(Ser_Patch);
            Ser_Patch = null;
        }

        #region constructors

        /// <summary>
        /// Used in deserialisaztion
        /// </summary>
        public VR_Tail()
        {
        }

        public VR_Tail(
            BarVisualRep barOrOther,
            Tail tail,

            //parameter specific to VR_Tail
            MusObjPlaceHolder_Tail t,

            XPosCalculator2 px)
            : base(barOrOther, tail, t, px)
        {
            // The prior flag value is saved and restored rather than reset to false, so the
            // construction-time setup triggers no refresh and any suppression already in force
            // stays in place.
            var tmp = this.suppressStateChange;
            this.suppressStateChange = true;
            this.TailTypeChangeSetup(nonRollTailIfRollOrNullForAuto:null);
            this.suppressStateChange = tmp;
        }

        #endregion

        #region overrides
        
        /// <summary>
        /// To be called to setup the control
        /// Connects to the object so the object can find the control again
        /// </summary>
        public override ControlMusObjBase GenerateControlAndAttach()
        {            
            TailControl RetVal;

            // Placeholder objects draw from the guide generator and all other objects from the
            // main generator, matching the split used in RecycleControl.
            if (MusicRepresentation is MusObjPlaceHolder)
            {
                RetVal = ControlGenerator_Guide.GetOrGenerateNext(this, out bool generated);
            }
            else
            {
                RetVal = ControlGenerator.GetOrGenerateNext(this, out bool generated);
            }
            return RetVal;
        }

        protected override void SetUpAOIInitialStarted()
        {
            base.SetUpAOIInitialStarted();
            // The proportional width depends on the line states, so it is applied once the base
            // setup has started.
            this.SetConnTailProportionalWidth();
        }

        private void SetConnTailProportionalWidth()
        {
            // If the control is not ready, an ActionRequest is queued that calls this method again
            // later; otherwise the three line states go to the control at once.
            if (this.GetControlIsNotReady())
            {
                var args = new Action<VR_MusObj>(
                                (a) =>
                                {
                                    this.SetConnTailProportionalWidth();
                                }
                        
                    );
                var req = new ActionRequest(
                    ActionRequestType.GenericFunc
                    , args);
                RequestAct(
                    req,
                    true
                    );
            }
            else
            {
                this.ControlGeneric.SetConnTailProportionalWidth(Line8th, Line16th, Line32nd);
            }
        }

        private bool GetControlIsNotReady()
        {
            // Not ready means there is no control, the control has no template yet, or the control
            // has not finished loading.
            return Control == null || Control.Template == null || this.control.LoadComplete == false;
        }

        /// <summary>
        /// Calls refresh with force updating.
        /// </summary>
        /// <param name="nonRollTailAssocWithThisIFThisIsARollOrNullForAuto"></param>
        private void SetDurationState(Tail nonRollTailAssocWithThisIFThisIsARollOrNullForAuto)
        {
            IMusObjPlaceHolder_TailExtension tail = null;
            TailType value;
            // For a non-roll tail, its own type drives the state. For a roll tail, the source is
            // the tail passed in, or failing that the shortest tail on the parent stem, or
            // NoConnection if neither exists. Example: a roll on a stem whose shortest tail is
            // Sixteenth gives the value Sixteenth, so the state strings become "Sixteenth" and
            // "NotConnType".
            bool ttypeIsRoll = Tail.TailTypeIsRoll(MRGeneric.TType);
            if (ttypeIsRoll == false)
            {
                tail = MRGeneric;
                value = this.MRGeneric.TType;
            }
            else
            {
                tail = nonRollTailAssocWithThisIFThisIsARollOrNullForAuto ?? (MusicRepresentation.GetParent() as Stem).GetShortestTail();
                if(tail == null)
                {
                    value = DRWPF.SydeRio.TailType.NoConnection;
                }
                else
                {
                    value = tail.TType;
                }
            }
            var tmp = this.suppressStateChange;
            // Suppression stops each State_Duration assignment below from refreshing on its own.
            this.suppressStateChange = true;
            switch (value)
            {
                case DRWPF.SydeRio.TailType.AutoConnection:
                    // A flam whose tail touches exactly three no-connection tails on the beat
                    // shows as thirty-second. Otherwise a roll shows no lines, and a plain auto
                    // tail takes its highest non-None line state, checked 32nd, then 16th, then
                    // 8th. Example: 32nd None and 16th set gives "Sixteenth", whatever the 8th
                    // state is.
                    if (MRGeneric.TType == TailType.Flam && Tail.NoConnTailsTouchingParentStem(tail as Tail, this.MusicRepresentation.beat) == 3)
                    {
                        this.State_Duration = "ThirtySecond";
                    }
                    else if (ttypeIsRoll)
                    {
                        this.State_Duration = "None";
                    }
                    else if (tail.TailConnectedLineState32nd != TailConnectedLineState.None)
                    {
                        this.State_Duration = "ThirtySecond";
                    }
                    else if (tail.TailConnectedLineState16th != TailConnectedLineState.None)
                    {
                        this.State_Duration = "Sixteenth";
                    }
                    else if (tail.TailConnectedLineState8th != TailConnectedLineState.None)
                    {
                        this.State_Duration = "Eighth";
                    }
                    else
                    {
                        this.State_Duration = "None";
                    }
                    break;
                case DRWPF.SydeRio.TailType.Eighth:
                    this.State_Duration = "Eighth";
                    break;
                case DRWPF.SydeRio.TailType.NoConnection:
                    this.State_Duration = "None";
                    break;
                case TailType.Sixteenth:
                    this.State_Duration = "Sixteenth";
                    break;
                case TailType.ThirtySecond:
                    this.State_Duration = "ThirtySecond";
                    break;
                case TailType.ConnectionOnlyDueToFlam:
                    this.State_Duration = "None";
                    break;
                // Any tail type not handled above stops the update with a NotSupportedException,
                // leaving suppressStateChange still raised.
                default:
                    throw new System.NotSupportedException("Tail type type not supported in this version");
            }
            this.suppressStateChange = tmp;
            // Only AutoConnection maps to "ConnType"; every other resolved value, including those
            // taken from a roll's associated tail, maps to "NotConnType".
            this.State_AssocType = value == TailType.AutoConnection ? "ConnType" : "NotConnType";
        }

        protected override void RefreshStateAndAOI_Override()
        {
            if (this.suppressStateChange == false)
            {
                base.RefreshStateAndAOI_Override();
                GoToState(State_Duration, VR_StateFamily.Duration);
                // ConnectionOnlyDueToRoll is displayed using the NoConnection tail-type state.
                var tTypeNow = MRGeneric.TType == TailType.ConnectionOnlyDueToRoll ? TailType.NoConnection : MRGeneric.TType;
                GoToState(tTypeNow, VR_StateFamily.TailType);
                GoToState(State_AssocType, VR_StateFamily.AssocTailType);
                GoToState(MusicRepresentation.GetStemDirection(), VR_StateFamily.StemDir);
            }
        }

        protected override string[] GetAllStatesRelevantToAOIAndBounds()
        {
            // These two strings also select the image in SetImageInfo, so bounds and the area of
            // influence follow the duration and association states.
            return new string[] { State_Duration, State_AssocType };
        }

        public override void SetImageInfo()
        {
            imageInfo = this.GetSession().P.GetImageInfo(MRGeneric.TType, MusicRepresentation.IsGraceNoteSize, GetAllStatesRelevantToAOIAndBounds());
        }

        public override void Dispose()
        {
            // Position-calculator subscriptions are removed before base disposal so no calculator
            // keeps calling this object.
            RangingControlExtensionMethods.RemovePosXEvents(this);
            base.Dispose();
        }

        internal override PointF CalcTopLeftOfBoundsPos_Override()
        {
            var RetVal = base.CalcTopLeftOfBoundsPos_Override();

            // Example: HeightExtendedByMatchHeight 30.4 and HeightOffsetFromLine_LastSaved 10 give
            // Math.Round(20.4) = 20. Stem up moves Y by -20 and stem down by +20. Math.Round uses
            // banker's rounding, so 2.5 becomes 2.
            if (MRGeneric.TType == TailType.Flam)
            {
                //flams are stem down sub-beat image graphics so we offset the y of the rectangle if above or below the line
                var leftStem = MRGeneric.GetParentLeft() as Stem;
                var leftStemVR = (leftStem.VR as VR_Stem);
                int offset;
                if (this.StemDir == StemDirection.Up)
                {
                    offset = (int)Math.Round(leftStemVR.HeightExtendedByMatchHeight - leftStemVR.HeightOffsetFromLine_LastSaved);
                    //bounds is outside Canvas so negative the value
                    offset = -offset;
                }
                else
                {
                    offset = (int)Math.Round(leftStemVR.HeightExtendedByMatchHeight - leftStemVR.HeightOffsetFromLine_LastSaved);
                }
                RetVal.Y += offset;
            }
            return RetVal;
        }

        protected override void PositionAdditionalSteps()
        {
            base.PositionAdditionalSteps();
            // Only auto-connected tails stretch; other tail types keep their image size.
            if (MRGeneric.TType == TailType.AutoConnection)
            {
                //Conn tail size affected by Parent positions
                this.StretchToRightParent();
            }
        }

        internal override bool MoveControl(System.Windows.Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup)
        {
            bool RetVal;
            // The group top is captured first so the reported vertical move covers whichever
            // branch runs.
            var orig = AreaOfInfluenceDouble_Group_X.Top;
            //if parent or child = note/rest
            if (MRGeneric.TType == TailType.AutoConnection && MRGeneric.GetParentRight() == requestedBy.MusicRepresentation)
            {
                this.StretchToRightParent();
                RetVal = true;
            }
            else if (MRGeneric.TType == TailType.AutoConnection && MRGeneric.GetParentLeft() == requestedBy.MusicRepresentation)
            {
                Position();
                RetVal = true;
            }
            else
            {
                RetVal = base.MoveControl(moveBy, requestedBy, out movedByVertically_AOIGroup);
            }
            // This overwrites the out value set by base.MoveControl. Example: a top of 40 before
            // and 46 after reports 6.
            movedByVertically_AOIGroup = AreaOfInfluenceDouble_Group_X.Top - orig;
            return RetVal;
        }

        internal void StretchToRightParent()
        {
            // x1 is the beat's x position plus the left stem's bind x, and x2 is beat_to's x plus
            // the right stem's bind x. Example: (100 + 8) and (160 + 8) give a width of 60. If x2
            // is less than x1, the width clamps to 0.
            var parentLeftStemConnPos = ((MRGeneric.GetParentLeft() as IMusObjPlaceHolder).VR as VR_Stem).GetChildBindPositionX();
            var parentRightStemConnPos = ((MRGeneric.GetParentRight() as IMusObjPlaceHolder).VR as VR_Stem).GetChildBindPositionX();

            var x1 = this.posX.GetOnBeat(MusicRepresentation.beat) + parentLeftStemConnPos;
            var x2 = this.posX.GetOnBeat(MusicRepresentation.beat_to) + parentRightStemConnPos;

            //doubles vs floats cause the left over action left bar not to have a stop
            suppressAOIRequestsAndCalcs.Suppress = true;
            double newW = Math.Max(x2 - x1, 0d);
            this.Width = newW;
            //Bounds
            AreaOfInfluenceDouble = new Rectangle_ControlAOI(
                DRWPF.SydeRio.GenMethods.ExpandRectangle(AreaOfInfluenceDouble.Bounds, newW, AreaOfInfluenceDouble.Bounds.Height)
                , DRWPF.SydeRio.GenMethods.ExpandRectangle(AreaOfInfluenceDouble.AOI, newW, AreaOfInfluenceDouble.AOI.Height)
                );
            Recalc_AOI_Groups();
            suppressAOIRequestsAndCalcs.RollBack();
        }

        private void MusicRepresentation_StemDirectionChanged(object sender, EventArgs_Generic<StemDirection> e)
        {
            // Stem-direction events before loading completes are ignored;
            // RefreshStateAndAOI_Override reads the stem direction directly when it next runs.
            if (this.LoadComplete)
            {
                this.RefreshStateAndAOI(true);
            }
        }

        #region subscriptions

        protected override void SubcribeToMusicRepresentation()
        {
            base.SubcribeToMusicRepresentation();
            if (MusicRepresentation != null)
            {
                // Both handlers are detached in UnSubscribeFromMusicRepresentation, and the null
                // checks in the two methods match.
                this.MRGeneric.TailTypeChanged += MRTailTypeChanged;
                MusicRepresentation.StemDirectionChanged += MusicRepresentation_StemDirectionChanged;
            }
        }

        protected override void UnSubscribeFromMusicRepresentation()
        {
            base.UnSubscribeFromMusicRepresentation();
            if (MusicRepresentation != null)
            {
                this.MRGeneric.TailTypeChanged -= MRTailTypeChanged;
                MusicRepresentation.StemDirectionChanged -= MusicRepresentation_StemDirectionChanged;
            }
        }

        /// <summary>
        /// Handler for when the tail type changes
        /// </summary>
        /// <param name="ignored"></param>
        /// <param name="ttypes"></param>
        private void MRTailTypeChanged(object ignored, EventArgs_ChangedGeneric<TailType> ttypes)
        {
            // A real change to a non-auto type resets the size to the current image bounds; auto
            // tails get their width from StretchToRightParent instead.
            if (ttypes.oldValue != ttypes.newValue && ttypes.newValue != TailType.AutoConnection)
            {
                Height = imageInfo.BoundsHeight;
                Width = imageInfo.BoundsWidth;
            }

            this.RefreshStateAndAOI(true);
            // The setup runs after the refresh and recomputes the duration state, refreshing again
            // through the State_AssocType setter once loading is complete.
            TailTypeChangeSetup(nonRollTailIfRollOrNullForAuto:null);
        }

        #endregion

        public override void RefreshRollAlignment(Tail nonRollTailOrNullForAuto)
        {
            // Rolls use this to follow the given non-roll tail; null falls back to the shortest
            // tail on the parent stem.
            this.SetDurationState(nonRollTailOrNullForAuto);
        }

        private void TailTypeChangeSetup(Tail nonRollTailIfRollOrNullForAuto)
        {
            if (this.MRGeneric.TType == TailType.AutoConnection)
            {
                // Proportional width is set only for auto-connected tails. The position
                // subscriptions and duration state below are refreshed for every type.
                this.SetConnTailProportionalWidth();
            }
            RangingControlExtensionMethods.SetupPosXEvents(this);
            this.SetDurationState(nonRollTailIfRollOrNullForAuto);
        }
        #endregion overrides

        /// <summary>
        /// Sets the position ranging calculator and unsets the old if any
        /// </summary>
        /// <param name="newCalcORNull"></param>
        internal override void SetPosXCalc(XPosCalculator2 newCalcORNull)
        {
            // Events on the old calculator are removed before the swap, and SetupPosXEvents then
            // subscribes to the new one. Passing null leaves no subscriptions, because
            // GetPosXToSubscribeTo then returns an empty array.
            RangingControlExtensionMethods.RemovePosXEvents(this);
            this._posX = null;
            this._posX = newCalcORNull;
            RangingControlExtensionMethods.SetupPosXEvents(this);
        }

        public XPosCalculator2[] GetPosXToSubscribeTo()
        {
            // Returns either the single current calculator or an empty array, never null.
            if (posX != null)
            {
                return new XPosCalculator2[1] { posX };
            }
            else
            {
                return new XPosCalculator2[0];
            }
        }

        #region events

        protected override Selectability IsSelectable_Override()
        {
            // Tails can never be selected on their own.
            return Selectability.None;
        }

        public override void RecycleControl()
        {
            // A tail with no control does nothing. Otherwise the control goes back to the
            // generator chosen by the same placeholder test used when it was generated, and the
            // reference is then dropped.
            if (this.Control != null)
            {
                if (this.MusicRepresentation is MusObjPlaceHolder)
                {
                    ControlGenerator_Guide.Recycle(this);
                }
                else
                {
                    ControlGenerator.Recycle(this);
                }
                ControlGeneric = null;
            }
        }

        internal void SetControl(TailControl v)
        {
            ControlGeneric = v;
            // The width is applied at once if the new control is ready; otherwise it is deferred
            // through an ActionRequest.
            this.SetConnTailProportionalWidth();
        }

        #endregion events
    }
}
