/*
 * Stacks the children top to bottom when StretchHorizontally is true, or left to right when it is
 * false. One scale factor makes their summed extent fill the height or the width. MeasureOverride
 * and SetScale compute that factor the same way, the second from the final arrange size.
 * ArrangeOverride applies it through one ScaleTransform, so positions are multiplied by it and
 * sizes across the stack are divided by it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Panel that stacks its children and scales them uniformly to fill the available height, or the available width when not stretching horizontally.
    /// </summary>
    public class Viewbox_Edit : Panel
    {
        private bool _stretchHorizontally = true;

        public bool StretchHorizontally
        {
            get { return _stretchHorizontally; }
            set
            {
                _stretchHorizontally = value;
                // The orientation changes both measuring and arranging, so a new measure pass is
                // requested.
                InvalidateMeasure();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double maxSize = 0,
                    maxOppositeDimension = 0;

            // Unconstrained measuring makes DesiredSize report each child's natural size before
            // scaling.
            var size = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            if (StretchHorizontally)
            {
                foreach (UIElement child in Children)
                {
                    child.Measure(size);
                    if (child.DesiredSize.Width > maxOppositeDimension)
                    {
                        maxOppositeDimension = child.DesiredSize.Width;
                    }
                    maxSize += child.DesiredSize.Height;
                }

                // Under an unbounded height the natural total is used, which gives a scale of 1. A
                // zero total also gives 1, so there is no division by zero.
                if (availableSize.Height == Double.PositiveInfinity)
                {
                    availableSize.Height = maxSize;
                }
                scale = 0 == maxSize
                    ? 1
                    : availableSize.Height / maxSize;
                if (availableSize.Width == Double.PositiveInfinity)
                {
                    availableSize.Width = maxOppositeDimension;
                }
            }
            else
            {

                foreach (UIElement child in Children)
                {
                    child.Measure(size);
                    if (child.DesiredSize.Height > maxOppositeDimension)
                    {
                        maxOppositeDimension = child.DesiredSize.Height;
                    }
                    maxSize += child.DesiredSize.Width;
                }

                if (availableSize.Width == Double.PositiveInfinity)
                {
                    availableSize.Width = maxSize;
                }
                scale = 0 == maxSize
                    ? 1
                    : availableSize.Width / maxSize;
                if (availableSize.Height == Double.PositiveInfinity)
                {
                    availableSize.Height = maxOppositeDimension;
                }
            }
            // Any infinite side is replaced by the content extent, and the panel claims all the
            // space it is offered.
            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // finalSize can differ from the size passed to measure, so the scale is recomputed
            // from the DesiredSize values of the last measure.
            SetScale(finalSize);

            Transform transform = new ScaleTransform();
            transform.SetValue(ScaleTransform.ScaleXProperty, scale);
            transform.SetValue(ScaleTransform.ScaleYProperty, scale);

            double offset = 0,
                    sizeCounter = 0;

            foreach (UIElement child in Children)
            {
                child.RenderTransform = transform;
                if (StretchHorizontally)
                {
                    // Example: heights 20 and 30 with a final height of 100 give a scale of 2. The
                    // second child is arranged at y 40 and renders 60 high, ending at 100. With a
                    // width of 300, each child is arranged 150 wide and renders 300 wide.
                    child.Arrange(new Rect(new Point(0, scale*offset),
                                            new Size(finalSize.Width / scale,
                                                     child.DesiredSize.Height)));

                    offset += child.DesiredSize.Height;
                }
                else
                {
                    // The same rule applies along x, and dividing the height makes the rendered
                    // height equal finalSize.Height.
                    child.Arrange(new Rect(new Point(scale*sizeCounter, 0),
                                            new Size(child.DesiredSize.Width,
                                                     finalSize.Height/scale)));
                    sizeCounter += child.DesiredSize.Width;
                }
            }
            return finalSize;
        }

        /// <summary>
        /// Stays 0 until the first measure, then is set by MeasureOverride and again by SetScale.
        /// </summary>
        private double scale = 0;

        /// <summary>
        /// Does not measure the children, so it relies on an earlier measure pass.
        /// </summary>
        protected void SetScale(Size availableSize)
        {
            double maxSize = 0,
                    maxOppositeDimension = 0;

            if (StretchHorizontally)
            {
                foreach (UIElement child in Children)
                {
                    if (child.DesiredSize.Width > maxOppositeDimension)
                    {
                        maxOppositeDimension = child.DesiredSize.Width;
                    }
                    maxSize += child.DesiredSize.Height;
                }

                scale = 0 == maxSize
                    ? 1
                    : availableSize.Height / maxSize;
            }
            else
            {
                foreach (UIElement child in Children)
                {
                    if (child.DesiredSize.Height > maxOppositeDimension)
                    {
                        maxOppositeDimension = child.DesiredSize.Height;
                    }
                    maxSize += child.DesiredSize.Width;
                }

                scale = 0 == maxSize
                    ? 1
                    : availableSize.Width / maxSize;
            }
        }
    }
}
