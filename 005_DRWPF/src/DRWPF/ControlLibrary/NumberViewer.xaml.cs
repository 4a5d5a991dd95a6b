/*
 * UserControl that shows a byte as one or two digit shapes inside the panel sp. SetNumber rebuilds
 * the panel's children and the _paths list together, so both always hold the same digits. The
 * attached Fill colour is used for new digits and is also pushed into the brushes of existing ones
 * when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System;
using DRWPF.SydeRio;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    public partial class NumberViewer : UserControl
    {
        public NumberViewer()
        {
            // Required to initialize variables
           InitializeComponent();
        }

        public NumberViewer(Byte number, DrawingParamsHolder_Control P)
        {
            InitializeComponent();
            SetNumber(number, P);
        }
        #region attached properties
        // Using a DependencyProperty as the backing store for Fill.  This enables animation, styling, binding, etc... 
        public static readonly DependencyProperty FillProperty =
             DependencyProperty.RegisterAttached("Fill", typeof(Color), typeof(NumberViewer),
             new PropertyMetadata(OnFillChanged));
        public static void SetFill(UIElement element, Color value) { element.SetValue(FillProperty, value); }
        public static Color GetFill(UIElement element) { return (Color)element.GetValue(FillProperty); }
        /// <summary>
        /// An unset Fill reads as default(Color), and in that case the digits fall back to black.
        /// </summary>
        Color DigitFill() { Color fill = GetFill(this); return fill == default(Color) ? Colors.Black : fill; }
        /// <summary>
        /// Recolours each existing digit's brush in place; digits added later take Fill too.
        /// </summary>
        static void OnFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumberViewer nv = d as NumberViewer;
            if (nv != null)
                foreach (Path p in nv._paths)
                    p.Fill.SetValue(SolidColorBrush.ColorProperty, e.NewValue);
        }
        #endregion
        public List<Path> Paths { get { return _paths; } }
        readonly List<Path> _paths = new List<Path>();
        /// <summary>
        /// Clears the old digits first. A null number leaves the panel empty. For 37 it adds the
        /// shape keyed "Num3" with a right margin and then "Num7"; for 5 it adds only "Num5".
        /// </summary>
        public void SetNumber(Byte? num,DrawingParamsHolder_Control P)
        {
            if (sp.Children != null && sp.Children.Count > 0)
            {
                foreach (FrameworkElement fe in sp.Children)
                    _paths.Remove((Path)fe);
                sp.Children.Clear();
            }
            if (num != null)
            {
                if (num >= 10)
                {///undisplayed leading zeroes
                    Path p3 = (Path)GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + (num.Value / 10)), DigitFill());
                    p3.Margin = new Thickness(0, 0, P.ts_DistBetweenDigits, 0);//add gap between numbers
                    sp.Children.Add(p3);
                    _paths.Add(p3);
                }
                // The units digit is always added last, so it ends up rightmost.
                Path p1 = (Path)GenMethods_Silverlight.GeneratePath(PAC_Base.GetPathByKey("Num" + (num.Value % 10)), DigitFill());
                sp.Children.Add(p1);
                _paths.Add(p1);
            }
        }
    }
}
