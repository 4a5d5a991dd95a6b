/*
 * Holds the size and placement proportions of one drawn image, kept separately for stems pointing
 * up and down, and turns them into offsets. The raw constructor stores its arguments as given,
 * nulls included. The combining constructor builds a more specific instance field by field: it
 * takes the first non-null value from a list of modifier instances, and otherwise the default
 * instance's value. The methods then multiply a caller's width, height or position by the stored
 * proportions. They pick the stems-up field when the direction is Up and the stems-down field for
 * any other direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    #region Control To determine drawing arangements
    public class ImageInfo_Control
    {
        /// <summary>
        /// Kept nullable so an instance can leave it unset; the BoundsHeight and BoundsWidth
        /// properties read it through .Value and throw when it is null.
        /// </summary>
        private readonly float? _boundsHeight;
        private readonly float? _boundsWidth;


        /// <summary>
        /// Area of interest size; ShiftUp_RelativeToAOITop divides by AOIHeight, so it must be set
        /// and non-zero there.
        /// </summary>
        public readonly float? AOIHeight;
        public readonly float? AOIWidth;


        /// <summary>
        /// Padding from the bounds edge to the area of interest; GetBoundsToAOIPaddingLeft and
        /// GetBoundsToAOIPaddingTop fetch it by stem direction and return it still nullable.
        /// </summary>
        private readonly float? BoundsToAOIPaddingLeft_stemsUp;
        private readonly float? BoundsToAOIAOIPaddingTop_stemsUp;
        private readonly float? BoundsToAOIPaddingLeft_stemsDown;
        private readonly float? BoundsToAOIAOIPaddingTop_stemsDown;
        //BINDING AREA LOCATIONS ON IMAGE (LEFT IS DEFAULT), FIND PROP BY DIVIDING BY HEIGHT/WIDTH
        public readonly float? PropShiftLeft_Parent_stemsUp;
        public readonly float? PropShiftUp_Parent_stemsUp;
        public readonly float? PropShiftLeft_Parent_stemsDown;
        public readonly float? PropShiftUp_Parent_stemsDown;

        /// <summary>
        /// Proportions of the image's width or height, which BindX_Child and BindY_Child apply to
        /// place a child relative to the image's top-left.
        /// </summary>
        public readonly float? Child_PropDistFromLeft_stemsUp;
        public readonly float? Child_PropBindDistFromTop_stemsUp;
        public readonly float? Child_PropBindDistFromLeft_stemsDown;
        public readonly float? Child_PropBindDistFromTop_stemsDown;


        /// <summary> Use for MoreSpecific Control</summary>
        public ImageInfo_Control(ImageInfo_Control defaultState, IEnumerable<ImageInfo_Control> modifierControls, bool isGrace, float gracenoteMultiplier)
        {
            // For one field, the first modifier giving a non-null value wins, in list order, and
            // when none does the default's value is used unchanged. The grace multiplier scales
            // only a modifier's value, never the default's. Example: modifiers yielding null then
            // 0.4, with isGrace and a multiplier of 0.5, give 0.2; with no non-null modifier and a
            // default of 0.4 the result is 0.4 even when isGrace is set.
            static float? CombineGetVal(Func<ImageInfo_Control, float?> getVal, ImageInfo_Control defaultState, IEnumerable<ImageInfo_Control> modifierControls, bool isGrace, float gracenoteMultiplier)
            {
                // An empty modifier list makes FirstOrDefault return null, so the default is used.
                float? ret = modifierControls.Select(getVal).FirstOrDefault(a => a != null);
                if (ret == null)
                {
                    ret = getVal(defaultState);
                }
                else if (isGrace)
                {
                    ret *= gracenoteMultiplier; ;
                }
                return ret;
            }

            // There is no sense in Modifiers containing bounds stuff, or position info, so no use case should ever trigger their influence here.
            _boundsHeight = CombineGetVal(static a => a._boundsHeight, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            _boundsWidth = CombineGetVal(static a => a._boundsWidth, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;

            AOIHeight = CombineGetVal(static a => a.AOIHeight, defaultState, modifierControls, isGrace, gracenoteMultiplier);
            AOIWidth = CombineGetVal(static a => a.AOIWidth, defaultState, modifierControls, isGrace, gracenoteMultiplier);




            BoundsToAOIAOIPaddingTop_stemsDown = CombineGetVal(static a => a.BoundsToAOIAOIPaddingTop_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier);

            BoundsToAOIPaddingLeft_stemsUp = CombineGetVal(static a => a.BoundsToAOIPaddingLeft_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier);

            BoundsToAOIAOIPaddingTop_stemsUp = CombineGetVal(static a => a.BoundsToAOIAOIPaddingTop_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier);


            BoundsToAOIPaddingLeft_stemsDown = CombineGetVal(static a => a.BoundsToAOIPaddingLeft_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier);



            Child_PropDistFromLeft_stemsUp = CombineGetVal(static a => a.Child_PropDistFromLeft_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropBindDistFromTop_stemsUp = CombineGetVal(static a => a.Child_PropBindDistFromTop_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropBindDistFromLeft_stemsDown = CombineGetVal(static a => a.Child_PropBindDistFromLeft_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            Child_PropBindDistFromTop_stemsDown = CombineGetVal(static a => a.Child_PropBindDistFromTop_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftLeft_Parent_stemsDown = CombineGetVal(static a => a.PropShiftLeft_Parent_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftLeft_Parent_stemsUp = CombineGetVal(static a => a.PropShiftLeft_Parent_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftUp_Parent_stemsDown = CombineGetVal(static a => a.PropShiftUp_Parent_stemsDown, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
            PropShiftUp_Parent_stemsUp = CombineGetVal(static a => a.PropShiftUp_Parent_stemsUp, defaultState, modifierControls, isGrace, gracenoteMultiplier).Value;
        }

        /// <summary>
        /// Stores every argument without checks, so any field may be null; methods that read such a
        /// field through .Value then throw.
        /// </summary>
        public ImageInfo_Control(float? height_bounds, float? width_bounds,
            float? height_AOI, float? width_AOI,
            float? boundsToAOIPaddingLeft_stemsUp, float? boundsToAOIAOIPaddingTop_stemsUp,
            float? boundsToAOIPaddingLeft_stemsDown, float? boundsToAOIAOIPaddingTop_stemsDown,

            float? propShiftLeft_Parent_stemsUp, float? propShiftUp_Parent_stemsUp,
            float? propShiftLeft_Parent_stemsDown, float? propShiftUp_Parent_stemsDown,

            float? propDistFromLeft_child_stemsUp, float? propDistFromTop_child_stemsUp,
            float? propDistFromLeft_child_stemsDown, float? propDistFromTop_child_stemsDown
            )
        {
            _boundsHeight = height_bounds;
            _boundsWidth = width_bounds;

            AOIHeight = height_AOI;
            AOIWidth = width_AOI;

            BoundsToAOIPaddingLeft_stemsUp = boundsToAOIPaddingLeft_stemsUp;
            BoundsToAOIAOIPaddingTop_stemsUp = boundsToAOIAOIPaddingTop_stemsUp;
            BoundsToAOIPaddingLeft_stemsDown = boundsToAOIPaddingLeft_stemsDown;
            BoundsToAOIAOIPaddingTop_stemsDown = boundsToAOIAOIPaddingTop_stemsDown;

            PropShiftLeft_Parent_stemsUp = propShiftLeft_Parent_stemsUp;
            PropShiftUp_Parent_stemsUp = propShiftUp_Parent_stemsUp;

            PropShiftLeft_Parent_stemsDown = propShiftLeft_Parent_stemsDown;
            PropShiftUp_Parent_stemsDown = propShiftUp_Parent_stemsDown;

            Child_PropDistFromLeft_stemsUp = propDistFromLeft_child_stemsUp;
            Child_PropBindDistFromTop_stemsUp = propDistFromTop_child_stemsUp;

            Child_PropBindDistFromLeft_stemsDown = propDistFromLeft_child_stemsDown;
            Child_PropBindDistFromTop_stemsDown = propDistFromTop_child_stemsDown;

        }

        public float BoundsHeight { get => _boundsHeight.Value; }
        public float BoundsWidth { get => _boundsWidth.Value; }

        /// <summary>
        /// Multiplies the given width by the stems-up or stems-down proportion; for example, a
        /// width of 80 and a proportion of 0.25 give 20.
        /// </summary>
        public float ShiftLeft_Parent(float width, DRShared.StemDirection sd) => width * ((sd == DRShared.StemDirection.Up) ? PropShiftLeft_Parent_stemsUp.Value : PropShiftLeft_Parent_stemsDown.Value);
        public float ShiftUp_Parent(float height, DRShared.StemDirection sd) => height * ((sd == DRShared.StemDirection.Up) ? PropShiftUp_Parent_stemsUp.Value : PropShiftUp_Parent_stemsDown.Value);

        /// <summary> </summary>
        /// <param name="aoiHeight">Pass an aoi height to calculate the bounds padding.  
        /// Can pass an arbitrary value.  But if you dont want to pass an arbitrary value, make sure you pass this controls's AOI height.</param>
        /// <returns>Always positive for padding from top.</returns>
        public float ShiftUp_RelativeToAOITop(float aoiHeight, DRShared.StemDirection sd)
        {
            // Converts the caller's AOI height into bounds units by the bounds-to-AOI ratio; with
            // BoundsHeight 100, AOIHeight 50 and aoiHeight 20 this gives 40.
            float shiftInBounds = BoundsHeight / AOIHeight.Value * aoiHeight;
            // Takes the parent shift proportion of that scaled height; with a proportion of 0.5
            // the example gives 20.
            float shift = ShiftUp_Parent(shiftInBounds, sd);
            // Scales the top padding by the same factor as the scaled height; a padding of 10
            // gives 10 / 100 * 40 = 4.
            float aad = GetBoundsToAOIPaddingTop(sd).Value / BoundsHeight * shiftInBounds;
            // The result is the shift minus the scaled padding, 16 in the example, and it is
            // negative whenever the padding term exceeds the shift.
            float shifWholeResInBounds = shift - aad;
            return shifWholeResInBounds;
        }

        /// <summary>
        /// Any direction other than Up selects the stems-down value; the result stays nullable for
        /// the caller to check.
        /// </summary>
        public float? GetBoundsToAOIPaddingTop(DRShared.StemDirection sd) => (sd == DRShared.StemDirection.Up) ? BoundsToAOIAOIPaddingTop_stemsUp : BoundsToAOIAOIPaddingTop_stemsDown;
        public float? GetBoundsToAOIPaddingLeft(DRShared.StemDirection sd) => (sd == DRShared.StemDirection.Up) ? BoundsToAOIPaddingLeft_stemsUp : BoundsToAOIPaddingLeft_stemsDown;


        //child_X-Y is for Note/Notepage/glyph/tail/glyphThinFlag/the parts of notes
        //                                           and represents where on the parent image the thing should bind and be shifted, by distance from the images BoundsTopLeft
        public float BindX_Child(float left, float width, DRShared.StemDirection sd) => left + (width * (sd == DRShared.StemDirection.Up ? Child_PropDistFromLeft_stemsUp.Value : Child_PropBindDistFromLeft_stemsDown.Value));
        /// <summary>
        /// Adds a proportion of the height to top, as BindX_Child does with left and width; a top
        /// of 10, a height of 40 and a proportion of 0.25 give 20.
        /// </summary>
        public float BindY_Child(float top, float height, DRShared.StemDirection sd) => top + (height * (sd == DRShared.StemDirection.Up ? Child_PropBindDistFromTop_stemsUp.Value : Child_PropBindDistFromTop_stemsDown.Value));
    }
    #endregion

}
