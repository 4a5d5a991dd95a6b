using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DRWPF.ControlLibrary;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    /// <remarks>Ranging marks i.e. which represent the current swell, current crescendo and current diminuendo, .</remarks>
    [ProtoContract]
    public class Mark_Ranging : Mark
    {
        /// <summary>
        /// Text marks at the left and right ends of the range. They are not serialised; they are
        /// found again after loading by matching parent bar and beat.
        /// </summary>
        private TextMark
            tmLeft,
            tmRight;

        /// <summary>
        /// Element specifying the beat where the range ends on the left bar. 
        /// This is independent of the right bar (or left bar if the element spans multiple bars.) 
        /// Should this be 0, it means the range begins from the start of the left bar. 
        /// There is never a need for the range to begin at some point after the start of the left bar 
        /// to resume from the start of the following bar, since this is equivilent to starting the range from 
        /// the beginning of the following bar.
        /// 
        /// In terms of modified score conditions this is the "beatFrom" value in the <see cref="VR_Mark_Ranging"/>
        /// that is toggled in <see cref="VR_Mark_Ranging.TurnPart_On"/>
        /// </summary>
        private float beatFromInLeftBar;

        /// <summary>
        /// Element specifying the beat where the range ends on the right bar. 
        /// This is independent of the left bar (or right bar if the element spans multiple bars.)
        /// Should this be the end of the right bar it means it spans 
        /// to the end of the right bar.
        /// 
        /// In terms of modified score conditions this is the "beatTO" value in the <see cref="VR_Mark_Ranging"/>
        /// that is toggled in <see cref="VR_Mark_Ranging.TurnPart_On"/>
        /// </summary>
        private float beatToInRightBar;

        /// <summary>
        /// Bar on which the crescendo/diminunendo etc starts.
        /// </summary>
        public TextMark TmLeft { get { return tmLeft; } }
        /// <summary>
        /// Bar on which the crescendo/diminunendo etc ends.
        /// </summary>
        public TextMark TmRight { get { return tmRight; } }


        /// <summary>
        /// Bar where the range starts. It may differ from ParentBar when the range spans several
        /// bars.
        /// </summary>
        public Bar Bar_Left { get; private set; }

        public Bar Bar_Right { get; private set; }

        public float BeatFromInLeftBar { get { return beatFromInLeftBar; } }

        public float BeatToInRightBar { get { return beatToInRightBar; } }

        // Changed in DRWPF v.3.8.0.0: we can't use reference counted instacing here since BeatOfHairpinChange synchronises the
        // parent barnumber 1 - because beats have potential to change the bar noted swell stack isn't synchronised.
        // The better approch is to just store the barnumbers as ints which we do. But of course REALLY should be indexed by
        // a global beat.
        /// <summary>
        /// Serialisation property
        /// </summary>
        [ProtoMember(1)]
        public  int Ser_ParentBarNo_R { get { if (Bar_Right != null) _ser_ParentBarNo_R = Bar_Right.BarNumber; return _ser_ParentBarNo_R;} set {_ser_ParentBarNo_R = value;} }
        /// <summary>
        /// Last bar number saved. The getter refreshes it from Bar_Right whenever that is set, so
        /// an unresolved bar still keeps its stored number.
        /// </summary>
        int _ser_ParentBarNo_R;


        /// <summary>
        /// Serialisation property
        /// </summary>

        [ProtoMember(2)]
        public  int Ser_ParentBarNo_L { get { if (Bar_Left != null) _ser_ParentBarNo_L = Bar_Left.BarNumber; return _ser_ParentBarNo_L; } set { _ser_ParentBarNo_L = value; } }
        int _ser_ParentBarNo_L;

        /// <summary>
        /// Serialisation property
        /// </summary>
        [ProtoMember(3)]
        public float Ser_beatFromInLeftBar { get { return beatFromInLeftBar; } set { beatFromInLeftBar = value; } }

        /// <summary>
        /// Serialisation property
        /// </summary>
        [ProtoMember(4)]
        public float Ser_beatToInRightBar { get { return beatToInRightBar; } set { beatToInRightBar = value; } }

        /// <summary>
        /// Bars are rebuilt from the stored bar numbers, not from references. Bars can be
        /// renumbered, so references would go stale.
        /// </summary>
        protected override void PostDeserialisation_TopDown_Override(int pass)
        {
            base.PostDeserialisation_TopDown_Override(pass);
                
            if (pass == 1)
            {

                // Throws if a stored bar number is no longer within the voice's Bars.
                Bar_Left = ParentBar.parentVoice.Bars[Ser_ParentBarNo_L];
                Bar_Right = ParentBar.parentVoice.Bars[Ser_ParentBarNo_R];

                // tm left and tm right have a 9nonunique mark type but this mark is unique. So we do this instead
                TextMark[] tms = AOIDeps_MarkType_IEnum.Where(a => a is TextMark).Select(a => a as TextMark).ToArray();


                   // Each end marker is the first text mark on the matching bar at the matching
                   // beat. If none matches, the side stays null.
                   tmLeft = tms.FirstOrDefault(a => a.ParentBar == Bar_Left && a.beat.BeatEquals(BeatFromInLeftBar));
                   tmRight = tms.FirstOrDefault(a => a.ParentBar == Bar_Right && a.beat.BeatEquals(BeatToInRightBar));



            }
        }

        internal override bool LegalToSerialise
        {
            get
            {
                // Marks of this type are never written to file.
                if (Marktype == MarkType.Percussion_heel_accident)
                    return false;
                else return base.LegalToSerialise;
            }
        }

        public Mark_Ranging()
        {

        }

        /// <summary>
        /// Bar_parent is the bar that holds this mark. The start beat is timingInLeftBar only in
        /// the left bar and 0 otherwise. The end beat is timingToInRightBar only in the right bar
        /// and the end of the bar otherwise. For example, in 4/4 a middle bar of the range gets
        /// beats 0 to the end of the bar.
        /// </summary>
        public Mark_Ranging(MarkType mt, sbyte line, Bar left, float timingInLeftBar, Bar right, float timingToInRightBar, Bar Bar_parent, MusObj[] parents = null)
        {

            // new in DR v3.9: we need to call this method to make sure the AOI is bound to the givem ParentMuso.
            MusObj_Initial(Bar_parent.GetSession());

            // The default stem direction is read from the left bar's score settings, not from
            // Bar_parent.
            StemDirection sd = left.parentVoice.ParentMuso.Settings.CrescendoDefaultSD;

            SetStemDir(sd,false, false, false, UpdateType.File_IO, Bar_parent.parentVoice.settings, left.parentVoice.ParentMuso.Settings);

            Bar_Left = left;
            Bar_Right = right;
            beatFromInLeftBar = timingInLeftBar;
            beatToInRightBar = timingToInRightBar;

            float bf = Bar_parent == left ? timingInLeftBar : 0;

            // in Dr v3.9 we removed the "-0.06f" from the left hand end of the right bar        
            float be = Bar_parent == right ? timingToInRightBar : Bar_parent.TimeSig.EndOfBar;

            Mark_common(mt, line, bf, be, parents);


        }

        /// <summary>
        /// Swaps the stored bars for the current bar objects with the same numbers in the parent
        /// voice. This keeps the references valid after the bars are rebuilt.
        /// </summary>
        internal void RefreshLeftAndRightBars()
        {
            Bar_Left = ParentBar.parentVoice.Bars[Bar_Left.BarNumber];
            Bar_Right = ParentBar.parentVoice.Bars[Bar_Right.BarNumber];

        }



        /// <summary>
        /// Moves one end of the segment onto the vertical line x = cutAtX by linear interpolation.
        /// For example, a segment from (0,0) to (10,20) cut at x 5 moves that end to (5,10).
        /// Nothing changes when cutAtX lies outside [left.X, right.X]. A vertical segment gives a
        /// division by zero.
        /// </summary>
        private static void BisectLineX(float cutAtX, LeftOrRight shiftWhichPoint, ref PointF left, ref PointF right)
        {
            if (cutAtX >= left.X && cutAtX <= right.X)
            {

                float yDiff = right.Y - left.Y,
                     xDiff = right.X - left.X,
                     gradient = yDiff / xDiff;

                float extendedX = cutAtX - left.X;

                float extendedY = gradient * extendedX;

                float newY = extendedY + left.Y;

                if (shiftWhichPoint == LeftOrRight.Left)
                    left = new PointF(cutAtX, newY);
                else
                    right = new PointF(cutAtX, newY);
            }


        }

        internal override void OnAddToParentBarCompleted()
        {
            base.OnAddToParentBarCompleted();
            // Runs after the base class, so the bar lookup uses the newly assigned ParentBar.
            RefreshLeftAndRightBars();
        }

        /// <summary>
        /// <see cref="VR"/> need to be informed so that the changes are rendered.
        /// </summary>
        public void SetBarsAndBeat(Bar L_Bar, float L_beat, Bar R_Bar, float R_Beat)
        {

            Bar_Left = L_Bar;
            beatFromInLeftBar = L_beat;
            Bar_Right = R_Bar;
            beatToInRightBar = R_Beat;

            // The visual only picks up new ends through RefreshPosXEvents. Without it the drawing
            // keeps the old positions.
            // A lyric dash's visual is a simple mark's, with no ends to refresh.
            if (VR is VR_Mark_Ranging)
            {
                ((VR as VR_Mark_Ranging)).RefreshPosXEvents();
            }

        }



        internal override void OnBeatChanged(float old, UpdateType u)
        {

            // A lyric dash's mutual group is its whole lyric line: only the pieces of this one dash share its start.
            IEnumerable<Mark_Ranging> deps = GetMutualAOIDependants_MarkType_All().Where(a => a is Mark_Ranging).Select(a => a as Mark_Ranging)
                .Where(a => Marktype != MarkType.TextMarkDash || a.Bar_Left == Bar_Left && a.BeatFromInLeftBar.Equals(old));

            // Only the left end of the whole range is shared. Dependants update only when this
            // mark sits in the left bar and its old start beat was that shared start.
            if (ParentBar == Bar_Left && old.Equals(beatFromInLeftBar))
            {
                foreach (Mark_Ranging m in deps)
                {
                    // beat already holds the new value here, while old holds the previous one.
                    m.beatFromInLeftBar = beat;

                }
            }


            base.OnBeatChanged(old, u);
        }

        internal override void OnBeatToChanged(float old, UpdateType u)
        {

            // A lyric dash's mutual group is its whole lyric line: only the pieces of this one dash share its end.
            IEnumerable<Mark_Ranging> deps = GetMutualAOIDependants_MarkType_All().OfType<Mark_Ranging>()
                .Where(a => Marktype != MarkType.TextMarkDash || a.Bar_Left == Bar_Left && a.BeatFromInLeftBar == BeatFromInLeftBar);

            // This mirrors OnBeatChanged for the right end. The new end beat is copied to the
            // dependants and, for some mark types, to the right text mark.
            if (ParentBar == Bar_Right && old.Equals(beatToInRightBar))
            {
                // v. important that we edit these dependants, not this object!
                foreach (Mark_Ranging m in deps)
                {
                    // Each edit is wrapped in a safe action with no undo unit, so these follow-on
                    // changes add no separate undo steps.
                    m.ParentBar.VR.StartSafeAction(UndoLevel._0_DontCreateUndoUnit, SafeActionType.Unknown);
                    m.beatToInRightBar = this.beat_to;
                    m.ParentBar.VR.EndSafeAction();
                }

                if (TmRight != null && SymbolAndEnumMethods.RangingMark_TextRightMustMatchBeatRangingTo(Marktype))
                {
                    TmRight.ParentBar.VR.StartSafeAction(UndoLevel._0_DontCreateUndoUnit, SafeActionType.Unknown);
                    // Moving the text mark raises its own beat-change handling, and that may come
                    // back to this object.
                    TmRight.SetBeat(this.beat_to, true, UpdateType.File_IO);
                    TmRight.ParentBar.VR.EndSafeAction();
                }

            }

            base.OnBeatToChanged(old, u);
        }

        protected override void OnLineChanged()
        {
            if (Marktype == MarkType.Percussion_heel_accident || Marktype == MarkType.Percussion_toe_accident)
                TextMark.OnLineChanged_TextMark(this);

            base.OnLineChanged();
        }

        /// <summary>
        /// Sets one end marker. A null tm only clears that side.
        /// </summary>
        public void SetTM(TextMark tm, LeftOrRight whichSide, bool makeMutuallyDependent = false, bool copyStemdirToTM = true, bool updateTextmarkAOI = false)
        {
            if (whichSide == LeftOrRight.Left)
                tmLeft = tm;
            else tmRight = tm;

            if (tm != null)
            {
                if (copyStemdirToTM)
                    tm.SetStemDir(this.StemDirection, true, false, false, UpdateType.Visual);

                if (updateTextmarkAOI)
                    tm.SetAOI();

                // For these percussion types the mark takes its stem and auto-arrange direction
                // from the text mark. This runs after the optional copy the other way, so the text
                // mark's value wins.
                if (Marktype == MarkType.Percussion_heel_accident || Marktype == MarkType.Percussion_toe_accident)
                {

                    // note: tm.ParentBar.parentVoice.settings
                    SetStemDir(tm.StemDirection, false, true, 
                        false, UpdateType.File_IO, tm.ParentBar.parentVoice.settings, tm.ParentBar.parentVoice.ParentMuso.Settings);

                    SetAutoArrangeDir(tm.AutoArrangeDir, UpdateType.File_IO);
                }


            }


        }

        internal override bool RemoveAOIDependent(MusObj m, bool disposeItem)
        {
            if (m is TextMark)
            {
                // Clears whichever end refers to the removed text mark, so no end keeps pointing
                // at a removed object.
                if (TmLeft == m)
                    SetTM(null, LeftOrRight.Left, false, false, false);

                if (TmRight == m)
                    SetTM(null, LeftOrRight.Right, false, false, false);
            }

            return base.RemoveAOIDependent(m, disposeItem);

        }

        internal override bool AutoArrangeMoveIfOverlapping_Vertical(MusObj m)
        {
            bool flg = base.AutoArrangeMoveIfOverlapping_Vertical(m);


            // DN v3.8.0.7: We decided NOT to allow dynamics to snap upwards in DR
            if (flg && SymbolAndEnumMethods.MarkTypesAreRelated(this.Marktype, MarkType._7_Dynamic_ppm)
                && m is Mark && SymbolAndEnumMethods.MarkTypesAreRelated((m as Mark).Marktype,
                    MarkType._7_Dynamic_ppm))
            {
                return false;
            }

            else return flg;

        }


        /// <summary>
        /// Ranging marks with zero beat range are OK EXCEPT for:
        /// - MarkType.SwellStack
        /// - MarkType. Hairpin_Diminuendo 
        /// - MarkType. Hairpin_Crescendo 
        /// </summary>
        internal bool HasIllegalDuration()
        {
            // Zero length only counts as illegal for the types that need a range. For
            // diminuendo-related types it is also required that both parents share the same
            // GnOrder. parents must hold at least two items in that case.
            bool res = beat.BeatEquals(beat_to) && SymbolAndEnumMethods.MustHaveNonZeroBeatRange(this.Marktype);

            if (res && SymbolAndEnumMethods.MarkTypesAreRelated(Marktype, MarkType.Hairpin_Diminuendo))
                res = parents[0].GnOrder == parents[1].GnOrder;

            return res;
        }
    }
}
