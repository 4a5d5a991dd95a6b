/*
 * Shows a square bracket (three parts) or a curly brace beside a stave, and sizes itself from the
 * top and bottom stave line Y values and a converter from design units. Each setter stores its
 * value and calls Refresh. Refresh does nothing until SetFromDesignUnits supplies the converter,
 * so the properties can be set in any order. Height stays automatic until both Y values are known.
 * The recycling hooks do nothing.
 */
using System;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class BracketViewer : UserControl, IRecyclable<Pair_Range_int>
    {
        public double StaveLineY_Top
        {
            get
            {
                return _staveLineY_Top;
            }
            set
            {
                _staveLineY_Top = value;
                Refresh();
            }
        }

        public double StaveLineY_Bottom
        {
            get
            {
                return _staveLineY_Bottom;
            }
            set
            {
                _staveLineY_Bottom = value;
                Refresh();
            }
        }

        /// <summary>
        /// The square bracket reaches 1536 design units above the top line, and the same distance
        /// below the bottom line. The curly brace adds nothing. For the square type this needs the
        /// converter set first.
        /// </summary>
        public double HeightAboveTopLine
        {
            get
            {
                if (!BracketType_SQType_CurlyFalse)
                {
                    return 0;
                }
                else
                {
                    return FromDesignUnits(1536);
                }
            }
        }

        /// <summary>
        /// True selects the square bracket; false selects the curly brace.
        /// </summary>
        public bool BracketType_SQType_CurlyFalse
        {
            get { return _bracketType_SQType_CurlyFalse; }
            set
            {
                _bracketType_SQType_CurlyFalse = value;
                Refresh();
            }
        }

        Func<double, double> FromDesignUnits;

        double _staveLineY_Top = Double.NaN;
        double _staveLineY_Bottom = Double.NaN;
        bool _bracketType_SQType_CurlyFalse = false;

        public BracketViewer()
        {
            InitializeComponent();
        }

        public void SetFromDesignUnits(Func<double, double> f)
        {
            // Delegates compare by target and method, so passing the same converter again skips a
            // redundant refresh.
            if (FromDesignUnits != f)
            {
                FromDesignUnits = f;
                Refresh();
            }
        }

        public void Refresh()
        {
            if (FromDesignUnits == null) return;

            if (BracketType_SQType_CurlyFalse)
            {
                vb_sq_bottom.Visibility = System.Windows.Visibility.Visible;
                vb_sq_mid.Visibility = System.Windows.Visibility.Visible;
                vb_sq_top.Visibility = System.Windows.Visibility.Visible;
                vb_curly.Visibility = System.Windows.Visibility.Collapsed;
                this.Width = FromDesignUnits(1502.5);
            }
            else
            {
                vb_sq_bottom.Visibility = System.Windows.Visibility.Collapsed;
                vb_sq_mid.Visibility = System.Windows.Visibility.Collapsed;
                vb_sq_top.Visibility = System.Windows.Visibility.Collapsed;
                vb_curly.Visibility = System.Windows.Visibility.Visible;
                this.Width = FromDesignUnits(1250);
            }

            // Both lines must be known. Until then Height is NaN, which lets WPF size the control
            // automatically.
            if (Double.IsNaN(_staveLineY_Top) || Double.IsNaN(_staveLineY_Bottom
                ))
            {
                this.Height = Double.NaN;
            }
            else
            {
                // For example, top 100, bottom 300 and a square bracket whose extension converts
                // to 15 give 200 + 30 = 230.
                this.Height = (_staveLineY_Bottom - _staveLineY_Top) + HeightAboveTopLine * 2;
            }
            // MinHeight is twice the extension: 0 for the curly brace.
            this.MinHeight = HeightAboveTopLine * 2;
        }

        #region Implement IRecyclable
        void IRecyclable<Pair_Range_int>.Attach_Override(Pair_Range_int content)
        {
            
        }

        void IRecyclable<Pair_Range_int>.Detach_Override()
        {
         
        }
        #endregion
    }
}
