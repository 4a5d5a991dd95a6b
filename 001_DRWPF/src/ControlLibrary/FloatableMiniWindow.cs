/*
 * A control that floats on a canvas and can be dragged with the mouse while undocked, with its
 * position clamped so it stays inside the main window's content. Every position change goes
 * through SetCanvasLeft and SetCanvasTop, which clamp against maxLeft and maxTop. Those limits are
 * recomputed whenever the main window or this control changes size. A drag starts on left button
 * down by capturing the mouse and recording the start point and the canvas offset, and each mouse
 * move applies the mouse delta. Button up or loss of capture calls EndDrag, which restores z-order
 * and cursor and notifies the enclosing Toolstrip_Floatable. The dock toggle raises DockRequest or
 * UnDockRequest, while NotifyDocked and NotifyUnDocked change the docked flag and the chrome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Publisher.ControlLibrary;

namespace DRWPF.ControlLibrary
{
    public class FloatableMiniWindow : Control
    {
        public static readonly DependencyProperty InnerContentProperty = DependencyProperty.Register("InnerContent", typeof(FrameworkElement), typeof(FloatableMiniWindow), new PropertyMetadata(null));
        public FrameworkElement InnerContent
        {
            get { return (FrameworkElement)GetValue(InnerContentProperty); }
            set { SetValue(InnerContentProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(FloatableMiniWindow), new PropertyMetadata(""));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }


        /// <summary>
        /// Created lazily from the grab resource bytes on first read and then kept for the
        /// control's lifetime; the finalizer disposes it.
        /// </summary>
        Cursor _cursor_GrabOpen = null;
        internal Cursor Cursor_GrabOpen
        {
            get
            {
                if (_cursor_GrabOpen == null)
                {
                    using (System.IO.MemoryStream st = new System.IO.MemoryStream(ResourcesForControls.grab))
                        _cursor_GrabOpen = new Cursor(st);
                }
                return _cursor_GrabOpen;
            }
        }
        Cursor _cursor_GrabClosed = null;
        internal Cursor Cursor_GrabClosed
        {
            get
            {
                if (_cursor_GrabClosed == null)
                {
                    using (System.IO.MemoryStream st = new System.IO.MemoryStream(ResourcesForControls.grabbing))
                        _cursor_GrabClosed = new Cursor(st);
                }
                return _cursor_GrabClosed;
            }
        }


        /// <summary>
        /// Links the control to its default style keyed on FloatableMiniWindow, and that style's
        /// template supplies the tb_dock part that OnApplyTemplate looks up.
        /// </summary>
        static FloatableMiniWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FloatableMiniWindow), new FrameworkPropertyMetadata(typeof(FloatableMiniWindow)));
        }

        /// <summary>
        /// Holds a placeholder so tb_dock is not null before the template is applied;
        /// OnApplyTemplate replaces it with the templated button.
        /// </summary>
        protected ToggleButton tb_dock = new ToggleButton();

        private ToolStripManagerType _managerType;
        public ToolStripManagerType ManagerType
        {
            get { return _managerType; }
            set { _managerType = value; }
        }
        /// <summary>
        /// Assigned by SetupManager only when ManagerType is General; with any other type it stays
        /// unset.
        /// </summary>
        internal ToolStripManager_Base Manager;
        /// <summary>
        /// Starts at half the main window's width and height, so an 800x600 window gives left 400
        /// and top 300. These values are clamped only by the default 32767 limits, because nothing
        /// has been measured yet. Application.Current.MainWindow must already exist.
        /// </summary>
        public FloatableMiniWindow()
        {
            SetCanvasTop(Application.Current.MainWindow.Height / 2);
            SetCanvasLeft(Application.Current.MainWindow.Width / 2);

            // -10 is the resting z-order; a drag raises it to -5 and EndDrag puts it back to -10.
            Canvas.SetZIndex(this, -10);

            Application.Current.MainWindow.SizeChanged += MainWindow_SizeChanged;
            SizeChanged += MainWindow_SizeChanged;
        }

        /// <summary>
        /// Recomputes both limits first and then re-applies the current position, so a shrinking
        /// window pulls the control back inside the new bounds.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshCanvasLeft_Max();
            RefreshCanvasTop_Max();
            SetCanvasTop(Canvas.GetTop(this));
            SetCanvasLeft(Canvas.GetLeft(this));
        }

        /// <summary>
        /// Expects a ToggleButton template part named tb_dock. It syncs that button with the docked
        /// flag and applies the floating chrome when undocked. It also gives every descendant
        /// control an arrow cursor, so the grab cursor shows only over the window's own surface.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            tb_dock = GetTemplateChild("tb_dock") as ToggleButton;
            tb_dock.Click += tb_dock_Click;
            Cursor = Cursors.Hand;
            tb_dock.IsChecked = docked;
            if (!docked)
                NotifyUnDocked();

            foreach (Control c in ControlHelperMethods.GetAllChildren(this).OfType<Control>())
                c.Cursor = Cursors.Arrow;

            SetCursor(false);
        }

        /// <summary>
        /// A docked window clears its cursor so the inherited one applies; a floating window shows
        /// the open hand, or the closed hand while dragging.
        /// </summary>
        private void SetCursor(bool dragging)
        {
            if (this.Docked)
            {
                this.Cursor = null;
                return;
            }
            if (dragging)
                this.Cursor = this.Cursor_GrabClosed;
            else
                this.Cursor = this.Cursor_GrabOpen;
        }

        /// <summary>
        /// Attaches the manager to this window and to its nearest Toolstrip_Floatable ancestor.
        /// </summary>
        internal void SetupManager()
        {
            if (ManagerType == ToolStripManagerType.General)
                this.Manager = new ToolStripManager_General();
            Manager.Attach(this, SydeRio.GenMethods_Silverlight.GetFirstParentOfType<Toolstrip_Floatable>(this, false));
        }

        #region DRAG + DROP

        /// <summary>
        /// Maps the element's own rectangle, from the origin to RenderSize, into relativeTo's
        /// coordinates, giving its position and size there.
        /// </summary>
        public static Rect GetBounds(UIElement boundsOfMe, UIElement relativeTo)
        {
            GeneralTransform gn = boundsOfMe.TransformToVisual(relativeTo);
            Rect bounds = gn.TransformBounds(new Rect(0, 0, boundsOfMe.RenderSize.Width, boundsOfMe.RenderSize.Height));
            return bounds;
        }

        /// <summary>
        /// A drag starts only for a floating window and only if mouse capture succeeds; if capture
        /// fails, EndDrag clears any leftover drag state.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            if (!this.Docked)
            {
                if (Mouse.Capture(this))
                {
                    // Subscribed only for the duration of a drag; EndDrag unsubscribes, so a
                    // capture loss outside a drag has no effect.
                    this.LostMouseCapture += FloatableMiniWindow_LostMouseCapture;
                    dragFrom = e.GetPosition(Application.Current.MainWindow);
                    dragOffset = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                    Canvas.SetZIndex(this, -5);
                    SetCursor(true);
                }
                else
                    EndDrag();
            }
        }

        private void FloatableMiniWindow_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (dragFrom != null)
                EndDrag();
        }

        /// <summary>
        /// Non-null only during a drag, holding the mouse start point in main-window coordinates;
        /// dragOffset holds the canvas left and top at that same moment.
        /// </summary>
        Point? dragFrom;
        Point dragOffset;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (dragFrom != null)
            {
                Point newVal = e.GetPosition(Application.Current.MainWindow);
                // Example: if the drag began with the mouse at (100,50) and the window at
                // (200,80), a mouse at (130,40) gives left 230 and top 70 before clamping.
                SetCanvasLeft(newVal.X - dragFrom.Value.X + dragOffset.X);
                SetCanvasTop(newVal.Y - dragFrom.Value.Y + dragOffset.Y);
            }
        }

        /// <summary>
        /// The value 32767 is the fallback limit used whenever no real bound can be computed.
        /// </summary>
        double maxTop = 32767d;
        public void SetCanvasTop(double val)
        {
            // Clamps to [0, maxTop], so with maxTop 300 a value of -20 becomes 0 and 350 becomes
            // 300. If maxTop is negative because the control is taller than the space, Math.Min is
            // applied last and returns that negative value.
            Canvas.SetTop(this, Math.Min(Math.Max(val, 0), maxTop));
        }

        /// <summary>
        /// The limit is the content height minus the parent's top offset in the content minus this
        /// control's height, which keeps the bottom edge inside. Example: content 600, parent top
        /// 100 and control height 50 give 450.
        /// </summary>
        private void RefreshCanvasTop_Max()
        {
            // Falls back to the default when there is no parent yet or the main window has no
            // content to measure.
            if (this.Parent == null || Application.Current.MainWindow.Content == null)
            {
                maxTop = 32767d;
                return;
            }
            FrameworkElement par = (Application.Current.MainWindow.Content as FrameworkElement);
            Rect bounds = ControlHelperMethods.GetBounds(this.Parent as UIElement, par);
            maxTop = par.ActualHeight - bounds.Top - ActualHeight;
        }

        double maxLeft = 32767d;
        public void SetCanvasLeft(double val)
        {
            Canvas.SetLeft(this, Math.Min(Math.Max(val, 0), maxLeft));
        }

        /// <summary>
        /// Same as the top limit, using widths: content width minus the parent's left offset minus
        /// this control's width.
        /// </summary>
        private void RefreshCanvasLeft_Max()
        {
            if (this.Parent == null || Application.Current.MainWindow.Content == null)
            {
                maxLeft = 32767d;
                return;
            }
            FrameworkElement par = (Application.Current.MainWindow.Content as FrameworkElement);
            Rect bounds = ControlHelperMethods.GetBounds(this.Parent as UIElement, par);
            maxLeft = par.ActualWidth - bounds.Left - ActualWidth;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (dragFrom != null)
                EndDrag();
        }

        /// <summary>
        /// Can be called whether or not a drag is active. Besides resetting drag state, it notifies
        /// the nearest Toolstrip_Floatable ancestor on every call.
        /// </summary>
        public void EndDrag()
        {
            // Cleared before the capture is released, so the LostMouseCapture handler raised by
            // that release sees no drag and does not enter EndDrag again.
            dragFrom = null;
            ReleaseMouseCapture();
            LostMouseCapture -= FloatableMiniWindow_LostMouseCapture;
            Canvas.SetZIndex(this, -10);
            SetCursor(false);
            SydeRio.GenMethods_Silverlight.GetFirstParentOfType<Toolstrip_Floatable>(this, true).NotifyDragEnded(this);
        }

        /// <summary>
        /// Checks the toggle and ends any drag before marking the window docked, then removes the
        /// padding and border.
        /// </summary>
        public virtual void NotifyDocked()
        {
            tb_dock.IsChecked = true;
            EndDrag();
            docked = true;
            Padding = new Thickness(0);
            BorderThickness = new Thickness(0);
        }
        /// <summary>
        /// Restores the floating chrome of padding 4 and border 1.5; OnApplyTemplate also calls
        /// this when the window starts out undocked.
        /// </summary>
        public virtual void NotifyUnDocked()
        {
            tb_dock.IsChecked = false;
            docked = false;
            Padding = new Thickness(4);
            BorderThickness = new Thickness(1.5);
        }
        #endregion
        public event EventHandler<EventArgs> DockRequest;
        public event EventHandler<EventArgs> UnDockRequest;
        /// <summary>
        /// Gives subclasses access to the UnDockRequest delegate, because an event can only be
        /// invoked inside its declaring class.
        /// </summary>
        protected EventHandler<EventArgs> UnDockRequest_EH { get { return this.UnDockRequest; } }
        /// <summary>
        /// Chooses the request from the current docked flag, not from the button's new check state.
        /// The flag itself changes only through NotifyDocked and NotifyUnDocked.
        /// </summary>
        private void tb_dock_Click(object sender, RoutedEventArgs e)
        {
            if (docked)
                this.UnDockRequest(this, null);
            else
                this.DockRequest(this, null);
        }
        protected bool docked;
        public bool Docked { get { return docked; } }
        public bool CollapseIfAllControlsDisabled
        {
            get { return _collapseIfAllControlsDisabled; }
            set { _collapseIfAllControlsDisabled = value; }
        }
        bool _collapseIfAllControlsDisabled = true;
        /// <summary>
        /// The controls whose enabled state decides this window's visibility in
        /// NotifyVisibilityOfControlChanged.
        /// </summary>
        public readonly List<Control> ControlsToWatchForVisibility = new List<Control>();
        /// <summary>
        /// Hides the window when collapsing is on and every watched control is disabled; otherwise
        /// it shows the window. An empty list counts as all disabled, because All returns true for
        /// an empty sequence.
        /// </summary>
        public void NotifyVisibilityOfControlChanged()
        {
            if (CollapseIfAllControlsDisabled)
            {
                if (ControlsToWatchForVisibility.All(a => !a.IsEnabled))
                {
                    PathButton.SetCooperativeVisibility1(this, false);
                    return;
                }
            }
            PathButton.SetCooperativeVisibility1(this, true);
        }
        /// <summary>
        /// Disposes the lazily built cursors, but only if they were ever created.
        /// </summary>
        ~FloatableMiniWindow()
        {
            if (_cursor_GrabOpen != null)
                _cursor_GrabOpen.Dispose();
            _cursor_GrabOpen = null;
            if (_cursor_GrabClosed != null)
                _cursor_GrabClosed.Dispose();
            _cursor_GrabClosed = null;
        }
    }
}
