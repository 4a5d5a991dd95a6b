#region Using Directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using DRWPF.ControlLibrary;
using System.Windows.Input;
#endregion //Using Directives

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// This class implements common functionality that will be used by all
    /// of the controls that use the design.
    /// Generally, it allows grammar to be inserted into objects (to fill in missing info left out by xaml)
    /// and also allows the templates to bind to events which occur in code-behind.
    /// </summary>
    public abstract class ControlMusObjBase : Control
    {

        /// <summary>
        /// Member variable for M property.
        /// Holds Value Ref to O.
        /// This value points to the object which this control is representing. It has to be
        /// specific to each control. 
        /// </summary>
        private VR_MusObj _m;
        /// <summary>
        /// Null until Attach runs, and null again after Detach.
        /// </summary>
        public VR_MusObj M { get { return _m; } }


        #region Async Translating
        /// <summary>
        /// Set once the template is applied. Attach reads it to decide whether it should notify M
        /// itself or leave that to OnApplyTemplate.
        /// </summary>
        public bool LoadComplete { get; protected set; } = false;
        #endregion

        protected virtual bool ColourBlindness_UseDesignUnits { get { return true; } }

        #region Constructor

        /// <summary>
        /// All controls must have a default constructor. For instance,
        /// if you define a control that must have a constructor with some 
        /// parameters, then you need to define a default constructor as well, or the control 
        /// will not compile, and the preview window will not work either.
        /// </summary>
        public ControlMusObjBase()
        {
            //
            // There are parts of creating a control - that can be used
            // only by PAC belonging to a high-level window state. We do not
            // want these created when initialized in LowLevel_XXX 

        }
        #endregion //Constructor

        #region GoToState

        /// <summary>
        /// Controls updating their focus related to object.
        /// Plan is to place highlight message in data binding, and just
        /// call getfocusstate once when attached to dependency object.
        /// </summary>
        /// <param name="state">state</param>
        /// <param name="fam">fam</param>
        public virtual void GoToState(object state, VR_StateFamily fam)
        {

            // Unboxing cast: any state that is not a State_Focus throws InvalidCastException.
            State_Focus temp = (State_Focus)state;
            //
            // This stops flicker when user manually inserts object into document
            // flicker was:
            // 1) created and painted
            // 2) hit-test listeners placed. (at this point)
            // 3) movement when mouse-move first detected & outside of user-selection area.
            // The aforementioned steps caused flicker
            if (temp == State_Focus.ActivatedAndNotFocussed && !IsAllowedNotActivatedFocusState)
            {
                SetFocusColour(this, PAC.Brush_NotActivatedMusObj);
                return;
            }

            SetFocusColour(this, PAC.FocussedStateToBrush(temp));
        }

        protected abstract bool IsAllowedNotActivatedFocusState { get; }

        //
        // Alternative way to gave backgrounds...
        // While we do not know about Templates, we know there is a GridMain
        // in each template, therefore it can be set here somehow...

        public static Brush GetFocusColour(ControlMusObjBase tb)
        {
            return tb.GetValue(FocusColourProperty) as Brush;
        }

        public static void SetFocusColour(ControlMusObjBase tb, Brush s)
        {
            tb.SetValue(FocusColourProperty, s);
        }

        /// <summary>
        /// Until a focus state is set, the brush is PAC.Brush_NotActivatedMusObj. AffectsRender
        /// means each new brush triggers a redraw.
        /// </summary>
        public static readonly DependencyProperty FocusColourProperty = DependencyProperty.RegisterAttached("FocusColour", typeof(Brush), typeof(ControlMusObjBase), new FrameworkPropertyMetadata(PAC.Brush_NotActivatedMusObj, FrameworkPropertyMetadataOptions.AffectsRender));


        #endregion

        /// <summary>
        /// The template can be applied before or after Attach. Whichever comes second notifies M,
        /// so M hears about it once both are in place. Applying the template again notifies again.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            LoadComplete = true;
            if (M != null)
                M.NotifyTemplateApplied();
        }

        #region Attach

        /// <summary>
        /// This attach routine is called by controls which have no attach behaviour.
        /// Note, that if a control has to override attach functionality, it must be called there,
        /// otherwise the control will not load correctly (there was scenario that when applying templates to MusObjControl)
        /// caused the arpeggio control to not load.
        /// </summary>
        /// <param name="vr"></param>
        public void Attach(VR_MusObj vr)
        {

            // The model and its size, z-order and visibility are set before AttachOverride, so
            // overrides can read M and the layout values.
            _m = vr;
            Opacity = vr.Opacity;
            Canvas.SetZIndex(this, (int)vr.ZIndex);
            Height = vr.Height;
            Width = vr.Width;
            IsHitTestVisible = vr.IsHitTestVisible;
            Visibility = vr.Visibility;
            AttachOverride();
            // Only when the template is already applied. Otherwise OnApplyTemplate sends this
            // notification later.
            if (LoadComplete) M.NotifyTemplateApplied();
        }

        protected virtual void AttachOverride() { }
        #endregion

        #region Detach
        public void Detach(VR_MusObj vr)
        {
            // DetachOverride runs before _m is cleared, so overrides can still reach M.
            DetachOverride();
            _m = null;
        }

        protected virtual void DetachOverride() { }
        #endregion
        #region InvalidateParent_Measure
        public void InvalidateMeasureOfParent()
        {
            if (Parent != null) (Parent as Panel).InvalidateMeasure();
        }
        #endregion


        // This function is for showing the area of influence

        #region OnRender
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            //
            // Show AOI for currently focused object
            //
            if ((M.IsFocussed == State_Focus.ActivatedAndFocussed) &&
                (M.IsSelectable != Selectability.None) &&
                (ControlSettings.S.GetSimpleSetting(SimpleSettingsTypes.ShowObjectsAOI)))
            {
                // The outline is drawn only for a focused, selectable object, and only while the
                // ShowObjectsAOI setting is on.
                Rectangle_ControlAOI aoi = M.AreaOfInfluenceDouble;

                // Grows the AOI by the stroke width on every side so the outline sits outside it.
                // Example: AOI 40x20 with whitespace (10,5) gives a rect at (2.929,-2.071) sized
                // 54.142x34.142.
                Rect r = new Rect(aoi.WhiteSpaceLeft - ControlConstants.ColourBlineBoxStrokeWidth_NonDU, aoi.WhiteSpaceTop - ControlConstants.ColourBlineBoxStrokeWidth_NonDU,
                        aoi.AOI.Width + (2 * ControlConstants.ColourBlineBoxStrokeWidth_NonDU), aoi.AOI.Height + (2 * ControlConstants.ColourBlineBoxStrokeWidth_NonDU));
                // 
                // Special Case
                // This function is suitable for all except rangings - where the margin of the AOI is negative
                //
                if (this is MarkControl_Ranging)
                {
                    // For rangings these four lines cancel the growth above, so the outline
                    // matches the AOI exactly.
                    r.X += ControlConstants.ColourBlineBoxStrokeWidth_NonDU;
                    r.Y += ControlConstants.ColourBlineBoxStrokeWidth_NonDU;
                    r.Width -= (ControlConstants.ColourBlineBoxStrokeWidth_NonDU * 2);
                    r.Height -= (ControlConstants.ColourBlineBoxStrokeWidth_NonDU * 2);
                }

                dc.DrawRectangle(null, PAC.Pen_ColourBlindBoxes, r);

            }
        }
        #endregion //OnRender

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Takes keyboard focus before the base handler runs, so a click makes this control the
            // keyboard target.
            Focus();
            base.OnMouseLeftButtonDown(e);
        }

        protected DRWPF.SydeRio.Session GetSession()
        {
            // This is the current session, not one tied to this control.
            return DRWPF.SydeRio.Session.SessionCurrent;
        }
    }
}
