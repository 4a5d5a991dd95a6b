/*
 * A notehead control whose drawn shape comes from the attached Symbol geometry property. Attaching
 * it to a VR_Notehead model also registers this control on the model, and detaching clears that
 * link. GoToState replaces the symbol for notehead-type states and passes every other state family
 * to the base class. Attach_Override and Detach_Override provide the IRecyclable entry points by
 * calling Attach and Detach.
 */
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;


namespace DRWPF.ControlLibrary
{
    public class NoteheadControl : ControlMusObjBase, IRecyclable<VR_Notehead>
    {
        /// <summary>
        /// This is registered as an attached Geometry property with an empty change callback, so
        /// setting it alone triggers no code here.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.RegisterAttached(
            "Symbol", typeof(Geometry), typeof(NoteheadControl), new FrameworkPropertyMetadata(delegate { }));

        /// <summary>
        /// This accepts any UIElement and returns null when the stored value is not a Geometry.
        /// </summary>
        public static Geometry GetSymbol(UIElement tb)
        {
            return tb.GetValue(SymbolProperty) as Geometry;
        }
        public static void SetSymbol(NoteheadControl tb, Geometry s)
        {
            tb.SetValue(SymbolProperty, s);
        }

        protected override bool IsAllowedNotActivatedFocusState
        {
            get { return true; }
        }

        /// <summary>
        /// This makes the control look up its default style by its own type.
        /// </summary>
        static NoteheadControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                  typeof(NoteheadControl), new FrameworkPropertyMetadata(typeof(NoteheadControl)));
        }

        public NoteheadControl()
        {
        }

        /// <summary>
        /// The model is cast to VR_Notehead, and the link is set before the base attach runs.
        /// </summary>
        protected override void AttachOverride()
        {
            (M as VR_Notehead).SetControl(this);
            base.AttachOverride();
        }
        /// <summary>
        /// The model's link to this control is cleared before the base detach runs.
        /// </summary>
        protected override void DetachOverride()
        {
            (M as VR_Notehead).SetControl(null);
            base.DetachOverride();
        }

        // notehead type
        public override void GoToState(object state, VR_StateFamily fam)
        {

            // Only notehead-type states change the drawn symbol, looked up by the symbol's first
            // declared name (ToString may give any of its other names); every other family goes to
            // the base.
            switch (fam)
            {
                case VR_StateFamily.NoteheadType: SetSymbol(this, PAC_Base.GetPathByKey(((System.Enum)state).ToDeclaredName())); break;
                default: base.GoToState(state, fam); break;
            }
        }

        public void Attach_Override(VR_Notehead content) { Attach(content); }
        /// <summary>
        /// This detaches whatever model is currently held in M.
        /// </summary>
        public void Detach_Override() { Detach(M); }
    }
}
