/*
 * Lays out a tie or swell-hairpin curve that spans from the leftmost to the rightmost parent of a
 * ranging mark, and reports where that curve lies so other items can be arranged around it. The
 * curve is drawn by a TieViewer taken from the control made in GenerateControlAndAttach, so that
 * method must run before any sizing, positioning or setter that reads path_Tie. Sizing sets the
 * curve width from the distance between the parents, which also sets the crop per bar. It then
 * sets the left and right dock Ys, and the top-left position is chosen so the curve's left dock
 * point lands on the arranged left Y. Ties dock straight onto their parents, while swell hairpins
 * are arranged vertically against lower-priority notes and marks on the same beat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.ControlLibrary {
    /// <summary>
    /// Serialised through the Ser_ properties, which write the backing fields directly, so
    /// deserialising neither touches path_Tie nor requests an AOI recalculation.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class VR_Mark_Ranging_Tie : VR_Mark_Ranging {
        /// <summary>
        /// Shared with the control built in GenerateControlAndAttach and null until that call.
        /// </summary>
        private TieViewer path_Tie;

        protected override DockToParentMode DockToParent => DockToParentMode.CustomDock;

        private DRWPF.SydeRio.AboveBelowAuto _positionOverride;
        /// <summary>
        /// Shortcut for seeing if this curve should be displayed above its parents.
        /// </summary>
        public bool PositionAboveNote {
            get {
                // With Auto the curve goes above only when the stem points down; an Above or Below
                // override ignores the stem.
                if (_positionOverride == DRWPF.SydeRio.AboveBelowAuto.Auto) return MusicRepresentation.GetStemDirection() == StemDirection.Down;
                return _positionOverride == DRWPF.SydeRio.AboveBelowAuto.Above;
            }
        }
        public DRWPF.SydeRio.AboveBelowAuto PositionOverride {
            get => _positionOverride;
            set {
                // The equality guard skips the path update and AOI request when the same value is
                // assigned again.
                if (_positionOverride != value) {
                    _positionOverride = value;
                    path_Tie.PlaceAboveNotehead = PositionAboveNote;
                    CalcAOI_Request(true);
                }
            }
        }

        [ProtoBuf.ProtoMember(1)]
        public DRWPF.SydeRio.AboveBelowAuto Ser_PositionOverride { get => _positionOverride; set => _positionOverride = value; }

        float _yOffsetRight;
        /// <summary>
        /// Measured in staff-line spacings and used only for non-tie marks: 1.5 with
        /// distBetweenLines 10 lowers the right dock by 15.
        /// </summary>
        public float YOffsetRight {
            get => _yOffsetRight;
            set {
                _yOffsetRight = value;
                CalcAOI_Request(true);
            }
        }

        [ProtoBuf.ProtoMember(2)]
        public float Ser_YOffsetRight { get => _yOffsetRight; set => _yOffsetRight = value; }

        public VR_Mark_Ranging_Tie() : base() {
        }

        public VR_Mark_Ranging_Tie(BarVisualRep barOrOther, Mark m, Mark mAlt, XPosCalculator2 px) : base(barOrOther, m, mAlt, px) {
            _positionOverride = AboveBelowAuto.Auto;
        }
        /// <summary>
        /// ControlGeneric is set before Attach, and path_Tie is copied only after the control
        /// exists, giving this object and the control the same path.
        /// </summary>
        public override ControlMusObjBase GenerateControlAndAttach() {
            var other = new MarkControl_Ranging_Tie(GetSession());
            ControlGeneric = other;
            other.Attach(this);
            path_Tie = other.path_Tie;
            return other;
        }
        protected override Rectangle_ControlAOI CalcAOISize_Override() {
            var r = CalcAndSetSizeAndLocation();
            // The same rectangle serves as both bounds and area of influence.
            return new Rectangle_ControlAOI(r, r);
        }
        Rect CalcAndSetSizeAndLocation() {
            var bezWidth = CalcBezierWidth_BetweenParents();
            // Width is clamped to at least 1, so parents with zero or negative distance still give
            // a drawable path.
            path_Tie.WidthOfBezier = Math.Max(bezWidth, 1);
            CalcTieControlDockingY(out float leftDockY, out float rightDockY);
            path_Tie.SetLeftAndRightYPositions(leftDockY, rightDockY);
            return (Rect)path_Tie.AOI_Max;
        }
        private int CalcBezierWidth_BetweenParents() {
            MRGeneric.GetParents_LeftAndRightMost(out var parL, out var parR);
            return AOI_Tie_XDistBetween_Theoretical(parL, parR);
        }
        private void CalcTieControlDockingY(out float leftDockY, out float rightDockY) {
            MRGeneric.GetParents_LeftAndRightMost(out var parL, out var parR);
            rightDockY = CalcRightDockY(parL, parR);
            leftDockY = CalcLeftDockY(parL);
        }
        private float CalcLeftDockY(MusObj parL) {
            float leftDockY;
            if (MRGEneric_Ranging.Marktype == MarkType.Tie) {
                // A tie docks on the left parent's AOI top edge when placed above and on its
                // bottom edge when placed below.
                leftDockY = PositionAboveNote ? parL.VR.AreaOfInfluence.Top : parL.VR.AreaOfInfluence.Bottom;
            } else {
                // Non-tie marks are arranged vertically against the left parent's lower-priority
                // neighbours, and the group's height is added to the result when placed above.
                var arrangeAgainst = GetArrangeAgainst_Slurs(parL).Select(a => a.VR).ToArray();
                var arr = new Arranger_Parent(arrangeAgainst, new VR_MusObj[0]);
                leftDockY = arr.AutoArrangeNoteOrMark_Vertical_singular(this, parL.VR, 0, PositionAboveNote ? AutoArrangeDirection.Up : AutoArrangeDirection.Down);
                if (PositionAboveNote) {
                    leftDockY += AreaOfInfluence_Group_YOffsetSuitable.Height;
                }
            }
            return leftDockY;
        }
        private float CalcRightDockY(MusObj parL, MusObj parR) {
            float rightDockY;
            if (MRGEneric_Ranging.Marktype == MarkType.Tie) {
                var direction = PositionAboveNote ? -1 : 1;
                rightDockY = GetSession().Line2YPos(0, parR.line, allowMovement: direction * parR.VR.ShiftUpTotal, 1);
            } else {
                var arrangeAgainst = GetArrangeAgainst_Slurs(parR).Select(a => a.VR).ToArray();
                var arr = new Arranger_Parent(arrangeAgainst, new VR_MusObj[0]);
                // The rectangle being arranged starts at the computed left X but keeps this mark's
                // current AOI Y, width and height.
                var thingBeingArranged = new RectangleInt((int)Math.Floor(CalcLeft(parL)), AreaOfInfluence.Y, AreaOfInfluence.Width, AreaOfInfluence.Height);
                rightDockY = arr.AutoArrangeNoteOrMark_Vertical_singular(this, thingBeingArranged, AreaOfInfluence_Group_YOffsetSuitable.Height, parR.VR, 0, PositionAboveNote ? AutoArrangeDirection.Up : AutoArrangeDirection.Down);
                if (PositionAboveNote) {
                    rightDockY += AreaOfInfluence_Group_YOffsetSuitable.Height;
                }
                rightDockY += YOffsetRight * GetSession().P.distBetweenLines;
            }
            return rightDockY;
        }
        private IEnumerable<MusObj> GetArrangeAgainst_Slurs(MusObj parentM) {
            // Candidates are the parent bar's notes, the marks attached to this parent or shared
            // by all notes on a beat, and the text marks. They are then kept only if they start or
            // end on the parent's beat, share its GnOrder, have AOI parents, and have a lower
            // AutoArrangePriority than this mark.
            var slurs = parentM.ParentBar.MyMarks.Marks.Where(a => a.parents.Contains(parentM) || a.Marktype.IsSharedByAllNotesOnSameBeat());
            return parentM.ParentBar.MyNotes.Select(a => (MusObj)a).Concat(slurs).Concat(parentM.ParentBar.MyMarks.TextMarks)
                .Where(a => {
                    return (a.beat.BeatEquals(parentM.beat) || a.beat_to.BeatEquals(parentM.beat))
                    && a.GnOrder == parentM.GnOrder && a.noAOIParents > 0 && a.AutoArrangePriority < MRGEneric_Ranging.AutoArrangePriority;
                });
        }
        internal override System.Drawing.PointF CalcTopLeftOfBoundsPos_Override() {
            // A swell hairpin recomputes its size and dock Ys here so DockLeft is current before
            // it is read.
            if (MRGEneric_Ranging.Marktype == MarkType.SwellHairpin) {
                CalcAndSetSizeAndLocation();
            }
            MRGeneric.GetParents_LeftAndRightMost(out var parL, out var parR);
            var arrangeY = CalcLeftDockY(parL);
            var dockY = (float)path_Tie.DockLeft.Y;
            // Subtracting DockLeft.Y puts the path's dock point, not its top edge, at the arranged
            // Y.
            return new PointF(CalcLeft(parL), arrangeY - dockY);
        }
        private float CalcLeft(MusObj parL) {
            // Starts at the left parent's centre when this mark's bar is its left bar, otherwise
            // at 0. With parent AOI left 100 and width 20, DockLeft.X 5, crop 0 and beat-relative
            // left 0, the result is 110 - 5 = 105.
            var left = MRGEneric_Ranging.ParentBar == MRGEneric_Ranging.Bar_Left ? parL.VR.AreaOfInfluence.Left + parL.AreaOfInfluence.Width / 2 : 0;
            var dockLeft = (float)path_Tie.DockLeft.X;
            dockLeft += Crop_FromLeft - posX.GetRelativeLeftOfBeat(0f);
            return left - dockLeft;
        }
        internal override bool MoveControl(System.Windows.Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup) {
            // Ties, and moves this mark asks for itself, follow the parent by moving. Any other
            // request re-sizes and re-positions the mark and reports only the vertical change of
            // its group.
            if (MRGeneric.Marktype == MarkType.Tie || requestedBy == this) {
                var arrangeY = AreaOfInfluenceDouble_Group_X.Top;
                var arrangeX = AreaOfInfluenceDouble_Group_X.Left;
                MRGeneric.GetParents_LeftAndRightMost(out var parL, out var parR);
                // When the right parent moves, only the width changes, and the result is true only
                // if the group moved by exactly moveBy on both axes.
                if (requestedBy.MusicRepresentation == parR) {
                    StretchToRightParent();
                    movedByVertically_AOIGroup = AreaOfInfluenceDouble_Group_X.Top - arrangeY;
                    return AreaOfInfluenceDouble_Group_X.Top == arrangeY + moveBy.Y && AreaOfInfluenceDouble_Group_X.Left == arrangeX + moveBy.X;
                } else if (requestedBy.MusicRepresentation == parL) {
                    // When the left parent is auto-arranging, moveBy is replaced by the offset
                    // from the current bounds to a freshly computed top-left.
                    if (parL.AutoArrangeDir != AutoArrangeDirection.None) {
                        var delta = CalcTopLeftOfBoundsPos().ToPoint();
                        moveBy = new System.Windows.Point(delta.X - AreaOfInfluenceDouble.Bounds.X, delta.Y - AreaOfInfluenceDouble.Bounds.Y);
                    }
                }
                base.MoveControl(moveBy, requestedBy, out movedByVertically_AOIGroup);
                StretchToRightParent();
            } else {
                var arrangeY = AreaOfInfluenceDouble_Group_X.Top;
                CalcAOI_Do_SetSize();
                Position();
                movedByVertically_AOIGroup = AreaOfInfluenceDouble_Group_X.Top - arrangeY;
            }
            // The tie and self-requested path ends here too, so only the right-parent branch can
            // return true.
            return false;
        }
        internal void StretchToRightParent() {
            // Suppression is on while the AOI is replaced and regrouped and is rolled back at the
            // end, so no calculation starts partway through.
            suppressAOIRequestsAndCalcs.Suppress = true;
            var bezWidth = CalcBezierWidth_BetweenParents();
            path_Tie.WidthOfBezier = Math.Max(bezWidth, 1);
            var newSize = path_Tie.AOI_Max;
            var newBounds = AreaOfInfluenceDouble.Bounds.ExpandRectangle(newSize.Width, newSize.Height);
            var newAoi = AreaOfInfluenceDouble.AOI.ExpandRectangle(newSize.Width, newSize.Height);
            AreaOfInfluenceDouble = new Rectangle_ControlAOI(newBounds, newAoi);
            Recalc_AOI_Groups();
            suppressAOIRequestsAndCalcs.RollBack();
        }
        /// <summary>
        /// Only Tie and SwellHairpin are handled by this class.
        /// </summary>
        internal static bool SupportsMarkType(MarkType markType) => markType == MarkType.Tie
            || markType == MarkType.SwellHairpin;
        private int AOI_Tie_XDistBetween_Theoretical(MusObj leftParent, MusObj rightParent) {
            // The parents' X positions include their ShiftLTotal, so shifted noteheads change the
            // curve width.
            return AOI_XDistBetween_Theoretical((float)(leftParent.VR.AreaOfInfluenceDouble.Bounds.X + leftParent.VR.ShiftLTotal), (float)(rightParent.VR.AreaOfInfluenceDouble.Bounds.X + rightParent.VR.ShiftLTotal));
        }
        /// <summary>
        /// Gets the distance between two notes relative to this curve. Also sets the crop.
        /// </summary>
        private int AOI_XDistBetween_Theoretical(float leftRelative, float rightRelative) {
            var mark = MRGeneric as Mark_Ranging;
            // units holds one width per bar spanned. The first and last entries are widened when
            // the end bar is this mark's bar: leftRelative 103.2 with AOI left 100 adds
            // ceiling(3.2) = 4 to units[0]. The adjusted list then becomes the crop.
            var distanceBetween = Arranger_Control.DistanceBetween(mark.Bar_Left, mark.BeatFromInLeftBar, (int)Math.Round(leftRelative), mark.Bar_Right, mark.BeatToInRightBar, (int)Math.Round(rightRelative), out var units, false);
            if (MRGEneric_Ranging.Bar_Left == MRGEneric_Ranging.ParentBar) {
                units[0] += (int)Math.Ceiling(leftRelative - AreaOfInfluence.Left);
            }
            if (MRGEneric_Ranging.Bar_Right == MRGEneric_Ranging.ParentBar) {
                units[units.Count - 1] += (int)Math.Ceiling(AreaOfInfluence.Right - rightRelative);
            }
            SetCrop(units);
            return distanceBetween;
        }
        protected override void MRStemDirChanged(object sender, EventArgs_Generic<StemDirection> newBeat) {
            // Auto placement depends on the stem, so the path is updated before the base handler
            // runs.
            path_Tie.PlaceAboveNotehead = PositionAboveNote;
            base.MRStemDirChanged(sender, newBeat);
        }
        /// <summary>
        /// Calculates the highest y position the mark can be drawn to intersect with 'thingBeingArranged'
        /// </summary>
        public override int GetBottomForArranging(RectangleInt thingBeingArranged, int barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged) {
            return GetBottomOrTopForArranging(thingBeingArranged, barBeingArranged, beatBeingArranged, gnOrderBeingArranged, true);
        }
        public override int GetTopForArranging(RectangleInt thingBeingArranged, int barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged) {
            return GetBottomOrTopForArranging(thingBeingArranged, barBeingArranged, beatBeingArranged, gnOrderBeingArranged, false);
        }
        public int GetBottomOrTopForArranging(RectangleInt thingBeingArranged, int barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged, bool bottomTrueTopFalse) {
            MusObj parL, parR;
            MRGeneric.GetParents_LeftAndRightMost(out parL, out parR);
            int intersectY;
            float leftRelToThis;
            // When the arranged item sits at the right parent's bar, beat and GnOrder, the sample
            // X is measured back from the right end. With width 80, parent centre 200 and item
            // left 190, the sample is 80 - 10 = 70.
            if (parR.ParentBar.BarNumber == barBeingArranged && parR.beat.BeatEquals(beatBeingArranged) && parR.GnOrder == gnOrderBeingArranged) {
                var matchNoteX = parR.AreaOfInfluence.Left + (parR.AreaOfInfluence.Width / 2f);
                var thingToRightRelativeToThis = matchNoteX - thingBeingArranged.Left;
                leftRelToThis = CalcBezierWidth_BetweenParents() - thingToRightRelativeToThis;
            } else {
                // Otherwise the sample is the item's right edge measured from this mark's AOI
                // left.
                leftRelToThis = thingBeingArranged.Right;
                leftRelToThis -= AreaOfInfluence.Left;
            }
            var bezierY = path_Tie.ApproximateBezierY(leftRelToThis, !PositionAboveNote);
            // NaN means the curve has no Y at that X, reported as MaxValue for a top query and
            // MinValue for a bottom query.
            if (float.IsNaN(bezierY)) {
                if (!bottomTrueTopFalse) {
                    return Int32.MaxValue;
                } else {
                    return Int32.MinValue;
                }
            }
            // The curve Y is relative to the path, so it is rounded up and then offset by the AOI
            // top to give an absolute Y.
            intersectY = (int)Math.Ceiling(bezierY);
            intersectY += AreaOfInfluence.Top;
            return intersectY;
        }
        /// <summary>
        /// Calculates the highest y position the mark can be drawn to intersect with 'thingBeingArranged' (only if goes under or ontop solid curve)
        /// </summary>
        /// <param name="leftRelToThis">The left most x relative to this mark.</param>
        /// <param name="rightRelToThis">The right most x relative to this rectangle.</param>
        public int GetBottomOrTopForArranging_Full(int leftRelToThis, int rightRelToThis, bool bottomTrueTopFalse, bool outerCurveTrueInnerCurveFalse) {
            float intersectBottom;
            // A range wholly left or right of the group's width is treated as no intersection
            // without sampling the curve.
            if (rightRelToThis < 0 || leftRelToThis > AreaOfInfluenceDouble_Group_YOffsetSuitable.Width) {
                intersectBottom = float.NaN;
            } else {
                intersectBottom = path_Tie.ApproximateBezierYMaxMin(leftRelToThis, rightRelToThis, bottomTrueTopFalse);
            }
            if (float.IsNaN(intersectBottom)) {
                if (!bottomTrueTopFalse) {
                    return Int32.MaxValue;
                } else {
                    return Int32.MinValue;
                }
            }
            // The result is offset by the group's top rather than the plain AOI top used by
            // GetBottomOrTopForArranging.
            int ret = (int)Math.Ceiling(intersectBottom + AreaOfInfluenceDouble_Group_YOffsetSuitable.Top);
            return ret;
        }
        protected override void RefreshStateAndAOI_Override() {
            base.RefreshStateAndAOI_Override();
            // The colour is refreshed only when the attached control exists and is a
            // MarkControl_Ranging_Tie.
            var control = ControlGeneric as MarkControl_Ranging_Tie;
            control?.RefreshColour();
        }
    }
}
