/*
 * Ranging control that draws a tie. A TieViewer built from the given session is created in the
 * constructor and placed into the template's Path_Tie_Holder panel before base template handling
 * runs. On attach, it copies the view-model's above/below-note placement and sets the tie's fill
 * from the focus state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DRWPF.SydeRio;
using MarkType = DRWPF.SydeRio.MarkType;

namespace DRWPF.ControlLibrary
{
    [TemplatePart(Name = "Path_Tie_Holder", Type = typeof(Panel))]
    public class MarkControl_Ranging_Tie : MarkControl_Ranging
    {
        internal TieViewer path_Tie;
        
        public MarkControl_Ranging_Tie(Session ses) : base()
        {
            // Only the constructor assigns path_Tie, so each control owns exactly one TieViewer
            // for its lifetime.
            if (path_Tie == null)
                path_Tie = new TieViewer { sess = ses};
        }

        protected override void AttachOverride()
        {
            base.AttachOverride();
            this.path_Tie.PlaceAboveNotehead = (this.M as VR_Mark_Ranging_Tie).PositionAboveNote;
            this.RefreshColour();
        }

        static MarkControl_Ranging_Tie()//for control template
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MarkControl_Ranging_Tie), new FrameworkPropertyMetadata(typeof(MarkControl_Ranging_Tie)));
        }
        public override void OnApplyTemplate()
        {
            Panel p = this.GetTemplateChild("Path_Tie_Holder") as Panel;
            // The viewer is added before base.OnApplyTemplate, so it is already in the tree when
            // the base sets up clipping.
            p.Children.Add(path_Tie);

            base.OnApplyTemplate();
            
        }

        public void RefreshColour()
        {
            // The brush reflects M's focus state at the moment of the call; AttachOverride calls
            // this after each attach.
            var fill = PAC.FocussedStateToBrush( M.IsFocussed);
            TieViewer.SetFill(this.path_Tie, fill);
        }
    }
}
