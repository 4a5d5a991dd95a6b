/*
 * Shows the bars attachedBarFrom to attachedBarTo (inclusive) of one Voice in a
 * VirtualisedPanel_Voice and keeps the panel's size in step with them. Attach links both ways,
 * sets each shown bar VR's ParentVR and listens for bar changes; Detach undoes each of these
 * steps. InvalidateSize hands recalculation to the session's global safe-action helper, and
 * EndSafeAction_ToDo then runs RecalcSize. RecalcSize works out the width from bar right positions
 * and free-text reach, and the line zero and height from the bars' vertical extents, then
 * invalidates the panel's measure only when something changed. GetLeftPositions gives each bar's
 * running left x.
 */
using System.Collections.Generic;
using System.Windows;
using System;
using ProtoBuf;
using System.Linq;
using System.Collections;
using DRWPF.SydeRio;
using System.Windows.Threading;

namespace DRWPF.ControlLibrary
{
    [ProtoContract()]
    public class VR_Voice : SafeActionObjectDud, IDocumentComponentSurrogate, ISafeActionPerformer, ISafeActionObject
    {
        /// <summary>
        /// May be null; RecalcSize then updates its values without invalidating any measure.
        /// </summary>
        public VirtualisedPanel_Voice Control;

        private Voice _music;
        private float _lineZeroPos;
        /// <summary>
        /// Indexed from 0 for the bar at attachedBarFrom; it is refreshed by CalculateExtent and
        /// read by ExtendWidthForFreeText.
        /// </summary>
        private List<double> _leftPositions_LastCalculated = new List<double>();

		public double ExtentWidth { get; private set; }
        public Voice Music { get { return _music; } }
        IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation => _music;

        /// <summary>
        /// Fixed at 1, so every "* Zoom" below leaves the value unchanged.
        /// </summary>
        public const double Zoom = 1;
        public float LineZeroPos { get { return _lineZeroPos; } }
        public IEnumerable<double> LeftPositions_LastCalculated { get { return _leftPositions_LastCalculated; } }

        private System.Windows.Size _size;
        public System.Windows.Size Size { get { return _size; } }

        public int attachedBarFrom;
        public int attachedBarTo;

        public VR_Voice()
        {

        }

        public void Attach(Voice newVoice, Bar[] bars)
        {
            // Takes the range from the first and last bar numbers, so bars must not be empty.
            Attach(newVoice, bars[0].BarNumber, bars.Last().BarNumber);
        }
        public void Attach(Voice newVoice, int barFrom, int barTo)
        {
            this.attachedBarFrom = barFrom;
            this.attachedBarTo = barTo;

            Attach(newVoice);


        }

        public void Attach(Voice voice)
        {
            _music = voice;
            _music.VR_Display = this;

            _music.Bars.CollectionChanged_Suppressable += bars_ItemsAddedOrRemoved;

            // Only bars inside the currently set attach range get their ParentVR set.
            foreach (BarVisualRep bvr in GetItemsAsBar().Select(a => a.VR)) bvr.ParentVR = this;

            InvalidateSize();
        }

        public void Detach()
        {
            foreach (BarVisualRep bvr in GetItemsAsBar().Select(a => a.VR)) bvr.ParentVR = null;
            _music.Bars.CollectionChanged_Suppressable -= bars_ItemsAddedOrRemoved;

            _music.VR_Display = null;
            _music = null;
        }

        private void bars_ItemsAddedOrRemoved(object sender, object e)
        {
            InvalidateSize();
        }

        private void PosX_RightChanged(object sender, EventArgs_ChangedGeneric<int> e)
        {
            //don't recalc here because this event gets fired thousands of times during a recalc
            InvalidateSize();
        }
        public IEnumerable<Bar> GetItemsAsBar() => GenMethods.SubArray_Ienum(Music.Bars, attachedBarFrom, attachedBarTo);


        public void InvalidateSize()
        {
            SafeActionHelper h = this.GetSession().SafeActionHelper_Global;
            // RecalcSize does not run here; it runs from EndSafeAction_ToDo, with the register and
            // deregister pair leaving the timing to the session's helper.
            h.RegisterSafeAction(this, null, SafeActionType.NoGraphicalUpdate);
            h.DeRegisterSafeAction(this);
        
        }
        void ISafeActionPerformer.EndSafeAction_ToDo()
        {
            // Nothing is recalculated once the voice is detached or disposed.
            if (Music != null && Music.IsDisposed == false)
            {
                RecalcSize();
            }
        }

        public void RecalcSize()
        {
            System.Windows.Size oldSize = this._size;
            CalculateExtent();
            double newHeight; float oldLineZero = _lineZeroPos;
            CalcLineZero(out _lineZeroPos, out newHeight);
            this._size = new System.Windows.Size(this.ExtentWidth, newHeight);
            if (Control != null)
            {
                // The measure is only invalidated when the size or line zero really changed.
                if (oldSize != this._size || oldLineZero != _lineZeroPos) Control.InvalidateMeasure();
            }
        }

        public int GetItemsCount() => attachedBarTo - attachedBarFrom + 1;

        private void CalculateExtent()
        {
            double prev = ExtentWidth;
			// The left positions must be refreshed first, because ExtendWidthForFreeText reads
			// them.
			this._leftPositions_LastCalculated = this.GetLeftPositions();
			this.ExtentWidth = 0;
			double width = 0;

            if (Music != null)
            {
                Bar[] bars = GetItemsAsBar().ToArray();

                for (int i = 0; i < bars.Length; i++)
                {
                    var bar = bars[i].VR;
                    Bar barAsBar = bar.b;

                    if (i == bars.Length - 1)
                    {
                        // Only the last bar may be wider than its right position, e.g. right 120
                        // with text width 130.2 counts as 131.
                        width += Math.Max(barAsBar.PosX.RightLastSentOut, Math.Ceiling(bar.widthIncludingText_LastCalculated));
                    }
                    else
                    {
                        width += barAsBar.PosX.RightLastSentOut;
                    }
                }
                width *= Zoom;
                // Free text that reaches past the bars widens the extent, and the result is
                // rounded up to a whole number.
                ExtentWidth = (int)Math.Ceiling(ExtendWidthForFreeText(width,0, bars.Length -1));
            }
            if(ExtentWidth != prev && Control != null && Control.Parent != null)
            {
                ((Control.Parent as FrameworkElement)).InvalidateMeasure();
            }
        }

        public double GetOverhangWidth_MarksOnly(BarControl child)
        {

            Bar par = child.b.b;

            // Only marks sitting on the end-of-bar beat count. Overhang is how far the widest
            // non-barline mark reaches past the widest barline or stub, never below 0; e.g.
            // barline right 200 and text right 215 give 15.
            Mark[] m = par.MyMarks.Marks.Where(a => GenMethods.BeatEquals(a.beat, par.TimeSig.EndOfBar)).ToArray();
            Mark[] barlines = m.Where(a => a.Marktype.IsBarline() || a.IsStubObject).ToArray();
            IEnumerable<Mark> nonBarlines = m.Except(barlines);
            if (nonBarlines.Any())
            {
                double widestBarline = barlines.Max(a => a.VR.AreaOfInfluenceDouble_Group_X.Right);

                double overhang = Math.Max(nonBarlines.Max(a => a.VR.AreaOfInfluenceDouble_Group_X.Right) - widestBarline, 0) * Zoom;
                return overhang;
            }

            return 0;
        }

        public double ExtendWidthForFreeText(double width, int mostLeftwardToCheckAllowed_SLOnly, int workBackwardFromIndex)
        {

            int leftwardBound = -1;
            // Walks from workBackwardFromIndex down to index 0, raising width to any bar's left
            // plus its width including text; e.g. left 300 plus 80 lifts width 350 to 380.
            for (int rowsToCheck = workBackwardFromIndex; rowsToCheck > leftwardBound; rowsToCheck--)
            {
                int investigate = rowsToCheck + attachedBarFrom;
                double test = _leftPositions_LastCalculated[rowsToCheck] + Music.Bars[investigate].VR.widthIncludingText_LastCalculated * Zoom;

                if (test > width) width = test;
            }

            return width;
        }



        public List<double> GetLeftPositions()
        {
            return GetLeftPositions(a => true);
        }
        
        public List<double> GetLeftPositions(Func<double, bool> continueWhileRHSTrue)
        {
            return GetLeftPositions(0, continueWhileRHSTrue, GetItemsAsBar().ToArray(), Zoom);
        }
		public static List<double> GetLeftPositions(double startAt, Func<double, bool> continueWhileRHSTrue, Bar[] music, double Zoom)
		{
			List<double> retVal = new List<double>();
			double pos = startAt;

			// Positions build up from startAt, and each bar is added only if its right edge passes
			// the test; e.g. widths 100 and 120 from 0 give [0, 100].
			for (int i = 0, count = music.Length; i < count; i++)
			{
				var bar = music[i];
				var vrBar = bar.VR;
				double width;
				if (i == count - 1)
				{
					// For the last bar, a control's desired width wins; with no control, the wider
					// of the right position and the rounded-up last size is used.
					if (bar.VR.control == null)
					{
						width = (int)Math.Max(bar.PosX.RightLastSentOut, Math.Ceiling(bar.VR.size_LastCalculated.Width));
					}
					else
					{
						width = (int)Math.Ceiling(bar.VR.control.DesiredSize.Width);
					}
				}
				else if (bar.VR.control == null)
				{
					width = bar.PosX.RightLastSentOut;
				}
				else
				{
					width = bar.VR.b.PosX.RightLastSentOut;
				}
				width *= Zoom;
				if (continueWhileRHSTrue(pos + width) == false) break;

				retVal.Add(pos);
				pos += width;
			}

			return retVal;
		}

		private void CalcLineZero(out float lineZero, out double bottom)
        {
            BarVisualRep[] vrs = GetItemsAsBar().Select(a => a.VR).ToArray();
            lineZero = 0;
            if (vrs.Any())
            {
                // Line zero is the largest integer line zero of the bars, and never below 0, so
                // every bar's line zero lines up on it.
                lineZero = Math.Max(lineZero, (float)(vrs.Max(a => (int)a.LineZeroPos) * Zoom));
            }
            else
            {
                lineZero = 0;
            }

            float linez2 = lineZero;

            // The bottom is the shared line zero plus the deepest part below line zero of any bar;
            // e.g. a bar with line zero 40 and height 100 (60 below) and one with 30 and 120 (90
            // below) give 40 and 130.
            bottom = vrs.Length == 0 ? 0 : vrs.Max(a => linez2 + (((int)a.Bottom - (int)a.Top) - a.LineZeroPos) * Zoom);


            float halfThickness = (float)(GetSession().P.StaffLineWidth * Zoom / 2);

            // The height always reaches at least the bottom staff line plus half its stroke width.
            bottom = Math.Max(bottom, Line2YPos(this.Music.StaveLine_Bottom, 0) + halfThickness);
        }

		public float Line2YPos(sbyte lineNo, float yOffset)
		{
			return GetSession().Line2YPos(this._lineZeroPos, lineNo, yOffset, (float)Zoom);
		}


		private sbyte YPos2Line_floor(float y)
		{
			// The line is counted from line zero in steps of distBetweenLines; e.g. line zero 40,
			// spacing 10 and y 65 give 2 here and 3 in the ceil version.
			return (sbyte)Math.Floor((y - this._lineZeroPos) / this.GetSession().P.distBetweenLines);
		}

		private sbyte YPos2Line_ceil(float y, int row)
		{
			return (sbyte)Math.Ceiling((y - this._lineZeroPos) / this.GetSession().P.distBetweenLines);
		}
    }
}
