/*
 * A panel that shows the controls of one bar's music objects. Each control's x comes from the
 * object's own left position relative to the bar, and its y from the session's line-zero position.
 * OnBarControlAttach must run first: it sets the bar, the session and the x-position calculator
 * that AddObj and the layout passes depend on, and OnBarControlDetach undoes all of it. Objects
 * whose area of influence may change call RequestInvalidation. The bar's layout notification later
 * leads to CheckForInvalidateRequests, which turns the collected requests and any x-position
 * change into one measure or arrange invalidation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary {
    public class XLinkedPanel : Panel {
        public event EventHandler WidthIncFreeTextChanged;
        /// <summary>
        /// Width including free-text marks, set at the end of each measure. The event fires only
        /// when the value actually changes, and its args are null.
        /// </summary>
        internal double WidthIncludingFreeText {
            get => widthIncludingFreeText;
            private set {
                if (this.widthIncludingFreeText != value) {
                    this.widthIncludingFreeText = value;

                    if (this.WidthIncFreeTextChanged != null) {
                        WidthIncFreeTextChanged( this, null );
                    }
                }
            }
        }

        public XLinkedPanel() {
            // A non-null background makes the whole panel area hit-testable in WPF, not just the
            // parts its children cover.
            this.Background = new SolidColorBrush( Colors.Transparent ); 
        }

        private BarVisualRep bvr;
        private XPosCalculator2 posXCalculator;
        private bool suppressInvalidateLineZeroChanged = false;
        /// <summary>
        /// Holds at most one entry per object, because RequestInvalidation skips objects already
        /// listed. It is emptied after each check and on attach and detach.
        /// </summary>
        private readonly List<AOIChangedEntry> InvalidateLayoutItems = new List<AOIChangedEntry>();
        /// <summary>
        /// Set on attach to the bar's NotifyLayoutInvalidated and cleared on detach. It is called
        /// each time the x calculator's right edge changes.
        /// </summary>
        public Action LayoutInvalidated;
        /// <summary>
        /// The line-zero check in CheckForInvalidateRequests runs only while this is non-null. It
        /// is reset to null on attach, detach and after each arrange.
        /// </summary>
        private int? invalidate_OldLineZero;
        private bool invalidate_checkPosX;
        /// <summary>
        /// A snapshot of the x calculator's positions taken on attach and after each arrange. Later
        /// checks compare against it to see whether the x positions used for the last layout have
        /// moved.
        /// </summary>
        private int[] Invalidate_PosXPositions;

        /// <summary>
        /// One pending request: the object, its area of influence before the change, and whether an
        /// arrange is enough or a full measure is needed.
        /// </summary>
        public struct AOIChangedEntry {
            public VR_MusObj obj2Invalidate;
            public RectangleInt AOIB4Change;
            public bool invalidateArrangeRatherThanMeasure;
            public AOIChangedEntry(VR_MusObj obj, RectangleInt AOIB4Change, bool invalidateArrangeRatherThanMeasure) {
                obj2Invalidate = obj;
                this.AOIB4Change = AOIB4Change;
                this.invalidateArrangeRatherThanMeasure = invalidateArrangeRatherThanMeasure;
            }
        }

        /// <summary>
        /// Does nothing until a calculator is attached. An object that recycles controls and has
        /// none yet gets one generated first. pc is set so the object can reach this panel.
        /// </summary>
        public void AddObj(VR_MusObj f) {
            if (posXCalculator == null) return;

            if (f.Control == null && f.RecyclesControl) {
                f.GenerateControlAndAttach();
            }

            f.pc = this;

            this.Children.Add( f.Control );
        }

        /// <summary>
        /// The back-reference is cleared before removal. A recycling object then gives its control
        /// back for reuse.
        /// </summary>
        public void RemoveChild(VR_MusObj child) {
            child.pc = null;

            this.Children.Remove( child.Control );
            if (child.RecyclesControl) {
                child.RecycleControl();
            }
        }

        /// <summary>
        /// Converts a staff line number to a y position, measured from the bar's current line-zero
        /// position.
        /// </summary>
        private float GetY(sbyte line) {
            return sess.Line2YPos( bvr.LineZeroPos, line );
        }
        public float Line2YPos(sbyte line, float offset) {
            return sess.Line2YPos( bvr.LineZeroPos, line, offset );
        }

        /// <summary>
        /// Called for a changed element. It invalidates the arrange of the nearest XLinkedPanel
        /// ancestor, since only positions change, not sizes.
        /// </summary>
        private static void OnPositioningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement element = d as UIElement;

            if (element != null) {
                XLinkedPanel parent = GenMethods_Silverlight.GetFirstParentOfType<XLinkedPanel>( element, true );
                if (parent != null) {
                    parent.InvalidateArrange();
                }
            }
        }

        private double widthIncludingFreeText;
        private Session sess;

        /// <summary>
        /// Every music-object control is measured with the full available size. Free-text marks may
        /// extend past the calculator's right edge, so their right edges raise
        /// WidthIncludingFreeText. The returned width excludes them.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            double measureWidth = 0;
            foreach (ControlMusObjBase child in Children.OfType<ControlMusObjBase>()) {
                child.Measure( availableSize );

                if (child is TextMarkControl) {
                    VR_TextMark vr = child.M as VR_TextMark;
                    if (vr.MRGeneric.TMType.IsFreeTextType()) {
                        double w = vr.CalcLeftRelativeToBar() + child.DesiredSize.Width;
                        if (measureWidth < w) measureWidth = w;
                    }
                }
            }
            // Width is the calculator's last sent-out right edge, or 0 when none is attached, but
            // never less than MinWidth. Height is the bar's bottom minus its top, but never less
            // than MinHeight.
            double width = Math.Max( MinWidth, posXCalculator == null ? 0 : posXCalculator.RightLastSentOut );

            double height = Math.Max( (double)( bvr.Bottom - bvr.Top ), MinHeight );

            WidthIncludingFreeText = Math.Max( width, measureWidth );

            Debug.Assert( suppressInvalidateLineZeroChanged == false );
            suppressInvalidateLineZeroChanged = true;
            suppressInvalidateLineZeroChanged = false;

            return new Size( width, height );
        }

        /// <summary>
        /// Works out the content height from drawn objects' areas of influence, places each child,
        /// then clamps the result to finalSize.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) {
            

            ControlMusObjBase[] kids = Children.OfType<ControlMusObjBase>().ToArray();
            ControlMusObjBase[] kidsDrawn = kids.Where(a => a.M.MusicRepresentation.DontDraw == false).ToArray();

            double width = Math.Max( MinWidth, posXCalculator == null ? 0 : posXCalculator.RightLastSentOut );

            // The top is clamped to at most 0 and the bottom to at least 0. For example, tops of
            // -5 and bottoms of 30 give top -5 and height 35. With no drawn children both are 0.
            int top = kidsDrawn.Any() ? Math.Min( kidsDrawn.Min( a => a.M.AreaOfInfluence.Top ), 0 ) : 0;
            double height = kidsDrawn.Any() ? Math.Max( kidsDrawn.Max( a => a.M.AreaOfInfluence.Bottom ), 0 ) - top : 0;
            // The bar's last calculated height and text width act as lower limits.
            height = Math.Max( height, bvr.Height_LastCalculated );
            width = Math.Max( width, bvr.widthIncludingText_LastCalculated );

            foreach (ControlMusObjBase kid in kids) {
                Rect rect = ArrangeSingleItem( kid );

                // Children with DontDraw set are still arranged but do not stretch the height.
                if (kid.M.MusicRepresentation.DontDraw == false) {
                    // This is the drawn rectangle: the arranged rect shifted by the white space on
                    // the left and top, with the area of influence's own size.
                    Rect r2 = new Rect( rect.Left + kid.M.AreaOfInfluenceDouble.WhiteSpaceLeft,
                                        rect.Top + kid.M.AreaOfInfluenceDouble.WhiteSpaceTop,
                                        kid.M.AreaOfInfluenceDouble.AOI.Width,
                                        kid.M.AreaOfInfluenceDouble.AOI.Height );
                    if (r2.Bottom > height) height = r2.Bottom;
                }
            }

            width = Math.Min( finalSize.Width, width );
            height = Math.Min( height, finalSize.Height );

            invalidate_checkPosX = false;
            this.invalidate_OldLineZero = null;
            // The snapshot is retaken after layout, so the next check compares against the
            // positions this arrange used.
            Invalidate_PosXPositions = posXCalculator.GetAllPositions();

            return new Size( width, height );
        }

        private Rect ArrangeSingleItem(ControlMusObjBase child) {
            Rect rect = GetChildLocation( child );
            child.Arrange( rect );
            return rect;
        }
        /// <summary>
        /// Area-of-influence tops are relative to line zero. For example, line zero at y 20, top
        /// white space 3 and area top -10 give y = 20 - 3 - 10 = 7.
        /// </summary>
        private Rect GetChildLocation(ControlMusObjBase child) {
            double width = child.DesiredSize.Width;// not what you might think. This has been implicitly set by .Measure on this child.
            double height = child.DesiredSize.Height;

            RectangleInt r = child.M.AreaOfInfluence;

            double x = child.M.CalcLeftRelativeToBar();
            double thickLineWhiteSpace = child.M.AreaOfInfluenceDouble.WhiteSpaceTop;
            double y =  GetY( 0 ) - thickLineWhiteSpace + r.Top;

            Rect rect = new Rect( x, y, width, height );
            return rect;
        }

        /// <summary>
        /// The calculator is attached before the loop over the kids, because AddObj returns early
        /// while no calculator is set.
        /// </summary>
        internal void OnBarControlAttach(BarVisualRep b, Session sessionCurr) {
            this.bvr = b;
            this.sess = sessionCurr;
            AttachToPosXCalc(b.b.PosX);

            invalidate_checkPosX = false;
            this.invalidate_OldLineZero = null;
            InvalidateLayoutItems.Clear();
            LayoutInvalidated = bvr.NotifyLayoutInvalidated;

            foreach (VR_MusObj kid in b.Kids) {
                AddObj( kid );
            }
        }

        private void OnBarControlAttach_PrepRect(Rectangle r) {
            r.Width = sess.P.stemWidth * 2;
            r.Height = sess.Line2YPos( 0, 10 );
        }

        /// <summary>
        /// The calculator is unsubscribed first. The music objects are copied to an array before
        /// removal, because RemoveChild changes Children during the loop.
        /// </summary>
        internal void OnBarControlDetach() {
            DetachFromPosXCalc();

            VR_MusObj[] kids = Children.OfType<ControlMusObjBase>().Select(a => a.M).ToArray();
            for (int i = 0; i < kids.Length; i++) {
                this.RemoveChild( kids[i] );
            }

            this.posXCalculator = null;
            this.bvr = null;

            this.Invalidate_PosXPositions = null;
            invalidate_checkPosX = false;
            invalidate_OldLineZero = null;
            InvalidateLayoutItems.Clear();
            LayoutInvalidated = null;
            this.sess = null;
        }





        #region AOI-dependant positioning

        internal void AttachToPosXCalc(XPosCalculator2 newVal) {
            this.posXCalculator = newVal;
            Invalidate_PosXPositions = posXCalculator.GetAllPositions();
            posXCalculator.RightChanged += posXCalculator_RightChanged;
        }

        /// <summary>
        /// Only unsubscribes the handler; the field itself is cleared by OnBarControlDetach.
        /// </summary>
        internal void DetachFromPosXCalc() {
            if (this.posXCalculator != null) {
                posXCalculator.RightChanged -= posXCalculator_RightChanged;
            }
        }
        /// <summary>
        /// A change of the right edge is handled like a key x-value change, with null args. It
        /// flags the position check and notifies the bar.
        /// </summary>
        private void posXCalculator_RightChanged(object sender, EventArgs_ChangedGeneric<int> e) {
            posXCalculator_KeyXValChanged( null );
        }
        private void posXCalculator_KeyXValChanged(EventArgs_AOIsNeedRecalculating e) {
            invalidate_checkPosX = true;
            LayoutInvalidated();
        }

        /// <summary>
        /// If an object asks again before the next check, its first entry is kept, so the
        /// comparison stays against its area before the first change.
        /// </summary>
        public void RequestInvalidation(VR_MusObj obj, RectangleInt AOIB4Change, bool invalidateArrangeRatherThanMeasure) {
            if (!InvalidateLayoutItems.Any( a => a.obj2Invalidate == obj )) {// check for existing value
                InvalidateLayoutItems.Add( new AOIChangedEntry( obj, AOIB4Change, invalidateArrangeRatherThanMeasure ) );
            }
        }

        /// <summary>
        /// Changed x positions force a measure, and all other checks are skipped. Otherwise, a
        /// moved line zero forces an arrange. Then each entry whose area of influence differs from
        /// its saved one invalidates an arrange, or a measure, after which the loop stops. The flag
        /// and the list are cleared in every case.
        /// </summary>
        internal void CheckForInvalidateRequests() {

            bool m2 = false;
            if (invalidate_checkPosX && Invalidate_PosXPositions != null &&
                !posXCalculator.GetAllPositions().ArrayContentsMatch( Invalidate_PosXPositions )) {

                InvalidateMeasure();
                m2 = true;

            }

            if (!m2) {
                bool willHandleMeasureElsewhere = false;
                if (invalidate_OldLineZero != null && invalidate_OldLineZero != bvr.LineZeroPos) {
                    InvalidateArrange();
                    willHandleMeasureElsewhere = true;
                }

                foreach (var v in InvalidateLayoutItems) {
                    if (v.obj2Invalidate .AreaOfInfluence != v.AOIB4Change) {
                        if (v.invalidateArrangeRatherThanMeasure) {
                            if (willHandleMeasureElsewhere == false) {
                                InvalidateArrange();
                            }
                        } else {
                            InvalidateMeasure();
                            break;
                        }
                    }
                }
            }

            invalidate_checkPosX = false;
            InvalidateLayoutItems.Clear();
        }

        #endregion




    }
}
