/*
 * A WrapPanel whose children can be hidden through the attached Hidden property while still
 * staying in Children. Both MeasureOverride and ArrangeOverride walk the children in order and get
 * each one's size from MeasureArrange_GetItemSize, which gives zero for hidden children. Each pass
 * starts a new line when the next child would overflow the length along Orientation.
 * ArrangeOverride passes each finished line to ArrangeLine, which lays its children end to end.
 * Setting Hidden on a child invalidates the measure of a WrapPanel2 ancestor, so line breaks are
 * worked out again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary {
    public class WrapPanel2 : WrapPanel {
        /// <summary>
        /// No default value is given in the metadata, so the default is the first member, Showing,
        /// and children are visible until Hidden is set.
        /// </summary>
        public static readonly DependencyProperty HiddenProperty = DependencyProperty.RegisterAttached(
            "Hidden", typeof( HiddenStatus ), typeof( WrapPanel2 ),
            new PropertyMetadata( OnHiddenChanged ) );
        public enum HiddenStatus {
            Showing, Hidden
        }
        public static void SetHidden(UIElement element, HiddenStatus value) {
            element.SetValue( HiddenProperty, value );
        }
        public static HiddenStatus GetHidden(UIElement element) {
            return (HiddenStatus)element.GetValue( HiddenProperty );
        }
        /// <summary>
        /// Hiding or showing one child changes where every later line breaks, so the ancestor
        /// panel's measure is invalidated rather than just this element's.
        /// </summary>
        private static void OnHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement element = d as UIElement;

            if (element != null) {

                var parent = GenMethods_Silverlight.GetFirstParentOfType<WrapPanel2>( element, true );
                if (parent != null) {
                    parent.InvalidateMeasure();
                }
            }
        }
        // Measure the children
        protected override Size MeasureOverride(Size constraint) {
            // Direct is the length along Orientation (width when horizontal) and Indirect is the
            // length across it. lineSize holds the line being filled, and panelSize holds the
            // lines completed so far.
            Orientation o = Orientation;
            OrientedSize lineSize = new OrientedSize( o );
            OrientedSize panelSize = new OrientedSize( o );

            OrientedSize sz = new OrientedSize( o, constraint.Width, constraint.Height);

            double it_Width = ItemWidth;
            double it_height = ItemHeight;
            bool hasFixedWidth = !Double.IsNaN( it_Width );
            bool hasFixedHeight = !Double.IsNaN( it_height );

            // ItemWidth and ItemHeight are NaN when not set. In that case children are measured
            // against the full constraint in that dimension.
            Size fixedChildSize = new Size( (hasFixedWidth) ? it_Width : constraint.Width,
                                            (hasFixedHeight) ? it_height : constraint.Height );

            foreach (UIElement child in this.Children) {
                child.Measure( fixedChildSize );

                OrientedSize childSize;
                bool showing;
                MeasureArrange_GetItemSize( o, it_Width, it_height, hasFixedWidth, hasFixedHeight, child, out childSize, out showing );

                if (lineSize.Direct + childSize.Direct > sz.Direct) {
                    panelSize.Direct = Math.Max( lineSize.Direct, panelSize.Direct );
                    panelSize.Indirect += lineSize.Indirect;
                    lineSize = childSize;

                    // A child longer than the whole available length takes a line to itself. The
                    // next child then starts on a fresh, empty line.
                    if (childSize.Direct > sz.Direct) {
                        panelSize.Direct = Math.Max( childSize.Direct, panelSize.Direct );
                        panelSize.Indirect += childSize.Indirect;
                        lineSize = new OrientedSize( o );
                    }
                } else {
                    lineSize.Direct += childSize.Direct;
                    lineSize.Indirect = Math.Max( lineSize.Indirect, childSize.Indirect );
                }
            }
            // The last open line is added after the loop. With no children, the size returned is
            // zero.
            panelSize.Direct = Math.Max( lineSize.Direct, panelSize.Direct );
            panelSize.Indirect += lineSize.Indirect;

            return new Size( panelSize.Width, panelSize.Height );
        }

        // Arrange the children
        protected override Size ArrangeOverride(Size finalSize) {
            Orientation o = Orientation;
            OrientedSize lineSize = new OrientedSize( o );
            // Only the Direct part of the final size is used here, as the length at which lines
            // wrap.
            OrientedSize panelSize = new OrientedSize( o, finalSize.Width, finalSize.Height );

            Double it_Width = ItemWidth;
            Double it_height = ItemHeight;
            bool hasFixedWidth = !double.IsNaN( it_Width );
            bool hasFixedHeight = !double.IsNaN( it_height );

            double uvStart = 0;

            // uvSize is the fixed item length along Orientation, or null so that ArrangeLine uses
            // each child's desired length instead.
            double? uvSize = (o == Orientation.Horizontal) ? (hasFixedWidth ? it_Width : (double?)null)
                                                           : (hasFixedHeight ? it_height : (double?)null);

            UIElementCollection children = this.Children;
            int count = children.Count;
            int lineStart = 0;
            // This is cleared whenever a line is arranged and set by any showing child seen since.
            // It decides whether the last line gets arranged.
            bool finalDeterminedSize = false;

            for (int i = 0; i < count; i++) {
                UIElement child = children[i];

                OrientedSize childSize;
                bool showing;
                MeasureArrange_GetItemSize( o, it_Width, it_height, hasFixedWidth, hasFixedHeight, child, out childSize, out showing );

                if (lineSize.Direct + childSize.Direct > panelSize.Direct) {
                    // The line ending just before the overflowing child is placed at offset
                    // uvStart, with the line's largest cross length as its thickness.
                    ArrangeLine( lineStart, i, uvSize, uvStart, lineSize.Indirect );
                    finalDeterminedSize = false;
                    uvStart += lineSize.Indirect;
                    lineSize = childSize;
                    lineStart = i;

                    if (childSize.Direct > panelSize.Direct) {
                        // The oversized child is arranged alone on its own line. The new
                        // lineStart then points past it.
                        ArrangeLine( i, i + 1, uvSize, uvStart, childSize.Indirect );
                        uvStart += lineSize.Indirect;
                        lineSize = new OrientedSize( o );
                        lineStart = i + 1;
                    }
                } else {
                    lineSize.Direct += childSize.Direct;
                    lineSize.Indirect = Math.Max( lineSize.Indirect, childSize.Indirect );
                }
                finalDeterminedSize |= showing;
            }
            // The trailing line is arranged only when at least one showing child was met since the
            // last break. lineStart < count avoids an empty range when the last child was
            // oversized and already placed alone.
            if (finalDeterminedSize && lineStart < count) {
                ArrangeLine( lineStart, count, uvSize, uvStart, lineSize.Indirect );
            }

            // The panel always claims exactly the size it was given.
            return finalSize;
        }

        private static void MeasureArrange_GetItemSize(Orientation o, double itemWidth, double itemHeight, bool hasFixedWidth, bool hasFixedHeight, UIElement element, out OrientedSize elementSize, out bool isShowing) {

            // The attached value is read as an object and compared with the boxed Showing value.
            // Any other value counts as hidden.
            isShowing = element.GetValue( HiddenProperty ).Equals( HiddenStatus.Showing );
            if (isShowing) {
                elementSize = new OrientedSize(
                    o,
                    hasFixedWidth ? itemWidth : element.DesiredSize.Width,
                    hasFixedHeight ? itemHeight : element.DesiredSize.Height );
            } else {
                elementSize = new OrientedSize( o, 0.0, 0.0 );
            }
        }

        /// <summary>
        /// Places children lineStart up to lineEnd (exclusive) one after another along Orientation.
        /// Every child gets the line's full cross thickness, indirectGrowth, at cross offset
        /// indirectOffset.
        /// </summary>
        private void ArrangeLine(int lineStart, int lineEnd, double? directDelta, double indirectOffset, double indirectGrowth) {
            double directOffset = 0;

            Orientation o = Orientation;
            bool isHorizontal = ( o == Orientation.Horizontal );

            UIElementCollection children = this.Children;

            for (int i = lineStart; i < lineEnd; i++) {
                UIElement child = children[i];
                OrientedSize childSize = new OrientedSize( o, child.DesiredSize.Width, child.DesiredSize.Height );

                double directGrowth;
                if (child.GetValue( HiddenProperty ).Equals( HiddenStatus.Showing)) {
                    // A hidden child gets a zero-length rect at the current offset, so it takes no
                    // space and the next child starts at the same place.
                    directGrowth = (directDelta.HasValue) ? directDelta.Value : childSize.Direct;
                }
                else {
                    directGrowth = 0;
                }

                Rect rect =
                    isHorizontal ? new Rect( directOffset, indirectOffset, directGrowth, indirectGrowth )
                                 : new Rect( indirectOffset, directOffset, indirectGrowth, directGrowth );

                child.Arrange( rect );
                directOffset += directGrowth;
            }
        }
    }

}
