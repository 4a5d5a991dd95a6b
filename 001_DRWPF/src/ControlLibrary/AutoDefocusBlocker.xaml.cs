/*
 * Runs a full-window overlay that grabs focus-ending input while one control is being edited.
 * Attach records the control (unwrapping a TextMarkControl to its inner tb), finds the nearest
 * IDefocuser ancestor once, shows the overlay, suppresses the shared key manager and pushes a
 * guide-picking line state. The overlay is clipped so the attached control stays reachable through
 * a hole. A left click on the overlay, Escape in the control, or an automation click runs
 * ForceDefocus. Losing focus runs Detach alone, which undoes the show, suppression and push and
 * resets the program mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Automation.Peers;
using DRWPF.ControlLibrary.AutomationPeers;
using DRWPF.HighLevel;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Media;
using ST.ControlLibrary;
using DRWPF.SydeRio;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
    public partial class AutoDefocusBlocker : UserControl
    {
        /// <summary>
        /// The control being guarded; null means not attached.
        /// </summary>
        Control intItem;
        IEnsureDefocusAction callbackOnDefocus;
        /// <summary>
        /// Resolved on the first Attach and kept for later attaches; its Control form sizes the
        /// overlay.
        /// </summary>
        IDefocuser parentDefocuser;
        Control parentDefocuser_contr;
        /// <summary>
        /// Re-entrancy guard for ForceDefocus while the callback and parent defocus run.
        /// </summary>
        private bool forceDefocusInProg = false;

        bool IsAttached { get { return intItem != null; } }

        public AutoDefocusBlocker()
        {
            this.InitializeComponent();
            // A large ZIndex keeps the overlay above sibling elements of the same Panel.
            Panel.SetZIndex(this, 32757);
        }

        /// <summary>
        /// Shared by the attached control's and the parent's SizeChanged, and called directly with
        /// nulls from Attach; the clip is only rebuilt while the overlay is shown.
        /// </summary>
        void parentWindowOrAttached_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (c.Visibility == Visibility.Visible)
                SetSize();
        }

        /// <summary>
        /// Attaches this to the given Control and enables this
        /// </summary>
        public void Attach(Control con, IEnsureDefocusAction _callbackOnDefocus)
        {
            // The callback is replaced even when the same control is attached again, before the
            // early return.
            callbackOnDefocus = _callbackOnDefocus;
            if (con == this.intItem || (con is TextMarkControl && (con as TextMarkControl).tb == this.intItem))
                return;

            if (con is TextMarkControl)
                con = (con as TextMarkControl).tb;

            this.intItem = con;
            this.intItem.LostFocus += intItem_LostFocus;
            this.intItem.SizeChanged += parentWindowOrAttached_SizeChanged;
            intItem.PreviewKeyDown += intItem_PreviewKeyDown;

            if (parentDefocuser == null)
            {
                parentDefocuser_contr = GenMethods_Silverlight.GetFirstParentOfType_AnyType<IDefocuser>(this, true) as Control;
                parentDefocuser = parentDefocuser_contr as IDefocuser;
                parentWindowOrAttached_SizeChanged(null, null);
                this.parentDefocuser_contr.SizeChanged += parentWindowOrAttached_SizeChanged;
            }

            c.Visibility = Visibility.Visible;

            KeyPressedManager.suppress.Suppress = true;
            BarVisualRep.GuidePicking_Line_Push(false);

            // Sizing runs after c is made visible, because the size handler skips the work while c
            // is hidden.
            SetSize();
        }

        private void intItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Escape counts; marking it handled keeps the control from also acting on
            // it.
            if (IsAttached && Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Escape)
            {
                e.Handled = true;
                ForceDefocus();
            }

        }

        private void Detach(bool SAFETY_IgnoreIsAttachedError = false)
        {
            if (!IsAttached)
                return;

            this.intItem.LostFocus -= intItem_LostFocus;
            this.intItem.SizeChanged -= parentWindowOrAttached_SizeChanged;
            this.intItem = null;
            callbackOnDefocus = null;

            // Hiding c also stops further SizeChanged calls from resizing, since they check its
            // visibility.
            c.Visibility = Visibility.Collapsed;

            // These rollbacks pair with the Suppress and Push done in Attach, so each attach must
            // be matched by one detach.
            KeyPressedManager.suppress.RollBack();
            BarVisualRep.GuidePicking_Line_Rollback();
            ModeManager.SetMode(ProgMode.None);
        }

        void intItem_LostFocus(object sender, RoutedEventArgs e)
        {
            Detach(true);
        }

        private void SetSize()
        {
            try
            {
                // The overlay covers the whole IDefocuser parent.
                r.Width = parentDefocuser_contr.ActualWidth;
                r.Height = parentDefocuser_contr.ActualHeight;
                GeometryGroup gg = new GeometryGroup();
                RectangleGeometry rg = new RectangleGeometry();
                rg.Rect = new Rect(0, 0, r.Width, r.Height);
                gg.Children.Add(rg);
                try
                {
                    RectangleGeometry rg2 = new RectangleGeometry();
                    // With EvenOdd, the area inside both rectangles is left out, so the attached
                    // control's bounds become a hole. If the bounds can't be found, the clip
                    // covers everything.
                    rg2.Rect = ControlHelperMethods.GetBounds(intItem, c);
                    gg.Children.Add(rg2);
                }
                catch
                {
                }
                gg.FillRule = FillRule.EvenOdd;
                c.Clip = gg;
            }
            catch (Exception ex)
            {
                string description = "Caught exception in AutoDefocus.SetSize \r\n item is " + GenMethods.NullToWordNull(intItem) + " ... Is this is Attached? " + IsAttached;
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(ex, false, description);
            }
        }

        /// <summary>
        /// Down and up both defocus and are marked handled; the guard in ForceDefocus makes the
        /// second one a no-op once detached.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            mouseEvent(e);

            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            mouseEvent(e);

            base.OnMouseLeftButtonUp(e);
        }

        public void ForceDefocus()
        {
            if (!IsAttached || forceDefocusInProg)
                return;

            forceDefocusInProg = true;

            // The callback runs before the parent defocuses, while intItem is still attached.
            if (callbackOnDefocus != null)
                callbackOnDefocus.EnsureDefocusAction();

            parentDefocuser.Defocus();
            // Detach returns at once if a LostFocus raised during Defocus already detached.
            this.Detach(true);
            forceDefocusInProg = false;
        }

        private void mouseEvent(MouseButtonEventArgs e)
        {
            ForceDefocus();
            e.Handled = true;
        }

        public void Automation_Click()
        {
            ForceDefocus();
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AutoDefocusBlockerAutomationPeer(this);
        }
    }
}
