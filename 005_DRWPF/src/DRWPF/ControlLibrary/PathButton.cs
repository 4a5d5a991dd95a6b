/*
 * Attached properties on a static class hold path geometries for the normal, checked and
 * indeterminate looks of a button, plus sizing, visibility, help-link, naming and raw data values
 * for any element. Each geometry has a string companion named with _Str that receives path markup
 * from XAML; the companion's change callback parses the text through ConvertToGeom and writes the
 * matching Geometry property. The _All pair copies one geometry into all three state properties.
 * The three cooperative visibility properties share one callback, which recomputes the element's
 * Visibility from all three values whenever any of them changes. Most other properties only store
 * a value for GetX readers.
 */
using DRWPF.SydeRio;
using ST.Web;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    // The one thing C# is missing... the ability to have a static dependency property defined in an interface. Bummer!

    // So, instead I have a class with three dependency properties, which define a button that can toggle its state each time it's pressed, with the three
    // states having different path textures associated with them. The button can also be disabled. The sample button below illustrates how this works.
    // For an indeterminate state, we apply the same disabled effect.
    //
    // Three states represent three levels of commitment, from least to most.
    //   * Indeterminate/Disabled
    //   * Checked
    //   * UnChecked
    //
    // This is similar to isThreeState. However, the shownas state of whether something is checked or unchecked doesn't dependably correspond
    // to whether something is requested or not. So, request IsChecked so that controls can decide how to display themselves. This also has weakened the
    // toggle-button usefulness of this class. Oddly, three state critters don't seem to be in the wrap library.
    //         <DR_ControlLibrary:PathButton
    //        PathData_Str="M50.24,2.712L31.195,21.653L51.814,42.109L32.404,61.43L11.785,40.974L-7.108,59.788L-30.788,36.223
    //        L-11.891,17.408L-32.51,-3.04L-13.1,-22.361L7.519,-1.904z"
    //        PathData_Checked_Str="M45.442,-15.354L56.443,-4.454L32.762,19.112L43.762,30.011L20.086,53.579L-30.445,3.585L-6.77,-19.984L4.227,-9.085z"
    //        Stretch="Uniform"
    //        Fill="#FFF9F9F9"/>

    public static partial class PathButton // had to make it static to use the weird XAML syntax with the dots because the parameter always has to be a UIelement
    {
        // For classes that do basic path buttons
        //
        // Very odd. The ugliest part of the WPF library, especially with passing strings in from XAML...

        public static readonly DependencyProperty PathDataProperty = DependencyProperty
            .RegisterAttached("PathData", typeof(Geometry), typeof(PathButton),
                new PropertyMetadata(null, PathDataChanged));
        /// <summary>
        /// Takes Object so that either a ready Geometry or path markup text can be passed;
        /// ConvertToGeom turns text into a Geometry before storing, and a null value is stored as
        /// null, which clears the geometry.
        /// </summary>
        public static void SetPathData(UIElement element, Object value)
        {
            element.SetValue(PathDataProperty, ConvertToGeom(value));
        }
        public static Geometry GetPathData(UIElement element)
        {
            return (Geometry)element.GetValue(PathDataProperty);
        }
        /// <summary>
        /// Does nothing with the change, so the stored Geometry only takes effect where GetPathData
        /// or the property itself is read.
        /// </summary>
        public static void PathDataChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
        }

        /// <summary>
        /// Holds the markup exactly as written, and its callback produces the Geometry. For
        /// example, PathData_Str="M0,0L10,0L5,8z" leaves that text here and a parsed triangle in
        /// PathData.
        /// </summary>
        public static readonly DependencyProperty PathData_StrProperty = DependencyProperty
            .RegisterAttached("PathData_Str", typeof(String), typeof(PathButton),
                new PropertyMetadata(null, PathData_StrChanged));
        public static void SetPathData_Str(UIElement element, Object value)
        {
            // Stored unparsed. The parse happens in PathData_StrChanged, which WPF raises only
            // when the new string differs from the old one, so setting the same text twice parses
            // it once.
            element.SetValue(PathData_StrProperty, value);
        }
        public static String GetPathData_Str(UIElement element)
        {
            return (String)element.GetValue(PathData_StrProperty);
        }
        public static void PathData_StrChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            // A null new value (clearing the string) passes through and clears the geometry
            // property as well.
            SetPathData(sender as UIElement, thing.NewValue);
        }

        // For radiobuttons that do Y/N/Maybe style
        //
        public static readonly DependencyProperty PathData_CheckedProperty = DependencyProperty
            .RegisterAttached("PathData_Checked", typeof(Geometry), typeof(PathButton),
                new PropertyMetadata(null, PathData_CheckedChanged));
        /// <summary>
        /// Converts the same way as SetPathData, but writes the checked-state geometry.
        /// </summary>
        public static void SetPathData_Checked(UIElement element, Object value)
        {
            element.SetValue(PathData_CheckedProperty, ConvertToGeom(value));
        }
        public static Geometry GetPathData_Checked(UIElement element)
        {
            return (Geometry)element.GetValue(PathData_CheckedProperty);
        }
        public static void PathData_CheckedChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
        }

        /// <summary>
        /// Text counterpart of PathData_Checked; it follows the same store-then-parse path as
        /// PathData_Str.
        /// </summary>
        public static readonly DependencyProperty PathData_Checked_StrProperty = DependencyProperty
            .RegisterAttached("PathData_Checked_Str", typeof(String), typeof(PathButton),
                new PropertyMetadata(null, PathData_Checked_StrChanged));
        public static void SetPathData_Checked_Str(UIElement element, Object value)
        {
            element.SetValue(PathData_Checked_StrProperty, value);
        }
        public static String GetPathData_Checked_Str(UIElement element)
        {
            return (String)element.GetValue(PathData_Checked_StrProperty);
        }
        public static void PathData_Checked_StrChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            // Parsing happens inside SetPathData_Checked through ConvertToGeom, so malformed
            // markup throws from within this change callback.
            SetPathData_Checked(sender as UIElement, thing.NewValue);
        }

        /// <summary>
        /// Geometry for the indeterminate state; the sample in the header comments supplies only
        /// the normal and checked paths.
        /// </summary>
        public static readonly DependencyProperty PathData_IndeterminateProperty = DependencyProperty
            .RegisterAttached("PathData_Indeterminate", typeof(Geometry), typeof(PathButton),
                new PropertyMetadata(null, PathData_IndeterminateChanged));
        public static void SetPathData_Indeterminate(UIElement element, Object value)
        {
            // Same conversion as the other per-state setters, so strings and Geometry values are
            // both accepted.
            element.SetValue(PathData_IndeterminateProperty, ConvertToGeom(value));
        }

        /// <summary>
        /// Converts only strings, which go through Geometry.Parse as path mini-language, and bad
        /// text makes Parse throw. A Geometry, null or any other object is returned untouched, and
        /// SetValue then checks it against the property's registered type.
        /// </summary>
        private static Object ConvertToGeom(Object value)
        {
            if (value is String)
                return Geometry.Parse(value as String);

            return value;
        }

        public static Geometry GetPathData_Indeterminate(UIElement element)
        {
            return (Geometry)element.GetValue(PathData_IndeterminateProperty);
        }
        public static void PathData_IndeterminateChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
        }

        public static readonly DependencyProperty PathData_Indeterminate_StrProperty = DependencyProperty
            .RegisterAttached("PathData_Indeterminate_Str", typeof(String), typeof(PathButton),
                new PropertyMetadata(null, PathData_Indeterminate_StrChanged));
        /// <summary>
        /// Stores the raw indeterminate markup; PathData_Indeterminate_StrChanged does the parsing.
        /// </summary>
        public static void SetPathData_Indeterminate_Str(UIElement element, Object value)
        {
            element.SetValue(PathData_Indeterminate_StrProperty, value);
        }
        public static String GetPathData_Indeterminate_Str(UIElement element)
        {
            return (String)element.GetValue(PathData_Indeterminate_StrProperty);
        }
        public static void PathData_Indeterminate_StrChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            SetPathData_Indeterminate(sender as UIElement, thing.NewValue);
        }

        /// <summary>
        /// A single geometry meant for all three states at once; its callback pushes the value into
        /// each per-state property.
        /// </summary>
        public static readonly DependencyProperty PathData_AllProperty = DependencyProperty
            .RegisterAttached("PathData_All", typeof(Geometry), typeof(PathButton),
                new PropertyMetadata(null, PathData_AllChanged));
        /// <summary>
        /// Unlike the per-state setters, this one does not call ConvertToGeom, so callers must pass
        /// a Geometry; text should go through SetPathData_All_Str.
        /// </summary>
        public static void SetPathData_All(UIElement element, Object value)
        {
            element.SetValue(PathData_AllProperty, value);
        }
        public static Geometry GetPathData_All(UIElement element)
        {
            return (Geometry)element.GetValue(PathData_AllProperty);
        }
        /// <summary>
        /// Writes the checked, normal and indeterminate properties in turn. Because of "as
        /// Geometry", a null new value clears all three. A later per-state write can still override
        /// one of them, because each property keeps its own value.
        /// </summary>
        public static void PathData_AllChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            (sender as UIElement).SetValue(PathData_CheckedProperty, thing.NewValue as Geometry);
            (sender as UIElement).SetValue(PathDataProperty, thing.NewValue as Geometry);
            (sender as UIElement).SetValue(PathData_IndeterminateProperty, thing.NewValue as Geometry);
        }

        /// <summary>
        /// Text entry point for PathData_All, parsed once and shared by all three states.
        /// </summary>
        public static readonly DependencyProperty PathData_All_StrProperty = DependencyProperty
            .RegisterAttached("PathData_All_Str", typeof(String), typeof(PathButton),
                new PropertyMetadata(null, PathData_All_StrChanged));
        public static void SetPathData_All_Str(UIElement element, Object value)
        {
            element.SetValue(PathData_All_StrProperty, value);
        }
        public static String GetPathData_All_Str(UIElement element)
        {
            return (String)element.GetValue(PathData_All_StrProperty);
        }
        public static void PathData_All_StrChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            // The conversion is needed here because SetPathData_All stores its argument as given;
            // passing the raw string through would not match the Geometry type of PathData_All.
            SetPathData_All(sender as UIElement, ConvertToGeom(thing.NewValue));
        }

        //////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty PathDataWidthProperty = DependencyProperty
            .RegisterAttached("PathDataWidth", typeof(Double), typeof(PathButton),
                new PropertyMetadata(Double.NaN));

        /// <summary>
        /// The NaN default marks that no width was given. No change callback is registered, so a
        /// new width takes effect only where GetPathDataWidth or the property is read.
        /// </summary>
        public static void SetPathDataWidth(UIElement element, Object value)
        {
            element.SetValue(PathDataWidthProperty, value);
        }
        public static Double GetPathDataWidth(UIElement element)
        {
            return (Double)element.GetValue(PathDataWidthProperty);
        }

        /////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty PathDataHeightProperty = DependencyProperty
            .RegisterAttached("PathDataHeight", typeof(Double), typeof(PathButton),
                new PropertyMetadata(Double.NaN));

        /// <summary>
        /// Same NaN-means-unset convention as PathDataWidth, applied to height.
        /// </summary>
        public static void SetPathDataHeight(UIElement element, Object value)
        {
            element.SetValue(PathDataHeightProperty, value);
        }
        public static Double GetPathDataHeight(UIElement element)
        {
            return (Double)element.GetValue(PathDataHeightProperty);
        }

        /////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty ContentPresVisibilityProperty = DependencyProperty
            .RegisterAttached("ContentPresVisibility", typeof(Visibility), typeof(PathButton),
                new PropertyMetadata(Visibility.Visible, ContentPresVisibilityChanged));

        /// <summary>
        /// Defaults to Visible. Its change callback below is empty, so the value matters only to
        /// whatever reads the property.
        /// </summary>
        public static void SetContentPresVisibility(UIElement element, Object value)
        {
            element.SetValue(ContentPresVisibilityProperty, value);
        }
        public static Visibility GetContentPresVisibility(UIElement element)
        {
            return (Visibility)element.GetValue(ContentPresVisibilityProperty);
        }
        public static void ContentPresVisibilityChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
        }

        /////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty ExtraVisibilityProperty = DependencyProperty
            .RegisterAttached("ExtraVisibility", typeof(Visibility), typeof(PathButton),
                new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// A plain stored Visibility with a Visible default and no callback; ExtraVisibility2 below
        /// works the same way.
        /// </summary>
        public static void SetExtraVisibility(UIElement element, Object value)
        {
            element.SetValue(ExtraVisibilityProperty, value);
        }

        public static Visibility GetExtraVisibility(UIElement element)
        {
            return (Visibility)element.GetValue(ExtraVisibilityProperty);
        }

        /////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty ExtraVisibility2Property = DependencyProperty
            .RegisterAttached("ExtraVisibility2", typeof(Visibility), typeof(PathButton),
                new PropertyMetadata(Visibility.Visible));

        public static void SetExtraVisibility2(UIElement element, Object value)
        {
            element.SetValue(ExtraVisibility2Property, value);
        }

        public static Visibility GetExtraVisibility2(UIElement element)
        {
            return (Visibility)element.GetValue(ExtraVisibility2Property);
        }

        /////////////////////////////////////////////////////////////////

        // Takes two controlling conditions. Both must be true for the element to be visible.
        // Only intended for two-way bound objects. Does not attempt to detect changes at declaration.
        // Intended for situations where there is no one element that can be defined as parent, so cannot use MultiTrigger

        public static readonly DependencyProperty CooperativeVisibility1Property = DependencyProperty
            .RegisterAttached("CooperativeVisibility1", typeof(bool), typeof(PathButton),
                new PropertyMetadata(true, CooperativeVisibilityChanged));

        /// <summary>
        /// Setting either cooperative flag, or the FullOnly flag, runs
        /// CooperativeVisibilityChanged, which reads all three values back from the element.
        /// </summary>
        public static void SetCooperativeVisibility1(UIElement element, Object value)
        {
            element.SetValue(CooperativeVisibility1Property, value);
        }

        public static bool GetCooperativeVisibility1(UIElement element)
        {
            return (bool)element.GetValue(CooperativeVisibility1Property);
        }


        public static readonly DependencyProperty CooperativeVisibility2Property = DependencyProperty
            .RegisterAttached("CooperativeVisibility2", typeof(bool), typeof(PathButton),
                new PropertyMetadata(true, CooperativeVisibilityChanged));

        public static void SetCooperativeVisibility2(UIElement element, Object value)
        {
            element.SetValue(CooperativeVisibility2Property, value);
        }

        public static bool GetCooperativeVisibility2(UIElement element)
        {
            return (bool)element.GetValue(CooperativeVisibility2Property);
        }

        /// <summary>
        /// Defaults to false. Setting it to true hides the element whatever the other two flags
        /// say.
        /// </summary>
        public static readonly DependencyProperty CooperativeVisibilityFullOnlyProperty = DependencyProperty
            .RegisterAttached("CooperativeVisibilityFullOnly", typeof(bool), typeof(PathButton),
                new PropertyMetadata(false, CooperativeVisibilityChanged));

        public static void SetCooperativeVisibilityFullOnly(UIElement element, Object value)
        {
            element.SetValue(CooperativeVisibilityFullOnlyProperty, value);
        }

        public static bool GetCooperativeVisibilityFullOnly(UIElement element)
        {
            return (bool)element.GetValue(CooperativeVisibilityFullOnlyProperty);
        }

        /// <summary>
        /// Runs only when one of the three values actually changes, so an element left at the
        /// defaults (true, true, false) keeps whatever Visibility it already had.
        /// </summary>
        private static void CooperativeVisibilityChanged(Object sender,
              DependencyPropertyChangedEventArgs thing)
        {
            UIElement it = sender as UIElement;
            // Worked case: flags (true, true, false) give Visible, while (true, false, false) or
            // (true, true, true) give Hidden. Hidden is used rather than Collapsed, so the element
            // still takes up layout space.
            if (GetCooperativeVisibility1(it) && GetCooperativeVisibility2(it) && !GetCooperativeVisibilityFullOnly(it))
                it.Visibility = Visibility.Visible;
            else
                it.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The default of 1.0 means fully opaque. No callback is registered, so the value is only
        /// read through GetDisabledOpacity or the property.
        /// </summary>
        public static readonly DependencyProperty DisabledOpacityProperty = DependencyProperty
            .RegisterAttached("DisabledOpacity", typeof(Double), typeof(PathButton),
                new PropertyMetadata(1.0));
        public static void SetDisabledOpacity(UIElement element, Double value)
        {
            element.SetValue(DisabledOpacityProperty, value);
        }
        public static Double GetDisabledOpacity(UIElement element)
        {
            return (Double)element.GetValue(DisabledOpacityProperty);
        }

        /////////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty HelpUriProperty = DependencyProperty
            .RegisterAttached("HelpUri", typeof(Uri), typeof(PathButton),
                new PropertyMetadata(new Uri(WebAddresses.Addr_Help_Wiki_Home, UriKind.Absolute)));

        /// <summary>
        /// The default Uri is built once, when the property is registered, and is shared by every
        /// element that has no value of its own. Text is turned into a Uri with UriKind.Absolute,
        /// so relative text such as "help/page" throws UriFormatException.
        /// </summary>
        public static void SetHelpUri(UIElement element, Object value)
        {
            if (value is string)
                value = new Uri(value as string, UriKind.Absolute);
            element.SetValue(HelpUriProperty, value);
        }

        public static Uri GetHelpUri(UIElement element)
        {
            return (Uri)element.GetValue(HelpUriProperty);
        }

        /////////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty HasCloseButtonProperty = DependencyProperty
            .RegisterAttached("HasCloseButton", typeof(Boolean), typeof(PathButton),
                new PropertyMetadata(true));

        /// <summary>
        /// Strings are parsed as Boolean text; other values, such as a Boolean, are stored as given.
        /// </summary>
        public static void SetHasCloseButton(UIElement element, Object value)
        {
            // Boolean.Parse accepts "True" or "false" in any letter case, with surrounding spaces
            // allowed. Any other text, such as "yes", throws FormatException before anything is
            // stored.
            element.SetValue(HasCloseButtonProperty, (value is String ? (Object)Boolean.Parse(value as String) : value));
        }

        public static bool GetHasCloseButton(UIElement element)
        {
            return (bool)element.GetValue(HasCloseButtonProperty);
        }

        /////////////////////////////////////////////////////////////////////

        public static readonly DependencyProperty Name2Property = DependencyProperty
            .RegisterAttached("Name2", typeof(String), typeof(PathButton),
                new PropertyMetadata(null, Name2changed));
        /// <summary>
        /// Storing the value triggers Name2changed, which copies it into the element's Name.
        /// </summary>
        public static void SetName2(FrameworkElement element, Object value)
        {
            element.SetValue(Name2Property, value);
        }
        public static String GetName2(FrameworkElement element)
        {
            // Returns the element's Name rather than the attached value, so a Name set some other
            // way is what this returns.
            return element.Name;
        }
        /// <summary>
        /// Gives XAML or code a way to set Name through an attached property; a new value that is
        /// not a string is converted to null by "as String".
        /// </summary>
        private static void Name2changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            (element as FrameworkElement).Name = e.NewValue as String;
        }

        /////////////////////////////////////////////////////////////////////
        // Allows runtime generated path data

        public static readonly DependencyProperty Data2Property = DependencyProperty
            .RegisterAttached("Data2", typeof(String), typeof(PathButton),
                new FrameworkPropertyMetadata(null, data2changed));
        /// <summary>
        /// Path data that can be supplied at run time as a string or a PathGeometry; the change
        /// callback writes it straight into the Path's Data.
        /// </summary>
        public static void SetData2(UIElement element, Object value)
        {
            element.SetValue(Data2Property, value);
        }
        public static string GetData2(UIElement element)
        {
            return (string)element.GetValue(Data2Property);
        }
        private static void data2changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // The callback expects the element to be a Path, because it assigns p.Data directly.
            Path p = element as Path;
            object ev = e.NewValue;
            // A null value is also caught by the else branch below, so Data ends up null either
            // way.
            if (ev == null)
            {
                p.Data = null;
            }
            // Text is parsed as path markup. Any other value is kept only if it is a PathGeometry;
            // another kind of Geometry, or null, leaves Data null.
            if (ev is String)
            {
                p.Data = Geometry.Parse(ev as String);
            }
            else p.Data = ev as PathGeometry;
        }

        /////////////////////////////////////////////////////////////////////
        // Allows double data (like rotations)

        public static readonly DependencyProperty DoubleDataProperty = DependencyProperty
            .RegisterAttached("DoubleData", typeof(Double), typeof(PathButton),
                new FrameworkPropertyMetadata(Double.NaN));
        /// <summary>
        /// A spare double slot, for example a rotation angle, whose NaN default means unset. No
        /// callback is registered, so changes are only seen by readers of the value.
        /// </summary>
        public static void SetDoubleData(UIElement element, Object value)
        {
            element.SetValue(DoubleDataProperty, value);
        }
        public static Double GetDoubleData(UIElement element)
        {
            // The unboxing cast works because the property is registered as Double, so every
            // stored value is a boxed Double.
            Double d = (Double)element.GetValue(DoubleDataProperty);
            return d;
        }
    }
}
