/*
 * Shows a mark that can span several bars, such as brackets, voltas, line arrows, multi-bar rests
 * and text-mark spacers, and sizes and places its area of influence (AOI) from the position
 * calculators of the bars it covers. The constructor or Ser_SetParent caches the mark as a
 * Mark_Ranging, and GetLeftAndRightBars then supplies the end bars that drive the event
 * subscription, the width calculations and the crop values. When the end bars differ, the object
 * listens to its voice's bar collection, so adding or removing a bar strictly between the ends
 * refreshes the position events and requests an AOI recalculation. Sizing and placement branch on
 * the mark type and route to bracket-style or line-style stretch helpers, which share
 * GetPositionAndWidth_RangingMarks and SetCrop. For protobuf serialisation, a patch is captured
 * before writing and reapplied after reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using System.Drawing;
using System.Collections.Specialized;


using DRWPF.SydeRio;
using ProtoBuf;
using Point = System.Windows.Point;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Protobuf contract: field 1 carries the VR_Mark_Ranging_Tie subtype, and fields 2 and 3 below
    /// carry the dock setting and the serialisation patch.
    /// </summary>
    [ProtoContract,ProtoInclude(1,typeof(VR_Mark_Ranging_Tie))]
    public class VR_Mark_Ranging : VR_Mark_Base<Mark, IMusObjPlaceholder_Mark_ManyParents, MarkControl_Ranging>, IRangingControl
    {
        #region Vars
        /// <summary>
        /// PosXSubscribedTo returns this same list instance, so callers holding it can change its
        /// contents.
        /// </summary>
        readonly List<XPosCalculator2> _PosXSubscribedTo = new List<XPosCalculator2>();
        /// <summary>
        /// The mark cast to Mark_Ranging, or null when the mark is some other type; the constructor
        /// and Ser_SetParent set it, and most range calculations check it first.
        /// </summary>
        protected Mark_Ranging MRGEneric_Ranging;

        /// <summary>
        /// Offset from the start of the whole range to where this bar's visible slice begins, in
        /// the same units as the bar widths; only SetCrop sets it.
        /// </summary>
        private int crop_FromLeft;
        private int _crop_Width;
        #endregion                          

        public override bool IsLegalToAddToPosXCalc {
            get { return false; } //needs to look after the placeholders itself
        }
        public List<XPosCalculator2> PosXSubscribedTo { get { return _PosXSubscribedTo; } }
        
        [ProtoMember(3)]
        public Serialisation_VRMusObjPatch Ser_Patch;
        public int Crop_FromLeft { get { return crop_FromLeft; } }
        /// <summary>
        /// The setter clamps at zero, so a computed width of -3 is stored as 0.
        /// </summary>
        public int Crop_Width { get { return _crop_Width; } private set { _crop_Width = Math.Max(0, value); } }

        /// <summary>
        /// The mark ranges only when its arrange start and end beats differ; equal beats mean a
        /// single point.
        /// </summary>
        public bool IsInModeThatRanges {
            get { return !Beat_Arrange_From.Equals(Beat_Arrange_To); }
        }

        [ProtoMember(2)]
        public new byte Ser_DockToParent {
            get { return base.Ser_DockToParent; }
            set { base.Ser_DockToParent = value; }
        }

        #region Locked AOI
        public override bool IsAOIFreezeExempt_Left {
            get {
                // The left edge is exempt when the base says so, when the mark is DS/Coda-related,
                // or when its left bar is not the bar that owns it, meaning this rep sits in a
                // later bar of a range.
                return base.IsAOIFreezeExempt_Left ||
                    SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.DSCoda) ||
                    (MRGEneric_Ranging != null && MRGEneric_Ranging.Bar_Left != MRGEneric_Ranging.ParentBar);                                           
            }
        }
        #endregion

        #region Wiring up events / Post-deserialisation
        protected override void PostDeSerialisationEventSetup()
        {            
            // The bar-collection handler is not a serialised member, so it is attached again here,
            // before the base post-deserialisation wiring runs.
            SubscribeToBarsChanged();
            base.PostDeSerialisationEventSetup();
        }

        [ProtoBeforeSerialization]
        public override void PreDes()
        {
            // Builds the patch from the current instance just before writing, so that field 3
            // reflects the latest state.
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
        }
        [ProtoAfterDeserialization]
        public override void PostDes()
        {
            // Applies the patch that was read in, then drops it so it is not kept after
            // deserialisation.
            Ser_ApplyPatch(Ser_Patch);           
            Ser_Patch = null;
        }
        #endregion

        /// <summary>
        /// Parameterless constructor for deserialisation; Ser_SetParent fills in the cached ranging
        /// mark later.
        /// </summary>
        public VR_Mark_Ranging() {
        }
        public VR_Mark_Ranging(BarVisualRep barOrOther, Mark m, Mark mAlt, XPosCalculator2 px) : base(barOrOther, m, mAlt, px) {
            // Caches m as Mark_Ranging (null when it is not one), then subscribes to bar changes
            // if the mark spans more than one bar.
            MRGEneric_Ranging = m as Mark_Ranging;
            SubscribeToBarsChanged();
        }

        #region Ser/der
        public override void Ser_SetParent(MusObj parent) {
            // Caches the parent as Mark_Ranging before delegating; a parent that is not a
            // Mark_Ranging leaves the cache null.
            MRGEneric_Ranging = parent as Mark_Ranging;
            base.Ser_SetParent(parent);
        }
        private void SubscribeToBarsChanged() {
            Bar L, R;
            GetLeftAndRightBars(out L, out R);
            // Only marks whose end bars differ subscribe, since a single-bar mark has no bars
            // between its ends. The handler goes on the bar collection of the containing bar's
            // voice, the same collection Dispose unsubscribes from.
            if (L != R) {
                ParentContainer.b.parentVoice.Bars.CollectionChanged_Suppressable += BarsAddedOrRemoved;                
            }
        }
        #endregion 

        #region GetLeft/RightBars
        /// <summary>
        /// Also used when the mark is in Tie Mode and so R will be set to L
        /// </summary>        
        public void GetLeftAndRightBars(out Bar L, out Bar R) {
            // Tries three sources in order: the cached ranging mark, a fresh cast of MRGeneric,
            // and then the bars of the left-most and right-most parents.
            if (MRGEneric_Ranging != null) {
                L = MRGEneric_Ranging.Bar_Left;
                R = MRGEneric_Ranging.Bar_Right;
                return;
            }
            if (MRGeneric is Mark_Ranging) {
                Mark_Ranging t = MRGeneric as Mark_Ranging;
                L = t.Bar_Left;
                R = t.Bar_Right;
                return;
            }
            MusObj t1, t2;
            MRGeneric.GetParents_LeftAndRightMost(out t1, out t2);
            // With no parents, both outputs are the mark's own ParentBar; otherwise a mark
            // attached to notes in bars 3 and 5 yields bar 3 as L and bar 5 as R.
            if (t1 == null) {
                L = (MRGeneric as MusObj).ParentBar;
                R = L;
                return;
            } else {
                L = t1.ParentBar;
                R = t2.ParentBar;                
            }                       
        }
        #endregion

        #region Controls
        public override ControlMusObjBase GenerateControlAndAttach() {
            // Creates the ranging control, records it as ControlGeneric, attaches it to this rep
            // and hands it back to the caller.
            MarkControl_Ranging ctrl = new MarkControl_Ranging();
            ControlGeneric = ctrl;
            ctrl.Attach(this);
            return ctrl;
        }
        #endregion

        #region PosX

        public XPosCalculator2 [] GetPosXToSubscribeTo() {
            // For a ranging mark, returns the PosX of each bar that SubArray_Ienum selects between
            // the left and right bar numbers; otherwise it returns this rep's own posX, or an
            // empty array when there is none.
            if (MRGeneric is Mark_Ranging) {
                Mark_Ranging MRG = MRGeneric as Mark_Ranging;
                int barL = MRG.Bar_Left.BarNumber;
                int barR = MRG.Bar_Right.BarNumber;
                return MRG.ParentBar.parentVoice.Bars.SubArray_Ienum(barL, barR).Select(a => a.PosX).ToArray();
            } else {
                if (posX != null) {
                    return new XPosCalculator2[] { posX };
                } else {
                    return new XPosCalculator2[0];
                }
            }
        }               

            
        internal override void SetPosXCalc(XPosCalculator2 newCalcORNull)
        {
            // Without a cached ranging mark, only this rep is rewired. Otherwise each mutual AOI
            // dependant shown by a VR_Mark_Ranging is rewired: disposed ones get null and the
            // others get their parent bar's PosX.
            if (MRGEneric_Ranging == null) {
                SetPosXCalc_Ranging(newCalcORNull);
            } else {
                foreach (MusObj_MarkType dep in MRGEneric_Ranging.GetMutualAOIDependants_MarkType_All().Where(a=>a.VR is VR_Mark_Ranging)) {
                    (dep.VR as VR_Mark_Ranging).SetPosXCalc_Ranging(dep.IsDisposed ? null : dep.ParentBar.PosX);                    
                }
            }           
        }

        internal void SetPosXCalc_Ranging(XPosCalculator2 newCalcORNull) {
            // Removes the old events before clearing _posX, so no handler stays attached to the
            // previous calculator. While the rep is not disposed, it binds to the containing bar's
            // PosX and sets the events up again.
            this.RemovePosXEvents();
            _posX = null;
            if (!IsDisposed) {
                _posX = ParentContainer.b.PosX;
                this.SetupPosXEvents();
            }
        }
        #endregion 
        public void BarsAddedOrRemoved(object sender, NotifyCollectionChangedEventArgs2<Bar> e) {
            Bar L, R;
            // L and R are read when the event fires, so they reflect the mark's current end bars.
            GetLeftAndRightBars(out L, out R);

            bool hmmm;
            switch (e.Action) {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Replace:
                    // Only bars strictly inside the range count: with L at bar 2 and R at bar 6, a
                    // new bar numbered 4 triggers a refresh, but one numbered 2 or 6 does not.
                    hmmm = e.NewItems.Any(a => L.BarNumber < a.BarNumber && a.BarNumber < R.BarNumber);                    
                    break;
                case NotifyCollectionChangedAction.Remove:
                // Remove, Move, Reset and any other action fall through to this branch and test
                // OldItems.
                default:
                    //Don't care about NotifyCollectionChangedAction.Move unless the implementation of Move changes
                    hmmm = e.OldItems.Any(a => L.BarNumber < a.BarNumber && a.BarNumber < R.BarNumber);
                    break;
            }
            if (hmmm) {
                // Re-subscribes the position events for the changed bar set, then requests an AOI
                // recalculation.
                this.RefreshPosXEvents();
                CalcAOI_Request(false);
            }
        }
        
        #region Abstract implements
                
        internal static bool SupportsMarkType(MarkType markType) {
            // Checks the ten mark types listed here by plain equality, not by MarkTypesAreRelated.
            // PositionAdditionalSteps also accepts MMRB, RepeatBar, Tie and Slur, which are not
            // listed here.
            return markType == MarkType.DSCoda || markType == MarkType.RepeatBarMark ||
                    markType == MarkType.RepeatBarAlternate || markType == MarkType.RepeatBracket ||
                    markType == MarkType.LineArrow || markType == MarkType.DimLineArrow ||
                    markType == MarkType.Tuplet || markType == MarkType.TextmarkSpacer ||
                    markType == MarkType.MMR || markType == MarkType.GuitString;                     
            }
        #region Resizing 
        protected override void SetUpAOI_Initial_SetSize()
        {
            // Volta-related marks take their height from the session's volta_Height and their
            // width from the image bounds; all other types use the base sizing.
            if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype,MarkType.RepeatBarAlternate)) {
                Height = GetSession().P.volta_Height;
                Width = imageInfo.BoundsWidth;
            } else {
                base.SetUpAOI_Initial_SetSize();
            }
        }
        protected override Rectangle_ControlAOI CalcAOISize_Override() {
            // Only standalone mark types are sized here; any other type throws
            // NotImplementedException.
            if (SymbolAndEnumMethods.IsStandalone(MRGeneric.Marktype)) {
                double newWidth;                
                Rectangle_ControlAOI tMbase;
                // A spacer reuses the left text mark's computed rectangle and replaces only the
                // AOI and bounds widths with the spacer width.
                if (MRGeneric.Marktype == MarkType.TextmarkSpacer) {
                    CalcAOISize_TextMarkSpacer(out newWidth);
                    tMbase = (MRGEneric_Ranging.TmLeft.VR as VR_TextMark).CalcAOISize_DontSet();
                    tMbase.AOI.Width = newWidth;
                    tMbase.Bounds.Width = newWidth;
                    return tMbase;
                } else {
                    float relativeLeft;
                    // Line-arrow and MMR types use the text-mark-aware line stretch, while
                    // DS/Coda, volta, tuplet and guitar-string types use the bracket stretch.
                    // relativeLeft is not used further here, since the returned rectangles start
                    // at x = 0.
                    if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.LineArrow) || SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.MMR)) {
                        Stretch_CrescAndLD_GetPositionAndWidth(out relativeLeft, out newWidth);
                    } else if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.DSCoda) || SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.RepeatBarAlternate) || 
                               MRGeneric.Marktype == MarkType.Tuplet ||MRGeneric.Marktype == MarkType.GuitString) {
                        Stretch_BracketsMMRRepeatBar_GetPositionAndWidth(out relativeLeft, out newWidth);
                    } else {
                        throw new NotImplementedException();
                    }

                    Rect BoundsRelative, AOIRelative;
                    double heightAOI, heightBounds;
                    // Height comes from the volta setting, from the left text mark's AOI for MMR,
                    // or from the image info for the other types.
                    if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.RepeatBarAlternate)) {
                        heightAOI = heightBounds = GetSession().P.volta_Height;
                    } else if (MRGeneric.Marktype == MarkType.MMR) {
                        Rectangle_ControlAOI tMbase2 = (MRGEneric_Ranging.TmLeft.VR as VR_TextMark).CalcAOISize_DontSet();
                        heightAOI = heightBounds = tMbase2.AOI.Height;
                    } else {
                        heightAOI = imageInfo.AOIHeight.Value;
                        heightBounds = imageInfo.BoundsHeight;                        
                    }                    
                    BoundsRelative = new Rect(0, 0, newWidth, heightBounds);
                    // The AOI is inset from the bounds by the image's left and top padding for the
                    // stem direction. With a width of 120 and a left padding of 5, the AOI starts
                    // at x = 5 and is 115 wide.
                    AOIRelative = new Rect(imageInfo.GetBoundsToAOIPaddingLeft(MusicRepresentation.GetStemDirection()).Value,
                                           imageInfo.GetBoundsToAOIPaddingTop(MusicRepresentation.GetStemDirection()).Value,
                                           newWidth - imageInfo.GetBoundsToAOIPaddingLeft(MusicRepresentation.GetStemDirection()).Value,
                                           heightAOI);
                    return new Rectangle_ControlAOI(BoundsRelative, AOIRelative);
                }
            } else {
                throw new NotImplementedException();
            }            
        }
        internal override PointF CalcTopLeftOfBoundsPos_Override()
        {
            // A DS/Coda-related mark with TuplateBracketsRangeOverLeftMostGracenotes off is placed
            // at the smallest AOI-group left among the non-child, non-grace notes on its beat. Its
            // Y comes from the session's line position minus ShiftUpTotal.
            if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.DSCoda) && !ParentContainer.b.parentVoice.ParentMuso.Settings.TuplateBracketsRangeOverLeftMostGracenotes) {
                int relativeLeftX = ParentContainer.b.MyNotes.FindAll_BeatEqualTo(MusicRepresentation.beat).Where(a=>!a.IsAOIChild && !a.IsGraceNoteSize).Min(a => (int) a.VR.AreaOfInfluence_Group_X.Left);
                float locatedDirectly_Y = GetSession().Line2YPos(0, MusicRepresentation.GetLocationY().Line, 0,1) - ShiftUpTotal;
                return new PointF(relativeLeftX, locatedDirectly_Y);
            } else if (MRGeneric.Marktype == MarkType.TextmarkSpacer && MRGEneric_Ranging.TmLeft.ParentBar == ParentContainer.b) {
                PointF paramFromBase = base.CalcTopLeftOfBoundsPos_Override();
                Rectangle_ControlAOI tmAOI = (MRGEneric_Ranging.TmLeft.VR as VR_TextMark).CalcAOISize_DontSet();
                return VR_TextMark.CalcTopLeftOfBoundsPos_Override_AdjustForOverhang(paramFromBase, tmAOI);                
            } else {
                return base.CalcTopLeftOfBoundsPos_Override();
            }
        }
        protected override void PositionAdditionalSteps()
        {
            // After the base positioning, bracket-like types and line-like types are stretched to
            // the right, and MMRB, RepeatBar, TextmarkSpacer, Tie and Slur keep the base result.
            // Any other type throws NotSupportedException.
            base.PositionAdditionalSteps();            
            switch (MRGeneric.Marktype) {
                case MarkType.RepeatBracket:
                case MarkType.RepeatBarAlternate:
                case MarkType.RepeatBarMark:
                case MarkType.DSCoda:
                case MarkType.Tuplet:
                case MarkType.GuitString:
                    StretchToRight_Brackets();
                    break;
                case MarkType.LineArrow:
                case MarkType.DimLineArrow:
                case MarkType.MMR:
                    StretchToRight_CrescAndLD();
                    break;
                case MarkType.MMRB:
                case MarkType.RepeatBar:
                case MarkType.TextmarkSpacer:
                case MarkType.Tie:
                case MarkType.Slur:
                    break;
                default:
                    throw new NotSupportedException("Marktype not supported in this version");
            }
        }
        
        
        private void StretchToRight_Brackets()
        {
            // Suppression stays on while StretchToRight_Sub assigns both Width and the AOI, so
            // those assignments do not each start AOI work; RollBack ends it afterwards.
            suppressAOIRequestsAndCalcs.Suppress = true;
            float relativeLeft;
            double newWidth;            
            Stretch_BracketsMMRRepeatBar_GetPositionAndWidth(out relativeLeft, out newWidth);            
            StretchToRight_Sub(relativeLeft, newWidth);
            suppressAOIRequestsAndCalcs.RollBack();
        }
        private void StretchToRight_Sub(float relativeLeft, double newWidth)
        {
            // Both the bounds and AOI rectangles get the new left and width but keep their current
            // top and height; the AOI groups are then recalculated to match.
            Width = newWidth;
            AreaOfInfluenceDouble = new Rectangle_ControlAOI(
                        new Rect(relativeLeft, AreaOfInfluenceDouble.Bounds.Top,
                                    newWidth, AreaOfInfluenceDouble.Bounds.Height),
                        new Rect(relativeLeft, AreaOfInfluenceDouble.AOI.Top,
                                    newWidth, AreaOfInfluenceDouble.AOI.Height));
            this.Recalc_AOI_Groups();
        }
        private void Stretch_BracketsMMRRepeatBar_GetPositionAndWidth(out float relativeLeft, out double newWidth)
        {
            // Without a ranging mark, everything is measured within this bar's posX. The width is
            // minus the left, plus the width from the start beat to beatTo, plus the right-hand
            // extra; a left of 10, a beat span of 80 and an extra of 6 give 76.
            if (MRGEneric_Ranging == null) {
                // With TuplateBracketsRangeOverLeftMostGracenotes off, a DS/Coda-related mark
                // starts at the left-most non-child, non-grace note on its beat rather than at the
                // beat position.
                if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype, MarkType.DSCoda) && !ParentContainer.b.parentVoice.ParentMuso.Settings.TuplateBracketsRangeOverLeftMostGracenotes) {
                    relativeLeft = ParentContainer.b.MyNotes.FindAll_BeatEqualTo(MusicRepresentation.beat).Where(a => !a.IsAOIChild && !a.IsGraceNoteSize).Min(a => (int)a.VR.AreaOfInfluence_Group_X.Left);                    
                    float beatTo; float widthOrRHSOfBeatTo;
                    Stretch_BracketsRepeatBarMark_GetRelativeRHWidth(out beatTo, out widthOrRHSOfBeatTo);
                    newWidth = -relativeLeft + posX.GetWidth_OnBeat(MusicRepresentation.beat, beatTo) + widthOrRHSOfBeatTo;
                } else {
                    relativeLeft = posX.GetRelativeLeftOfBeat(MusicRepresentation.beat);                    
                    float beatTo; float widthOrRHSOfBeatTo;
                    Stretch_BracketsRepeatBarMark_GetRelativeRHWidth(out beatTo, out widthOrRHSOfBeatTo);
                    newWidth = -relativeLeft + posX.GetWidth_OnBeat(MusicRepresentation.beat, beatTo) + widthOrRHSOfBeatTo;
                }
            } else {
                // Across bars, the left offset is where the start beat begins in the left bar and
                // the right offset is where the end beat ends in the right bar. Both are handed to
                // the shared range calculation.
                int stretch_leftBar_OffsetX = MRGEneric_Ranging.Bar_Left.PosX.GetRelativeLeftOfBeat(MRGEneric_Ranging.BeatFromInLeftBar);
                int stretch_rightBar_OffsetX = MRGEneric_Ranging.Bar_Right.PosX.GetRelativeRightOfBeat(MRGEneric_Ranging.BeatToInRightBar);
                GetPositionAndWidth_RangingMarks(stretch_leftBar_OffsetX, stretch_rightBar_OffsetX, out relativeLeft, out newWidth);
            }
        }
        /// <summary>
        /// Expands the brackets to include notes directly above it.
        /// Set out parameters to indicate the distance of the right hand end of the RepeatBarMark from the equvalent Guide or MusObj it's directly above.
        /// </summary>
        /// <param name="beatTo"></param>
        /// <param name="widthOrRHSOfBeatTo"></param>
        private void Stretch_BracketsRepeatBarMark_GetRelativeRHWidth(out float beatTo, out float widthOrRHSOfBeatTo)
        {
            // For a RepeatBarMark, the end is pulled out to the last note-type object between the
            // mark's beats, using the right-most AOI-group right among the notes on that beat.
            if (SymbolAndEnumMethods.MarkTypesAreRelated(((Mark)MusicRepresentation).Marktype, MarkType.RepeatBarMark))
            {
                var rbmParent = ((Mark)MusicRepresentation).ParentBar.VR.GetAllGuidesAndMusObjs_BeatsRangeBetween_Arrange(MusicRepresentation.beat, MusicRepresentation.beat_to).Where(a => a is IMusObjPlaceHolder_NoteType);
                if (rbmParent.Any())
                {
                    beatTo = rbmParent.Max(a=>a.beat);                   
                    // The copy is needed because C# does not let a lambda capture an out
                    // parameter.
                    float beatToCopy = beatTo;
                    //don't want the right hand side of a note another player further down the score would see, so choose the note of that beat which is furthest to the right                    
                    widthOrRHSOfBeatTo = rbmParent.Where(a=> GenMethods.BeatEquals(a.beat,beatToCopy)).Max(a => (int) a.VR.AreaOfInfluence_Group_X.Right);
                }
                else
                {
                    // With no note in range, the end beat is beat_to and there is no extra width
                    // past it.
                    beatTo = MusicRepresentation.beat_to;
                    widthOrRHSOfBeatTo = 0;
                }                
            }
            else
            {
                // Other mark types end at beat_to and add that beat's relative right from posX.
                beatTo = MusicRepresentation.beat_to;
                widthOrRHSOfBeatTo = posX.GetRelativeRightOfBeat(beatTo);
            }            
        }

        private void StretchToRight_RepeatBar()
        {
            // Uses the same suppression wrapping as the other stretch methods, but passes zero
            // offsets, so the range runs exactly from the start beat to the end beat across the
            // bars.
            suppressAOIRequestsAndCalcs.Suppress = true;
            float relativeLeft;
            double newWidth;
            GetPositionAndWidth_RangingMarks(0, 0, out relativeLeft, out newWidth);//using the modified version of GetDistanceBetween as used by range marks.
            StretchToRight_Sub(relativeLeft, newWidth);
            suppressAOIRequestsAndCalcs.RollBack();
        }

        /// <summary>
        /// Puts the textmark's relative-left at zero (relative to ths AOI/Bounds) and sets the width to accomodate all the textmarks (adds on the overhangs), the crescendo and latestDynamic
        /// </summary>
        private void StretchToRight_CrescAndLD() {
            suppressAOIRequestsAndCalcs.Suppress = true; //needed to wrap as you change bounds twice
            float relativeLeft;
            double newWidth;            
            Stretch_CrescAndLD_GetPositionAndWidth(out relativeLeft, out newWidth);            
            StretchToRight_Sub(relativeLeft, newWidth);
            suppressAOIRequestsAndCalcs.RollBack();
        }
        private void Stretch_CrescAndLD_GetPositionAndWidth(out float relativeLeft, out double newWidth) {
            // The left text mark's extent to the right of its anchor becomes the left offset, and
            // the right text mark's extent to the left of its anchor becomes the right offset.
            // Either text mark may be null, which adds nothing.
            Mark_Ranging RMG = MRGeneric as Mark_Ranging;
            TextMark tmLeft = RMG.TmLeft;            
            int widthToLeftOfTM_b1, widthToRightOfTM_b1 ;
            Stretch_CrescAndLD_GetPositionAndWidth_Sub(RMG, tmLeft, out widthToLeftOfTM_b1, out widthToRightOfTM_b1);

            TextMark tmRight = RMG.TmRight;
            int widthToLeftOfTM_b2, widthToRightOfTM_b2 ;
            Stretch_CrescAndLD_GetPositionAndWidth_Sub(RMG, tmRight, out widthToLeftOfTM_b2, out widthToRightOfTM_b2);
            
            GetPositionAndWidth_RangingMarks(widthToRightOfTM_b1, widthToLeftOfTM_b2, out relativeLeft, out newWidth);                           
        }
        private void Stretch_CrescAndLD_GetPositionAndWidth_Sub(Mark_Ranging thisMRGeneric, TextMark tmLEft, out int widthToLeftOfTM, out int widthToRightOfTM) {
            // A missing text mark contributes zero on both sides.
            if (tmLEft == null) {
                widthToLeftOfTM = 0;
                widthToRightOfTM = 0;
                return;
            }

            Rectangle_ControlAOI tMbase = (tmLEft.VR as VR_TextMark).CalcAOISize_DontSet();
            // Splits the text mark's AOI width at its anchor, using CalcShiftLeft, with each side
            // rounded up. For an AOI width of 40 and a shiftLeft of 12.3, the right side is
            // ceil(27.7) = 28 and the left side is ceil(12.3) = 13, so the two sides can sum to
            // one more than the width.
            double shiftLeft = VR_MusObj.CalcShiftLeft(tmLEft.VR.imageInfo, (float)tMbase.Bounds.Width, tmLEft.StemDirection);
            double widthToLeftOfTM_d = tMbase.AOI.Width - shiftLeft;
            widthToRightOfTM = (int)Math.Ceiling(widthToLeftOfTM_d);
            widthToLeftOfTM = (int)Math.Ceiling(tMbase.AOI.Width - widthToLeftOfTM_d);            
        }

        private void CalcAOISize_TextMarkSpacer(out double newWidth) {
            double width;
            Rectangle_ControlAOI tMbase = (MRGEneric_Ranging.TmLeft.VR as VR_TextMark).CalcAOISize_DontSet();
            width = tMbase.AOI.Width;
            // In the left text mark's own bar, the spacer is the text mark's full AOI width.
            if (ParentContainer.b == MRGEneric_Ranging.Bar_Left) {
                newWidth = width;
                return;
            }
            // In a later bar, the width already used is subtracted: the part of the left bar from
            // the text mark to its right edge, plus the full width of each bar strictly between,
            // indexing the voice's bars by bar number. For a 300-wide text mark at 50 in a
            // 200-wide bar, with one 100-wide bar between, 250 is used and 50 remains.
            double widthToEndOfBar = MRGEneric_Ranging.Bar_Left.PosX.RightLastSentOut - MRGEneric_Ranging.TmLeft.VR.CalcLeftRelativeToBar();
            for (int i = MRGEneric_Ranging.Bar_Left.BarNumber + 1; i < MRGEneric_Ranging.ParentBar.BarNumber; i++) {
                widthToEndOfBar += MRGEneric_Ranging.Bar_Left.parentVoice.Bars[i].PosX.RightLastSentOut;
            }
            newWidth = width - widthToEndOfBar;
            // Never narrower than 1; if 400 is used against a width of 300, the result is 1 rather
            // than -100.
            if (newWidth < 1) {
                newWidth = 1;
            }
        }
        #region Common to Ranging
        private void GetPositionAndWidth_RangingMarks(int leftOffsetX, int rightOffsetX, out float relativeLeft, out double newWidth)
        {
            
            List<int> barWidths;
            // DistanceBetween measures from the start beat plus leftOffsetX in the left bar to the
            // end beat minus rightOffsetX in the right bar. It also fills barWidths with one width
            // per bar, starting at the left bar.
            newWidth = Arranger_Control.DistanceBetween(MRGEneric_Ranging.Bar_Left, MRGEneric_Ranging.BeatFromInLeftBar, leftOffsetX, 
                                                        MRGEneric_Ranging.Bar_Right,MRGEneric_Ranging.BeatToInRightBar,  - rightOffsetX, out barWidths, false);
            newWidth = Math.Max(newWidth, 1); //degenrate case                       
            int thisBarLessFirstBarNumber = MRGEneric_Ranging.ParentBar.BarNumber - MRGEneric_Ranging.Bar_Left.BarNumber;
            // SetCrop must run before crop_FromLeft is read below. In the first bar the shape
            // starts at leftOffsetX; in later bars it is shifted left by crop_FromLeft, so only
            // this bar's slice of the full-length shape falls in view.
            SetCrop(barWidths);
            if (thisBarLessFirstBarNumber == 0) {
                relativeLeft = leftOffsetX;
            } else {
                relativeLeft = -crop_FromLeft;
            }
        }
        
        protected void SetCrop(List<int> barWidths)
        {
            // barWidths[0] is the left bar, so this bar's entry is at its distance from the left
            // bar.
            int thisBarLessFirstBarNumber = MRGEneric_Ranging.ParentBar.BarNumber - MRGEneric_Ranging.Bar_Left.BarNumber;
            int left_spacer_width = posX.GetRelativeLeftOfBeat(0);            
            // The slice width is this bar's width minus its left spacer (the relative left of beat
            // 0), plus 1.
            Crop_Width = barWidths[thisBarLessFirstBarNumber] - left_spacer_width + 1;            
            int sumOfBarWidths = 0;
            for (int i = 0; i < thisBarLessFirstBarNumber; i++) {
                sumOfBarWidths += barWidths[i];
            }
            // The offset is the sum of the earlier bars' widths plus the spacer. For widths [200,
            // 180, 150] and a spacer of 20 in the third bar, crop_FromLeft is 400 and Crop_Width
            // is 131.
            crop_FromLeft = sumOfBarWidths + left_spacer_width;
        }
        #endregion 
        
        #endregion        

        #endregion
               

        internal override bool MoveControl(Point moveBy, VR_MusObj requestedBy, out double movedByVertically_AOIGroup) {
            bool hMoved_entireAOI = true;
            MusObj l, r;
            (MusicRepresentation as Mark).GetParents_LeftAndRightMost(out l, out r);
            // The stretch is recomputed only when the mark has no parents or when the move comes
            // from its left-most parent; other requests go straight to the base.
            if (l == null || requestedBy.MusicRepresentation == l) {
                // For DS/Coda-related marks, the horizontal move is replaced by the gap between
                // the freshly stretched left and the current AOI left. The whole AOI counts as
                // moved only when the requested X equals that gap, and the vertical target may be
                // restricted.
                if (SymbolAndEnumMethods.MarkTypesAreRelated(MRGeneric.Marktype,MarkType.DSCoda)) {
                    double horz = moveBy.X;
                    float stretch_pos_x; double stretch_width;
                    Stretch_BracketsMMRRepeatBar_GetPositionAndWidth(out stretch_pos_x, out stretch_width);
                    Width = stretch_width;//do not wrap in suppress                                        
                    float stretch_diff = stretch_pos_x - AreaOfInfluence.Left;
                    hMoved_entireAOI = horz == stretch_diff;
                    double vert = AreaOfInfluence.Top + moveBy.Y;
                    MoveControl_RestrictVertically(ref hMoved_entireAOI, ref vert);
                    moveBy = new Point(stretch_diff, vert - AreaOfInfluence.Top);
                }
            }
            // The base result is ANDed in, so either a partial stretch move or a partial base move
            // reports false.
            hMoved_entireAOI &= base.MoveControl(moveBy, requestedBy, out movedByVertically_AOIGroup);
            return hMoved_entireAOI;
        }

        /// <summary>
        /// Calls base and then additionally keeps the user-adjustable width to the correct size
        /// </summary>        
        protected override void OnAreaOfInfluenceChanged(RectangleInt oldAOIIndividual)
        {
            // Width is synced to the new AOI width before the base handler runs, so any base logic
            // that reads Width sees the new value.
            Width = AreaOfInfluence.Width;            
            base.OnAreaOfInfluenceChanged(oldAOIIndividual);
        }
        #region Disposal
        public override void Dispose()
        {
            // Detaches the position events and the bar-collection handler, using the same voice's
            // collection that SubscribeToBarsChanged added it to, before the base disposal.
            this.RemovePosXEvents();
            ParentContainer.b.parentVoice.Bars.CollectionChanged_Suppressable -= BarsAddedOrRemoved;
            base.Dispose();
        }

        #endregion
        
        internal byte GetMMRNumber()
        {
            // Counts the bars in the range inclusively: a left bar of 3 and a right bar of 7 give
            // 5. Spans over 255 bars wrap in the unchecked byte cast.
            return (byte) (MRGEneric_Ranging.Bar_Right.BarNumber - MRGEneric_Ranging.Bar_Left.BarNumber + 1);            
        }
    }
}
