/*
 * Supplies shared drawing resources for controls: solid colour brushes, linear gradient brushes
 * and vector shapes, each exposed as a static property that builds its object on first read and
 * returns the cached one afterwards. Every field behind these properties is thread-static, so each
 * thread that reads a property builds and keeps its own object, once per thread and with no
 * locking. Brushes go through MakeSolidColourBrush, GenerateLinearBrush or
 * GenerateLinearBrush_3Step, which all freeze the brush before it is stored, so callers get
 * objects that cannot be changed. Shapes are built from path markup strings through
 * GenerateGeometry. A sorted, string-keyed geometry dictionary is the only field here shared by
 * all threads.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;

namespace DRWPF.ControlLibrary
{    
    public abstract partial class PAC_Base
    {
        #region Resource Keys

        /// <summary>
        /// Parses a colour string through WPF's ColorConverter and unboxes the result to a Color. A
        /// string the converter does not recognise makes the call throw, so literal inputs must be
        /// valid colour syntax such as #AARRGGBB.
        /// </summary>
        protected static Color StringToColour(string s) { return (Color)ColorConverter.ConvertFromString(s); }

        /// <summary>
        /// Thread-static, so each thread has its own copy of this field. The null initializer runs
        /// only on the thread that initialises the class, but null is also the default every other
        /// thread starts from, so every thread takes the build branch on its first read.
        /// </summary>
        [ThreadStatic]
        private static SolidColorBrush _Brush_Transparent = null;

        public static SolidColorBrush Brush_Transparent
        {
            get
            {
                // Check-then-build needs no lock because the field belongs to the reading thread
                // alone. A second thread reading this property builds and keeps a separate, equal
                // brush.
                if (_Brush_Transparent == null) { _Brush_Transparent = MakeSolidColourBrush(Colors.Transparent); }
                return _Brush_Transparent;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_b0 = null;

        public static SolidColorBrush Brush_b0
        {
            get
            {
                // The colour value is copied into the brush when it is built on this thread, and
                // the brush is frozen, so what is cached stays fixed for the rest of that thread's
                // life.
                if (_Brush_b0 == null) { _Brush_b0 = MakeSolidColourBrush(b0); }
                return _Brush_b0;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_b1 = null;

        public static SolidColorBrush Brush_b1
        {
            get
            {
                if (_Brush_b1 == null) { _Brush_b1 = MakeSolidColourBrush(b1); }
                return _Brush_b1;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_b2 = null;

        public static SolidColorBrush Brush_b2
        {
            get
            {
                if (_Brush_b2 == null) { _Brush_b2 = MakeSolidColourBrush(b2); }
                return _Brush_b2;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_grey1 = null;

        public static SolidColorBrush Brush_grey1
        {
            get
            {
                if (_Brush_grey1 == null) { _Brush_grey1 = MakeSolidColourBrush(grey1); }
                return _Brush_grey1;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_grey2 = null;

        public static SolidColorBrush Brush_grey2
        {
            get
            {
                if (_Brush_grey2 == null) { _Brush_grey2 = MakeSolidColourBrush(grey2); }
                return _Brush_grey2;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_grey3 = null;

        public static SolidColorBrush Brush_grey3
        {
            get
            {
                if (_Brush_grey3 == null) { _Brush_grey3 = MakeSolidColourBrush(grey3); }
                return _Brush_grey3;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_grey4 = null;

        public static SolidColorBrush Brush_grey4
        {
            get
            {
                if (_Brush_grey4 == null) { _Brush_grey4 = MakeSolidColourBrush(grey4); }
                return _Brush_grey4;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_disabled = null;

        public static SolidColorBrush Brush_disabled
        {
            get
            {
                if (_Brush_disabled == null) { _Brush_disabled = MakeSolidColourBrush(disabled); }
                return _Brush_disabled;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_DisabledObj = null;

        public static SolidColorBrush Brush_DisabledObj
        {
            get
            {
                if (_Brush_DisabledObj == null) { _Brush_DisabledObj = MakeSolidColourBrush(disabledObj); }
                return _Brush_DisabledObj;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_blue1 = null;

        public static SolidColorBrush Brush_blue1
        {
            get
            {
                if (_Brush_blue1 == null) { _Brush_blue1 = MakeSolidColourBrush(blue1); }
                return _Brush_blue1;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_blue2 = null;

        public static SolidColorBrush Brush_blue2
        {
            get
            {
                if (_Brush_blue2 == null) { _Brush_blue2 = MakeSolidColourBrush(blue2); }
                return _Brush_blue2;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_altTextColour = null;

        public static SolidColorBrush Brush_altTextColour
        {
            get
            {
                if (_Brush_altTextColour == null) { _Brush_altTextColour = MakeSolidColourBrush(altTextColour); }
                return _Brush_altTextColour;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_gold1 = null;

        public static SolidColorBrush Brush_gold1
        {
            get
            {
                if (_Brush_gold1 == null) { _Brush_gold1 = MakeSolidColourBrush(gold1); }
                return _Brush_gold1;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_gold2 = null;

        public static SolidColorBrush Brush_gold2
        {
            get
            {
                if (_Brush_gold2 == null) { _Brush_gold2 = MakeSolidColourBrush(gold2); }
                return _Brush_gold2;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_ActivatedNotFocussedMusObj = null;

        public static SolidColorBrush Brush_ActivatedNotFocussedMusObj
        {
            get
            {
                if (_Brush_ActivatedNotFocussedMusObj == null) { _Brush_ActivatedNotFocussedMusObj = MakeSolidColourBrush(ActivatedNotFocussedMusObj); }
                return _Brush_ActivatedNotFocussedMusObj;
            }
        }

        [ThreadStatic]
        private static SolidColorBrush _Brush_Stafflines = null;

        public static SolidColorBrush Brush_Stafflines
        {
            get
            {
                // Unlike its neighbours, this brush takes a fixed colour from Colors rather than a
                // class colour field, so it stays black whatever the palette fields hold.
                if (_Brush_Stafflines == null) { _Brush_Stafflines = MakeSolidColourBrush(Colors.Black); }
                return _Brush_Stafflines;
            }
        }

        /// <summary>
        /// Wraps a colour in a SolidColorBrush and freezes it before returning. A frozen brush is
        /// read-only: setting its Color or other properties throws InvalidOperationException, so
        /// one instance can be handed to many elements on the thread without any of them altering
        /// it for the others. Frozen objects also skip change notification.
        /// </summary>
        protected static SolidColorBrush MakeSolidColourBrush(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            brush.Freeze(); return brush;
        }

        #endregion

        #region Linear Brush

        [ThreadStatic]
        private static LinearGradientBrush _Brush_grey1Tob1 = null;

        public static LinearGradientBrush Brush_grey1Tob1
        {
            get
            {
                // Vertical gradient: GenerateLinearBrush_3Step maps false to an angle of 90, so
                // grey1 sits at the top edge, the fixed middle colour at half height and b1 at the
                // bottom.
                if (_Brush_grey1Tob1 == null) { _Brush_grey1Tob1 = GenerateLinearBrush_3Step(grey1, b1, false); }
                return _Brush_grey1Tob1;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_b1Togrey1 = null;

        public static LinearGradientBrush Brush_b1Togrey1
        {
            get
            {
                // Same stops in reverse order: b1 at the top, grey1 at the bottom.
                if (_Brush_b1Togrey1 == null) { _Brush_b1Togrey1 = GenerateLinearBrush_3Step(b1, grey1, false); }
                return _Brush_b1Togrey1;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_b1Togrey1_Rotated = null;

        public static LinearGradientBrush Brush_b1Togrey1_Rotated
        {
            //Rotated by 90 Degrees!
            get
            {
                // Passing true gives an angle of 0, so this gradient runs left to right instead,
                // with b1 at the left edge and grey1 at the right.
                if (_Brush_b1Togrey1_Rotated == null) { _Brush_b1Togrey1_Rotated = GenerateLinearBrush_3Step(b1, grey1, true); }
                return _Brush_b1Togrey1_Rotated;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_Grey2ToGrey3 = null;

        public static LinearGradientBrush Brush_Grey2ToGrey3
        {
            get
            {
                // Two-stop horizontal gradient: false selects the end point (1,0), so grey2 is at
                // the left edge and grey3 at the right.
                if (_Brush_Grey2ToGrey3 == null) { _Brush_Grey2ToGrey3 = GenerateLinearBrush(grey2, grey3, false); }
                return _Brush_Grey2ToGrey3;
            }
        }


        [ThreadStatic]
        private static LinearGradientBrush _Brush_WhiteCaretBrush = null;

        public static LinearGradientBrush Brush_WhiteCaretBrush
        {
            get
            {
                // Built with the same colours and direction as Brush_Grey2ToGrey3 but cached in
                // its own field, so the two properties return distinct objects.
                if (_Brush_WhiteCaretBrush == null) { _Brush_WhiteCaretBrush = GenerateLinearBrush(grey2, grey3, false); }
                return _Brush_WhiteCaretBrush;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_Blue1ToBlue2 = null;

        public static LinearGradientBrush Brush_Blue1ToBlue2
        {
            get
            {
                // blue1 at the left edge fading to blue2 at the right.
                if (_Brush_Blue1ToBlue2 == null) { _Brush_Blue1ToBlue2 = GenerateLinearBrush(blue1, blue2, false); }
                return _Brush_Blue1ToBlue2;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_Blue2ToBlue1 = null;

        public static LinearGradientBrush Brush_Blue2ToBlue1
        {
            get
            {
                // Reverse of Brush_Blue1ToBlue2: blue2 on the left, blue1 on the right.
                if (_Brush_Blue2ToBlue1 == null) { _Brush_Blue2ToBlue1 = GenerateLinearBrush(blue2, blue1, false); }
                return _Brush_Blue2ToBlue1;
            }
        }

        [ThreadStatic]
        private static LinearGradientBrush _Brush_Gold1ToGold2 = null;

        public static LinearGradientBrush Brush_Gold1ToGold2
        {
            get
            {
                if (_Brush_Gold1ToGold2 == null) { _Brush_Gold1ToGold2 = GenerateLinearBrush(gold1, gold2, false); }
                return _Brush_Gold1ToGold2;
            }
        }

        /// <summary>
        /// Builds a two-stop gradient from c0 at the start point (0,0) to c1 at the end point,
        /// which is (1,0) for left to right, or (0,1) for top to bottom when vert is true. With
        /// RelativeToBoundingBox these points are fractions of the painted element's bounds, so on
        /// a 200 by 40 rectangle (1,0) lands at x = 200 and the gradient stretches with the
        /// element. Here true means vertical, the opposite of the flag in
        /// GenerateLinearBrush_3Step.
        /// </summary>
        private static LinearGradientBrush GenerateLinearBrush(Color c0, Color c1, bool vert)
        {
            LinearGradientBrush brush = new LinearGradientBrush(c0, c1, new Point(0, 0), vert ? new Point(0, 1) : new Point(1, 0))
            { MappingMode = BrushMappingMode.RelativeToBoundingBox };
            brush.Freeze(); return brush;
        }

        /// <summary>
        /// Builds a three-stop gradient: first at offset 0, a fixed colour parsed by StringToColour
        /// at 0.5, and last at 1. The constructor's angle sets the direction, where 0 degrees runs
        /// left to right and 90 top to bottom; horiz true gives 0 and false gives 90, so false here
        /// means vertical. The middle colour string is parsed again for each brush built, once per
        /// thread per property.
        /// </summary>
        private static LinearGradientBrush GenerateLinearBrush_3Step(Color first, Color last, bool horiz)
        {
            LinearGradientBrush Out = new LinearGradientBrush(new GradientStopCollection(3) {
                new GradientStop(first, 0d),
                new GradientStop(StringToColour("#FF1E1E1E"), 0.5),
                new GradientStop(last, 1d)
            }, horiz ? 0 : 90);
            // Freezing also freezes the gradient stop collection, so neither the brush nor its
            // stops can be edited after this.
            Out.Freeze(); return Out;
        }

        #endregion Linear Brush

        #region PathData

        [ThreadStatic]
        private static Geometry _tri_down = null;

        public static Geometry tri_down
        {
            get
            {
                // The string uses WPF path markup: M moves, L draws a straight line and Z closes
                // the figure. This triangle spans a 154 by 83.4 box with its flat edge along y = 0
                // and its apex at (77, 83.4), halfway across; because WPF's y axis grows downward,
                // the point faces down.
                if (_tri_down == null) { _tri_down = GenerateGeometry("M 0 0 L 154 0 L 77 83.4 Z"); }
                return _tri_down;
            }
        }

        [ThreadStatic]
        private static Geometry _tri_up = null;

        public static Geometry tri_up
        {
            get
            {
                // Mirror image of tri_down: the base lies along y = 83.4 and the apex at (77, 0).
                if (_tri_up == null) { _tri_up = GenerateGeometry("M 0 83.4 L 154 83.4 L 77 0 Z"); }
                return _tri_up;
            }
        }

        [ThreadStatic]
        private static Geometry _tri_left = null;

        public static Geometry tri_left
        {
            get
            {
                // The same triangle turned sideways: the 154-long edge stands at x = 83.4 and the
                // apex sits at (0, 77), pointing left.
                if (_tri_left == null) { _tri_left = GenerateGeometry("M 83.4 0 L 83.4 154 L 0 77 Z"); }
                return _tri_left;
            }
        }

        [ThreadStatic]
        private static Geometry _tri_right = null;

        public static Geometry tri_right
        {
            get
            {
                // Edge along x = 0 and apex at (83.4, 77), pointing right.
                if (_tri_right == null) { _tri_right = GenerateGeometry("M 0 0 L 0 154 L 83.4 77 Z"); }
                return _tri_right;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_Plus = null;

        public static Geometry PathData_Plus
        {
            get
            {
                // Outline of a cross inside a 100 by 100 box. Both bars run between 37 and 63, so
                // each is 26 units thick and centred on 50.
                if (_PathData_Plus == null) { _PathData_Plus = GenerateGeometry("M 0 63 L 37 63 L 37 0 L 63 0 L 63 63 L 100 63 L 100 37 L 63 37 L 63 100 L 37 100 L 37 37 L 0 37 z"); }
                return _PathData_Plus;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_TailSingle = null;

        public static Geometry PathData_TailSingle
        {
            get
            {
                // Cubic curves, where C takes two control points and an end point, trace a closed
                // shape 2383.1 units tall. Control points such as x = -7.8 and 1270.5 steer the
                // curves and can lie outside the drawn outline.
                if (_PathData_TailSingle == null) { _PathData_TailSingle = GenerateGeometry("M 6.2 895.4 C 6.2 253.8 -7.8 296.1 6.2 0 C 408.8 1212.7 1270.5 1135.2 705.5 2383.1 C 1016.3 1332.6 486.5 1099.9 6.2 895.4 z"); }
                return _PathData_TailSingle;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_Tail8RollUp = null;

        public static Geometry PathData_Tail8RollUp
        {
            get
            {
                // A closed four-sided band. Its left edge runs from y = 530 to 1000 and its right
                // edge, at x = 924, from 0 to 469, so both edges are about 470 high and the band
                // slopes upward to the right.
                if (_PathData_Tail8RollUp == null) { _PathData_Tail8RollUp = GenerateGeometry("M 0 1000 L 924 469 L 924 0 L 0 530 z"); }
                return _PathData_Tail8RollUp;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_FlamStrike = null;

        public static Geometry PathData_FlamStrike
        {
            get
            {
                // A single open line segment with no Z, so the geometry encloses no area. It shows
                // only when drawn with a stroke, not with a fill.
                if (_PathData_FlamStrike == null) { _PathData_FlamStrike = GenerateGeometry("M 15 366 L 600.8 26"); }
                return _PathData_FlamStrike;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_LetterZ = null;

        public static Geometry PathData_LetterZ
        {
            get
            {
                // One closed outline made only of straight segments, fitting a box about 898 wide
                // and 1000 high.
                if (_PathData_LetterZ == null) { _PathData_LetterZ = GenerateGeometry("M 0 1000 L 0 963.9 L 524.1 114 L 164.4 114 L 164.4 292.8 L 33.9 292.8 L 33.9 0 L 890 0 L 890 27.7 L 359.6 887.9 L 765.7 887.9 L 765.7 692.7 L 898.2 692.7 L 898.2 1000 z"); }
                return _PathData_LetterZ;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_Num0 = null;

        public static Geometry PathData_Num0
        {
            get
            {
                // Two subpaths, each starting with M and ending with z: an outer outline and a
                // second contour inside it, starting at (756.3, 110.1). Both fit within about 1500
                // by 2000 units, the same 2000 height as the other digit shapes here.
                if (_PathData_Num0 == null) { _PathData_Num0 = GenerateGeometry("M 719.6 2000 C 883.9 1995.7 1028 1933.7 1151.8 1814 C 1275.6 1694.3 1367 1542.1 1426 1357.6 C 1484.9 1173 1499.2 981.4 1468.8 782.7 C 1428.8 556.1 1345.4 370.2 1218.8 225 C 1092.1 79.9 940.7 4.9 764.3 0 C 606.8 4.8 466.1 69.2 342.2 193.4 C 218.2 317.6 125.3 472.7 63.5 658.7 C 1.6 844.7 -15 1032.9 13.5 1223.2 C 53.9 1448.2 138.4 1632.8 267.2 1776.7 C 395.8 1920.7 546.7 1995.1 719.6 2000 z M 756.3 110.1 C 878 110.6 960 237.6 1002.3 491 C 1036.3 702.3 1048.3 915 1038.1 1129 C 1028 1343.1 996.9 1522.9 944.7 1668.5 C 892.6 1814.1 820.6 1889.9 728.7 1895.8 C 598.6 1895.3 511.7 1765.3 468 1505.9 C 437.5 1315.3 428.5 1113.2 440.8 899.3 C 453.1 685.5 485.8 502.2 538.9 349.6 C 591.9 197 664.4 117.1 756.3 110.1 z"); }
                return _PathData_Num0;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_Num1 = null;

        public static Geometry PathData_Num1
        {
            get
            {
                // One closed outline spanning y from 0 to 2000, the same height as PathData_Num0
                // and PathData_Num2. This lets the digits share one scale factor: to draw them 20
                // units tall, each is scaled by 0.01.
                if (_PathData_Num1 == null) { _PathData_Num1 = GenerateGeometry("M 751.2 0 L 543 0 C 543.8 18 408.8 311.9 2.4 311.9 C 2.4 375 1.3 438.4 0 509.5 L 302 509.5 L 297.2 1533.2 C 300.2 1710.2 287.9 1817.5 260.4 1855 C 232.9 1892.6 110.2 1904.5 4.2 1903.6 L 4.2 2000 L 1007.8 2000 L 1007.8 1903.6 C 874.8 1901.1 762.9 1888.8 751.2 1817.6 C 751.2 1519.7 755.8 1244.4 751.2 0 z"); }
                return _PathData_Num1;
            }
        }

        [ThreadStatic]
        private static Geometry _PathData_Num2 = null;

        public static Geometry PathData_Num2
        {
            get
            {
                // Mixes straight segments and curves. The path both starts and ends on the line y
                // = 2000, the bottom of the shared 2000-unit digit height.
                if (_PathData_Num2 == null) { _PathData_Num2 = GenerateGeometry("M 869.4 2000 L 1490 2000 L 1490 1680 C 1363.1 1680.7 1309.4 1678.8 463.2 1677.5 C 249.4 1673.3 736.1 1323.5 887.8 1210.1 C 1039.6 1096.7 1493.6 842.1 1490.7 496.3 C 1487.6 142.3 1292.8 0 857.6 0 C 606.3 1.4 399.4 63 236.9 178.3 C -25.2 337 95.3 690 328.4 692.9 C 561.5 695.7 622.2 568 623.3 472.5 C 616.7 344.2 575.8 273.6 473 217.4 C 493 195.9 535.7 175 664.5 170.5 C 766 171.5 850.2 200.1 917.1 256 C 984.1 312 1027.5 389.1 1047.4 487.3 C 1081.2 654.9 1047 795 945 907.6 C 843 1020.2 675.6 1158.1 442.8 1321.2 C 333.1 1401.4 233.4 1499.5 143.8 1615.6 C 54.2 1731.7 18.1 1877.9 0 2000"); }
                return _PathData_Num2;
            }
        }

        /// <summary>
        /// Backing fields for further lazily built shapes. They have no initializer, which for a
        /// thread-static field is the same as null, so each thread starts with every one of them
        /// empty.
        /// </summary>
        [ThreadStatic] private static Geometry _PathData_Num3;
        [ThreadStatic] private static Geometry _PathData_Num4;
        [ThreadStatic] private static Geometry _PathData_Num5;
        [ThreadStatic] private static Geometry _PathData_Num6;
        [ThreadStatic] private static Geometry _PathData_Num7;
        [ThreadStatic] private static Geometry _PathData_Num8;
        [ThreadStatic] private static Geometry _PathData_Num9;
        [ThreadStatic] private static Geometry _PathData_TSCommonTime;
        [ThreadStatic] private static Geometry _PathData_TSCutCommon;
        [ThreadStatic] private static Geometry _PathData_Barline_Normal;
        [ThreadStatic] private static Geometry _PathData_Barline_Last;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_BackAndForward;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_BackAndForward_Conn;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_Back;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_Back_Conn;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_Forward;
        [ThreadStatic] private static Geometry _PathData_Barline_Repeat_Forward_Conn;
        [ThreadStatic] private static Geometry _PathData_Barline_Double;
        [ThreadStatic] private static Geometry _PathData_Barline_Double_Striped;
        [ThreadStatic] private static Geometry _PathData_Barline_Striped;
        [ThreadStatic] private static Geometry _PathData_ClefAlto;
        [ThreadStatic] private static Geometry _PathData_ClefBass;
        [ThreadStatic] private static Geometry _PathData_ClefBass8H;
        [ThreadStatic] private static Geometry _PathData_ClefBass8L;
        [ThreadStatic] private static Geometry _PathData_ClefBass15H;
        [ThreadStatic] private static Geometry _PathData_ClefBass15L;
        [ThreadStatic] private static Geometry _PathData_ClefNeutral1;
        [ThreadStatic] private static Geometry _PathData_ClefNeutral2;
        [ThreadStatic] private static Geometry _PathData_ClefTAB;
        [ThreadStatic] private static Geometry _PathData_ClefTreble;
        [ThreadStatic] private static Geometry _PathData_ClefTreble8H;
        [ThreadStatic] private static Geometry _PathData_ClefTreble8L;
        [ThreadStatic] private static Geometry _PathData_ClefTreble15H;
        [ThreadStatic] private static Geometry _PathData_ClefTreble15L;
        [ThreadStatic] private static Geometry _PathData_Caesura;
        [ThreadStatic] private static Geometry _PathData_BreathMark;
        [ThreadStatic] private static Geometry _PathData_Fermata;
        [ThreadStatic] private static Geometry _PathData_PedalDown;
        [ThreadStatic] private static Geometry _PathData_PedalUp;
        [ThreadStatic] private static Geometry _PathData_RepeatBar;
        [ThreadStatic] private static Geometry _PathData_Sharp;
        [ThreadStatic] private static Geometry _PathData_Flat;
        [ThreadStatic] private static Geometry _PathData_Natural;
        [ThreadStatic] private static Geometry _PathData_Segno;
        [ThreadStatic] private static Geometry _PathData_Coda;
        [ThreadStatic] private static Geometry _PathData_Rest1;
        [ThreadStatic] private static Geometry _PathData_Rest2;
        [ThreadStatic] private static Geometry _PathData_Rest4;
        [ThreadStatic] private static Geometry _PathData_Rest8;
        [ThreadStatic] private static Geometry _PathData_Rest16;
        [ThreadStatic] private static Geometry _PathData_Rest32;
        [ThreadStatic] private static Geometry _PathData_o_1;
        [ThreadStatic] private static Geometry _PathData_o;
        [ThreadStatic] private static Geometry _PathData_x;
        [ThreadStatic] private static Geometry _PathData_x_1;
        [ThreadStatic] private static Geometry _PathData_x_2;
        [ThreadStatic] private static Geometry _PathData_triangle;
        [ThreadStatic] private static Geometry _PathData_triangle_1;
        [ThreadStatic] private static Geometry _PathData_triangle_2;
        [ThreadStatic] private static Geometry _PathData_o_2;
        [ThreadStatic] private static Geometry _PathData_FlatDouble;
        [ThreadStatic] private static Geometry _PathData_SharpDouble;
        [ThreadStatic] private static Geometry _PathData_Dot_dur;
        [ThreadStatic] private static Geometry _PathData_Gruppetto;
        [ThreadStatic] private static Geometry _PathData_MordentLower;
        [ThreadStatic] private static Geometry _PathData_MordentUpper;
        [ThreadStatic] private static Geometry _PathData_HiHatOpen;
        [ThreadStatic] private static Geometry _PathData_HiHatHalfOpen;
        [ThreadStatic] private static Geometry _PathData_HiHatClose;
        [ThreadStatic] private static Geometry _PathData_Accent;
        [ThreadStatic] private static Geometry _PathData_AntiAccent;
        [ThreadStatic] private static Geometry _PathData_Staccato;
        [ThreadStatic] private static Geometry _PathData_Staccatissimo;
        [ThreadStatic] private static Geometry _PathData_MarcatoStrong;
        [ThreadStatic] private static Geometry _PathData_Tenuto;
        [ThreadStatic] private static Geometry _PathData_SnapPizzicato;
        [ThreadStatic] private static Geometry _PathData_StickingL;
        [ThreadStatic] private static Geometry _PathData_StickingR;
        [ThreadStatic] private static Geometry _PathData_BowUpward;
        [ThreadStatic] private static Geometry _PathData_BowDownward;
        [ThreadStatic] private static Geometry _PathData_RimShot;
        [ThreadStatic] private static Geometry _PathData_CrossStick;
        [ThreadStatic] private static Geometry _PathData_Square;
        [ThreadStatic] private static Geometry _PathData_Square_Small;
        [ThreadStatic] private static Geometry _PathData_GhostBracketsL;
        [ThreadStatic] private static Geometry _PathData_GhostBracketsR;
        [ThreadStatic] private static Geometry _PathData_GhostBrackets_Square_L;
        [ThreadStatic] private static Geometry _PathData_GhostBrackets_Square_R;
        [ThreadStatic] private static Geometry _MMR_Right;
        [ThreadStatic] private static Geometry _MMR_Left;
        [ThreadStatic] private static Geometry _PathData_Tie;
        [ThreadStatic] private static Geometry _PathData_Delete;
        [ThreadStatic] private static Geometry _PathData_ArrowheadUp;
        [ThreadStatic] private static Geometry _PathData_ArrowheadDown;
        [ThreadStatic] private static Geometry _PathData_DoubleArrow_Horiz;
        [ThreadStatic] private static Geometry _PathData_BraceCurly;
        [ThreadStatic] private static Geometry _PathData_BraceCurly_TrebleBassClefs;
        [ThreadStatic] private static Geometry _PathData_DropLine;
        [ThreadStatic] private static Geometry _PathData_DoNotDropLine;
        [ThreadStatic] private static Geometry _PathData_Load;
        [ThreadStatic] private static Geometry _PathData_New;
        [ThreadStatic] private static Geometry _PathData_Save;
        [ThreadStatic] private static Geometry _PathData_Vol_Mute;
        [ThreadStatic] private static Geometry _PathData_Vol_Low;
        [ThreadStatic] private static Geometry _PathData_Vol_Med;
        [ThreadStatic] private static Geometry _PathData_Vol_High;
        [ThreadStatic] private static Geometry _PathData_InfoIcon;
        [ThreadStatic] private static Geometry _PathData_Metronome;
        [ThreadStatic] private static Geometry _PathData_OptionsGear;
        [ThreadStatic] private static Geometry _PathData_MIDI;

        #endregion

        #region String Dictionary

        /// <summary>
        /// A single dictionary for the whole process, not one per thread like the fields above,
        /// kept ordered by key with the default string comparer. It starts null. SortedDictionary
        /// does no locking of its own, so any use of it from several threads at once has to be
        /// coordinated by the code that uses it.
        /// </summary>
        private static SortedDictionary<string, Geometry> pathDict;

        #endregion
    }
}
