/*
 * Shows one Bar inside a recycling, virtualised voice panel. Attach_Override binds the bar's
 * visual rep (VR) to this control, builds controls for its recycling guides and music objects, and
 * tells LayoutRoot about the new bar. If LayoutRoot isn't ready yet, that call is queued.
 * Detach_Override breaks the link both ways. Mouse enter and leave turn a LayoutRoot guide-picker
 * mode on and off while the global picker flag is set. Each size change is stored on the VR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;
using ST.ControlLibrary;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
    public partial class BarControl : UserControl, IRecyclable<Bar>
    {
        private BarVisualRep _b;
        /// <summary>
        /// Actions waiting for LayoutRoot; replayed once in the constructor, then set to null.
        /// </summary>
        protected List<Action<BarControl>> templateAppliedBackLog = new List<Action<BarControl>>();
        public BarVisualRep b { get { return _b; } }

        private bool beatPickerForGuidesIsOn = false;

        public BarControl()
        {
            InitializeComponent();

            SizeChanged += BarControl_SizeChanged;

            templateAppliedBackLog.ForEach(a => a.Invoke(this));
            templateAppliedBackLog = null;
        }

        private void RefreshChildren(Bar old, Bar newB)
        {
            // Drops the current bar, then binds newB.
            IRecyclable_ExtensionMethods.Detach<Bar>(this);
            IRecyclable_ExtensionMethods.Attach<Bar>(this, newB);
        }

        public void InvalidateMeasure()
        {
            // Invalidates the inner LayoutRoot as well as this control.
            LayoutRoot.InvalidateMeasure();
            base.InvalidateMeasure();
        }

        #region mouse over for guides
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            SetAsMouseOverForGuides(e);
            base.OnMouseEnter(e);
        }

        internal void SetAsMouseOverForGuides(MouseEventArgs e)
        {
            // Needs a live VR and the global picker flag; the local flag records that this control
            // started picking.
            if (b != null && !b.IsDisposed) if (BarVisualRep.GuidePickerOn)
                {
                    beatPickerForGuidesIsOn = true;
                    b.NotifyMouseEntered();
                    LayoutRoot.StartGuidePickerMode(e, b);
                }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            EndTupletPicking();
            base.OnMouseLeave(e);
        }
        public void EndTupletPicking()
        {
            if (beatPickerForGuidesIsOn)
            {
                LayoutRoot.EndGuidePickerMode();
                // Clears the shared mouse-over only if it still points at this bar, so another
                // bar's state is left alone.
                if (b != null) if (BarVisualRep.HasMouseOver != null) if (BarVisualRep.HasMouseOver.Item1 == b)
                            BarVisualRep.SetMouseOver(null, 0f);
                beatPickerForGuidesIsOn = false;
            }
        }
        #endregion
        #region VR/control attach/detach code
        public void Attach_Override(Bar newB)
        {
            // Back-references on both sides; Detach_Override clears them.
            _b = newB.VR;
            b.control = this;

            foreach (VR_MusObj mo in b.GetAllGuidesAndMusObjsWhichRecycle())
                mo.GenerateControlAndAttach();

            Action<BarControl> a = (BarControl x) 
                => LayoutRoot.OnBarControlAttach(b, b.GetSession());

            // Deferred until LayoutRoot exists.
            if (LayoutRoot == null)
                templateAppliedBackLog.Add(a);
            else
                a(this);
        }
        public void Detach_Override()
        {
            if (b != null)
            {
                // Picking must end while b is still set, so the mouse-over check can match it.
                EndTupletPicking();
                b.GetAllGuidesAndMusObjsWhichRecycle().ToArray();

                b.control = null;
                _b = null;
                LayoutRoot.OnBarControlDetach();
            }
        }
        public float Line2YPos(sbyte lineNo, float yOffset)
        {
            return LayoutRoot.Line2YPos(lineNo, yOffset);
        }

        #endregion
        #region update sizes for parent virtualising panel to reference

        private void BarControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (b != null)
                b.size_LastCalculated = e.NewSize;
        }

        #endregion

        internal void NotifyVRDisposed()
        {
            // Makes the nearest voice panel ancestor lay out again.
            GenMethods_Silverlight.GetFirstParentOfType<VirtualisedPanel_Voice>(this, true).InvalidateMeasure();
        }
    }
}
