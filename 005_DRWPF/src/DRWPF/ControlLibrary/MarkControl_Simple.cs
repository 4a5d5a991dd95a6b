/*
 * Draws a simple mark as the single templated Path "path1", whose geometry comes from an attached
 * property. That geometry is looked up by a key built from the mark type. Clickable width and
 * height are held in two further attached properties, set from the mark type at the same time. A
 * MarkType state change arrives through GoToState as a Tuple of mark type and connected-barline
 * flag. For mark types whose image flips with stem direction, the path is mirrored vertically when
 * the auto-arrange direction is Down. Attaching and detaching register and clear this control on
 * its VR_Mark_Simple, which lets the control be recycled.
 */
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    public class MarkControl_Simple : ControlMusObjBase, IRecyclable<VR_Mark_Simple>
    {
        //Marktype state
        #region MarkType
        public static readonly DependencyProperty MarkTypeStateProperty;

        public static Geometry GetMarkTypeState(MarkControl_Simple tb)
        {
            return tb.GetValue(MarkTypeStateProperty) as Geometry;
        }

        public static void SetMarkType_State(MarkControl_Simple tb, MarkType s, bool connectedBarline)
        {
            // The key is the declared name of the mark type, with "_Conn" appended for a connected
            // barline; for example, a name "X" with a connected barline gives "X_Conn".
            string key = s.ToDeclaredName() + (connectedBarline?"_Conn":"");

            // Mark types related to NONE get no geometry, so nothing is drawn for them.
            Geometry newpath = s.MarkTypesAreRelated(MarkType.NONE) ? null : PAC_Base.GetPathByKey(key);

            object oldpath = tb.GetValue(MarkTypeStateProperty);

            bool updatePathRequired = oldpath == null || (!oldpath.Equals(newpath));

            SetMarkTypeState(tb, newpath);

            // The clickable size depends only on the mark type, not on the connected-barline flag.
            Size clickableSize = PAC_Base.GetClickablePathSize(s);
            SetClickableRegionHeightState(tb, clickableSize.Height);
            SetClickableRegionWidthState(tb, clickableSize.Width);
        }

        public static void SetMarkTypeState(MarkControl_Simple tb, Geometry s)
        {
            tb.SetValue(MarkTypeStateProperty, s);
        }

        #endregion

        #region Clickable Region Height
        public static readonly DependencyProperty ClickableRegionHeightStateProperty;

        public static double GetClickableRegionHeightState(MarkControl_Simple tb)
        {
            return (double)tb.GetValue(ClickableRegionHeightStateProperty);
        }

        public static void SetClickableRegionHeightState(MarkControl_Simple tb, double s)
        {
            tb.SetValue(ClickableRegionHeightStateProperty, s);
        }
        #endregion

        #region Clickable Region Width
        public static readonly DependencyProperty ClickableRegionWidthStateProperty;

        public static double GetClickableRegionWidthState(MarkControl_Simple tb)
        {
            return (double)tb.GetValue(ClickableRegionWidthStateProperty);
        }

        public static void SetClickableRegionWidthState(MarkControl_Simple tb, double s)
        {
            tb.SetValue(ClickableRegionWidthStateProperty, s);
        }
        #endregion

        private Path path1;
        internal MarkType MRGenericMarktype;
        private AutoArrangeDirection AAD;
        private bool flipped;

        protected override bool IsAllowedNotActivatedFocusState { get { return false; } }

        static MarkControl_Simple()
        {
            // Registered with no change callback, so setting the geometry runs no code in this
            // class.
            MarkTypeStateProperty = DependencyProperty.RegisterAttached("MarkTypeState", typeof(Geometry), typeof(MarkControl_Simple), new FrameworkPropertyMetadata((PropertyChangedCallback)null));
            // Both clickable dimensions default to 0.0 until SetMarkType_State sets them.
            ClickableRegionHeightStateProperty = DependencyProperty.RegisterAttached("ClickableRegionHeightState", typeof(double), typeof(MarkControl_Simple), new FrameworkPropertyMetadata(0.0));
            ClickableRegionWidthStateProperty = DependencyProperty.RegisterAttached("ClickableRegionWidthState", typeof(double), typeof(MarkControl_Simple), new FrameworkPropertyMetadata(0.0));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MarkControl_Simple), new FrameworkPropertyMetadata(typeof(MarkControl_Simple)));
        }

       
        

        public MarkControl_Simple()
            : base()
        {
        }

        public override void OnApplyTemplate()
        {
            path1 = GetTemplateChild("path1") as Path;
            // The centre origin makes a ScaleY of -1 mirror the path in place, not around its top
            // edge.
            path1.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            path1.RenderTransform = new ScaleTransform();

            base.OnApplyTemplate();

            // The direction may have been set during AttachOverride before path1 existed, so it is
            // applied again here.
            SetFlippedFromAutoArrangeDir();
        }

        protected override void AttachOverride()
        {
            base.AttachOverride();

            (M as VR_Mark_Simple).SetControl(this);

            Mark m = M.MusicRepresentation as Mark;
            MRGenericMarktype = m.Marktype;

            // The direction is stored even if the template is not yet applied; the flip itself
            // waits for LoadComplete.
            SetAutoArrangeDirection(m.AutoArrangeDir);
        }

        protected override void DetachOverride()
        {
            (M as VR_Mark_Simple).SetControl(null);
            base.DetachOverride();
        }

        public void Attach_Override(VR_Mark_Simple content)
        {
            // Attach_Override and Detach_Override pass the recycling calls straight to the base
            // Attach and Detach.
            Attach(content);
        }

        public void Detach_Override()
        {
            Detach(M);
        }

        public override void GoToState(object state, VR_StateFamily fam)
        {
            if (fam == VR_StateFamily.MarkType)
            {
                // The state must be a Tuple of mark type and connected-barline flag, as
                // SetMarkType_State expects.
                Tuple<MarkType, bool> tm = state as Tuple<MarkType, bool>;
                SetMarkType_State(this, tm.Item1, tm.Item2);
                return;
            }

            base.GoToState(state, fam);
        }

        public void SetAutoArrangeDirection(AutoArrangeDirection newAAD)
        {
            AAD = newAAD;
            SetFlippedFromAutoArrangeDir();
        }

        private void SetFlippedFromAutoArrangeDir()
        {
            // Nothing happens while LoadComplete is false, so path1 and its transform are only
            // touched after loading.
            if (LoadComplete)
            {
                if (MRGenericMarktype.StemDirectionFlipsImage())
                {
                    // For example, a flipping mark type with direction Down gets ScaleY -1; Up or
                    // any other direction resets the scale to 1.
                    if (AAD == AutoArrangeDirection.Down)
                    {
                        (path1.RenderTransform as ScaleTransform).ScaleY = -1.0;
                        flipped = true;
                    }
                    else
                    {
                        ResetFlip();
                    }
                }
                else
                {
                    ResetFlip();
                }

            }
        }

        private void ResetFlip()
        {
            // The flipped flag skips the reset when the path was never mirrored.
            if (flipped && LoadComplete)
            {
                (path1.RenderTransform as ScaleTransform).ScaleY = 1.0;
                flipped = false;
            }
        }

    }
}
