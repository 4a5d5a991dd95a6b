using System;
using System.Linq;
using DRWPF.SydeRio;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    public partial class TieViewer : UserControl
    {
        #region Fields

        private float _leftPointY;
        private float _rightPointY;
        private System.Windows.Point _dockLeft;
        private System.Windows.Point _dockRight;
        private bool _placeAboveNotehead;

        private System.Drawing.PointF point_Start;
        private System.Drawing.PointF point_Mid;
        private System.Drawing.PointF point_End;

        private float _widthOfBezier;
        public DRWPF.SydeRio.Session sess;

        #endregion //Fields

        #region Dependency Properties

        public static readonly DependencyProperty FillProperty
            = DependencyProperty.RegisterAttached("Fill", typeof(Brush), typeof(TieViewer), new PropertyMetadata(OnFillChanged));

        public static void SetFill(TieViewer element, Brush value)
        {
            element.SetValue(FillProperty, value);
        }

        public static Brush GetFill(TieViewer element)
        {
            return (Brush)element.GetValue(FillProperty);
        }

        private static void OnFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var vis = d as TieViewer;

            vis.Path_Tie.Fill = GetFill(vis);
        }

        #endregion

        #region Properties

        public float LeftPointY
        {
            get { return _leftPointY; }
            set
            {
                _leftPointY = value;
                RefreshBezier();
            }
        }

        public float RightPointY
        {
            get { return _rightPointY; }
            set
            {
                _rightPointY = value;
                RefreshBezier();
            }
        }

        public System.Windows.Point DockLeft
        {
            get { return _dockLeft; }
        }

        public System.Windows.Point DockRight
        {
            get { return _dockRight; }
        }

        public bool PlaceAboveNotehead
        {
            get { return _placeAboveNotehead; }
            set
            {
                if (_placeAboveNotehead != value)
                {
                    _placeAboveNotehead = value;
                    RefreshBezier();
                }
            }
        }

        public DRWPF.SydeRio.RectangleF AOI_Max
        {
            get;
            private set;
        }

        public float WidthOfBezier
        {
            get { return _widthOfBezier; }
            set
            {
                if (_widthOfBezier != value)
                {
                    _widthOfBezier = value;
                    RefreshBezier();
                }
            }
        }

        #endregion //Properties

        #region Constructor

        public TieViewer()
        {
            InitializeComponent();
        }

        #endregion //Constructor

        #region Private Methods

        /// <summary>
        /// p0 to p2 through p1 is the outer curve and p2 back to p0 through p3 is the inner one, so
        /// the two segments together close the band that the Fill paints.
        /// </summary>
        private void RefreshBezier()
        {
            System.Drawing.PointF p0, p1, p2, p3;
            GetBezierPoints_OffsetToTop(out p0, out p1, out p2, out p3);

            point_Start = p0;
            point_Mid = p1;
            point_End = p2;

            //Applying bezier shape to Path
            pathfig.StartPoint = p0.ToPoint();
            bezier1.Point1 = p1.ToPoint();
            bezier1.Point2 = p2.ToPoint();
            {
                bezier2.Point1 = p3.ToPoint();
                bezier2.Point2 = p0.ToPoint();
            }

            // Docking points are the start and end after both offsets, so they are in the
            // control's own coordinates.
            _dockLeft = p0.ToPoint();
            _dockRight = p2.ToPoint();

            SetAOI_MaxHeight();
        }

        public static void CalcDockingYPositions(float leftPointY, float rightPointY, float bezWidth, bool positionAboveNotehead, DrawingParamsHolder_Control P, out System.Windows.Point dockLY, out System.Windows.Point dockRY)
        {
            System.Drawing.PointF p0, p1, p2, p3;
            SydeRio.RectangleF bounds;
            GetBezierPoints(false, leftPointY, rightPointY, bezWidth, positionAboveNotehead, true, P, out p0, out p1, out p2, out p3, out bounds);

            dockLY = p0.ToPoint();
            dockRY = p2.ToPoint();
        }

        private void GetBezierPoints_OffsetToTop(out System.Drawing.PointF p0, out System.Drawing.PointF p1, out System.Drawing.PointF p2, out System.Drawing.PointF p3)
        {
            SydeRio.RectangleF ptmp;
            GetBezierPoints(false, LeftPointY, RightPointY, (float)WidthOfBezier, PlaceAboveNotehead, true, sess.P, out p0, out p1, out p2, out p3, out ptmp); //does the usual y offset
        }

        public static void GetBezierPoints(bool forceMaxHeight, float _leftPointY, float _rightPointY, float width, bool positionAboveNotehead, bool offsetToTop, DrawingParamsHolder_Control P, out System.Drawing.PointF p0, out System.Drawing.PointF p1, out System.Drawing.PointF p2, out System.Drawing.PointF p3, out SydeRio.RectangleF boundsOfOuterBezier)
        {
            //Used for giving a, b and cp3 a fixed y position, since GenerateTiePoints operates with relative y differences
            float yPosZero = Math.Min(_leftPointY, _rightPointY);

            float a_adaptive = _leftPointY - yPosZero;
            float b_adaptive = _rightPointY - yPosZero;

            //Obtain rough set of points from GenerateTiePoints, which will set the starting x position to 0
            System.Drawing.PointF[] points = GenerateTiePoints(0f, a_adaptive, (float)width, b_adaptive, forceMaxHeight, positionAboveNotehead, P);

            p0 = points[0];
            // Turns the apex point into a control point so the drawn outer curve actually passes
            // through the apex rather than only pulling towards it.
            p1 = GetControlPointForQuadraticBezier(points[0], points[1], points[2]);
            p2 = points[2];
            // Built the same way as p1 but from the end back to the start, so the inner curve runs
            // right to left and closes the figure back at p0.
            p3 = GetControlPointForQuadraticBezier(points[2], points[3], points[0]); //Only used for drawing inner bezier

            //Offset curve to the right by the amount of the smallest x position, giving a relative positioning and sizing
            boundsOfOuterBezier = GetBoundsOfBezier(p0, p1, p2);
            // The curve is shifted so its leftmost extent, which can lie left of p0 when the tie
            // is angled, sits at x 0; p3 is shifted too so the inner curve stays aligned.
            float xDiff_Offset = -boundsOfOuterBezier.X;
            p0.X += xDiff_Offset;
            p1.X += xDiff_Offset;
            p2.X += xDiff_Offset;
            p3.X += xDiff_Offset;
            //calc bounds again
            boundsOfOuterBezier = GenMethods.MoveRectangle(0, boundsOfOuterBezier.Top, boundsOfOuterBezier);


            // Only moves the curve down when its top is above 0, so after this the bounds never
            // start above y 0; a curve already at or below 0 is left where it is.
            if (offsetToTop)
            {
                // Offset curve to the top (this is just the default, so we're placing the vertical tie
                // above everything it touches)
                if (boundsOfOuterBezier.Top < 0)
                {
                    float yDiff_Offset = -boundsOfOuterBezier.Top;
                    p0.Y += yDiff_Offset;
                    p1.Y += yDiff_Offset;
                    p2.Y += yDiff_Offset;
                    p3.Y += yDiff_Offset;
                    //calc bounds again
                    boundsOfOuterBezier = GenMethods.MoveRectangle(boundsOfOuterBezier.Left, 0, boundsOfOuterBezier);
                }
            }
        }

        public void SetLeftAndRightYPositions(float newLeft, float newRight)
        {
            // Sets both fields before a single refresh instead of going through the two setters,
            // which would each redraw.
            if (LeftPointY != newLeft || RightPointY != newRight)
            {
                _leftPointY = newLeft;
                _rightPointY = newRight;
                RefreshBezier();
            }
        }

        private void SetAOI_MaxHeight()
        {
            // Needs sess to be set before any property setter runs, since every refresh ends here.
            AOI_Max = CalcAOI_MaxHeight(_leftPointY, _rightPointY, WidthOfBezier, _placeAboveNotehead, sess.P);
        }

        public static SydeRio.RectangleF CalcAOI_MaxHeight(float _leftPointY, float _rightPointY, float width, bool aboveNotehead, DrawingParamsHolder_Control P)
        {
            System.Drawing.PointF p0, p1, p2, p3;
            SydeRio.RectangleF bounds;
            GetBezierPoints(true, _leftPointY, _rightPointY, width, aboveNotehead, true, P, out p0, out p1, out p2, out p3, out bounds);

            // Uses the forced maximum height, so the area is the largest the tie can take for
            // these ends whatever its length.
            return GenMethods.MoveRectangle(0, 0, bounds); //Since our rectangle is relative, we'll set its origin to zero, meaning its position is entirely relative.
        }

        /// <summary>
        /// Method for generating a set of points for tie/phrase using our sigmoidal shape, for use as a Bezier,
        /// where p1 sets the forced through point for the PathFigure.
        /// </summary>
        /// <param name="lx">Left X position, should normally be 0</param>
        /// <param name="ly">Left Y position</param>
        /// <param name="rx">Right X position</param>
        /// <param name="ry">Right Y position</param>
        /// <param name="forceMaxHeight">Use the full maximum height instead of the sigmoidal height</param>
        /// <param name="positionAboveNotehead">Curve upwards instead of downwards</param>
        /// <param name="P">Drawing parameters holding the height, thickness and sigmoidal parameters</param>
        /// <returns>Array of p0-p3 points, p3 being the forced through point of the inner curve</returns>
        private static System.Drawing.PointF[] GenerateTiePoints(float lx, float ly, float rx, float ry, bool forceMaxHeight, bool positionAboveNotehead, DrawingParamsHolder_Control P)
        {
            System.Drawing.PointF pLeft = new System.Drawing.PointF(lx, ly);
            System.Drawing.PointF pRight = new System.Drawing.PointF(rx, ry);
            float row = CalculateDistance(pLeft, pRight);

            System.Drawing.PointF p0 = new System.Drawing.PointF(0f, 0f); //Start point, bottom left
            System.Drawing.PointF p2 = new System.Drawing.PointF(row, 0f); //End point, bottom right

            float x2_1 = row / 2;

            float maxHeight;
            if (forceMaxHeight)
            {
                maxHeight = P.tie_maxHeight;
            }
            else //maxHeight is a sigmoidal function which asymptotes to the configured maxHeight
            {
                // A zero-length tie would make Math.Pow return 0 and the division produce
                // infinity, so a zero distance is given zero height directly.
                if (row == 0)
                    maxHeight = 0;
                else
                {
                    // Below the sigmoidal parameter 1 the divisor grows fast, so short ties stay
                    // flat; at row equal to that parameter the height is exactly half of
                    // tie_maxHeight, and it tends to tie_maxHeight as row grows.
                    maxHeight = P.tie_maxHeight / (1 + (1 / (float)Math.Pow(row / P.tie_sigmoidalParameter1, (double)P.tie_sigmoidalParameter2)));
                }
            }

            //Height of the inner curve, the outer height minus the pen thickness
            float Y2_2 = Math.Max(0f, maxHeight - P.tie_Thickness);
            // Screen y grows downwards, so negating both heights makes the band bulge upwards
            // above the notehead.
            if (positionAboveNotehead)
            {
                maxHeight *= -1;
                Y2_2 *= -1;
            }
            System.Drawing.PointF my_p1 = new System.Drawing.PointF(x2_1, maxHeight);
            System.Drawing.PointF my_p3 = new System.Drawing.PointF(x2_1, Y2_2);

            //Create list of points, for transform operations
            //Array list, just for convenience
            System.Drawing.PointF[] points = new System.Drawing.PointF[] { p0, my_p1, p2, my_p3 };

            //Get angle between lef and right points for rotation
            float angle = (float)CalculateAngle_Rad_BitmapY(pLeft, pRight);

            //Do transform operations to give appropriate angle and position
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = RotateAroundZeroZero(points[i], angle);
                // Rotation happens about the origin first and the translation to the left point
                // afterwards; the other order would swing the curve around the wrong centre.
                points[i] = Offset(points[i], pLeft.X, pLeft.Y);
            }

            return points;
        }

        /// <summary>
        /// Method used to define a third control point for a quadratic Bezier
        /// when that control point should force the figure through it,
        /// as you need for phrasing marks and ties, but not slurs.
        /// </summary>
        /// <param name="startPoint">The start point of the Bezier</param>
        /// <param name="forceThrough">The middle point you are forcing your curve to go through</param>
        /// <param name="endPoint">The end point of the Bezier</param>
        /// <returns>The third control point for your quadratic Bezier, so it goes through the passed middle point</returns>
        private static System.Drawing.PointF GetControlPointForQuadraticBezier(System.Drawing.PointF startPoint, System.Drawing.PointF forceThrough, System.Drawing.PointF endPoint)
        {
            // Solves B(0.5) = forceThrough for the control point: B(0.5) = start/4 + control/2 +
            // end/4, so control = 2*through - start/2 - end/2. Example: start 0, end 10, through
            // at y -4 gives control y -8.
            float ControlPointX = 2 * forceThrough.X - startPoint.X / 2 - endPoint.X / 2;
            float ControlPointY = 2 * forceThrough.Y - startPoint.Y / 2 - endPoint.Y / 2;
            return new System.Drawing.PointF(ControlPointX, ControlPointY);
        }

        private static int AOI_Tie_XDistBetween(SydeRio.MusObj leftParent, SydeRio.MusObj rightParent)
        {
            return WidthBetween(leftParent.beat, leftParent.AreaOfInfluence.X, leftParent.ParentBar, rightParent.beat, rightParent.AreaOfInfluence.X, rightParent.ParentBar);
        }

        internal static int WidthBetween(float timing_L, int xOffset_L, Bar b_L, float timing_R, int xOffset_R, Bar b_R)
        {
            int distBetween = 0;

            if (b_L == b_R)
            {
                distBetween = b_L.PosX.GetWidth(timing_L, xOffset_L, timing_R, xOffset_R);
            }
            else
            {
                //get distance from left parent to right barline
                int distancetoLeftsBarline = b_L.PosX.GetWidth_ToRightBarline(timing_L, xOffset_L);

                //get sum of recorded out distances in further bars
                int distOfMiddleBars = 0;
                Bar barX = b_L.NextBar;
                // Adds the recorded width of every bar strictly between the two bars; a null
                // NextBar stops the walk if the right bar is never reached.
                while (barX != null && barX != b_R)
                {
                    distOfMiddleBars += barX.PosX.RightLastSentOut;
                    barX = barX.NextBar;
                }

                //get distance from left barline to this element's notehead
                int distToRightParent = b_R.PosX.GetPos_Rel2LeftBarline(timing_R, xOffset_R);

                distBetween = distancetoLeftsBarline + distOfMiddleBars + distToRightParent;
            }
            return distBetween;
        }

        private static System.Drawing.PointF RotateAroundZeroZero(System.Drawing.PointF p, float radians)
        {
            System.Drawing.PointF p0 = new System.Drawing.PointF(0, 0);
            float dist = CalculateDistance(p0, p);
            float origAngle_FromP0 = (float)CalculateAngle_Rad_BitmapY(p0, p);

            //angle = rotation + original angle from p0
            float[] t = findendcoordinates(dist, origAngle_FromP0 + radians, 0, 0);

            return new System.Drawing.PointF(t[0], t[1]);
        }

        /// <summary>
        /// Based on http://stackoverflow.com/questions/9752287/calculate-endpoint-of-line-when-given-start-coordinates-length-and-angle
        /// </summary>
        private static float[] findendcoordinates(float linelength, float angle, float x_start, float y_start)
        {
            // rad is the vertical leg of the endpoint, and the law of cosines then gives the
            // horizontal leg from it.
            double rad = Math.Sin(angle) * linelength;
            double angle2 = Math.PI / 2 - angle;

            float endX;
            float slope;

            // Angles at or beyond a quarter turn either way put the endpoint left of the start.
            bool xIsNeg = angle <= -Math.PI / 2 || angle >= Math.PI / 2;
            if (xIsNeg)
            {
                endX = x_start - (float)(Math.Sqrt(Math.Pow(rad, 2) + Math.Pow(linelength, 2) - 2.0 * rad * linelength * Math.Cos(angle2)));
                slope = (float)(rad / (endX - x_start));
                slope = -slope;
            }
            else
            {
                endX = (float)(Math.Sqrt(Math.Pow(rad, 2) + Math.Pow(linelength, 2) - 2.0 * rad * linelength * Math.Cos(angle2)) + x_start);
                slope = (float)(rad / (x_start - endX));
            }

            // A zero length gives 0 divided by 0, so the start point is returned unchanged.
            if (float.IsNaN(slope))
            {
                return new float[] { x_start, y_start };
            }

            float endY;
            if (slope == float.NegativeInfinity)
            {
                endY = y_start - linelength;
            }
            else if (slope == float.PositiveInfinity)
            {
                endY = y_start + linelength;
            }
            else
            {
                if (xIsNeg)
                {
                    endY = (float)(((slope * (endX - x_start)) + y_start));
                }
                else
                {
                    endY = (float)(((-slope * (x_start - endX)) + y_start));
                }
            }

            return new float[] { (float)endX, (float)endY };
        }

        private static float CalculateDistance(System.Drawing.PointF p1, System.Drawing.PointF p2)
        {
            return CalculateDistance(p1.X, p1.Y, p2.X, p2.Y);
        }

        private static float CalculateDistance(float x1, float y1, float x2, float y2)
        {
            float xd = x1 - x2;
            float yd = y1 - y2;
            float xd2 = xd * xd;
            float yd2 = yd * yd;
            return (float)Math.Sqrt(xd2 + yd2);
        }

        /// <summary>
        /// For graphics y axis -- "graphics" y axis is upside down, so need negative y calculations
        /// </summary>
        private static double CalculateAngle_Rad_GraphY(System.Drawing.PointF p1, System.Drawing.PointF p2)
        {
            return Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
        }

        /// <summary>
        /// For bitmap image y axis -- bitmap y axis is right side up, needs neg y calcs
        /// </summary>
        private static double CalculateAngle_Rad_BitmapY(System.Drawing.PointF p1, System.Drawing.PointF p2)
        {
            // Negating dy makes a point lower on screen give a negative angle, matching the
            // rotation done in findendcoordinates.
            return Math.Atan2(-(p2.Y - p1.Y), p2.X - p1.X);
        }

        private static System.Drawing.PointF Offset(System.Drawing.PointF p1, float xOffset, float yOffset)
        {
            return new System.Drawing.PointF(p1.X + xOffset, p1.Y + yOffset);
        }

        private static double CalculateDistance(System.Windows.Point p1, System.Windows.Point p2)
        {
            return CalculateDistance(p1.X, p1.Y, p2.X, p2.Y);
        }

        private static double CalculateDistance(double x1, double y1, double x2, double y2)
        {
            double xd = x1 - x2;
            double yd = y1 - y2;
            double xd2 = xd * xd;
            double yd2 = yd * yd;
            return Math.Sqrt(xd2 + yd2);
        }

        private static System.Windows.Point Offset(System.Windows.Point p1, double xOffset, double yOffset)
        {
            return new System.Windows.Point(p1.X + xOffset, p1.Y + yOffset);
        }

        #endregion //Private Methods

        #region Private Methods Minus Point

        /// <summary>
        /// Calculates the bounding rectangle of a quadratic bezier,
        /// using the exact extremum point calc.
        /// </summary>
        /// <param name="start">Start point</param>
        /// <param name="controlPoint">Control point</param>
        /// <param name="end">End point</param>
        /// <returns>RectangleF representing the bounds the described quadratic Bezier</returns>
        private static SydeRio.RectangleF GetBoundsOfBezier(System.Drawing.PointF start, System.Drawing.PointF controlPoint, System.Drawing.PointF end)
        {
            SydeRio.Pair_Range_float xRange = GetBoundsOfBezier(start.X, controlPoint.X, end.X);
            SydeRio.Pair_Range_float yRange = GetBoundsOfBezier(start.Y, controlPoint.Y, end.Y);

            return SydeRio.RectangleF.FromLTRB(xRange.From, yRange.From, xRange.To, yRange.To);
        }


        /// <summary>
        /// Calcs the min and max x or y values of the bezier in that dimention
        /// </summary>
        /// <param name="start">Start point</param>
        /// <param name="controlPoint">Control point</param>
        /// <param name="end">End point</param>
        /// <returns>A range of x or y values the bezier occupies in that range</returns>
        private static SydeRio.Pair_Range_float GetBoundsOfBezier(float start, float controlPoint, float end)
        {
            //If passed points are not in order for whatever reason, flip now
            if (start > end)
            {
                float start_Tmp = start;
                start = end;
                end = start_Tmp;
            }

            // A control value between the ends cannot produce an extremum outside them, so the
            // ends are the range.
            if (start <= controlPoint && controlPoint <= end)
                return new SydeRio.Pair_Range_float(start, end);

            //Calc parameter t
            float t = (start - controlPoint) / (start - (2 * controlPoint) + end);

            //Plug t into inverted quadratic bezier function
            float outerExtremaY = (float)(start * Math.Pow(1 - t, 2) + 2 * controlPoint * (1 - t) * t + end * Math.Pow(t, 2));

            // The extremum is beyond one end only, so it can only extend one side of the range;
            // each Min and Max keeps the matching end.
            float min = Math.Min(outerExtremaY, start);
            float max = Math.Max(outerExtremaY, end);

            return new SydeRio.Pair_Range_float(min, max);
        }

        #endregion //Private Methods Minus Point

        #region Casteljau

        public System.Drawing.PointF GetCasteljauPoint(float t)
        {
            return GetCasteljauPoint(new System.Drawing.PointF[] { point_Start, point_Mid, point_End }, 2, 0, t);
        }

        /// <summary>
        /// Recursive evaluation of bezier curve.  Requires 3 (quad) points or 4 (cube) points.
        /// Built specifically to be used in ApproximateBezierYMaxMin function, thus provides a point defined
        /// on the curve of our bezier dependent on t for that function.
        /// </summary>
        public static System.Drawing.PointF GetCasteljauPoint(System.Drawing.PointF[] points, int r, int i, float t)
        {
            // With r at 2 and i at 0 this evaluates the quadratic through all three points.
            if (r == 0)
                return points[i];

            System.Drawing.PointF p1 = GetCasteljauPoint(points, r - 1, i, t);
            System.Drawing.PointF p2 = GetCasteljauPoint(points, r - 1, i + 1, t);

            return new System.Drawing.PointF((1 - t) * p1.X + t * p2.X, (1 - t) * p1.Y + t * p2.Y);
        }

        #endregion //Casteljau

        #region Bezier Fudging

        /// <summary>
        /// Approximates the height of our sigmoidal Bezier for the given x value, as set by the Bezier x points.
        /// Approximation method:  uniform binary search.
        /// </summary>
        /// <param name="x">Passed x value to interrogate.</param>
        /// <param name="_leftPointY">Left coordinate</param>
        /// <param name="_rightPointY">Right coordinate</param>
        /// <param name="bezWidth">Width set for bezier.</param>
        /// <param name="maxIfTwoSolutions">Calc the maximum possible y (else min)</param>
        /// <returns>The y position on the curve for the given x, if one exists, else float.nan</returns>
        public static float ApproximateBezierY(float x, float _leftPointY, float _rightPointY, float bezWidth, bool positionAboveNotehead, bool maxIfTwoSolutions, DrawingParamsHolder_Control P)
        {
            System.Drawing.PointF point_Start, point_Mid, point_End;
            SydeRio.RectangleF bezBounds;
            GetBezierPoints(false, _leftPointY, _rightPointY, bezWidth, positionAboveNotehead, true, P, out point_Start, out point_Mid, out point_End, out System.Drawing.PointF p3, out bezBounds);
            float final = ApproximateBezierY(x, maxIfTwoSolutions, point_Start, point_Mid, point_End, bezWidth);
            return final;
        }


        /// <summary>
        /// Method for getting the max and min corresponding bezier points at a column.  Theoretical use of an extreme
        /// slur shape or phrasing shape.
        /// </summary>
        /// <param name="xLeft">Left x</param>
        /// <param name="xRight">Right x</param>
        /// <param name="maxSolution">Calc max</param>
        public float ApproximateBezierYMaxMin(float xLeft, float xRight, bool maxSolution)
        {
            return ApproximateBezierYMaxMin(xLeft, xRight, maxSolution, point_Start, point_Mid, point_End, WidthOfBezier);
        }

        public static float ApproximateBezierYMaxMin(float xLeft, float xRight, float _leftPointY, float _rightPointY, float bezWidth, bool maxIfTwoSolutions, bool positionAboveNotehead, bool outerCurveTrueInnerCurveFalse, DrawingParamsHolder_Control P)
        {
            System.Drawing.PointF point_Start, point_Mid, point_End;
            SydeRio.RectangleF bezBounds;
            GetBezierPoints(false, _leftPointY, _rightPointY, bezWidth, positionAboveNotehead, true, P, out point_Start, out point_Mid, out point_End, out System.Drawing.PointF p3, out bezBounds);
            var final = ApproximateBezierYMaxMin(xLeft, xRight, maxIfTwoSolutions, point_Start, outerCurveTrueInnerCurveFalse ? point_Mid : p3, point_End, bezWidth);
            return final;
        }



        /// <summary>
        /// Method for getting the max and min corresponding bezier points at a column.  Theoretical use of an extreme
        /// slur shape or phrasing shape.
        /// </summary>
        /// <param name="xLeft">Left x</param>
        /// <param name="xRight">Right x</param>
        /// <param name="maxSolution">Calc max</param>
        public static float ApproximateBezierYMaxMin(float xLeft, float xRight, bool maxSolution, System.Drawing.PointF point_Start, System.Drawing.PointF point_Mid, System.Drawing.PointF point_End, float WidthOfBezier)
        {
            //For this solution, we'll use 4 mins/maxes, so 5 points between xLeft and xRight
            float[] solutions = new float[5];

            //let's just do the best we can by clipping to the endpoints
            if (xLeft < point_Start.X) { xLeft = point_Start.X; }
            if (xRight > point_End.X) { xRight = point_End.X; }

            // Five samples evenly spaced at 0, 1/4, 1/2, 3/4 and all of the span; a narrow peak
            // between samples can be missed.
            float increment = (xRight - xLeft) / 4;

            for (int i = 0; i < 5; i++)
            {
                float retX = xLeft + (increment * i);
                solutions[i] = ApproximateBezierY(retX, maxSolution, point_Start, point_Mid, point_End, WidthOfBezier);
            }

            //Remove non-solution denominators
            var solutions_Cleaned = solutions.Where(a => !float.IsNaN(a));

            if (solutions_Cleaned.Any())
            {
                float solutionToReturn = maxSolution ? solutions_Cleaned.Max() : solutions_Cleaned.Min();
                return solutionToReturn;
            }
            else
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Approximates the height of our sigmoidal Bezier for the given x value, as set by the Bezier x points.
        /// Approximation method:  uniform binary search.
        /// </summary>
        /// <param name="x">Passed x value to interrogate.</param>
        /// <param name="maxSolution">Calc max</param>
        /// <returns>The y position on the curve for the given x, if one exists, else float.nan</returns>
        public float ApproximateBezierY(float x, bool maxSolution)
        {
            return ApproximateBezierY(x, maxSolution, point_Start, point_Mid, point_End, WidthOfBezier);
        }

        /// <summary>
        /// Approximates the height of our sigmoidal Bezier for the given x value, as set by the Bezier x points.
        /// Approximation method:  uniform binary search.
        /// </summary>
        /// <param name="x">Passed x value to interrogate.</param>
        /// <param name="maxSolution">Calc the maximum possible y (else min)</param>
        /// <returns>The y position on the curve for the given x, if one exists, else float.nan</returns>
        public static float ApproximateBezierY(float x, bool maxSolution, System.Drawing.PointF point_Start, System.Drawing.PointF point_Mid, System.Drawing.PointF point_End, float WidthOfBezier)
        {
            //Check against points before binary approximation
            if (x >= point_Start.X && x <= point_End.X)
            {
                // A zero width leaves no span to search, so the start height is used.
                if (WidthOfBezier == 0)
                {
                    return point_Start.Y;
                }
                else
                {
                    System.Drawing.PointF low = point_Start;
                    System.Drawing.PointF high = point_End;

                    float t_low = 0;
                    float t_high = 1;

                    // Four halvings narrow t to a sixteenth of the curve before straight-line
                    // interpolation between low and high.
                    for (int i = 0; i < 4; i++)
                    {
                        float half_t = t_low + (t_high - t_low) / 2;
                        float half_x = Evaluate(half_t, point_Start, point_Mid, point_End, true);
                        float half_y = Evaluate(half_t, point_Start, point_Mid, point_End, false);

                        System.Drawing.PointF half = new System.Drawing.PointF(half_x, half_y);

                        bool firstTest = XIsBetween(low.X, half.X, x);
                        bool secondTest = XIsBetween(half.X, high.X, x);

                        LeftOrRight side;
                        if (firstTest && secondTest)
                        {
                            //find correct y pos
                            double lowY = ((low.Y - half.Y) / (low.X - half.X)) * x + low.Y;
                            double highY = ((half.Y - high.Y) / (half.X - high.X)) * x + half.Y;

                            //now check for min/max param
                            if (maxSolution)
                            {
                                if (lowY > highY)
                                    side = LeftOrRight.Left;
                                else
                                    side = LeftOrRight.Right;
                            }
                            else
                            {
                                if (lowY < highY)
                                    side = LeftOrRight.Left;
                                else
                                    side = LeftOrRight.Right;
                            }
                        }

                        // This choice always replaces the side picked for the two-solution case
                        // above, so only whether x lies in the left half decides which way the
                        // search goes.
                        if (firstTest)
                            side = LeftOrRight.Left;
                        else
                            side = LeftOrRight.Right;

                        if (side == LeftOrRight.Left)
                        {
                            high = half;
                            t_high = half_t;
                        }
                        else
                        {
                            low = half;
                            t_low = half_t;
                        }
                    }


                    //Calc final y pos, this just ensures y, for x, is just along the linear function f(x) between low and high
                    float new_x = x - low.X;
                    // Divides by high.X minus low.X; a vertical stretch there gives an infinite or
                    // NaN result.
                    float final_y = ((high.Y - low.Y) / (high.X - low.X)) * new_x + low.Y;
                    return final_y;
                }
            }
            else
            {
                return float.NaN;
            }
        }

        private static bool XIsBetween(float betweenMe, float andMe, float x)
        {
            // Accepts the two bounds in either order and includes both ends.
            if (betweenMe > andMe)
                return betweenMe >= x && x >= andMe;
            else
                return betweenMe <= x && x <= andMe;
        }

        private static float Evaluate(float t, System.Drawing.PointF point_Start, System.Drawing.PointF point_Mid, System.Drawing.PointF point_End, bool XTrueYFalse)
        {
            float P0, P1, P2;
            if (XTrueYFalse)
            {
                P0 = point_Start.X;
                P1 = point_Mid.X;
                P2 = point_End.X;
            }
            else
            {
                P0 = point_Start.Y;
                P1 = point_Mid.Y;
                P2 = point_End.Y;
            }
            float u = 1 - t;
            return (float)(Math.Pow(u, 2) * P0 + 2 * u * t * P1 + Math.Pow(t, 2) * P2);
        }

        #endregion //Bezier Fudging
    }
}
