/*
 * WPF control that draws a notehead. The shape is held in the attached Symbol property as a
 * Geometry. Attaching and detaching register or clear this control on its VR_Notehead, and
 * GoToState swaps the Geometry when a NoteheadType state arrives. The recycling members simply
 * forward to the base Attach and Detach.
 */
using System.Windows;
using System.Windows.Media;
using DRWPF.Music;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public class NoteheadControl : ControlMusObjBase, IRecyclable<VR_Notehead>
    {

		/// <summary>
		/// Registered without a change callback, so setting Symbol does nothing beyond storing the
		/// Geometry value.
		/// </summary>
		public static readonly DependencyProperty SymbolProperty =
		DependencyProperty.RegisterAttached("Symbol", typeof(Geometry), typeof(NoteheadControl),
			new FrameworkPropertyMetadata((PropertyChangedCallback)null));
		public static Geometry GetSymbol(UIElement tb) { return tb.GetValue(SymbolProperty) as Geometry; }
		public static void SetSymbol(NoteheadControl tb, Geometry s) { tb.SetValue(SymbolProperty, s); }

		protected override bool IsAllowedNotActivatedFocusState { get { return true; } }
        /// <summary>
        /// Overriding the default style key makes WPF look up a style keyed by NoteheadControl
        /// rather than one for the base class.
        /// </summary>
        static NoteheadControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NoteheadControl),
                new FrameworkPropertyMetadata(typeof(NoteheadControl)));
        }

        public NoteheadControl()
        {
        }

        /// <summary>
        /// The model is linked to this control before the base attach logic runs, and the detach
        /// path mirrors this by clearing the link first.
        /// </summary>
        protected override void AttachOverride()
        {
			(M as VR_Notehead).SetControl(this);
			base.AttachOverride();
        }
        protected override void DetachOverride()
        {
			(M as VR_Notehead).SetControl(null);
			base.DetachOverride();
        }
        public override void GoToState(object state, VR_StateFamily fam)
        {
            switch (fam)
            {
				case VR_StateFamily.NoteheadType:
					// The state's ToString text is the lookup key, so a state whose text names a
					// stored path selects that shape. Every other family goes to the base handler.
					SetSymbol(this, PAC_Base.GetPathByKey(state.ToString()));
                    break;
                default:
					base.GoToState(state, fam);
                    break;
            }
        }

		#region IRecyclable Members
		public void Attach_Override(VR_Notehead content) { Attach(content);}

		public void Detach_Override() { Detach(M); }

		#endregion
    }


}
