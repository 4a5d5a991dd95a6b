using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System.Linq;
using System.Windows;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Shared behaviour for controls whose marks span beats and must recompute their area of
    /// influence when note positions move.
    /// </summary>
    public static class RangingControlExtensionMethods
    {
        public static void posX_KeyXValChanged(this IRangingControl control,
            EventArgs_AOIsNeedRecalculating e)
        {
            // the hack here is to avoid additional updates when only the posX has changed
            // proper would be to listen only to the xVal rather than the result of applying both xVal and posX, 
            // but that has costs in other ways (fields would have to move, among other things), so is left for later
            if (control.IsInModeThatRanges && EventShouldInvalidateAOI(control, e))
            {   
                // The recalculation runs inside a safe action so it is grouped as one step with
                // the edit that caused it.
                control.ParentContainer.StartSafeAction(UndoLevel.ResultOfAlternativeSmallerActions, SafeActionType.RecalculateAOIs);
                {
                    // The true argument is passed straight to CalcAOI_Request.
                    control.CalcAOI_Request(true);
                }
                control.ParentContainer.EndSafeAction();
            }
        }


        /// <summary>
        /// Decides whether a position change touches this control's beat span, to skip needless
        /// recalculation.
        /// </summary>
        private static bool EventShouldInvalidateAOI(IRangingControl control, EventArgs_AOIsNeedRecalculating e)
        {
            // A null mover means several objects moved at once, so the span is always treated as
            // affected.
            if (e.movedByOrNullForMultiple == null)
                return true;
            // For a change that starts in a later bar than the control's own bar, it counts unless
            // that bar is the right-hand bar and the change starts after the span's end beat.
            if (e.barNoFrom > control.ParentContainer.b.BarNumber)
                return e.barNoFrom != control.GetBarR().BarNumber ||
                    GenMethods.BeatSmallerThanOrEqual(e.updateAfterBeatIncInBar1, control.GetBeatRangingTo());
            else
                return
                GenMethods.BeatLargerThanOrEqual(e.updateAfterBeatIncInBar1, control.MusicRepresentation.beat) &&
                GenMethods.BeatSmallerThanOrEqual(e.updateAfterBeatIncInBar1, control.MusicRepresentation.beat_to);
        }



        /// <summary>
        /// Unsubscribe first so no calculator ends up subscribed twice.
        /// </summary>
        public static void RefreshPosXEvents(this IRangingControl control)
        {
            control.RemovePosXEvents();
            control.SetupPosXEvents();
        }

        public static void SetupPosXEvents(this IRangingControl control)
        {
            foreach (XPosCalculator2 x in control.GetPosXToSubscribeTo())
            {
                control.SetupPosXEvents(x);
            }
        }

        /// <summary>
        /// One handler per control, so the same delegate can be taken off the calculators again.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IRangingControl, AOIRecalc_EventHandler> handlers
            = new System.Runtime.CompilerServices.ConditionalWeakTable<IRangingControl, AOIRecalc_EventHandler>();

        private static AOIRecalc_EventHandler Handler(IRangingControl control)
        {
            return handlers.GetValue(control, c => e => c.posX_KeyXValChanged(e));
        }

        public static void SetupPosXEvents(this IRangingControl control, XPosCalculator2 x)
        {
            x.KeyXValChanged += Handler(control);
            control.PosXSubscribedTo.Add(x);
        }

        public static void RemovePosXEvents(this IRangingControl control, XPosCalculator2 x)
        {
            x.KeyXValChanged -= Handler(control);
            control.PosXSubscribedTo.Remove(x);
        }

        public static void RemovePosXEvents(this IRangingControl control)
        {
            // ToArray takes a copy because removal alters PosXSubscribedTo during the loop.
            foreach (XPosCalculator2 x in control.PosXSubscribedTo.ToArray())
            {
                control.RemovePosXEvents(x);
            }
        }

        /// <summary>
        /// Right-hand bar of the span: the explicit right bar for a ranging mark, else the bar of
        /// the rightmost parent, falling back to the mark's own bar.
        /// </summary>
        public static Bar GetBarR(this IRangingControl cont)
        {
            if (cont.MusicRepresentation is Mark_Ranging mrng)
            {
                return mrng.Bar_Right;
            }
            // A representation that is not a Mark (such as a tail) uses the control's own bar.
            Mark mrk = cont.MusicRepresentation as Mark;
            if (mrk == null)
                return cont.ParentContainer.b;
            MusObj rDirectlyOverlapped = mrk.GetParent_RightMost();
            if (rDirectlyOverlapped != null)
                return rDirectlyOverlapped.ParentBar;
            else
                return mrk.ParentBar;
        }

        /// <summary>
        /// End beat of the span, following the same order of cases as GetBarR, with VR_TextMark as
        /// the last case.
        /// </summary>
        public static float GetBeatRangingTo(this IRangingControl cont)
        {
            if (cont.MusicRepresentation is Mark_Ranging rangingMark)
            {
                return rangingMark.BeatToInRightBar;
            }
            if (cont.MusicRepresentation is Mark mrk)
            {
                MusObj rDirectlyOverlapped = mrk.GetParent_RightMost();
                if (rDirectlyOverlapped != null)
                    return rDirectlyOverlapped.beat;
                else
                    return mrk.beat;
            }
            return (cont as VR_TextMark).Beat_Arrange_To;
        }
    }
}
