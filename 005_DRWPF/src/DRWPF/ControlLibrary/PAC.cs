/*
 * Holds the fixed colours for selection and focus states and lazily creates a brush for each.
 * FocussedStateToColour and FocussedStateToBrush map a State_Focus to these values, using
 * inherited members for the activated-but-not-focussed case.
 */
using System;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
	public class PAC : PAC_Base
	{
		#region attributes

		/// <summary>
		/// The selected bar and do-not-publish colours are both transparent. The selected and
		/// not-activated colours are both black.
		/// </summary>
		public static readonly Color _SelectedBar = Colors.Transparent;
		public static Color SelectedBar { get { return _SelectedBar; } }

		public static readonly Color _SelectedMusObj = Colors.Black;
		public static Color SelectedMusObj { get { return _SelectedMusObj; } }

		public static readonly Color _NotActivatedMusObj = Colors.Black;
		public static Color NotActivatedMusObj { get { return _NotActivatedMusObj; } }

		public static readonly Color _DoNotPublishMusObj = Colors.Transparent;
		public static Color DoNotPublishMusObj { get { return _DoNotPublishMusObj; } }


		/// <summary>
		/// A SolidColorBrush belongs to the thread that created it, so each thread keeps its own
		/// cached brush. The field starts null on every thread, and the first read through the
		/// property creates the brush.
		/// </summary>
		[ThreadStatic]
		static SolidColorBrush _Brush_DoNotPublishMusObj;
		public static SolidColorBrush Brush_DoNotPublishMusObj { get { return _Brush_DoNotPublishMusObj = _Brush_DoNotPublishMusObj ?? MakeSolidColourBrush(DoNotPublishMusObj); } }

		[ThreadStatic]
		static SolidColorBrush _Brush_SelectedBar;
		public static SolidColorBrush Brush_SelectedBar { get { return _Brush_SelectedBar = _Brush_SelectedBar ?? MakeSolidColourBrush(SelectedBar); } }

		[ThreadStatic]
		static SolidColorBrush _Brush_SelectedMusObj;
		public static SolidColorBrush Brush_SelectedMusObj { get { return _Brush_SelectedMusObj = _Brush_SelectedMusObj ?? MakeSolidColourBrush(SelectedMusObj); } }

		[ThreadStatic]
		static SolidColorBrush _Brush_NotActivatedMusObj;
		public static SolidColorBrush Brush_NotActivatedMusObj { get { return _Brush_NotActivatedMusObj = _Brush_NotActivatedMusObj ?? MakeSolidColourBrush(NotActivatedMusObj); } }

		#endregion
		public PAC() { }

		/// <summary>
		/// Any state other than the three checked, such as a not-activated one, falls through to
		/// the not-activated colour.
		/// </summary>
		public static Color FocussedStateToColour(State_Focus activatedState)
		{
			if (activatedState == State_Focus.ActivatedAndFocussed) return SelectedMusObj;
			else if (activatedState == State_Focus.ActivatedAndNotFocussed) return ActivatedNotFocussedMusObj;
			else if (activatedState == State_Focus.DoNotPublish) return DoNotPublishMusObj;
			else return NotActivatedMusObj;
		}

		/// <summary>
		/// Follows the same branch order as FocussedStateToColour, so the colour and the brush for
		/// a given state always match.
		/// </summary>
		public static Brush FocussedStateToBrush(State_Focus activatedState)
		{
			if (activatedState == State_Focus.ActivatedAndFocussed) return Brush_SelectedMusObj;
			else if (activatedState == State_Focus.ActivatedAndNotFocussed) return Brush_ActivatedNotFocussedMusObj;
			else if (activatedState == State_Focus.DoNotPublish) return Brush_DoNotPublishMusObj;
			else return Brush_NotActivatedMusObj;
		}
	}
}
