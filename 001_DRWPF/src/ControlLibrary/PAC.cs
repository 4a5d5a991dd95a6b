/*
 * Holds the shared palette for music objects and bars: fixed colours parsed once when the type
 * loads, plus brushes and a pen built lazily from them. Each cache field is thread-static, so
 * every thread that reads a getter builds and keeps its own instance and no WPF brush is handed
 * across threads. The two mapping methods turn a State_Focus value into either a colour or the
 * matching brush, checking the states in the same order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
    public class PAC : PAC_Base
    {
		/// <summary>
		/// Parsed once from ARGB hex strings by StringToColour; being static readonly, these stay
		/// fixed for the life of the process.
		/// </summary>
		public static readonly Color _SelectedBar = StringToColour("#FFE61616");
        public static readonly Color _SelectedMusObj = StringToColour("#FFB61616");
        public static readonly Color _NotActivatedMusObj = StringToColour("#FFB1B1B1");
        public static readonly Color _DoNotPublishMusObj = StringToColour("#FF1616B3");

        public static readonly Color MusicBackgroundColour_DoesNotAffectXMLOutput = Color.FromArgb(255, 240, 240, 240);

		public static Color SelectedBar => _SelectedBar;
		public static Color SelectedMusObj => _SelectedMusObj;
		public static Color NotActivatedMusObj => _NotActivatedMusObj;
		public static Color DoNotPublishMusObj => _DoNotPublishMusObj;

        #region static  
		/// <summary>
		/// ThreadStatic fields start out null on every thread, so the getters below create one
		/// object per thread on first access and reuse it afterwards.
		/// </summary>
		[ThreadStatic]static SolidColorBrush _Brush_DoNotPublishMusObj;
		[ThreadStatic]static SolidColorBrush _Brush_SelectedBar;
		[ThreadStatic]static SolidColorBrush _Brush_SelectedMusObj;
		[ThreadStatic]static SolidColorBrush _Brush_NotActivatedMusObj;
		[ThreadStatic]static Pen _Pen_ColourBlindBoxes;
        #endregion

		public static SolidColorBrush Brush_DoNotPublishMusObj
		{
			get
			{
				if(_Brush_DoNotPublishMusObj == null)
					_Brush_DoNotPublishMusObj = MakeSolidColourBrush(DoNotPublishMusObj);
				return _Brush_DoNotPublishMusObj;
			}
		}
		public static SolidColorBrush Brush_SelectedBar
		{
			get
			{
				if(_Brush_SelectedBar == null)
					_Brush_SelectedBar = MakeSolidColourBrush(SelectedBar);
				return _Brush_SelectedBar;
			}
		}
		public static SolidColorBrush Brush_SelectedMusObj
		{
			get
			{
				if(_Brush_SelectedMusObj == null)
					_Brush_SelectedMusObj = MakeSolidColourBrush(SelectedMusObj);
				return _Brush_SelectedMusObj;
			}
		}
		public static SolidColorBrush Brush_NotActivatedMusObj
		{
			get
			{
				if(_Brush_NotActivatedMusObj == null)
					_Brush_NotActivatedMusObj = MakeSolidColourBrush(NotActivatedMusObj);
				return _Brush_NotActivatedMusObj;
			}
		}
		public static Pen Pen_ColourBlindBoxes
		{
			get
			{
				if(_Pen_ColourBlindBoxes == null)
				{
					// Reading Brush_SelectedMusObj here also creates that brush if this thread has
					// not used it yet; freezing makes the pen immutable.
					_Pen_ColourBlindBoxes = new Pen(Brush_SelectedMusObj, 7.071f);
					_Pen_ColourBlindBoxes.Freeze();
				}
				return _Pen_ColourBlindBoxes;
			}
		}

		/// <summary>
		/// Three states are checked in turn; any other value falls through to the not-activated
		/// colour.
		/// </summary>
		public static Color FocussedStateToColour(State_Focus activatedState)
		{
			if(activatedState == State_Focus.ActivatedAndFocussed)
				return SelectedMusObj;
			if(activatedState == State_Focus.ActivatedAndNotFocussed)
				return ActivatedNotFocussedMusObj;
			if(activatedState == State_Focus.DoNotPublish)
				return DoNotPublishMusObj;
			return NotActivatedMusObj;
		}

		/// <summary>
		/// Matches FocussedStateToColour case for case, but returns this thread's cached brush
		/// instead of a colour.
		/// </summary>
		public static Brush FocussedStateToBrush(State_Focus activatedState)
		{
			if(activatedState == State_Focus.ActivatedAndFocussed)
				return Brush_SelectedMusObj;
			if(activatedState == State_Focus.ActivatedAndNotFocussed)
				return Brush_ActivatedNotFocussedMusObj;
			if(activatedState == State_Focus.DoNotPublish)
				return Brush_DoNotPublishMusObj;
			return Brush_NotActivatedMusObj;
		}
	}
}
