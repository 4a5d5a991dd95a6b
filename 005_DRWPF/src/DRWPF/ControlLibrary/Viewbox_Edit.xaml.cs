using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Lays out its children in a single stack and scales them all by one uniform factor so the
    /// stack fills the panel along the stacking direction.
    /// </summary>
    public class Viewbox_Edit : Panel
    {

       

        /// <summary>
        /// Backing field for the StretchHorizontally property.
        ///
        /// Set to true by default.
        /// </summary>
        private bool _stretchHorizontally = true;

        /// <summary>
        /// Indicates whether the child controls should be stretched horizontally or vertically.
        /// </summary>
        /// <value>
        /// <c>true</c> if the child controls should be stretched horizontally; otherwise, <c>false</c>.
        /// </value>
        public bool StretchHorizontally
        {
            get { return _stretchHorizontally; }
            set
            {
                _stretchHorizontally = value;
                // The scale and stacking direction both depend on this flag, so changing it
                // invalidates the measure and a new layout pass runs.
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// The calculated scale between the original size of the controls within and the measured size.
        /// </summary>
        private double scale;

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The scale is recalculated from the final size because the arrange size can differ
            // from the size passed to measure.
            SetScale(finalSize);
            Transform scaler = new ScaleTransform();
            scaler.SetValue(ScaleTransform.ScaleXProperty, scale);
            scaler.SetValue(ScaleTransform.ScaleYProperty, scale);

            double location = 0;
            double overallOffset = 0;
            foreach (UIElement child in Children)
            {
                ((UIElement)child).RenderTransform = scaler;
                if (StretchHorizontally)
                {
                    // Children are arranged in unscaled units and then scaled by the render
                    // transform. Dividing the width by the scale means the scaled width equals the
                    // panel width. With a scale of 0.5 and a final width of 200, a child is
                    // arranged 400 wide and drawn 200 wide.
                    child.Arrange(new Rect(new Point(0, scale*location),
                        new Size(finalSize.Width/scale, child.DesiredSize.Height)));
                    // The offset accumulates unscaled heights and is multiplied by the scale when
                    // placed, so each child starts where the scaled previous one ends.
                    location += child.DesiredSize.Height;
                }
                else
                {
                    child.Arrange(new Rect(new Point(scale*overallOffset, 0), new Size(child.DesiredSize.Width, finalSize.Height/scale)));
                    overallOffset += child.DesiredSize.Width;
                }
            }
            return finalSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double totalPosition = 0;
            double maxWidth = 0;

            var infiniteSize = new Size(Double.PositiveInfinity, Double.PositiveInfinity);

            if (StretchHorizontally)
            {
                foreach (UIElement child in Children)
                {
                    // Each child is measured with unlimited space so that its natural size is what
                    // gets scaled.
                    child.Measure(infiniteSize);
                    if (child.DesiredSize.Width > maxWidth)
                        maxWidth = (child.DesiredSize).Width;
                    totalPosition += (child.DesiredSize).Height;
                }
                // With no children or zero total height the scale stays at 1, which avoids
                // dividing by zero. An available height of 100 over children totalling 400 gives a
                // scale of 0.25.
                if (Double.IsPositiveInfinity(availableSize.Height))
                    availableSize.Height = totalPosition;
                scale = totalPosition == 0 ? 1 : availableSize.Height/totalPosition;
                // An infinite width cannot be returned as a desired size, so the widest child's
                // unscaled width is used instead.
                if (availableSize.Width == Double.PositiveInfinity)
                    availableSize.Width = maxWidth;
            }
            else
            {
                foreach (UIElement child in Children)
                {
                    child.Measure(infiniteSize);
                    if (child.DesiredSize.Height > totalPosition)
                        totalPosition = (child.DesiredSize).Height;
                    maxWidth += (child.DesiredSize).Width;
                }
                // This is the same rule along the width. The scale is 1 when the children have no
                // width.
                if (Double.IsPositiveInfinity(availableSize.Width))
                    availableSize.Width = maxWidth;
                scale = maxWidth == 0 ? 1 : availableSize.Width/maxWidth;
                if (availableSize.Height == Double.PositiveInfinity)
                    availableSize.Height = totalPosition;
            }
            return availableSize;
        }

        /// <summary>
        /// Calculates the scaling required to fit all the child controls within the given size according to
        /// <see cref="StretchHorizontally"/>. The scaling factor is stored in the <see cref="scale"/> field.
        /// </summary>
        /// <param name="availableSize">The size available to fit all the child controls in.</param>
        protected void SetScale(Size availableSize)
        {
            double totalPosition = 0;
            double maxWidth = 0;
            if (StretchHorizontally)
            {
                foreach (UIElement child in Children)
                {
                    if (child.DesiredSize.Width > maxWidth)
                        maxWidth = (child.DesiredSize).Width;
                    totalPosition += (child.DesiredSize).Height;
                }
                scale = totalPosition == 0 ? 1 : availableSize.Height/totalPosition;
            }
            else
            {
                foreach (UIElement child in Children)
                {
                    if (child.DesiredSize.Height > totalPosition)
                        totalPosition = (child.DesiredSize).Height;
                    maxWidth += (child.DesiredSize).Width;
                }
                scale = maxWidth == 0 ? 1 : availableSize.Width/maxWidth;
            }
        }
    }
}
