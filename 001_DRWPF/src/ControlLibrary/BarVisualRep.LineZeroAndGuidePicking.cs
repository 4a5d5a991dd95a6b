using System;
using System.Collections.Generic;
using System.Linq;
using Sanford.Multimedia.Midi;
using System.Windows;
using System.Windows.Input;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;


namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep : SafeActionObjectDud, IDocumentComponentSurrogate
    {
        #region Line Zero

        /// <summary>
        /// Causes the bars AOI, Top, Bottom  and height to be recalculated
        /// </summary>
        public void CalculateTopBottomLineZero()
        {
            // Take local vars initially in order to efficiently detect change below
            int aoiItop; int aoiIbottom; int lineZero;

            CalculateTopBottomLineZero(this.Kids, out aoiItop, out aoiIbottom, out lineZero);

            // While a drag has line zero frozen, the new value is discarded and the bar is queued
            // so it can be redrawn when the drag ends.
            if (lineZero != LineZeroPos && LineZeroIsFrozen)
            {
                LineZeroInvalidated.Add(this);
                lineZero = LineZeroPos;
            }

            // Additionally, if there is a change in line zero, then even if restricted
            // from moving, a bar will alter its top and bottom ranges
            if (lineZero != LineZeroPos || aoiItop != Top || Bottom != aoiIbottom)
            {
                // Top and bottom may still change while line zero is frozen, so the parent is
                // re-measured whenever any of the three changes.
                if (ParentVR != null)
                {
                    ParentVR.InvalidateSize();
                }

                if (control != null)
                {
                    control.InvalidateMeasure();
                }
            }

            LineZeroPos = lineZero;
            Top = aoiItop; Bottom = aoiIbottom;

            // Like the call above, this is skipped when ParentVR is not set.
            if (width_LastCalculated != b.PosX.RightLastSentOut && ParentVR != null)
            {
                ParentVR.InvalidateSize();
            }
            width_LastCalculated = b.PosX.RightLastSentOut;

            CalculateWidthIncludingFreeText();
        }

        public void CalculateTopBottomLineZero(IEnumerable<VR_MusObj> kids, out int top, out int bottom, out int LineZero)
        {
            /*
                Top always begins on zero line.
                Any object positioned above it will modify this accordingly.
                The top of any stave is not counted here, since it is presumed that it will never be bigger than
                the maximum free rest and notehead top.  If both of these are changed, stave top should be included.
             */

            int aoiItop = 0; int aoiIbottom = 0; /* For top and bottom, these need to begin on zero */

            // Hidden objects (DontDraw) add nothing to the area of influence.
            foreach (VR_MusObj child in kids)
            {
                if (!child.MusicRepresentation.DontDraw)
                {
                    if (child.AreaOfInfluence.Bottom > aoiIbottom)
                    {
                        aoiIbottom = child.AreaOfInfluence.Bottom;
                    }

                    if (child.AreaOfInfluence.Top < aoiItop)
                    {
                        aoiItop = child.AreaOfInfluence.Top;
                    }
                }
            }

            #region BEAMING SECTION FILTER 1
            // This section is to fix all these special cases of beaming that have crept into the code
            // It really wants to be elsewhere but there are too many functional dependencies now to move it

            // If all notes are beamed together, stem extensions don't contribute to AOI, so therefore neither should the stave lines....
            // So here the only 2 stave line calculations that DO contribute to the AOI
            aoiItop = Math.Min(aoiItop, 0);
            aoiIbottom = Math.Max(aoiIbottom, 0);

            // The area extends nine lines beyond the stave's top and bottom lines, with the top
            // rounded down and the bottom rounded up, so the margin is never cut short.
            float staveLineTemp = this.GetSession().Line2YPos(0, (sbyte)(b.parentVoice.StaveLine_Top - 9), 0, 1);
            aoiItop = Math.Min(aoiItop, (int)Math.Floor(staveLineTemp));

            float staveLineTemp2 = this.GetSession().Line2YPos(0, (sbyte)(b.parentVoice.StaveLine_Bottom + 9), 0, 1);
            aoiIbottom = Math.Max(aoiIbottom, (int)Math.Ceiling(staveLineTemp2));
            #endregion

            // Line zero is the distance from the bar's top down to the zero line. For example, top
            // -40 gives a line zero of 40.
            LineZero = -aoiItop;
            top = aoiItop; bottom = aoiIbottom;
        }

        /// <summary>
        /// Set the Width that includes any free text in the bar
        /// </summary>
        public void CalculateWidthIncludingFreeText()
        {
            // Take initial value prior to start of process
            double initialRecord = widthIncludingText_LastCalculated;

            // Only free-text marks can push the width past the right barline. The result is never
            // less than PosOfRightBarline.
            double candidate_width = 0;

            foreach (VR_TextMark a in b.MyMarks.TextMarks.Select(tm => tm.VR))
            {
                if (a.MRGeneric.TMType.IsFreeTextType())
                {
                    // The text's right edge is measured relative to the bar: its left offset plus
                    // its width.
                    double x = a.CalcLeftRelativeToBar() + (double)a.AreaOfInfluence.Width;
                    if (candidate_width < x) candidate_width = x;
                }
            }

            widthIncludingText_LastCalculated = Math.Max(candidate_width, b.PosX.PosOfRightBarline);

            // Detect whether the text size has changed (necessitating re-measure)
            if (initialRecord != widthIncludingText_LastCalculated)
            {
                if (ParentVR != null)
                {
                    ParentVR.InvalidateSize();
                }
            }
        }

        #region BarVisualRep static variables and methods to support dragging

        public static void NotifyDragStarted()
        {
            LineZeroIsFrozen = true;
        }

        public static void NotifyDragEnded()
        {
            LineZeroIsFrozen = false;

            if (LineZeroInvalidated.Any())
            {
                // A bar can be queued several times during one drag, so duplicates are removed
                // before the redraw.
                var x = LineZeroInvalidated.Distinct().ToArray();

                PerformASafeAction(
                    x, 
                    a => a, 
                    a => 
                    {
                        if (a.ParentVR.Control != null)
                        {
                            a.ParentVR.Control.InvalidateArrange();
                        }
                    },
                    UndoLevel.ExecuteRedoLevel_Level1,
                    SafeActionType.SimpleReDraw_Level2);

                // The queue is cleared only once the redraw request has been issued.
                LineZeroInvalidated.Clear();
            }
        }

        #endregion
        #endregion
        
        #region Tracking GuidPickerOn Changes (buttons specific to a certain quadrant)

        public void CalculateTopBottomLineZeroDispatcher()
        {
            var d = Dispatcher;

            if (d == null)
            {
                return;
            }

            // With no dispatcher there is nothing to marshal onto, so the recalculation is
            // skipped.
            Dispatcher_PerformSafely(CalculateTopBottomLineZero, true);
        }

        internal static void EnsureGuidePickingShift()
        {
            // If Shift is not held, the shift flag is restored to true so the guides are no longer
            // hidden.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                SetGuidePicking_ShiftKey(true);
            }
        }


        // Changing the state of the guides pickers....
        //---------------------------------------------------------------------------------------------------------------------------------
        public static void GuidePicking_Line_Push(bool newValToPush)
        {
            guidePicker_LineChangingOn.Push(newValToPush);
        }
        public static void GuidePicking_Line_Rollback()
        {
            // The bottom entry of each stack is never popped, so a rollback always leaves a base
            // value.
            if (guidePicker_LineChangingOn.Count > 1)
            {
                guidePicker_LineChangingOn.Pop();
            }
        }
        public static void GuidePicking_Push(bool newValToPush)
        {
            // Shift down always automatically shows the guides
            if (newValToPush && !GuidePickerOn)
            {
                SetGuidePicking_ShiftKey(true);
            }

            guidePickerOn.Push(newValToPush); GuidePickingChanged();
        }

        private static void ShiftDown_HideGuides()
        {
            SetGuidePicking_ShiftKey(false);
        }
        private static void ShiftUp_StopHidingGuides()
        {
            SetGuidePicking_ShiftKey(true);
        }

        internal static void SetGuidePicking_ShiftKey(bool newVal)
        {
            // GuidePickerOn is read before and after the change, so listeners are notified only
            // when the combined state actually flips.
            var b = BarVisualRep.GuidePickerOn;
            _GuidePickerOn_ShiftKey = newVal;

            if (b != BarVisualRep.GuidePickerOn)
            {
                GuidePickingChanged();
            }
        }

        public static void GuidePicking_Rollback()
        {
            if (guidePickerOn.Count > 1)
            {
                guidePickerOn.Pop();
            }

            // The notification is sent even when nothing was popped.
            GuidePickingChanged();
        }

        private static void GuidePickingChanged()
        {
            // If the guide picker is turned off, then remove the tuplet picker from currently mousedover bar, if it is in picking mode...
            if (!GuidePickerOn && _hasMouseOver != null)
            {
                var a = _hasMouseOver.Item1;

                if (a.control != null)
                {
                    a.control.EndTupletPicking();
                }
            }

            // If the guide picker is turned on 
            if (GuidePickerOn && _hasMouseOver == null)
            {
                // ... and the cursor is currently over a barvisualrep object, get this to take on mouse over status for guides
                var b = GenMethods_Silverlight.GetControlTypeUnderCursor<BarControl>();

                if (b != null)
                {
                    b.SetAsMouseOverForGuides(null);
                }
            }

            // Update visibility of stuff in the note modifying panel
            NoteModifyingPanel.NMP.NotifyGuideVisibilityChanged();
        }

        #endregion

        #region Stem Detail Check List

        private class ChecklistItem
        {
            public int indexInList;

            public bool tailDrawn;
            /// <summary>
            /// Each entry pairs the index of a connected item with true when this item is the right
            /// of the pair, or false when it is the left.
            /// </summary>
            public List<Tuple<int, bool>> connectedTo; // int is index ith obj, bool true if right in pair, false if left
            public List<IMusObjPlaceHolder_TailExtension> tailCreated;

            public ChecklistItem(int myIndexInList, bool myTailDrawn)
            {
                indexInList = myIndexInList;
                tailDrawn = myTailDrawn;
                connectedTo = new List<Tuple<int, bool>>(1);
                tailCreated = new List<IMusObjPlaceHolder_TailExtension>(2);
            }
        }

        private class ConnectedTailDetails
        {
            public TailConnectedLineState Line8th;
            public TailConnectedLineState Line16th;
            public TailConnectedLineState Line32nd;
        }
        #endregion
    }
}
