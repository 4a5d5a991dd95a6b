/*
 * Draws a bar line in the style chosen by Mt by sizing, placing and showing three rectangles and
 * two Dv elements. Every length is a design-unit constant passed through the converter given to
 * SetFromDesignUnits, and Refresh draws nothing until that converter is set. Each Refresh first
 * resets to a base state: Rect_Left shown, Rect_Mid and both Dv hidden, and both Dv heights
 * matched to this control. One SetTo method then adjusts from that base. Setting Mt or the
 * converter redraws, and so does a height change when the style is one of the two striped kinds.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
    public partial class BarlineViewer : UserControl
    {
        /// <summary>
        /// The width of one thin line after conversion, that is 191.8 design units. It is set
        /// together with the converter.
        /// </summary>
        private double WidthOfSingleLine;
        /// <summary>
        /// Every SetTo method except SetToNormal calls this converter directly, so calling any of
        /// them before SetFromDesignUnits throws a NullReferenceException.
        /// </summary>
        private Func<double, double> FromDesignUnits;
        public MarkType Mt
        {
            get { return _mt; }
            set
            {
                _mt = value;
                Refresh();
            }
        }
        private MarkType _mt = MarkType.Single;
        /// <summary>
        /// new hides FrameworkElement.Height, so this check only runs when Height is set through a
        /// BarlineViewer reference. Setting it through a base-typed reference or the dependency
        /// property bypasses it.
        /// </summary>
        public new double Height //Super crazy but apparently needed.
        {
            get { return base.Height; }
            set
            {
                if (Height != value)
                {
                    base.Height = value;
                    // Only the striped kinds redraw on a height change, because Refresh copies
                    // this height into the Dv elements and only those kinds show them.
                    if (_mt == MarkType.Striped || _mt == MarkType.Double_Striped)
                        Refresh();
                }
            }
        }

        /// <summary>
        /// One colour for all three rectangles. Rect_Mid gets its brush once in the constructor,
        /// while the side rectangles get theirs on every Refresh.
        /// </summary>
        System.Windows.Media.Color c = PAC_Base.ActivatedNotFocussedMusObj;
        public BarlineViewer()
        {
            InitializeComponent();
            Rect_Mid.Fill = new SolidColorBrush(c);
            
        }

        public void SetFromDesignUnits(Func<double, double> f)
        {
            FromDesignUnits = f;
            Dv_1.On = FromDesignUnits(692.3);//Old width was 6.923 which was wrong.  These widths were being multiplied by 100 somewhere. 
            Dv_2.On = FromDesignUnits(692.3);//Old width was 6.923 which was wrong.  These widths were being multiplied by 100 somewhere. 
            Dv_1.Off = FromDesignUnits(403D);//Old width was 4.03 which was wrong.  These widths were being multiplied by 100 somewhere. 
            Dv_2.Off = FromDesignUnits(403D);//Old width was 4.03 which was wrong.  These widths were being multiplied by 100 somewhere. 
            WidthOfSingleLine = FromDesignUnits(191.8);
            Refresh();
        }

        public void Refresh()
        {
            if (FromDesignUnits == null) return;
            Rect_Left.Fill = new SolidColorBrush(c);
            Rect_Right.Fill = new SolidColorBrush(c);
            // The reset stops settings from the previous style carrying over. For example, going
            // from Striped back to Single shows Rect_Left again after SetToStriped had collapsed
            // it. Rect_Right is not reset here, so each SetTo method sets its visibility itself.
            Rect_Left.Visibility = Visibility.Visible;
            Rect_Mid.Visibility = Visibility.Collapsed;
            Dv_1.Visibility = Visibility.Collapsed;
            Dv_2.Visibility = Visibility.Collapsed;
            Dv_1.Height = this.Height;
            Dv_2.Height = this.Height;
            switch (_mt)
            {
                // A style with no case keeps only the base state, so Rect_Left stays visible with
                // whatever width and margin it last had.
                default:
                    break;
                case (MarkType.Single):
                    this.SetToNormal();
                    break;
                case (MarkType.Last):
                    this.SetToLast();
                    break;
                case (MarkType.RepeatBackAndForward):
                    this.SetToRepeatBackAndForward();
                    break;
                case (MarkType.RepeatBack):
                    this.SetToRepeatBack();
                    break;
                case (MarkType.RepeatForward):
                    this.SetToRepeatForward();
                    break;
                case (MarkType.Double):
                    this.SetToDouble();
                    break;
                case (MarkType.Double_Striped):
                    this.SetToDouble_Striped();
                    break;
                case (MarkType.Striped):
                    this.SetToStriped();
                    break;
            }
        }
        public void SetToNormal()
        {
            Rect_Left.Width = WidthOfSingleLine;
            Rect_Left.Margin = new Thickness(0);
            Rect_Right.Visibility = Visibility.Collapsed;
        }
        public void SetToLast()
        {
            Rect_Left.Width = WidthOfSingleLine;
            Rect_Left.Margin = new Thickness(FromDesignUnits(8.16), 0, 0, 0);
            Rect_Right.Width = FromDesignUnits(510D);
            Rect_Right.Margin = new Thickness(FromDesignUnits(581D), 0, 0, 0);
            Rect_Right.Visibility = Visibility.Visible;
        }
        public void SetToDouble()
        {
            Rect_Left.Width = WidthOfSingleLine;
            // Two thin lines, at 1.39 and at 573.5 design units from the left.
            Rect_Left.Margin = new Thickness(FromDesignUnits(1.39), 0, 0, 0);
            Rect_Right.Width = WidthOfSingleLine;
            Rect_Right.Margin = new Thickness(FromDesignUnits(573.5), 0, 0, 0);
            Rect_Right.Visibility = Visibility.Visible;
        }
        public void SetToDouble_Striped()
        {
            // Dv_1 and Dv_2 take the place of the two rectangles, at the same offsets of 8.16 and
            // 581 that SetToLast uses.
            Rect_Left.Visibility = Visibility.Collapsed;
            Rect_Right.Visibility = Visibility.Collapsed;
            Dv_1.Visibility = Visibility.Visible;
            Dv_1.Width = WidthOfSingleLine;
            Dv_1.Margin = new Thickness(FromDesignUnits(8.16), 0, 0, 0);
            Dv_2.Visibility = Visibility.Visible;
            Dv_2.Width = WidthOfSingleLine;
            Dv_2.Margin = new Thickness(FromDesignUnits(581D), 0, 0, 0);
        }
        public void SetToRepeatBack()
        {
            // Takes the back-and-forward layout and then hides its right thin line, leaving the
            // thin line at 888 and the thick line at 1460.
            this.SetToRepeatBackAndForward();
            Rect_Right.Visibility = Visibility.Collapsed;
        }
        public void SetToRepeatBackAndForward()
        {
            Rect_Left.Width = WidthOfSingleLine;
            Rect_Left.Margin = new Thickness(FromDesignUnits(888D), 0, 0, 0);
            Rect_Mid.Visibility = Visibility.Visible;
            Rect_Mid.Width = FromDesignUnits(509D);
            Rect_Mid.Margin = new Thickness(FromDesignUnits(1460D), 0, 0, 0);
            Rect_Right.Visibility = Visibility.Visible;
            Rect_Right.Width = WidthOfSingleLine;
            Rect_Right.Margin = new Thickness(FromDesignUnits(2350D), 0, 0, 0);
        }
        public void SetToRepeatForward()
        {
            Rect_Left.Width = FromDesignUnits(509D);
            Rect_Left.Margin = new Thickness(FromDesignUnits(2.3), 0, 0, 0);
            Rect_Right.Visibility = Visibility.Visible;
            Rect_Right.Width = WidthOfSingleLine;
            Rect_Right.Margin = new Thickness(FromDesignUnits(892D), 0, 0, 0);
        }
        public void SetToStriped()
        {
            // Only Dv_1 is shown here, because Refresh has already collapsed Dv_2.
            Rect_Left.Visibility = Visibility.Collapsed;
            Rect_Right.Visibility = Visibility.Collapsed;
            Dv_1.Visibility = Visibility.Visible;
            Dv_1.Width = WidthOfSingleLine;
            Dv_1.Margin = new Thickness(FromDesignUnits(8.16), 0, 0, 0);
        }
    }
}
