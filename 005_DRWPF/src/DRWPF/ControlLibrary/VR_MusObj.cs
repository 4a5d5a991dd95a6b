/*
 * Defines the abstract visual representation of a music object. It keeps a control's size,
 * opacity, hit-testing and z-order in step with stored values, works out an area of influence
 * (AOI) and two group AOIs that fold in AOI children, and places the control by docking to a
 * parent, standing alone or being auto-arranged. AOI work is batched: CalcAOI_Request records a
 * pending request and registers with the parent container, then CalcAOI_PerformRequest_Start and
 * CalcAOI_PerformRequest_End bracket the recalculation, suppressing events and raising change
 * handlers once with the net change. Focus state passes down from Focussed or from the parent
 * through the AOI dependants. Action requests wait in a backlog until the control has loaded.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Media;
using ProtoBuf;
using System.Windows.Controls;
using Microsoft.Win32;
using ST;
using Point = System.Windows.Point;
namespace DRWPF.ControlLibrary
{
    #region class

    [ProtoContract, ProtoInclude(1, typeof(VR_Notehead)), ProtoInclude(2, typeof(VR_Stem)),
        ProtoInclude(3, typeof(VR_Tail)), ProtoInclude(4, typeof(VR_Mark_Ranging)),
        ProtoInclude(6, typeof(VR_Mark_SelfDrawing)), ProtoInclude(7, typeof(VR_Mark_Simple)),
        ProtoInclude(13, typeof(VR_TextMark))]
    public abstract class VR_MusObj : IDisposable2, ICustomRoutedEventBubbler<RoutedEventArgsCustom<VR_MusObj, ActionRequest>>, IBubbleGetParent, ISafeActionNotifee_Static, IProtoSerialisable_HeirachialPostMod
    {
        /// <summary>
        /// Chooses how CalcTopLeftOfBoundsPos_Override finds the top-left. DockToParent anchors to
        /// the parent's child bind point and Standalone anchors to x 0 on the staff line. Both
        /// AutoArrange and CustomDock fall to the final branch, which asks Arranger for the
        /// position.
        /// </summary>
        protected enum DockToParentMode : byte
        {
            Standalone = 0,
            DockToParent = 1,
            AutoArrange = 2,
            CustomDock = 3,
        }

        /// <summary>
        /// Action requests that need a loaded control are held here until NotifyTemplateApplied
        /// replays them. That method then sets the list to null, and RequestAct creates a new list
        /// if something has to wait again.
        /// </summary>
        private List<ActionRequest> aRBackLog = new List<ActionRequest>();

        internal XLinkedPanel pc;
        /// <summary>
        /// Set while CalcAOI_PerformRequest_Start and CalcAOI_PerformRequest_End bracket a
        /// calculation, and by Prepare4Disposal, so that group AOI changes raise nothing in the
        /// meantime.
        /// </summary>
        internal bool suppressAOIGroupEvent;
        /// <summary>
        /// Suppresses OnAreaOfInfluenceChanged during an AOI calculation.
        /// CalcAOI_PerformRequest_End then compares the saved old AOI with the final one and raises
        /// the handler once with the net change.
        /// </summary>
        internal bool suppressAOIIndividualEvent;
        /// <summary>
        /// MoveControl raises this on each child for the length of the parent-driven move, then
        /// restores the child's previous value.
        /// </summary>
        public bool suppressParentAOIChangedNotification;
        /// <summary>
        /// When true, RefreshStateAndAOI does nothing. Prepare4Disposal sets it so that a disposing
        /// object no longer changes its visual state.
        /// </summary>
        protected bool suppressStateChange;
        /// <summary>
        /// Measured in staff-line units: CalcTopLeftOfBoundsPos multiplies it by distBetweenLines
        /// before adding it to Y.
        /// </summary>
        protected float _yOffset;
        /// <summary>
        /// Only read in the AutoArrange and CustomDock branches of CalcTopLeftOfBoundsPos_Override,
        /// so it must be set before those modes position the object.
        /// </summary>
        public Arranger_Parent Arranger;

        protected VR_MusObj()
        {
        }

        public abstract IMusObjPlaceHolder MusicRepresentation { get; }

        public abstract void PreDes();

        public abstract void PostDes();

        public abstract ControlMusObjBase GenerateControlAndAttach();

        public abstract void SetImageInfo();

        private short _zIndex;
        /// <summary>
        /// Serialised as proto member 8. The control's attached Panel z-index is updated only when
        /// the value really changes and a control exists.
        /// </summary>
        [ProtoMember(8)]
        public short ZIndex
        {
            get { return _zIndex; }
            set
            {
                if (_zIndex != value)
                {
                    _zIndex = value;
                    if (control != null)
                    {
                        Panel.SetZIndex(control, value);
                    }
                }
            }
        }

        double _opacity = 1d;
        public double Opacity
        {
            get { return _opacity; }
            set
            {
                // While the representation is DontDraw, the only value accepted is 0 and any other
                // value leaves _opacity unchanged. For example, with DontDraw true and _opacity 0,
                // setting 1 keeps it at 0.
                if (MusicRepresentation != null && MusicRepresentation.DontDraw)
                {
                    if (value == 0)
                    {
                        _opacity = 0;
                    }
                }
                else
                {
                    _opacity = value;
                }

                // The control receives the stored field, not the requested value, so a rejected
                // value also pushes the existing opacity back to the control.
                if (control != null)
                {
                    control.Opacity = _opacity;
                }
            }
        }

        double _height;
        public double Height
        {
            get { return _height; }
            set
            {
                _height = value;
                if (control != null)
                {
                    control.Height = value;
                }
            }
        }

        double _width;
        public double Width
        {
            get { return _width; }
            set
            {
                _width = value;
                if (control != null)
                {
                    control.Width = value;
                }
            }
        }

        bool _isHitTestVisible = true;
        public bool IsHitTestVisible
        {
            // Hit-testing needs both the stored flag and some selectability, so anything with
            // Selectability.None, such as a DontDraw object, is never hit-testable, whatever the
            // stored flag says.
            get { return _isHitTestVisible && IsSelectable != Selectability.None; }
            set
            {
                // The change test uses only the stored flag. The control, however, receives the
                // combined getter value, which also depends on selectability.
                if (_isHitTestVisible != value)
                {
                    _isHitTestVisible = value;
                    if (control != null)
                    {
                        control.IsHitTestVisible = IsHitTestVisible;
                    }
                }
            }
        }

        Visibility _visibility;
        public Visibility Visibility
        {
            get { return _visibility; }
            set
            {
                _visibility = value;
                if (control != null)
                {
                    control.Visibility = value;
                }
            }
        }

        protected ControlMusObjBase control;
        public ControlMusObjBase Control { get { return this.control; } }

        public BarVisualRep ParentContainer { get; set; }

        protected XPosCalculator2 _posX = null;
        public XPosCalculator2 posX { get { return _posX; } }

        public bool IsDisposed { get; set; }

        /// <summary>
        /// A null value means no override is set. In that case the getter derives the answer from
        /// the current focus state.
        /// </summary>
        bool? _isAutomaticallyGenerated;
        public bool IsAutomaticallyGenerated
        {
            get
            {
                // With no override, an object counts as automatically generated while its focus
                // state is NotActivated. CalcIsFocussedState checks this before it copies any
                // state from the parent, so NotActivated persists until Focussed becomes true or a
                // DontDraw reason applies.
                if (_isAutomaticallyGenerated.HasValue)
                    return _isAutomaticallyGenerated.Value;
                else
                    return IsFocussed == State_Focus.NotActivated;
            }
            set
            {
                // The override is stored before the refresh so that CalcIsFocussedState sees the
                // new value rather than the one derived from the old focus state.
                _isAutomaticallyGenerated = value;
                RefreshIsFocussed();
            }
        }

        public void IsAutomaticallyGenerated_RemoveOverride()
        {
            // Clears the override without refreshing focus, so the derived value only takes effect
            // at the next focus recalculation.
            _isAutomaticallyGenerated = null;
        }

        /// <summary>
        /// True only once a control exists and reports that it has loaded. RequestAct checks this
        /// to decide whether a request must wait in the backlog.
        /// </summary>
        public bool LoadComplete { get { return this.control != null && this.control.LoadComplete; } }

        public virtual bool IsLegalToAddToPosXCalc
        {
            get { return true; }
        }

        /// <summary>
        /// One entry is added for each pending CalcAOI_Request. Only whether the list is empty is
        /// checked, and both CalcAOI_PerformRequest_Start and CalcAOI_PerformRequest_End clear it.
        /// </summary>
        readonly List<bool> record_CalcAOI = new List<bool>();
        /// <summary>
        /// Raised by CalcAOI_PerformRequest_Start and Prepare4Disposal. While raised,
        /// CalcAOI_Request records nothing and does not register with the container.
        /// </summary>
        SuppressionStateHolder _suppressAOIRequestsAndCalcs = new SuppressionStateHolder(false);
        public SuppressionStateHolder suppressAOIRequestsAndCalcs { get { return this._suppressAOIRequestsAndCalcs; } }

        /// <summary>
        /// Freezing is set for the whole session, but by default AOI children are exempt, so they
        /// keep following their parent while top-level objects hold still.
        /// </summary>
        public bool AOIPositionIsFrozen_Left
        {
            get { return GetSession().VR_Musobj_FreezePositions && !IsAOIFreezeExempt_Left; }
        }

        public bool AOIPositionIsFrozen_Top
        {
            get { return this.GetSession().VR_Musobj_FreezePositions && !this.IsAOIFreezeExempt_Top; }
        }

        public virtual bool IsAOIFreezeExempt_Left
        {
            get { return this.MusicRepresentation.IsAOIChild; }
        }

        public virtual bool IsAOIFreezeExempt_Top
        {
            get { return this.MusicRepresentation.IsAOIChild; }
        }

        /// <summary>
        /// Raised by OnAreaOfInfluenceChanged only when the individual AOI's top or height changes.
        /// It carries the representation's beat and the new AOI.
        /// </summary>
        public event EventHandler<EventArgs_Generic<Tuple<float, RectangleInt>>> AOITopOrBottomChanged;

        public float YOffset
        {
            get { return _yOffset; }
            set
            {
                this._yOffset = value;
                // A changed vertical offset moves the object, so an AOI recalculation is requested
                // without requiring a render pass.
                this.CalcAOI_Request(false);
            }
        }

        public ImageInfo_Control imageInfo { get; protected set; }

        public StemDirection StemDir { get { return this.MusicRepresentation.GetStemDirection(); } }
        protected State_Focus isFocussed = State_Focus.NotActivated;

        bool _focussed = false;
        public bool Focussed
        {
            get { return this._focussed; }
            set
            {
                // For AOI children the refresh runs even when the value is unchanged, so that the
                // focus state copied from the parent is recomputed each time Focussed is assigned.
                if (_focussed != value
                    ||
                    ( //This is a fix to make the control request focus even if the setter isn't changed
                        this.MusicRepresentation != null && this.MusicRepresentation.IsAOIChild
                    )

                    )
                {
                    this._focussed = value;
                    RefreshIsFocussed();
                }
            }
        }

        protected abstract DockToParentMode DockToParent { get; }

        public State_Focus IsFocussed { get { return isFocussed; } }

        public virtual bool AllowTypeToCopyFocusState(VR_MusObj iVisualRepresentation)
        {
            return true;
        }


        public virtual Draggability IsDraggable { get { return Draggability.Never; } }

        public Selectability IsSelectable { get { return GetIsSelectable(); } }

        public virtual bool RecyclesControl { get { return false; } }

        protected virtual bool invalidateArrangeIfAOIMoves { get { return false; } }

        public virtual float Beat_Arrange_From { get { return this.MusicRepresentation.beat; } }

        public virtual float Beat_Arrange_To { get { return this.MusicRepresentation.beat_to; } }

        public bool IsCalculatingAOI { get; set; } = false;
        int _autoArrangeMoved = 0;
        public int AutoArrangeMoved { get { return this._autoArrangeMoved; } }

        /// <summary>
        /// Holds the AOI as it was before the first pure move in the current batch of safe actions.
        /// NotifySafeActionsAllCompleted compares against it and then clears it.
        /// </summary>
        RectangleInt? AOI_BeforeFirstChange;

        protected RectangleInt _areaOfInfluence = new RectangleInt(-1, 0, 1, 1);

        public RectangleInt AreaOfInfluence
        {
            get { return _areaOfInfluence; }
            private set
            {
                // The change handler runs only on a real change. Assigning an equal rectangle
                // raises nothing.
                if (_areaOfInfluence != value)
                {
                    RectangleInt oldArea = _areaOfInfluence;
                    _areaOfInfluence = value;
                    OnAreaOfInfluenceChanged(oldArea);
                }
            }
        }

        Rectangle_ControlAOI _AreaOfInfluenceDouble;
        public Rectangle_ControlAOI AreaOfInfluenceDouble
        {
            get { return _AreaOfInfluenceDouble; }
            protected set
            {
                _AreaOfInfluenceDouble = value;
                // The double-precision AOI is the source of the integer AreaOfInfluence. Setting
                // it therefore also raises the individual AOI change logic whenever the converted
                // rectangle differs.
                AreaOfInfluence = RectangleInt.FromExpandedRect(value.AOI);
            }
        }

        RectangleInt _AreaOfInfluence_Group_X = new RectangleInt(-1, 0, 1, 0);

        public RectangleInt AreaOfInfluence_Group_X
        {
            get { return _AreaOfInfluence_Group_X; }
            private set
            {
                if (_AreaOfInfluence_Group_X != value)
                {
                    // Horizontal and vertical changes are detected separately, so that the handler
                    // can limit X-position updates to changes in left or width.
                    var lefty = value.Left != _AreaOfInfluence_Group_X.Left || value.Width != _AreaOfInfluence_Group_X.Width;

                    var topy = value.Top != _AreaOfInfluence_Group_X.Top || value.Height != _AreaOfInfluence_Group_X.Height;


                    _AreaOfInfluence_Group_X = value;
                    OnAreaOfInfluenceGroup_X_Changed(lefty, topy);
                }
            }
        }

        Rect _AreaOfInfluenceDouble_Group_X = new Rect(-1, 0, 1, 0);
        public Rect AreaOfInfluenceDouble_Group_X
        {
            get { return this._AreaOfInfluenceDouble_Group_X; }
            protected set
            {
                this._AreaOfInfluenceDouble_Group_X = value;
                // The integer group rectangle is derived from the double one, in the same way as
                // the individual AOI.
                this.AreaOfInfluence_Group_X = RectangleInt.FromExpandedRect(value);
            }
        }

        RectangleInt _AreaOfInfluence_Group_YOffsetSuitable = new RectangleInt(-1, 0, 1, 0);
        public RectangleInt AreaOfInfluence_Group_YOffsetSuitable
        {
            get { return _AreaOfInfluence_Group_YOffsetSuitable; }
            private set
            {
                if (_AreaOfInfluence_Group_YOffsetSuitable != value)
                {
                    var lefty = value.Left != _AreaOfInfluence_Group_YOffsetSuitable.Left || value.Width != _AreaOfInfluence_Group_YOffsetSuitable.Width;

                    var topy = value.Top != _AreaOfInfluence_Group_YOffsetSuitable.Top || value.Height != _AreaOfInfluence_Group_YOffsetSuitable.Height;


                    _AreaOfInfluence_Group_YOffsetSuitable = value;
                    OnAreaOfInfluenceGroup_Y_Changed(lefty, topy);
                }
            }
        }

        Rect _AreaOfInfluenceDouble_Group_YOffsetSuitable = new Rect(-1, 0, 1, 0);

        public Rect AreaOfInfluenceDouble_Group_YOffsetSuitable
        {
            get { return this._AreaOfInfluenceDouble_Group_YOffsetSuitable; }
            protected set
            {
                this._AreaOfInfluenceDouble_Group_YOffsetSuitable = value;
                // Converted to an integer rectangle in the same way, and read by
                // GetTopForArranging and GetBottomForArranging.
                this.AreaOfInfluence_Group_YOffsetSuitable = RectangleInt.FromExpandedRect(value);
            }
        }

        Action SafeActionCompletedDelegate;
        public void NotifySafeActionStarted(object objThatInducedSafeAction)
        {
        }

        /// <summary>
        /// Runs once all safe actions have finished. If the AOI moved during the batch, the
        /// parent's measure is invalidated once at this point rather than on every step. It then
        /// runs any completion delegate queued by Dispose and deregisters itself.
        /// </summary>
        public void NotifySafeActionsAllCompleted(SafeActionHelper s)
        {
            if (!this.IsDisposed)
            {
                // A null snapshot counts as different from the current AOI, so a registration
                // without a snapshot, as made by Dispose, would invalidate as well. That path is
                // skipped because the object is already disposed.
                if (this.AOI_BeforeFirstChange != this.AreaOfInfluence && this.control != null)
                {
                    this.control.InvalidateMeasureOfParent();
                }
            }

            // The delegate runs at most once, because it is cleared straight afterwards together
            // with the snapshot.
            if (SafeActionCompletedDelegate != null) SafeActionCompletedDelegate();

            this.AOI_BeforeFirstChange = null;
            this.SafeActionCompletedDelegate = null;


            s.DeRegisterForStaticNotification(this);
        }

        bool ISafeActionNotifee_Static.NotifyPersistsAfterDocumentCleared { get { return false; } }

        public virtual int GetBottomForArranging(RectangleInt thingBeingArranged, int barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged)
        {
            // By default the arranging extremes are this object's Y-offset-suitable group AOI, so
            // AOI children combined with the parent count as part of its extent. The parameters
            // describe what is being arranged, and overrides can use them.
            return this.AreaOfInfluence_Group_YOffsetSuitable.Bottom;
        }

        public virtual int GetTopForArranging(RectangleInt thingBeingArranged, int barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged)
        {
            return this.AreaOfInfluence_Group_YOffsetSuitable.Top;
        }

        /// <summary>
        /// Quickly working out where the canvas is going to be gets real tricky, so we use relatives.
        /// </summary>
        public double CalcLeftRelativeToBar()
        {
            // The result equals the beat's X position from posX, minus the AOI's white space on
            // the left, plus the AOI left. For example, a beat at 120 with WhiteSpaceLeft 4 and
            // AOI left 30 gives 146.
            double ln = this.AreaOfInfluenceDouble.WhiteSpaceLeft;

            double ret = this.posX.GetOnBeat(this.MusicRepresentation.GetBeat());
            ret -= ln;
            ret += this.AreaOfInfluence.Left;

            return ret;
        }

        internal virtual void SetPosXCalc(XPosCalculator2 newCalcORNull)
        {
            this._posX = newCalcORNull;
        }

        internal void SetAutoArrangeMoved(int newOffset)
        {
            // Only the difference between the old and new offset is applied. For example, moving
            // from an offset of 3 to 10 with direction Above moves the control by (0, 7).
            if (newOffset != this._autoArrangeMoved)
            {
                // The flag is saved and restored instead of being cleared, so a call nested inside
                // another move keeps the outer caller's setting.
                bool tmp = this.suppressClearAutoArrangeOffsetWhenAOISet;
                this.suppressClearAutoArrangeOffsetWhenAOISet = true;

                Point arbMovOffset;

                int ðy = newOffset - _autoArrangeMoved;

                if (MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Above || MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Below)
                {
                    arbMovOffset = new Point(0, ðy);
                }
                else if (MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Left || MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Right)
                {
                    arbMovOffset = new Point(ðy, 0);
                }
                else
                {
                    // Any other arrange direction produces a zero move, so MoveControl returns
                    // straight away. The stored offset is still updated.
                    arbMovOffset = new Point(0, 0);
                }

                this.MoveControl(arbMovOffset, null, out _);

                this._autoArrangeMoved = newOffset;

                this.suppressClearAutoArrangeOffsetWhenAOISet = tmp;
            }
        }

        public RectangleInt GetAOI()
        {
            return AreaOfInfluence;
        }

        private Selectability GetIsSelectable()
        {
            // A DontDraw object is never selectable, and overrides are not consulted in that case.
            if (this.MusicRepresentation.DontDraw)
            {
                return Selectability.None;
            }

            return IsSelectable_Override();
        }

        protected virtual Selectability IsSelectable_Override()
        {
            return Selectability.Clickable;
        }

        protected virtual void SubcribeToMusicRepresentation()
        {
            // The base version unsubscribes first. When overrides call base before they subscribe,
            // calling this again, as SetUpAOIInitial and PostDeSerialisationEventSetup both do,
            // does not stack handlers.
            UnSubscribeFromMusicRepresentation();
        }

        protected virtual void UnSubscribeFromMusicRepresentation()
        {
        }

        internal System.Drawing.PointF CalcTopLeftOfBoundsPos()
        {
            // When both axes are frozen, the current bounds position is returned unchanged and no
            // docking or arranging is calculated.
            if (AOIPositionIsFrozen_Top && AOIPositionIsFrozen_Left)
            {
                return new System.Drawing.PointF((float)this.AreaOfInfluenceDouble.Bounds.X, (float)this.AreaOfInfluenceDouble.Bounds.Y);
            }

            System.Drawing.PointF ret = this.CalcTopLeftOfBoundsPos_Override();

            // YOffset is in staff-line units. For example, a YOffset of 1.5 with a line spacing of
            // 8 adds 12 to Y before any frozen axis overrides it.
            ret.Y += this.YOffset * this.ParentContainer.b.GetSession().P.distBetweenLines;

            // A frozen axis discards the computed value for that axis, so only the other axis
            // follows docking, arranging and YOffset.
            if (AOIPositionIsFrozen_Left)
            {
                ret.X = (float)this.AreaOfInfluenceDouble.Bounds.X;
            }

            if (AOIPositionIsFrozen_Top)
            {
                ret.Y = (float)this.AreaOfInfluenceDouble.Bounds.Y;
            }

            return ret;
        }

        internal virtual PointF CalcTopLeftOfBoundsPos_Override()
        {
            float x;
            float y;

            if (this.DockToParent == DockToParentMode.DockToParent)
            {
                // In this mode the representation must have a parent. If the parent has no visual
                // representation yet, its bind point falls back to x 0 and the Y position of this
                // object's own staff line.
                var mr = this.MusicRepresentation.GetParent().VR;
                float boundsPosX = mr == null ? 0 : mr.GetChildBindPositionX();
                float boundsPosY = mr == null ? GetSession().Line2YPos(0, this.MusicRepresentation.GetLocationY().Line) : mr.GetChildBindPositionY();

                // The Total shifts include the representation's own offsets. For example, a bind X
                // of 40 with ShiftL 5 and offset X 2 gives x = 40 - 3 = 37.
                x = boundsPosX - this.ShiftLTotal;
                y = boundsPosY - this.ShiftUpTotal;
            }
            else if (this.DockToParent == DockToParentMode.Standalone)
            {
                float boundsPosX = 0;
                float boundsPosY = GetSession().Line2YPos(0, this.MusicRepresentation.GetLocationY().Line);
                x = boundsPosX - this.ShiftLTotal;
                y = boundsPosY - this.ShiftUpTotal;
            }
            else
            {
                var par = this.MusicRepresentation.GetParent();

                // Both AutoArrange and CustomDock reach this branch, and the arranger computes the
                // position from the dependent's AOI.
                var aut = this.Arranger.AutoArrangeAOIDependent(this);

                x = aut.X;
                y = aut.Y;
            }

            {
                return new PointF(x, y);
            }
        }

        /// <summary>
        /// Gets the relative left offset for the bounds of the control to which sub-sequent children are aligned.
        /// </summary>
        internal float GetChildBindPositionX()
        {
            // Returns 0 until SetImageInfo has supplied image info, so children docked before then
            // bind to the left edge.
            if (this.imageInfo == null)
                return 0;
            else
                return this.imageInfo.BindX_Child((float)this.AreaOfInfluenceDouble.Bounds.Left, (float)this.AreaOfInfluenceDouble.Bounds.Width, this.MusicRepresentation.GetStemDirection());
        }

        /// <summary>
        /// Gets the relative up offset for the bounds of the control to which sub-sequent children are aligned.
        /// </summary>
        internal virtual float GetChildBindPositionY()
        {
            if (this.imageInfo == null)
                return 0;
            else
                return this.imageInfo.BindY_Child((float)this.AreaOfInfluenceDouble.Bounds.Top, (float)this.AreaOfInfluenceDouble.Bounds.Height, this.MusicRepresentation.GetStemDirection());
        }

        /// <summary>
        /// Gets the relative left offset for the bounds of the control to which sub-sequent children are aligned with PossibleTailOverlap.
        /// </summary>

        public float ShiftL
        {
            // Needs imageInfo to be set: CalcShiftLeft calls it directly, with no check for null.
            get { return CalcShiftLeft(this.imageInfo, (float)this.AreaOfInfluenceDouble.Bounds.Width, this.MusicRepresentation.GetStemDirection()); }
        }

        public static float CalcShiftLeft(ImageInfo_Control imageInfo, float boundsWidth, StemDirection sd)
        {
            return imageInfo.ShiftLeft_Parent(boundsWidth, sd);
        }

        /// <summary>
        /// Gets the relative left offset for the bounds of the control to which sub-sequent children are aligned with PossibleTailOverlap, including offset modifier imageInfo.
        /// </summary>
        public float ShiftLTotal
        {
            // The representation's X offset is subtracted, so a positive offset reduces the
            // leftward shift and moves the object right.
            get { return this.ShiftL - this.MusicRepresentation.GetOffsetX(); }
        }
        /// <summary>
        /// Gets the relative up offset for the bounds of the control to which sub-sequent children are aligned with PossibleTailOverlap.
        /// </summary>
        public float ShiftUp
        {
            get { return this.ShiftUpward((float)this.AreaOfInfluenceDouble.Bounds.Height); }
        }
        private float ShiftUpward(float boundsHeight)
        {
            float ret = this.imageInfo.ShiftUp_Parent(boundsHeight, this.MusicRepresentation.GetStemDirection());

            return ret;
        }
        /// <summary>
        /// Gets the relative up offset for the bounds of the control to which sub-sequent children are aligned with PossibleTailOverlap, including offset modifier imageInfo.
        /// </summary>
        public float ShiftUpTotal
        {
            get { return this.ShiftUpwardTotal((float)this.AreaOfInfluenceDouble.Bounds.Height); }
        }
        private float ShiftUpwardTotal(float boundsHeight)
        {
            // Subtracting the location's yOffset reduces the upward shift, so a positive yOffset
            // moves a docked object down by that amount.
            return ShiftUpward(boundsHeight) - this.MusicRepresentation.GetLocationY().yOffset;
        }

        bool suppressClearAutoArrangeOffsetWhenAOISet;
        public void NotifyDepRemoved()
        {
            // A removed dependant can change the group extent, so a recalculation with a render
            // pass is requested unless this object or its representation is already disposed.
            if (!this.IsDisposed && !MusicRepresentation.IsDisposed)
                this.CalcAOI_Request(true);
        }

        public void NotifyDepAdded(IMusObjPlaceHolder m)
        {
            var t = m.VR;
            // A newly added dependant takes on this object's focus state, but only when it has
            // loaded and its state differs.
            if (t != null && t.LoadComplete && t.IsFocussed != this.IsFocussed)
            {
                t.RefreshIsFocussed_Sub(this.IsFocussed);
            }
        }

        public void NotifyDontDrawChanged()
        {
            // Opacity is set while DontDraw is already true, so the setter accepts 0. When
            // DontDraw is false, the setter accepts 1 normally.
            if (this.MusicRepresentation.DontDraw)
            {
                this.Opacity = 0;
                this.IsHitTestVisible = false;
            }
            else
            {
                this.Opacity = 1;
                this.IsHitTestVisible = true;
            }

            // Focus and AOI are refreshed afterwards, because DontDraw reasons affect the focus
            // state and CalcAOISize shrinks most DontDraw objects to 1x1.
            this.RefreshIsFocussed();
            this.CalcAOI_Request(true);
        }

        #region over-ridables
        /// <summary>
        /// Called when the Tail for this music object has changed.
        /// </summary>
        /// <param name="nonRollTailOrNullForAuto">returns the tail that is not roll aligned, or null if auto align</param>
        public virtual void RefreshRollAlignment(Tail nonRollTailOrNullForAuto)
        {

        }

        /// <summary>
        /// Called when the AutoArrangeDirection whether absolute or instantaneously determined, may have changed.
        /// </summary>
        public virtual void NotifyAutoArrangeDirectionChanged()
        {
            // A change of direction affects how the parent arranges its children, so the parent's
            // AOI is recalculated when a parent exists. The parent is expected to have a visual
            // representation.
            var y = this.MusicRepresentation.GetParent();
            if (y != null)
            {
                y.VR.CalcAOI();
            }
            else
            {
                this.CalcAOI();
            }
        }

        #endregion over-ridables

        protected void VR_MusObj_Common(BarVisualRep barOrOther, XPosCalculator2 px)
        {
            // The container and the position calculator must be set before NotifyDontDrawChanged
            // and SetUpAOIInitial, because both request AOI work through ParentContainer and
            // SetUpAOIInitial registers with posX.
            this.ParentContainer = barOrOther;

            this.SetPosXCalc(px);

            if (this.MusicRepresentation is MusObjPlaceHolder)
            {
                //These are used to highlight a single mus obj from its X-position, and if there's another there (autogenerated), it would prefere the one with less precendent (higher value)
                this.ZIndex = -1;
            }
            //Can't if they are (will crash when AOI changes during refresh isfocussed), and don't need to now anyway
            else if (this.MusicRepresentation is MusObj && !(this.MusicRepresentation is Rest))
            {
                this._isAutomaticallyGenerated = false;
            }

            this.NotifyDontDrawChanged();

            this.SetUpAOIInitial();
        }

        void SetUpAOIInitial()
        {
            // The AOI is captured before any setup, so the invalidation request below can report
            // the area that was previously occupied.
            var oldAOI = this.AreaOfInfluence;
            this.SetUpAOIInitialStarted();
            this.SubcribeToMusicRepresentation();

            // Sets up the image info and requests an AOI calculation. SetUpAOI_Initial_SetSize
            // reads imageInfo next, so this order is required.
            this.RefreshStateAndAOI_Complete(true);

            this.SetUpAOI_Initial_SetSize();

            // An invalidation is requested only when the group AOI is not empty and pc is set.
            if (!AreaOfInfluence_Group_X.IsEmpty && this.pc != null)
                this.pc.RequestInvalidation(this, oldAOI, false);

            // Only top-level objects register with the X position calculator at their beat. AOI
            // children take their position from their parent instead.
            if (this.MusicRepresentation.IsAOIChild == false)
            {
                this.posX.AddObject(this, this.MusicRepresentation.GetBeat());
            }

            // An AOI child starts with its parent's focus state when
            // CalcIsFocussedState_FromParent allows the copy.
            var possibleFocussed_fromParent = this.CalcIsFocussedState_FromParent();
            if (possibleFocussed_fromParent != null)
            {
                this.RefreshIsFocussed_Sub(possibleFocussed_fromParent.Value);
            }
        }

        protected virtual void SetUpAOI_Initial_SetSize()
        {
            // The control size comes from the image bounds, so imageInfo must already be set by
            // SetImageInfo.
            this.Height = this.imageInfo.BoundsHeight;
            this.Width = this.imageInfo.BoundsWidth;
        }

        public virtual void NotifyTemplateApplied()
        {
            // Refreshes the visual state without requesting an AOI calculation, then replays
            // requests that were waiting for the control to load.
            this.RefreshStateAndAOI(false);

            if (this.aRBackLog != null)
            {
                this.RequestActAndDelete(this.aRBackLog);
                // After the replay, the backlog is dropped. Any request still held here at this
                // point is discarded with the list.
                this.aRBackLog = null;
            }

            // The focus visual state is applied again here. RefreshStateAndAOI skips its own call
            // while suppressStateChange is set, and this line still reaches the newly templated
            // control.
            this.GoToState((object)this.IsFocussed, VR_StateFamily.Selected);
        }

        protected void RefreshStateAndAOI(bool invalidateAOI)
        {
            // Does nothing while suppressStateChange is set, so no image info is rebuilt and no
            // AOI request is made during disposal.
            if (!this.suppressStateChange)
            {
                this.RefreshStateAndAOI_Override();

                this.GoToState((object)this.IsFocussed, VR_StateFamily.Selected);

                this.RefreshStateAndAOI_Complete(invalidateAOI);
            }
        }

        protected virtual void RefreshStateAndAOI_Override()
        {
            //nothing by default
        }


        protected void RefreshStateAndAOI_Complete(bool invalidateAOI)
        {
            // Image info is rebuilt on every refresh, because the focus state and stem direction
            // can change which image applies.
            this.SetImageInfo();

            if (invalidateAOI)
                this.CalcAOI_Request(false);
        }

        protected virtual void SetUpAOIInitialStarted() { }


        protected void GoToState(object state, VR_StateFamily fam)
        {
            // Visual state changes are dropped while no control exists. NotifyTemplateApplied
            // applies the focus state again once a control is ready.
            if (this.control != null)
                this.control.GoToState(state, fam);
        }

        private void RefreshIsFocussed()
        {
            State_Focus focussState = this.CalcIsFocussedState(this.Focussed);

            this.RefreshIsFocussed_Sub(focussState);
        }

        internal virtual State_Focus CalcIsFocussedState(bool thisIsFocussed)
        {
            // Objects that are not MusObj, such as placeholders, have no DontDraw flags and so
            // never take the DoNotPublish branch.
            var _dontDraw_Reasons = (this.MusicRepresentation is MusObj) ? (this.MusicRepresentation as MusObj).DontDraw_Flags : 0;

            State_Focus focussState;
            // The checks run in priority order. Explicit focus wins, then the Sim, ChopCut and
            // RestOut DontDraw reasons, then automatic generation, and only then a copy of the
            // parent's state, with ActivatedAndNotFocussed as the default.
            if (thisIsFocussed)
            {
                focussState = State_Focus.ActivatedAndFocussed;
            }
            else if ((_dontDraw_Reasons & DontDraw_Reasons.Sim) != 0
                  || (_dontDraw_Reasons & DontDraw_Reasons.ChopCut) != 0
                  || (_dontDraw_Reasons & DontDraw_Reasons.RestOut) != 0)
            {
                focussState = State_Focus.DoNotPublish;
            }
            else if (this.IsAutomaticallyGenerated)
            {
                focussState = State_Focus.NotActivated;
            }
            else
            {

                var copyState = CalcIsFocussedState_FromParent();
                if (copyState != null)
                {
                    focussState = copyState.Value;
                }
                else
                {
                    focussState = State_Focus.ActivatedAndNotFocussed;
                }
            }

            return focussState;
        }

        State_Focus? CalcIsFocussedState_FromParent()
        {
            State_Focus? y = null;
            // Only AOI children copy their state. They copy only when the parent allows it for
            // this type and when this object's current state is not above the parent's in the
            // State_Focus enum order.
            if (this.MusicRepresentation.IsAOIChild)
            {
                var par = this.MusicRepresentation.GetParent();
                var com = par.VR;

                if (com.AllowTypeToCopyFocusState(this)
                    &&
                    this.isFocussed <= com.isFocussed)
                {
                    y = com.IsFocussed;
                }
            }

            return y;
        }

        private void RefreshIsFocussed_Sub(State_Focus value)
        {
            // The state is stored first, and is then pushed recursively to each AOI dependant that
            // this type allows. A dependant passes it on to its own dependants in the same way.
            this.isFocussed = value;

            foreach (var foo in this.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield())
            {
                if (this.AllowTypeToCopyFocusState(foo.VR))
                {
                    foo.VR.RefreshIsFocussed_Sub(value);
                }
            }

            // Refreshes the visual state without requesting an AOI calculation, because a focus
            // change alone does not move anything.
            this.RefreshStateAndAOI(false);
        }

        public void CalcAOI()
        {
            // Always requests a render pass. Callers that only moved something use
            // CalcAOI_Request(false) instead.
            this.CalcAOI_Request(true);
        }

        public void CalcAOI_Request(bool requireRenderPass)
        {
            // While suppressed, the request is dropped completely. That is why calculation
            // brackets and disposal can change the AOI without starting further recalculations.
            if (!this.suppressAOIRequestsAndCalcs.Suppress)
            {
                this.record_CalcAOI.Add(requireRenderPass);
                // The container is told this object has an invalid AOI. The container then drives
                // CalcAOI_PerformRequest_Start and CalcAOI_PerformRequest_End.
                this.ParentContainer.RegisterAOIInvalid(this);

                this.OnCalcAOIRequested();
            }
        }

        protected virtual void OnCalcAOIRequested()
        {
            //nothing by default
        }

        public void CalcAOI_PerformRequest_Start(bool forceDoEvenIfNotInvalid)
        {
            {
                // Does nothing unless forced or unless a request is pending. In that case
                // IsCalculatingAOI stays false and CalcAOI_PerformRequest_End will not undo any
                // suppression.
                if (forceDoEvenIfNotInvalid || this.record_CalcAOI.Any())
                {
                    this.record_CalcAOI.Clear();
                    this.IsCalculatingAOI = true;
                    // Further requests and both AOI change events are blocked while the
                    // calculation changes the rectangles. This prevents the calculation from
                    // requesting itself again.
                    this.suppressAOIRequestsAndCalcs.Suppress = true;
                    this.suppressAOIIndividualEvent = true;
                    this.suppressAOIGroupEvent = true;
                }
            }
        }

        public void CalcAOI_PerformRequest_End(RectangleInt oldAOIIndividual, RectangleInt oldAOIIndividualGroup_X, RectangleInt oldAOIIndividualGroup_Y)
        {
            // Suppression is lifted only if Start actually began a calculation, so the RollBack is
            // paired with the Suppress set there.
            if (this.IsCalculatingAOI)
            {
                this.suppressAOIIndividualEvent = false;
                this.suppressAOIGroupEvent = false;
                this.suppressAOIRequestsAndCalcs.RollBack();
            }

            // Handlers run once with the net change from the old values that were passed in. For
            // example, an AOI that moved from left 10 to 14 and back to 10 during the calculation
            // raises nothing.
            if (oldAOIIndividual != this.AreaOfInfluence)
            {
                this.OnAreaOfInfluenceChanged(oldAOIIndividual);
            }

            if (oldAOIIndividualGroup_X != this.AreaOfInfluence_Group_X)
            {
                bool lefty = oldAOIIndividualGroup_X.Left != this.AreaOfInfluence_Group_X.Left || oldAOIIndividualGroup_X.Width != this.AreaOfInfluence_Group_X.Width;

                bool topy = oldAOIIndividualGroup_X.Top != this.AreaOfInfluence_Group_X.Top || oldAOIIndividualGroup_X.Height != this.AreaOfInfluence_Group_X.Height;

                this.OnAreaOfInfluenceGroup_X_Changed(lefty, topy);
            }

            if (oldAOIIndividualGroup_Y != this.AreaOfInfluence_Group_YOffsetSuitable)
            {
                bool lefty = oldAOIIndividualGroup_Y.Left != this.AreaOfInfluence_Group_YOffsetSuitable.Left || oldAOIIndividualGroup_Y.Width != this.AreaOfInfluence_Group_YOffsetSuitable.Width;

                bool topy = oldAOIIndividualGroup_Y.Top != this.AreaOfInfluence_Group_YOffsetSuitable.Top || oldAOIIndividualGroup_Y.Height != this.AreaOfInfluence_Group_YOffsetSuitable.Height;

                this.OnAreaOfInfluenceGroup_Y_Changed(lefty, topy);
            }


            this.IsCalculatingAOI = false;
            // Deregisters from the container, and clears the pending flags so that requests made
            // during the bracket do not trigger a second pass.
            this.ParentContainer.DeRegisterAOIInvalid(this);

            this.record_CalcAOI.Clear();
        }

        internal void CalcAOI_Do_SetSize()
        {
            {
                var dot = this.AreaOfInfluenceDouble;
                // The new size is placed at the current bounds position. SetAOISize keeps that
                // position only on frozen axes and resets the other axes to 0.
                this.AreaOfInfluenceDouble = this.SetAOISize(new PointF(
                    (float)this.AreaOfInfluenceDouble.Bounds.Left,
                    (float)this.AreaOfInfluenceDouble.Bounds.Top));
            }

            // Both group AOIs are reset to this object's own AOI, so child contributions are
            // dropped until Recalc_AOI_Groups runs or moves translate the groups.
            AreaOfInfluenceDouble_Group_X = this.AreaOfInfluenceDouble.AOI;

            AreaOfInfluenceDouble_Group_YOffsetSuitable = this.AreaOfInfluenceDouble.AOI;
        }


        private Rectangle_ControlAOI SetAOISize(PointF oldTopLeft_Bounds)
        {
            double presetBoundsLeft;
            // A frozen axis keeps its old bounds coordinate. An unfrozen axis starts at 0 and is
            // positioned later, so any auto-arrange offset along that axis is reset to 0 here.
            if (this.AOIPositionIsFrozen_Left)
            {
                presetBoundsLeft = oldTopLeft_Bounds.X;
            }
            else
            {
                presetBoundsLeft = 0;

                if (this.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Right || this.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Left)
                {
                    this._autoArrangeMoved = 0;
                }
            }

            double presetBoundsY;
            if (this.AOIPositionIsFrozen_Top)
            {
                presetBoundsY = oldTopLeft_Bounds.Y;
            }
            else
            {
                presetBoundsY = 0;

                if (this.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Above || this.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.Below)
                {
                    this._autoArrangeMoved = 0;
                }
            }

            var presetBoundsExtrema = this.CalcAOISize();

            // The AOI keeps its offset from the bounds. For example, if the computed bounds top is
            // 0 and the AOI top is 3, a frozen top of 50 gives bounds Y 50 and AOI Y 53.
            double presetAOIY = presetBoundsExtrema.AOI.Top - presetBoundsExtrema.Bounds.Top + presetBoundsY;

            double presetAOIX = presetBoundsExtrema.AOI.Left - presetBoundsExtrema.Bounds.Left + presetBoundsLeft;



            Rect boundsRec = new Rect(presetBoundsLeft, presetBoundsY
                                      , presetBoundsExtrema.Bounds.Width, presetBoundsExtrema.Bounds.Height);

            Rect areaOfInfluenceDouble = new Rect(presetAOIX, presetAOIY,
                presetBoundsExtrema.AOI.Width,
                presetBoundsExtrema.AOI.Height);

            return new Rectangle_ControlAOI(boundsRec, areaOfInfluenceDouble);
        }

        internal void Position()
        {
            // Skips only when both axes are frozen. With one axis frozen, CalcTopLeftOfBoundsPos
            // keeps that axis at its current bounds value.
            if (!AOIPositionIsFrozen_Top || !AOIPositionIsFrozen_Left)
            {
                var tl = CalcTopLeftOfBoundsPos();
                this.MoveControlTo(this, tl);

                this.PositionAdditionalSteps();
            }
        }
        private void Position(PointF tl)
        {
            this.MoveControlTo(this, tl);

            this.PositionAdditionalSteps();
        }

        protected virtual void PositionAdditionalSteps()
        {
        }

        protected Rectangle_ControlAOI CalcAOISize()
        {
            // Hidden objects take up a 1x1 area at the origin so they do not push neighbours
            // aside. Stems are excluded and keep their real size.
            if (this.MusicRepresentation.DontDraw && !(this is VR_Stem))
            {
                Rect empty = new Rect(0, 0, 1, 1);
                return new Rectangle_ControlAOI(empty, empty);
            }

            return this.CalcAOISize_Override();
        }

        protected virtual Rectangle_ControlAOI CalcAOISize_Override()
        {
            // The bounds sit at the origin with the image size. The AOI is inset by paddings that
            // depend on the stem direction, and these image-info values must not be null, because
            // Value is read directly.
            Rect bounds = new Rect(0, 0, this.imageInfo.BoundsWidth, this.imageInfo.BoundsHeight);
            Rect aoi = new Rect(
                this.imageInfo.GetBoundsToAOIPaddingLeft(this.MusicRepresentation.GetStemDirection()).Value,
                this.imageInfo.GetBoundsToAOIPaddingTop(this.MusicRepresentation.GetStemDirection()).Value,
                this.imageInfo.AOIWidth.Value,
                this.imageInfo.AOIHeight.Value);

            return new Rectangle_ControlAOI(bounds, aoi);
        }

        /// <summary>
        /// Moves the control to the requested location and its platform.
        /// </summary>
        /// <param name="requestedBy">The mus object requesting the move.</param>
        /// <param name="moveBoundsTopLeftTo">The position to move the bounds top left corner to.</param>
        protected void MoveControlTo(VR_MusObj requestedBy, PointF moveBoundsTopLeftTo)
        {
            this.MoveControlTo(requestedBy, moveBoundsTopLeftTo.ToPoint());
        }
        /// <summary>
        /// Moves the control to the requested location and its platform.
        /// </summary>
        /// <param name="requestedBy">The mus object requesting the move.</param>
        /// <param name="moveBoundsTopLeftTo">The position to move the bounds top left corner to.</param>
        protected void MoveControlTo(VR_MusObj requestedBy, Point moveBoundsTopLeftTo)
        {
            // An absolute target becomes a move relative to the current bounds. For example,
            // bounds at X 40 and a target X of 55 give a move of 15.
            var moveBy = new Point(
                moveBoundsTopLeftTo.X - this.AreaOfInfluenceDouble.Bounds.X,
                moveBoundsTopLeftTo.Y - this.AreaOfInfluenceDouble.Bounds.Y);

            MoveControl(moveBy, requestedBy, out _);
        }

        /// <summary>
        /// Indicates whether the move was successful, and returns the vertical offset it performed if it is an AOIDependent.
        /// </summary>
        /// <param name="requestedBy">Not currently used, allows visual representations to move by different amounts to each other if relevant.</param>
        internal virtual bool MoveControl(Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup)
        {
            bool areaException = true;

            // The group top is recorded before the move. The vertical amount reported to the
            // caller is how far the group AOI actually moved, not the amount requested.
            double aogPreMove_y = AreaOfInfluenceDouble_Group_X.Top;

            // A zero move does nothing, returns true and reports a vertical move of 0.
            if (moveBy.X != 0 || moveBy.Y != 0)
            {
                double moveTryY;
                areaException = this.MoveControlOverride(moveBy, requestedBy, out moveTryY) && areaException;

                // When the override reports that it could not move fully, the actual vertical
                // amount it managed replaces the requested Y, and children follow that amount.
                if (!areaException)
                {
                    moveBy.Y = moveTryY;
                }

                var orderedChildren = MusicRepresentation.GetAllAOIDependants_NonMutual_Yield().OrderBy(a => a.AutoArrangePriority);
                // Point is a struct, so each tuple holds its own copy of the move. A change to the
                // Above tuple's Y does not affect the Below or default tuples.
                TupleMutable<Point, object> childRequestedBy_default = new TupleMutable<Point, object>(moveBy, null);
                TupleMutable<Point, object> childRequestedBy_above = new TupleMutable<Point, object>(moveBy, null);
                TupleMutable<Point, object> childRequestedBy_below = new TupleMutable<Point, object>(moveBy, null);

                // Children are moved in AutoArrangePriority order, so an earlier child that could
                // not move fully limits the later children in the same direction.
                foreach (var musobj in orderedChildren)
                {
                    var amus = musobj.VR;

                    var tmp = amus.suppressParentAOIChangedNotification;
                    amus.suppressParentAOIChangedNotification = true;

                    TupleMutable<Point, object> childRequestedBy;

                    switch (musobj.AutoArrangeDir)
                    {
                        case AutoArrangeDirection.Above:
                            childRequestedBy = childRequestedBy_above; break;
                        case AutoArrangeDirection.Below:
                            childRequestedBy = childRequestedBy_below; break;
                        default:
                            childRequestedBy = childRequestedBy_default; break;
                    }

                    if (!amus.MoveControl(childRequestedBy.Item1, this, out double ðy))
                    {
                        // Only a child of a type suitable for X offsetting or for Y combining with
                        // the parent AOI counts as a failure. Failures of other child types are
                        // ignored.
                        if (Arranger_Control.SuitableForOffsettingX_type(amus.MusicRepresentation) || Arranger_Control.SuitableForOffsettingY_CombiningWithParentAOI(amus.MusicRepresentation))
                        {
                            areaException = false;

                            // Only the Above and Below groups carry the limit forward. For
                            // example, if the first Above child reports 4 for a requested (0, 6),
                            // later Above children move by (0, 4).
                            if (childRequestedBy != childRequestedBy_default)
                            {
                                childRequestedBy.Item1.Y = ðy;
                            }
                        }
                    }

                    amus.suppressParentAOIChangedNotification = tmp;
                }

                // If every part moved as asked, the group rectangles are shifted by the same
                // amount. Otherwise they are rebuilt from the children's actual positions.
                if (areaException)
                {
                    this.AreaOfInfluenceDouble_Group_X = this.AreaOfInfluenceDouble_Group_X.MoveRectangle(moveBy.X, moveBy.Y);
                    this.AreaOfInfluenceDouble_Group_YOffsetSuitable = this.AreaOfInfluenceDouble_Group_YOffsetSuitable.MoveRectangle(moveBy.X, moveBy.Y);
                }
                else
                {
                    Recalc_AOI_Groups();
                }
            }

            movedByVertically_AOIGroup = AreaOfInfluenceDouble_Group_X.Top - aogPreMove_y;

            return areaException;
        }

        internal void Recalc_AOI_Groups()
        {
            this.Recalc_AOI_Groups(null);
        }

        internal void Recalc_AOI_Groups(List<IMusObjPlaceHolder> restrictTo)
        {
            var deps = this.MusicRepresentation.GetAllAOIDependants_NonMutual_Yield().Where(a => a.GetParent() == this.MusicRepresentation
                    && (restrictTo == null || restrictTo.Contains(a))) //Only immediate mutals need to be considered. Two mutuals with the same attached parent would not be able to be offset the vertical relative to each other, so not true mutals in a musical sense
                ; //just the AOI Children this time

            var couple2 = new List<Rect>(deps.Where(a => Arranger_Control.SuitableForOffsettingX_type(a)).Select(a => a.VR.AreaOfInfluenceDouble_Group_X)); //only look at child AOIs that aren't percentage offsetted about the parent
            // Each union also includes this object's own AOI, as adjusted by the arranger for
            // horizontal or vertical offsetting.
            couple2.Add(Arranger_Control.GetRect4HorizOffset(this, AreaOfInfluenceDouble.AOI));
            this.AreaOfInfluenceDouble_Group_X = couple2.Union();

            // The Y group uses a separate suitability test, so a child can widen one group without
            // affecting the other.
            var couple3 = new List<Rect>(deps.Where(a => Arranger_Control.SuitableForOffsettingY_CombiningWithParentAOI(a)).Select(a => a.VR.AreaOfInfluenceDouble_Group_YOffsetSuitable));
            couple3.Add(Arranger_Control.GetRect4VertOffset(this, AreaOfInfluenceDouble.AOI));
            this.AreaOfInfluenceDouble_Group_YOffsetSuitable = couple3.Union();
        }

        protected virtual bool MoveControlOverride(Point moveBy, VR_MusObj requestedBy, out double movedByVertically)
        {
            // The default move shifts both the bounds and the AOI, and always reports full success
            // with the full vertical amount.
            AreaOfInfluenceDouble = Rectangle_ControlAOI.MoveRectangle_ControlAOI(AreaOfInfluenceDouble, moveBy.X, moveBy.Y);

            movedByVertically = moveBy.Y;

            return true;
        }

        protected virtual void OnAreaOfInfluenceChanged(RectangleInt oldAOIIndividual)
        {
            if (!this.suppressAOIIndividualEvent)
            {
                bool topOrHeightChanged = oldAOIIndividual.Top != this.AreaOfInfluence.Top || oldAOIIndividual.Height != this.AreaOfInfluence.Height;

                bool sizeChanged = oldAOIIndividual.Width != this.AreaOfInfluence.Width || oldAOIIndividual.Height != this.AreaOfInfluence.Height;

                // Only the first pure move (same size) in a batch is recorded, and only for types
                // that ask for it. Registration means NotifySafeActionsAllCompleted will check
                // later whether the parent needs measuring again.
                if (this.invalidateArrangeIfAOIMoves && !sizeChanged && !this.AOI_BeforeFirstChange.HasValue)
                {
                    this.AOI_BeforeFirstChange = oldAOIIndividual;
                    this.GetSession().SafeActionHelper_Global.RegisterForStaticNotification(this);
                }

                // The old AOI is passed on to pc, so the area that was previously occupied is
                // included with the new one.
                if (this.pc != null)
                {
                    this.pc.RequestInvalidation(this, oldAOIIndividual, false);
                }

                if (topOrHeightChanged && AOITopOrBottomChanged != null)
                {
                    AOITopOrBottomChanged(this, new EventArgs_Generic<Tuple<float, RectangleInt>>(new Tuple<float, RectangleInt>(this.MusicRepresentation.GetBeat(), this.AreaOfInfluence)));
                }
            }
        }

        private void OnAreaOfInfluenceGroup_X_Changed(bool leftOrWidthChanged, bool topOrHeightChanged)
        {
            if (!this.suppressAOIGroupEvent)
            {
                // Only a change in left or width is passed to the position calculator. A purely
                // vertical group move leaves horizontal layout untouched.
                if (leftOrWidthChanged && this.posX != null)
                {
                    this.posX.NotifyAOIChanged(this, new EventArgs_Generic<Tuple<float, RectangleInt>>(new Tuple<float, RectangleInt>(this.MusicRepresentation.GetBeat(), this.AreaOfInfluence_Group_X)));
                }
            }
        }

        private void OnAreaOfInfluenceGroup_Y_Changed(bool leftOrWidthChanged, bool topOrHeightChanged)
        {
        }

        protected virtual void MRStemDirChanged(object sender, EventArgs_Generic<StemDirection> newBeat)
        {
            // A change of stem direction changes the AOI paddings and the bind points, so a full
            // recalculation with a render pass is requested.
            this.CalcAOI_Request(true);
        }

        public virtual void RecycleControl()
        {
        }


        public override string ToString()
        {
            return "VR | "
                + (this.MusicRepresentation == null ? "" : this.MusicRepresentation.ToString());
        }

        public void Prepare4Disposal()
        {
            // Raises every suppression flag, so that nothing done during teardown raises AOI
            // events, starts recalculations or changes the visual state.
            this.suppressAOIGroupEvent = true;
            this.suppressAOIIndividualEvent = true;
            this.suppressParentAOIChangedNotification = true;
            this.suppressAOIRequestsAndCalcs.Suppress = true;
            this.suppressStateChange = true;
        }

        public virtual void Dispose()
        {
            if (!this.IsDisposed)
            {
                this.Prepare4Disposal();

                this.IsDisposed = true;

                this.UnSubscribeFromMusicRepresentation();

                // The object is removed from the position calculator at the beat it was registered
                // under, so the representation must still report that beat at this point.
                this.posX.RemoveObject(this, this.MusicRepresentation.GetBeat());

                // Registers for safe-action completion. The bar is measured again once, after all
                // pending actions finish, rather than straight away.
                this.ParentContainer.b.GetSession().SafeActionHelper_Global.RegisterForStaticNotification(this);

                // The container is captured in a local, so the delegate uses the bar that held
                // this object at disposal time.
                var bvr = this.ParentContainer;
                SafeActionCompletedDelegate = () => EnsureMeasureInvalidation(bvr);

                this.ParentContainer.RemoveControlOnly(this);

                this.IsDisposed = true;
            }
        }
        private static void EnsureMeasureInvalidation(BarVisualRep bvr)
        {
            // Skipped if the bar has been disposed, or no longer has a control, by the time the
            // safe actions complete.
            if (!bvr.IsDisposed && bvr.control != null)
            {
                bvr.control.LayoutRoot.InvalidateMeasure();
            }
        }


        #region GenProtoSerialisable members
        /// <remarks>If any one property here implements the method differently to the others it means that its generated in some different way to the others. That's all well and good provided any parent it has can regenerate it too</remarks>
        public void Ser_ApplyPatch(Serialisation_VRMusObjPatch patch)
        {
            // The focus state is written straight to the field, so no dependants are refreshed.
            // Visibility goes through its property and updates any existing control.
            this.isFocussed = (State_Focus)patch.IsFocussed;
            this.Visibility = (Visibility)((byte)patch.Visibilitee);

            // Opacity, hit-testing and YOffset are written to their fields, which bypasses the
            // setter rules such as the DontDraw opacity check, the control updates and the AOI
            // request that YOffset would make.
            this._opacity = patch.Opacity;
            this._isHitTestVisible = patch.IsHitTestVisible;

            this._yOffset = patch.YOffset;
        }

        public abstract void Ser_SetParent(MusObj parent);

        public BarVisualRep Ser_ParentContainer { set { this.ParentContainer = value; } }

        /// <summary>
        /// Post-deserialisation setup runs only on pass 2.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo { get { return new[] { 2 }; } }
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {
            // Subscriptions come first and SetUpAOIInitial second, so the AOI and focus state are
            // rebuilt before a control is generated. Types that recycle controls skip generation
            // here.
            this.PostDeSerialisationEventSetup();

            this.SetUpAOIInitial();

            if (!this.RecyclesControl)
            {
                this.GenerateControlAndAttach();
            }
        }
        /// <summary>
        /// Reports no children, so the hierarchical post-processing goes no further down from here.
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren() { return Enumerable.Empty<IProtoSerialisable_HeirachialPostMod>(); }
        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent() { throw new Exception("Should be unused"); }
        #endregion

        public Session GetSession()
        {
            // A placeholder (an empty guide notehead) has no bar of its own: its container's bar.
            return this.MusicRepresentation is MusObj mo ? mo.ParentBar.GetSession() : this.ParentContainer.b.GetSession();
        }

        public void HandleBubbledEvent(object mostRecentSender,
                                 RoutedEventArgsCustom<VR_MusObj, ActionRequest> args)
        {

        }

        protected virtual void PostDeSerialisationEventSetup()
        {
            this.SubcribeToMusicRepresentation();
        }

        internal void RequestActAndDelete(List<ActionRequest> actionRequest)
        {
            // The loop runs over a copy, so removing each request from the list as it is handled
            // is allowed.
            foreach (var req in actionRequest.ToArray())
            {
                this.RequestAct(req);

                actionRequest.Remove(req);
            }
        }

        internal void RequestAct(ActionRequest actionRequest)
        {
            this.RequestAct(actionRequest, false);
        }

        protected void RequestAct(ActionRequest actionRequest, bool forceAddToBacklog)
        {
            // A request waits when the control has not loaded and the request requires it, or when
            // forceAddToBacklog is set. The && binds tighter than the ||, so forcing works even
            // after loading.
            if (!this.LoadComplete && ActionRequest.RequiresLoadComplete(actionRequest) || forceAddToBacklog)
            {
                if (this.aRBackLog == null)
                {
                    this.aRBackLog = new List<ActionRequest>();
                }

                this.aRBackLog.Add(actionRequest);
            }
            else
            {
                // Bubble-type requests travel upward through GetBubbleParent. Other types are
                // handled here, and GenericFunc calls the attached Action<VR_MusObj> with this
                // object.
                if (ActionRequest.IsBubbleType(actionRequest))
                {
                    CustomRoutedEventBubblerHelper.BubbleEvent(this, new RoutedEventArgsCustom<VR_MusObj, ActionRequest>(this, actionRequest));
                }
                else
                {
                    switch (actionRequest.ActionType)
                    {
                        case ActionRequestType.GenericFunc:
                            {
                                (actionRequest.AssociatedData as Action<VR_MusObj>)(this);
                                break;
                            }
                    }
                }
            }

        }

        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            // Bubbled action requests continue from ParentContainer.b.
            return ParentContainer.b;
        }

        internal bool BeatAndBarOverlap_Arrange(int b_barNo_from, int b_barNo_to, float b_from, float b_to)
        {
            int bar = this.ParentContainer.b.BarNumber;
            float b = this.Beat_Arrange_From;

            // First checks whether this object's start, at its bar and Beat_Arrange_From, comes
            // before the given end bar and beat.
            bool inOrder = bar < b_barNo_to || (bar == b_barNo_to && GenMethods.BeatSmallerThan(b, b_to));


            // A ranging control takes its end bar from GetBarR. Any other object ends in its own
            // bar at Beat_Arrange_To.
            int wBar = this is IRangingControl ? (this as IRangingControl).GetBarR().BarNumber : bar;
            float wBet = this.Beat_Arrange_To;

            // When the start is not before the given end, this object's end and the given end are
            // swapped before the final comparison.
            if (!inOrder)
            {
                GenMethods.SwapItems(ref wBar, ref b_barNo_to);
                GenMethods.SwapItems(ref wBet, ref b_to);
            }

            // Finally tests whether the end, possibly swapped, is at or after the given start. For
            // example, an object in bar 3, beats 1 to 2, checked against bar 2 beat 0 to bar 4
            // beat 0, gives true because 3 is greater than 2.
            return wBar > b_barNo_from || (wBar == b_barNo_from && GenMethods.BeatLargerThanOrEqual(wBet, b_from));
        }

        SafeActionList _heldInList;

        public SafeActionList HeldInList
        {
            get { return this._heldInList; }
            set { this._heldInList = value; }
        }
    }

    #endregion

}
