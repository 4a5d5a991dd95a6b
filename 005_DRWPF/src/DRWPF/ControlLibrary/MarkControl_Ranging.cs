/*
 * Displays a mark that spans a range. When the template is applied, it clips the control if the
 * representation is a Mark_Ranging. For volta-related marks it also sets the heights of the
 * bracket and stretch parts. Each measure pass moves the clip rectangle to the view-model's
 * current crop, so only the cropped horizontal slice shows. GoToState turns mark-type states into
 * a string attached property that the template can react to. OnRender overlays a centred dash for
 * dynamic marks that have a left text mark, and logs any rendering exception without rethrowing
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using MarkType = DRWPF.SydeRio.MarkType;

namespace DRWPF.ControlLibrary
{
    [TemplatePart(Name = "rectangle_bracketL", Type = typeof(Rectangle))]
    [TemplatePart(Name = "rectangle_bracketR", Type = typeof(Rectangle))]
    [TemplatePart(Name = "stretchGrid", Type = typeof(Grid))]
    public class MarkControl_Ranging : ControlMusObjBase
    {
        /// <summary>
        /// String form of the current mark type, written by GoToState from the type's declared
        /// name; defaults to "None_Spacer".
        /// </summary>
        public static readonly DependencyProperty MarkTypeStateProperty =
            DependencyProperty.RegisterAttached("MarkTypeState", typeof(string), typeof(MarkControl_Ranging),
            new FrameworkPropertyMetadata("None_Spacer"));

        /// <summary>
        /// Created only when the representation is a Mark_Ranging; while null, MeasureOverride
        /// applies no clip.
        /// </summary>
        RectangleGeometry clippingGeom;

        public static string GetMarkTypeState(MarkControl_Ranging tb) { return tb.GetValue(MarkTypeStateProperty) as string; }
        public static void SetMarkTypeState(MarkControl_Ranging tb, string s) { tb.SetValue(MarkTypeStateProperty, s); }

        VR_Mark_Ranging VR;

        protected override bool ColourBlindness_UseDesignUnits
        {
            get { return false; }
        }
        protected override bool IsAllowedNotActivatedFocusState
        {
            get { return false; }
        }

        public MarkControl_Ranging()
            : base()
        {
        }

        static MarkControl_Ranging()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MarkControl_Ranging), new FrameworkPropertyMetadata(typeof(MarkControl_Ranging)));
        }

        protected override void AttachOverride()
        {
            base.AttachOverride();
            // MeasureOverride and OnRender read VR, so they depend on M being a VR_Mark_Ranging
            // after attach.
            VR = M as VR_Mark_Ranging;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (this.M.MusicRepresentation is Mark_Ranging)
            {
                clippingGeom = new RectangleGeometry();
                this.Clip = clippingGeom;
            }
                // Volta brackets and the stretch grid take their height from the session's drawing
                // parameters, converted to design units.
                if ((M.MusicRepresentation as Mark).Marktype.MarkTypesAreRelated(MarkType.Volta))
                {
                    DrawingParamsHolder_Control dph = this.GetSession().P;
                    double volta_Height = dph.ToDesignUnits((float)dph.volta_Height);
                    (this.GetTemplateChild("rectangle_bracketL") as Rectangle).Height = volta_Height;
                    (this.GetTemplateChild("rectangle_bracketR") as Rectangle).Height = volta_Height;

                    (this.GetTemplateChild("stretchGrid") as Grid).Height = volta_Height;
                }
        }

        public override void GoToState(object state, VR_StateFamily fam)
        {
            if (fam == VR_StateFamily.MarkType)
            {
                // Mark-type states arrive as a Tuple<MarkType, bool>; only the MarkType is used.
                var tup = state as Tuple<MarkType, bool>;
                MarkControl_Ranging.SetMarkTypeState(this, tup.Item1.ToDeclaredName()); 
            }
            else
            {
                base.GoToState(state, fam);
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (this.clippingGeom != null)
                this.clippingGeom.Rect = new Rect(VR.Crop_FromLeft, 0, VR.Crop_Width, Int16.MaxValue);
            return base.MeasureOverride(availableSize);
        }
        
        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                if (
                    M != null
                    && !VR.IsDisposed && VR.MRGeneric.Marktype == MarkType.Dynamic)
                {

                    TextMark dyn = (VR.MRGeneric as Mark_Ranging).TmLeft;
                    if (dyn != null)
                    {
                        Font_SL fnt = TextMarkControl.GetFontForTextMarkControl(dyn.VR as VR_TextMark);
                        var f = fnt.ToTypeFace();

                        FormattedText ft = new FormattedText("-", System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, f, fnt.Size, PAC_Base.Brush_ActivatedNotFocussedMusObj);
                        // Centres the dash in the area of influence, offset by the leading
                        // whitespace. Example: AOI width 200, WhiteSpaceLeft 10 and dash width 20
                        // give x = 100 + 10 - 10 = 100.
                        double x = VR.AreaOfInfluenceDouble.AOI.Width / 2 + VR.AreaOfInfluenceDouble.WhiteSpaceLeft - ft.Width / 2;
                        double y = VR.AreaOfInfluenceDouble.AOI.Height / 2 + VR.AreaOfInfluenceDouble.WhiteSpaceTop - ft.Height / 2;

                        DrawingParamsHolder_Control dph = this.GetSession().P;

                        dc.DrawText(ft, new Point(x, y));
                    }
                
                }
                // The base rendering runs after the dash, inside the same try. A failure there is
                // logged too and does not propagate out of OnRender.
                base.OnRender(dc);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError_NonFatal_Async_Short_OBSELETE("crash in OnRender for MarkControl_Ranging", ex, false);
            }
        }
    }
}
