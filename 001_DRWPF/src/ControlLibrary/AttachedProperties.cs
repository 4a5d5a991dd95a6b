/*
 * Defines dependency properties that set menu item layout (icon size, icon margin, right column
 * width) and mark elements by action type or edition. Most setters take an object so XAML can pass
 * strings. The icon size setters parse strings with the invariant culture. The edition flags
 * accept a string or bool and throw on other types. Several setters do more than store the value:
 * the action-type setter swaps a menu item's icon, and some edition setters disable or collapse
 * the element when the flag is true. Getters only read the stored value, so these side effects
 * happen only through the setters.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;

using System;
using System.Globalization;
using System.Xml.Serialization;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

#pragma warning disable 1591

namespace DRWPF.ControlLibrary
{
	public class AttachedProperties : DependencyObject
	{
		/// <summary>
		/// Default for MILeftIconHeight, and the base of LeftCheckboxHeightDefault below.
		/// </summary>
		private const double LeftIconHeightDefault = 22d;
		public static readonly DependencyProperty MILeftIconHeightProperty =
			DependencyProperty.RegisterAttached("MILeftIconHeight",
				typeof(double), typeof(DependencyObject),
				new PropertyMetadata(LeftIconHeightDefault));
		public static double GetMILeftIconHeight(DependencyObject d)
		{
			return (double)d.GetValue(MILeftIconHeightProperty);
		}
		public static void SetMILeftIconHeight(DependencyObject d, Object value)
		{
			// A string such as "24.5" is parsed with the invariant culture, so the user's locale
			// cannot turn a comma into a decimal point. NumberStyles.Number allows thousands
			// separators, so "1,024" becomes 1024. Other values are stored as given and must
			// already be doubles.
			d.SetValue(MILeftIconHeightProperty, value is string ? Double.Parse(value as string, NumberStyles.Number, CultureInfo.InvariantCulture) : value);
		}

        private const double LeftIconWidthDefault = 17d;
        public static readonly DependencyProperty MILeftIconWidthProperty =
			DependencyProperty.Register("MILeftIconWidth",
				typeof(double), typeof(DependencyObject),
				new PropertyMetadata(LeftIconWidthDefault));
		public static double GetMILeftIconWidth(DependencyObject d)
		{
			return (double)d.GetValue(MILeftIconWidthProperty);
		}
		public static void SetMILeftIconWidth(DependencyObject d, Object value)
		{
			// Same string parsing rule as the height setter.
			d.SetValue(MILeftIconWidthProperty, value is string ? Double.Parse(value as string, NumberStyles.Number, CultureInfo.InvariantCulture) : value);
		}

		/// <summary>
		/// Derived from the icon defaults: 17 + 8 = 25 wide and 22 + 3 = 25 high.
		/// </summary>
		private const double LeftCheckboxWidthDefault = LeftIconWidthDefault+8;
		private const double LeftCheckboxHeightDefault = LeftIconHeightDefault+3;

		/// <summary>
		/// Six units on the left and right, none on the top or bottom.
		/// </summary>
		static Thickness MIIconMarginDefault = new Thickness(6, 0, 6, 0);
        public static readonly DependencyProperty MIIconMarginProperty =
			DependencyProperty.Register("MIIconMargin",
				typeof(Thickness), typeof(DependencyObject),
				new PropertyMetadata(MIIconMarginDefault));
		public static Thickness GetMIIconMargin(DependencyObject d)
		{
			return (Thickness)d.GetValue(MIIconMarginProperty);
		}
		public static void SetMIIconMargin(DependencyObject d, Object value)
		{
			// No conversion is done here, so the value must already be a Thickness.
			d.SetValue(MIIconMarginProperty, value);
		}

		private const double MIRightWidthDefault = 13d;
        public static readonly DependencyProperty MIRightWidthProperty =
			DependencyProperty.Register("MIRightWidth",
				typeof(double), typeof(DependencyObject),
				new PropertyMetadata(MIRightWidthDefault));
		public static double GetMIRightWidth(DependencyObject d)
		{
			return (double)d.GetValue(MIRightWidthProperty);
		}
		public static void SetMIRightWidth(DependencyObject d, Object value)
        {
            // Unlike the icon size setters, strings are not parsed here, so a double is required.
            d.SetValue(MIRightWidthProperty, value);
        }
        public static readonly DependencyProperty SafeActionTypeProperty =
			DependencyProperty.Register("SafeActionType",
				typeof(SafeActionType), typeof(MenuItem),
				new PropertyMetadata(SafeActionType.Default));
		public static SafeActionType GetSafeActionType(DependencyObject d)
		{
			return (SafeActionType)d.GetValue(SafeActionTypeProperty);
		}
		public static void SetSafeActionType(DependencyObject d, Object value)
		{
			// A string value is not parsed here, so the cast throws before anything is stored.
			var safetype = (SafeActionType)value;
			d.SetValue(SafeActionTypeProperty, safetype);
			try
			{
				// Only menu items get an icon. Other objects just keep the stored value.
				if (d as System.Windows.Controls.MenuItem != null)
				{
					// Default removes the icon. Any other value looks up a path whose key is the
					// enum name, for example "Warning" for a value named Warning (none without art).
					// The geometry is cloned so each menu item holds its own copy.
					Path iconpath = safetype == SafeActionType.Default
						? null
						: new Path()
						{
							Data = PAC_Base.GetPathByKey(safetype.ToString())?.Clone()
						};
					(d as System.Windows.Controls.MenuItem).Icon = iconpath;
				}
			}
			catch(Exception ex)
			{
				// The property value set above stays even if the icon update fails. The logger may
				// be absent, so the call is null-conditional.
				var log = RegisteredManagers.GetErrorLogger();
				log?.LogError_NonFatal_Async(ex);
			}
		}

        public static readonly DependencyProperty HideNonTickedCheckboxProperty =
            DependencyProperty.Register("HideNonTickedCheckbox",
                typeof(bool), typeof(DependencyObject),
                new PropertyMetadata(false));
        public static bool GetHideNonTickedCheckbox(DependencyObject d)
        {
            return (bool)d.GetValue(HideNonTickedCheckboxProperty);
        }
        public static void SetHideNonTickedCheckbox(DependencyObject d, Object value)
        {
            // A string such as "True" is not parsed here, so the cast throws.
            var b = (bool)value;
            d.SetValue(HideNonTickedCheckboxProperty, b);
        }


        public static readonly DependencyProperty IsVisibleInLiteOnlyProperty =
			DependencyProperty.Register("IsVisibleInLiteOnly",
				typeof(bool), typeof(FrameworkElement),
				new PropertyMetadata(false));
		public static bool GetIsVisibleInLiteOnly(DependencyObject d)
		{
			return (bool)d.GetValue(IsVisibleInLiteOnlyProperty);
		}
		public static void SetIsVisibleInLiteOnly(DependencyObject d, Object value)
		{
			bool b;
			if (value is string results)
			{
				// bool.Parse ignores case and surrounding whitespace. Any other text throws
				// FormatException before anything is stored. This setter only stores the flag.
				b = bool.Parse(results);
			}
			else if (value is bool)
			{
				b = (bool)value;
			}
			else
				throw new ArgumentException("Bad type for IsVisibleInLiteOnlyProperty: " + value.GetType().FullName);
			d.SetValue(IsVisibleInLiteOnlyProperty, b);
		}



		public static readonly DependencyProperty ShowAsFullFeatureProperty =
			DependencyProperty.Register("ShowAsFullFeature",
				typeof(bool), typeof(FrameworkElement),
				new PropertyMetadata(false));
		public static bool GetShowAsFullFeature(DependencyObject d)
		{
			return (bool)d.GetValue(ShowAsFullFeatureProperty);
		}
		public static void SetShowAsFullFeature(DependencyObject d, Object value)
		{
			bool b;
			if (value is string results)
			{
				b = bool.Parse(results);
			}
			else if (value is bool)
			{
				b = (bool)value;
			}
			else
				throw new ArgumentException("Bad type for ShowAsFullFeatureProperty: " + value.GetType().FullName);
			d.SetValue(ShowAsFullFeatureProperty, b);

			// Only true has effects. Setting false later does not re-enable the element, restore
			// the tooltip or clear the gesture text.
			if (b)
			{
				(d as FrameworkElement).IsEnabled = false;
				var fe = (d as FrameworkElement);
				// A tooltip that is not a string reads as null here, so it is replaced rather than
				// appended to.
				var prevtt = fe.GetValue(ToolTipService.ToolTipProperty) as string;
				var newtt = prevtt == null
					? "This feature is available only in Pritezo Pro"
					: prevtt + Environment.NewLine + "This feature is available only in Pritezo Pro";
				fe.SetValue(ToolTipService.ToolTipProperty, newtt);
				// Without this, WPF hides tooltips on disabled elements and the note would never
				// show.
				fe.SetValue(ToolTipService.ShowOnDisabledProperty, true);
				var mi = (d as System.Windows.Controls.MenuItem);
				if (mi != null)
				{
					// Puts a marker in the menu item's shortcut text column, replacing any gesture
					// text it had.
					mi.SetValue(System.Windows.Controls.MenuItem.InputGestureTextProperty, "(Pro)");
				}
			}
		}


		public static readonly DependencyProperty IsVisibleInFullOnlyProperty =
			DependencyProperty.Register("IsVisibleInFullOnly",
				typeof(bool), typeof(FrameworkElement),
				new PropertyMetadata(false));
		public static bool GetIsVisibleInFullOnly(DependencyObject d)
		{
			return (bool)d.GetValue(IsVisibleInFullOnlyProperty);
		}
		public static void SetIsVisibleInFullOnly(DependencyObject d, Object value)
		{
			bool b;
			if (value is string results)
			{
				b = bool.Parse(results);
			}
			else if (value is bool)
			{
				b = (bool)value;
			}
			else
				throw new ArgumentException("Bad type for IsVisibleInFullOnlyProperty: " + value.GetType().FullName);
			d.SetValue(IsVisibleInFullOnlyProperty, b);

			// Setting true collapses the element. Setting false later leaves the visibility
			// unchanged.
			if (b)
			{
				(d as FrameworkElement).Visibility = Visibility.Collapsed;
			}
		}

		public static readonly DependencyProperty IsVisibleInFutureOnlyProperty =
			DependencyProperty.Register("IsVisibleInFutureOnly",
				typeof(bool), typeof(FrameworkElement),
				new PropertyMetadata(false));
		public static bool GetIsVisibleInFutureOnly(DependencyObject d)
		{
			return (bool)d.GetValue(IsVisibleInFutureOnlyProperty);
		}
		public static void SetIsVisibleInFutureOnly(DependencyObject d, Object value)
		{
			bool b;
			if (value is string results)
			{
				b = bool.Parse(results);
			}
			else if (value is bool)
			{
				b = (bool)value;
			}
			else
				throw new ArgumentException("Bad type for IsVisibleInFutureOnlyProperty: " + value.GetType().FullName);
			d.SetValue(IsVisibleInFutureOnlyProperty, b);

			// Same behaviour as the full-only flag: true collapses the element, and false does not
			// restore it.
			if (b)
			{
				(d as FrameworkElement).Visibility = Visibility.Collapsed;
			}
		}



	}
}
