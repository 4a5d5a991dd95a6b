/*
 * Displays a VR_Stem and keeps a two-way link with it. Attaching registers the control on the stem
 * through SetControl, and detaching clears that link before the base detach runs. The IRecyclable
 * methods forward to the base Attach and Detach, and the static constructor points the default
 * style key at this type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    [TemplatePart(Name = "StemRect", Type = typeof(Rectangle))]
    public class StemControl : ControlMusObjBase, IRecyclable<VR_Stem>
    {
        protected override bool IsAllowedNotActivatedFocusState { get { return true; } }

        static StemControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(StemControl), new FrameworkPropertyMetadata(typeof(StemControl)));
        }

        public StemControl() {}

        protected override void AttachOverride()
        {
            (M as VR_Stem).SetControl(this);
            base.AttachOverride();
        }

        protected override void DetachOverride()
        {
            (M as VR_Stem).SetControl(null);
            base.DetachOverride();
        }

        public void Attach_Override(VR_Stem content)
        {
            this.Attach(content);
        }

        public void Detach_Override()
        {
            this.Detach(this.M);
        }
    }
}
