/*
 * Holds an image's layout measures: bounds and area-of-interest sizes, paddings from the bounds to
 * that area, and proportions that shift a parent or place a child's binding point, with separate
 * stems-up and stems-down values for most of them. The first constructor merges a default instance
 * with modifier instances field by field, and the second stores raw values. Query methods choose
 * the stemsDown field for StemDirection.Down and the stemsUp field for any other value, then
 * multiply that proportion by a supplied width or height. Fields are nullable, and every member
 * that reads one through .Value throws InvalidOperationException when it is null.
 */
using System.Linq;
using System.Collections.Generic;
using DRWPF.SydeRio;
using System;

namespace DRWPF.ControlLibrary
{
    public class ImageInfo_Control
    {
        /// <summary>
        /// Raw bounds size, exposed through BoundsHeight and BoundsWidth, which throw when it is
        /// unset.
        /// </summary>
        readonly float? _boundsHeight, _boundsWidth;
        public readonly float? AOIHeight, AOIWidth; //AOI stands for Area of Interest; it is the area that must be 'fit' the allotted room

        /// <summary>
        /// Offsets from the bounds edges to the area of interest; they are read only through the
        /// GetBoundsToAOIPadding methods, which return them still nullable.
        /// </summary>
        readonly float? BoundsToAOIPaddingLeft_stemsUp, BoundsToAOIAOIPaddingTop_stemsUp, BoundsToAOIPaddingLeft_stemsDown, BoundsToAOIAOIPaddingTop_stemsDown;
        /// <summary>
        /// Proportions of a parent's width or height; ShiftLeft_Parent and ShiftUp_Parent multiply
        /// by them.
        /// </summary>
        public readonly float? PropShiftLeft_Parent_stemsUp, PropShiftUp_Parent_stemsUp;
        public readonly float? PropShiftLeft_Parent_stemsDown, PropShiftUp_Parent_stemsDown;
        /// <summary>
        /// Proportions that locate a child's binding point inside its box, used by BindX_Child and
        /// BindY_Child.
        /// </summary>
        public readonly float? Child_PropDistFromLeft_stemsUp, Child_PropBindDistFromTop_stemsUp;
        public readonly float? Child_PropBindDistFromLeft_stemsDown, Child_PropBindDistFromTop_stemsDown;

        /// <summary>
        /// For each field, CombineGetVal takes the first non-null value among the modifiers, else
        /// the default's value. Bounds, shift and child-binding values go through .Value, so the
        /// merge throws if neither the default nor any modifier supplies them, while AOI sizes and
        /// paddings may stay null.
        /// </summary>
        public ImageInfo_Control(ImageInfo_Control defaultState, IEnumerable<ImageInfo_Control> modifierControls, bool isGrace,float gracenoteMultiplier)
        {
            _boundsHeight = CombineGetVal(a => a._boundsHeight, defaultState, modifierControls,isGrace,gracenoteMultiplier).Value;
            _boundsWidth = CombineGetVal(a => a._boundsWidth, defaultState, modifierControls,isGrace,gracenoteMultiplier).Value;
            AOIHeight = CombineGetVal(a => a.AOIHeight, defaultState, modifierControls,isGrace,gracenoteMultiplier);
            AOIWidth = CombineGetVal(a => a.AOIWidth, defaultState, modifierControls, isGrace, gracenoteMultiplier);

            BoundsToAOIAOIPaddingTop_stemsDown = CombineGetVal(a => a.BoundsToAOIAOIPaddingTop_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier);
            BoundsToAOIPaddingLeft_stemsUp = CombineGetVal(a => a.BoundsToAOIPaddingLeft_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier);
            BoundsToAOIAOIPaddingTop_stemsUp = CombineGetVal(a => a.BoundsToAOIAOIPaddingTop_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier);
            BoundsToAOIPaddingLeft_stemsDown = CombineGetVal(a => a.BoundsToAOIPaddingLeft_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier);
            Child_PropBindDistFromLeft_stemsDown = CombineGetVal(a => a.Child_PropBindDistFromLeft_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropBindDistFromTop_stemsDown = CombineGetVal(a => a.Child_PropBindDistFromTop_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropBindDistFromTop_stemsUp = CombineGetVal(a => a.Child_PropBindDistFromTop_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropDistFromLeft_stemsUp = CombineGetVal(a => a.Child_PropDistFromLeft_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftLeft_Parent_stemsDown = CombineGetVal(a => a.PropShiftLeft_Parent_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftLeft_Parent_stemsUp = CombineGetVal(a => a.PropShiftLeft_Parent_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftUp_Parent_stemsDown = CombineGetVal(a => a.PropShiftUp_Parent_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftUp_Parent_stemsUp = CombineGetVal(a => a.PropShiftUp_Parent_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
        }

        /// <summary>
        /// Stores each argument unchanged; any of them may be null, and the null only surfaces when
        /// an accessor reads it.
        /// </summary>
        public ImageInfo_Control(float? height_bounds, float? width_bounds,float? height_AOI, float? width_AOI,
            float? boundsToAOIPaddingLeft_stemsUp, float? boundsToAOIAOIPaddingTop_stemsUp,
            float? boundsToAOIPaddingLeft_stemsDown, float? boundsToAOIAOIPaddingTop_stemsDown,
            float? propShiftLeft_Parent_stemsUp, float? propShiftUp_Parent_stemsUp,
            float? propShiftLeft_Parent_stemsDown, float? propShiftUp_Parent_stemsDown,
            float? propDistFromLeft_child_stemsUp, float? propDistFromTop_child_stemsUp,
            float? propDistFromLeft_child_stemsDown, float? propDistFromTop_child_stemsDown)
        {
            _boundsHeight = height_bounds; ;
            _boundsWidth = width_bounds;
            AOIHeight = height_AOI; AOIWidth = width_AOI;

            BoundsToAOIPaddingLeft_stemsUp=boundsToAOIPaddingLeft_stemsUp;
            BoundsToAOIAOIPaddingTop_stemsUp=boundsToAOIAOIPaddingTop_stemsUp;
            BoundsToAOIPaddingLeft_stemsDown=boundsToAOIPaddingLeft_stemsDown;
            BoundsToAOIAOIPaddingTop_stemsDown=boundsToAOIAOIPaddingTop_stemsDown;
            PropShiftLeft_Parent_stemsUp = propShiftLeft_Parent_stemsUp; PropShiftUp_Parent_stemsUp = propShiftUp_Parent_stemsUp;
            PropShiftLeft_Parent_stemsDown = propShiftLeft_Parent_stemsDown; PropShiftUp_Parent_stemsDown = propShiftUp_Parent_stemsDown;
            Child_PropDistFromLeft_stemsUp = propDistFromLeft_child_stemsUp; Child_PropBindDistFromTop_stemsUp = propDistFromTop_child_stemsUp;
            Child_PropBindDistFromLeft_stemsDown = propDistFromLeft_child_stemsDown; Child_PropBindDistFromTop_stemsDown = propDistFromTop_child_stemsDown;
        }

        public float BoundsHeight { get { return _boundsHeight.Value; } }
        public float BoundsWidth { get { return _boundsWidth.Value; } }

        /// <summary>
        /// Example: width 40 with a proportion of 0.25 gives a shift of 10; ShiftUp_Parent does the
        /// same with the height.
        /// </summary>
        public float ShiftLeft_Parent(float width, StemDirection sd) { return width * (sd == StemDirection.Down ? PropShiftLeft_Parent_stemsDown.Value : PropShiftLeft_Parent_stemsUp.Value); }
        public float ShiftUp_Parent(float height, StemDirection sd) { return height * (sd == StemDirection.Down ? PropShiftUp_Parent_stemsDown.Value : PropShiftUp_Parent_stemsUp.Value); }

        /// <summary>
        /// Rescales the bounds so the stored AOI height matches aoiHeight, shifts by the parent
        /// proportion, then subtracts the top padding at the same scale. Example: BoundsHeight 20,
        /// AOIHeight 10 and aoiHeight 5 give scaled bounds of 10; a proportion of 0.5 gives a shift
        /// of 5; a padding of 4 scales to 4/20*10 = 2; the result is 3. AOIHeight and the chosen
        /// padding must be non-null.
        /// </summary>
        public float ShiftUp_RelativeToAOITop(float aoiHeight, StemDirection sd)
        {
            float boundsHeightMultiple = BoundsHeight / AOIHeight.Value * aoiHeight;
            float shift = ShiftUp_Parent(boundsHeightMultiple, sd);
            float adj = (GetBoundsToAOIPaddingTop(sd).Value / BoundsHeight) * boundsHeightMultiple;
            return shift - adj;
        }

        public float? GetBoundsToAOIPaddingTop(StemDirection sd) { return sd == StemDirection.Down ? BoundsToAOIAOIPaddingTop_stemsDown : BoundsToAOIAOIPaddingTop_stemsUp; }
        public float? GetBoundsToAOIPaddingLeft(StemDirection sd) { return sd == StemDirection.Down ? BoundsToAOIPaddingLeft_stemsDown : BoundsToAOIPaddingLeft_stemsUp; }

        /// <summary>
        /// Example: left 100, width 20 and a proportion of 0.3 give 106; BindY_Child works the same
        /// way from top with the height.
        /// </summary>
        public float BindX_Child(float left, float width, StemDirection sd) { return left + width * (sd == StemDirection.Down ? Child_PropBindDistFromLeft_stemsDown.Value : Child_PropDistFromLeft_stemsUp.Value); }
        public float BindY_Child(float top, float height, StemDirection sd) { return top + height * (sd == StemDirection.Down ? Child_PropBindDistFromTop_stemsDown.Value : Child_PropBindDistFromTop_stemsUp.Value); }

        /// <summary>
        /// Walks modifierControls in order and stops at the first non-null value. The grace
        /// multiplier is applied only to a modifier's value, never to the default's. For example,
        /// modifiers yielding null and then 2, with isGrace and a multiplier of 0.6, give 1.2,
        /// while no modifier value returns the default unscaled. The sequence is enumerated again
        /// for each field the constructor merges.
        /// </summary>
        static float? CombineGetVal(Func<ImageInfo_Control, float?> getVal, ImageInfo_Control defaultState, IEnumerable<ImageInfo_Control> modifierControls, bool isGrace, float gracenoteMultiplier) 
        {
            var ret = modifierControls.Select(getVal).FirstOrDefault(a => a!=null);
            if (ret == null) { ret = getVal(defaultState); }
            else if (isGrace) { ret = ret * gracenoteMultiplier; }
            return ret; 
        }
    }
}
