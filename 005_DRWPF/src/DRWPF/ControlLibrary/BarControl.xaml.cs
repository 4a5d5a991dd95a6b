/*
 * A user control that shows one bar, used through the IRecyclable attach and detach pair.
 * Attaching a Bar takes its VR representation and links it back to this control. It then has each
 * recycling guide and musical object build and attach its own control, and finally gives the
 * representation and its session to LayoutRoot. Detaching breaks the same links, and the control
 * keeps the representation's last rendered size up to date while it is attached.
 */
using DRWPF.SydeRio;
using DrWPF.Windows.Music;
using ST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
    public partial class BarControl : UserControl, IRecyclable<DRWPF.SydeRio.Bar>
    {
        private BarVisualRep _b;
        public BarVisualRep b
        {
            get { return _b; }
        }
        protected List<Action<BarControl>> templateAppliedBackLog = new List<Action<BarControl>>();

        public BarControl()
        {
            this.InitializeComponent();
            this.SizeChanged += BarControl_SizeChanged;
            templateAppliedBackLog.ForEach(a => a(this));
            templateAppliedBackLog = null;
        }

        /// <summary>
        /// Detach runs before Attach, so the old representation no longer points at this control
        /// when newB's representation is linked to it.
        /// </summary>
        private void RefreshChildren(DRWPF.SydeRio.Bar old, DRWPF.SydeRio.Bar newB)
        {
            this.Detach();
            this.Attach(newB);
        }

        public void Attach_Override(DRWPF.SydeRio.Bar newB)
        {
            _b = newB.VR;
            b.control = this;
            foreach (var c in b.GetAllGuidesAndMusObjsWhichRecycle())
                c.GenerateControlAndAttach();
            // The LayoutRoot call is wrapped in an action so it can either run now or be stored
            // until later.
            Action<BarControl> af = x =>
            {
                LayoutRoot.OnBarControlAttach(b, b.GetSession());
                //Let LayoutRoot save a pointer to b to get stuff for NoteLocN calculations. 
            };
            // When LayoutRoot does not exist yet, the call goes into templateAppliedBackLog
            // instead of running immediately.
            if (LayoutRoot == null) templateAppliedBackLog.Add(af);
            else af(this);
        }

        public void Detach_Override()
        {
            // A second Detach without an Attach in between does nothing, because _b is already
            // null.
            if (b != null)
            {
                VR_MusObj[] b_Children = b.GetAllGuidesAndMusObjsWhichRecycle().ToArray();
                // The back link on the representation is cleared before _b, and only then is
                // LayoutRoot told to decouple.
                b.control = null;
                _b = null;
                //Notify LayoutRoot for him to decouple.
                LayoutRoot.OnBarControlDetach();
            }
        }

        public float Line2YPos(sbyte lineNo, float yOffset)
        {
            return LayoutRoot.Line2YPos(lineNo, yOffset);
        }

        private void BarControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes reported while no bar is attached are dropped.
            if (b != null) b.size_LastCalculated = e.NewSize;
        }

        /// <summary>
        /// This method hides UIElement.InvalidateMeasure rather than overriding it. LayoutRoot is
        /// only invalidated when the call is made through a BarControl reference.
        /// </summary>
        public void InvalidateMeasure()
        {
            LayoutRoot.InvalidateMeasure();
            base.InvalidateMeasure();
        }

        internal void NotifyVRDisposed()
        {
            // Asks the nearest enclosing VirtualisedPanel_Voice to re-measure, so the panel's
            // layout reflects the disposed representation.
            this.GetFirstParentOfType<VirtualisedPanel_Voice>(true).InvalidateMeasure();
        }
    }
}
