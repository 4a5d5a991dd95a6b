/*
 * Lays out one row of a score as a WPF panel: a stack of sub-row controls, connecting barlines,
 * brackets or braces, and piano-stave titles. Attach builds one sub-row control per sub-row of the
 * row. AddConnectedBarline and AddBracket register extra children, and brackets index into those
 * sub-row controls, so Attach must run before them. Measuring sizes every child and adds up the
 * sub-row heights. Arranging stacks the sub-rows first, then places barlines, brackets and titles
 * from the sub-row and voice positions read back relative to this panel.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Publisher
{
    internal class RowControl : Panel
    {
        /// <summary>
        /// One control per sub-row of the attached row, in the same order, so a sub-row index taken
        /// from a bracket range selects its control.
        /// </summary>
        private SubRowControl[] subRowPanels;
        public Row MusicRepresentation;

        /// <summary>
        /// Links both ways: the row gets this control, and this control keeps the row as its source
        /// of margins and spacing.
        /// </summary>
        public void Attach(Row sr)
        {
            sr.Control = this;
            MusicRepresentation = sr;

            subRowPanels = new SubRowControl[sr.SubRows.Count];
            for (int sri = 0; sri < sr.SubRows.Count; sri++)
            {
                SubRowControl src = new SubRowControl();
                src.Attach(sr.SubRows[sri], sr.docSettings);
                subRowPanels[sri] = src;

                Children.Add(src);
            }
        }

        /// <summary>
        /// Each entry pairs the two barline marks a connecting barline joins with its viewer; a
        /// null top mark makes the barline run from the first sub-row to the last.
        /// </summary>
        private List<Tuple<VR_Mark_Simple, VR_Mark_Simple, BarlineViewer>> connBarlines = new List<Tuple<VR_Mark_Simple, VR_Mark_Simple, BarlineViewer>>();
        /// <summary>
        /// Each entry keeps the bracket's range of sub-row indices (From picks the top sub-row and
        /// To the bottom one), its viewer and its kind, which decides its horizontal position.
        /// </summary>
        private List<Tuple<Pair_Range_int, BracketViewer, RowHeaderPosition>> brackets = new List<Tuple<Pair_Range_int, BracketViewer, RowHeaderPosition>>();
        /// <summary>
        /// Keyed by the musician of the first bar of the brace's top sub-row; Dictionary.Add throws
        /// if a second piano brace yields the same musician.
        /// </summary>
        private readonly Dictionary<Musician_Silverlight, TemplateItem> Title_PianoStave = new Dictionary<Musician_Silverlight, TemplateItem>(); //Title is displayed eg. "Piano" or "Cello + Piano Only"
        public void AddConnectedBarline(VR_Mark_Simple topBarline, VR_Mark_Simple bottomBarline, BarlineViewer bv)
        {
            connBarlines.Add(new Tuple<VR_Mark_Simple, VR_Mark_Simple, BarlineViewer>(topBarline, bottomBarline, bv));
            Children.Add(bv);
        }
        public void AddBracket(BracketViewer bv, Pair_Range_int musos, RowHeaderPosition position)
        {
            brackets.Add(new Tuple<Pair_Range_int, BracketViewer, RowHeaderPosition>(musos, bv, position));
            Children.Add(bv);
            // For a piano brace, every sub-row in the range switches to piano-stave display, and
            // the top sub-row's title, if any, becomes a child that is later placed beside the
            // brace.
            if (position == RowHeaderPosition.Brace_Piano)
            {
                GenMethods.ForEach(musos.GetRange(), a => subRowPanels[a].SetAsPianoStave());
                var tb = subRowPanels[musos.From].MusicRepresentation;
                if (tb.Title != null)
                {
                    TemplateItem ti = tb.Title;
                    Title_PianoStave.Add(tb.Music[0][0].parentVoice.ParentMuso, ti);
                    Children.Add(ti.VR.Control);
                }
            }
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            // Sub-rows get the width between the row's left and right margins, so margins of 50
            // and 750 give 700, while the height stays whatever the parent offers.
            double width = MusicRepresentation.MarginR - MusicRepresentation.MarginL;
            foreach (SubRowControl src in subRowPanels)
            {
                src.MeasureMe(MusicRepresentation.TotalWidthBeforeMusicStarts_ExclMarginL, MusicRepresentation.ofWhichIsForBrackets, new Size(width, availableSize.Height));
            }
            foreach (Tuple<VR_Mark_Simple, VR_Mark_Simple, BarlineViewer> barview in connBarlines)
            {
                // Barlines get unconstrained space; their real height is set when they are
                // arranged.
                barview.Item3.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            }
            foreach (BracketViewer bv in brackets.Select(a => a.Item2))
            {
                // Brackets are measured at their own set width and minimum height; their final
                // height comes from the staves in ArrangeOverride.
                bv.Measure(new Size(bv.Width, bv.MinHeight));
            }
            GenMethods.ForEach(Title_PianoStave, a => a.Value.VR.Control.Measure(availableSize));

            // Stacks the sub-rows with one gap between neighbours: heights of 80 and 100 with a
            // gap of 20 give 80 + 100 + 20 = 200.
            double height = subRowPanels.Select(a => a.DesiredSize.Height).Sum() + (subRowPanels.Length - 1) * MusicRepresentation.distanceBetweenSubRows;
            return new Size(availableSize.Width, height);
        }
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            double subRowTop = 0;
            // Sub-rows are placed top to bottom at the left margin, and each one starts below the
            // previous one plus the row's sub-row gap.
            foreach (SubRowControl src in subRowPanels)
            {
                src.Arrange(new Rect(MusicRepresentation.MarginL, subRowTop, src.DesiredSize.Width, src.DesiredSize.Height));
                subRowTop += src.ActualHeight + MusicRepresentation.distanceBetweenSubRows;
            }
            // Barlines and brackets come after the sub-rows because they read sub-row and voice
            // positions relative to this panel, and those positions hold only once the sub-rows
            // are arranged.
            Arrange_Barlines();
            if (brackets.Any())
            {
                double bracketWidth, bracketGap;
                // Bracket width and gap come from the section of the musician in the first bar of
                // the first sub-row; only the width is used here.
                MusicRepresentation.SubRows[0].Music[0][0].parentVoice.ParentMuso.ParentSection.CalcBracketWidth(out bracketWidth, out bracketGap);
                double bracketLeft = MusicRepresentation.MarginL;
                double braceLeft = bracketLeft + bracketWidth;
                int muiscLeft = MusicRepresentation.TotalWidthBeforeMusicStarts_InclMarginL;
                Dictionary<Musician_Silverlight, Point> Title_PianoStavePositions = new Dictionary<Musician_Silverlight, Point>();
                foreach (Tuple<Pair_Range_int, BracketViewer, RowHeaderPosition> brControl in brackets)
                {
                    SubRowControl topSRC = subRowPanels[brControl.Item1.From];
                    VirtualisedPanel_Voice topVoice = topSRC.VoicePanels[0];
                    // Stave edges come from the first voice panel of the bracket's top and bottom
                    // sub-rows: a stave line number is converted to a y position, and the panel's
                    // offset inside this panel is added.
                    double topSRCBase = ControlHelperMethods.GetBounds(topVoice, this).Top;
                    double topTop = topVoice.VR.Line2YPos(topVoice.VR.Music.StaveLine_Top) + topSRCBase;
                    SubRowControl botSRC = subRowPanels[brControl.Item1.To];
                    VirtualisedPanel_Voice botVoice = botSRC.VoicePanels[0];
                    double botSRCbase = ControlHelperMethods.GetBounds(botVoice, this).Top;
                    double botBottom = botVoice.VR.Line2YPos(topVoice.VR.Music.StaveLine_Bottom) + botSRCbase;
                    // The viewer reaches HeightAboveTopLine above the top line and the same amount
                    // below the bottom line, so a top line at 40, a bottom line at 200 and an
                    // overhang of 10 give top 30 and height 200 + 10 - 30 = 180.
                    double top = topTop - brControl.Item2.HeightAboveTopLine;
                    double height = botBottom + brControl.Item2.HeightAboveTopLine - top;
                    double width = brControl.Item2.DesiredSize.Width;
                    double left;
                    switch (brControl.Item3)
                    {
                        // A piano brace ends where the music starts, and its vertical centre is
                        // recorded so the matching title can be centred on it.
                        case RowHeaderPosition.Brace_Piano:
                            left = muiscLeft - width;
                            Title_PianoStavePositions.Add(topSRC.MusicRepresentation.Music[0][0].parentVoice.ParentMuso, new Point(left, top + height / 2));
                            break;
                        // A normal brace sits to the right of the bracket column, while plain
                        // brackets and any other kind start at the left margin.
                        case RowHeaderPosition.Brace_Normal:
                            left = braceLeft;
                            break;
                        case RowHeaderPosition.Bracket:
                        default:
                            left = bracketLeft;
                            break;
                    }
                    brControl.Item2.Arrange(new Rect(left, top, width, height));
                }
                // Each title is looked up by the same musician key AddBracket used, so every
                // stored title has a recorded brace centre. The title is centred vertically on
                // that point and starts at the left margin plus the bracket allowance.
                GenMethods.ForEach(Title_PianoStave, a =>
                {
                    Point braceLocTC = Title_PianoStavePositions[a.Key];
                    double titleHeight = a.Value.VR.Control.DesiredSize.Height;
                    double titleTop = braceLocTC.Y - titleHeight / 2;
                    double titleWidth = a.Value.VR.Control.DesiredSize.Width;
                    double titleLeft = MusicRepresentation.MarginL + MusicRepresentation.ofWhichIsForBrackets;
                    a.Value.VR.Control.Arrange(new Rect(titleLeft, titleTop, titleWidth, titleHeight));
                });
            }
            // Reports the measured size rather than finalSize.
            return this.DesiredSize;
        }

        /// <summary>
        /// Runs once the sub-rows are arranged. Width comes from each viewer's measured size, and
        /// height comes from the marks or staves the barline joins.
        /// </summary>
        private void Arrange_Barlines()
        {
            foreach (Tuple<VR_Mark_Simple, VR_Mark_Simple, BarlineViewer> barview in connBarlines)
            {
                double height;
                Point loc;
                // With no top mark, the barline runs from the centre of the first staff line of
                // the top sub-row's first voice to the centre of the last staff line of the bottom
                // sub-row's first voice, at the x where the music starts.
                if (barview.Item1 == null)
                {
                    VirtualisedPanel_Voice topVoicePanel = subRowPanels[0].VoicePanels[0];
                    double topTop;
                    if (topVoicePanel.StaffLines.Any())
                    {
                        Rect staffLineBounds = topVoicePanel.StaffLines[0].GetBounds(this);
                        topTop = staffLineBounds.Y + staffLineBounds.Height / 2;
                    }
                    else
                    {
                        topTop = topVoicePanel.VR.Line2YPos(5) + (topVoicePanel).GetBounds(this).Y;
                    }

                    VirtualisedPanel_Voice bottomVoicePanel = subRowPanels.Last().VoicePanels[0];
                    double topBottom;
                    if (bottomVoicePanel.StaffLines.Any())
                    {
                        Rect staffLineBounds = bottomVoicePanel.StaffLines.Last().GetBounds(this);
                        topBottom = staffLineBounds.Y + staffLineBounds.Height / 2;
                    }
                    else
                    {
                        topBottom = bottomVoicePanel.VR.Line2YPos(5) + (bottomVoicePanel).GetBounds(this).Y;
                    }
                    loc = new Point(MusicRepresentation.TotalWidthBeforeMusicStarts_InclMarginL, topTop);
                    height = topBottom - topTop;
                }
                else
                {
                    VR_Mark_Simple topBarline = barview.Item1;
                    Rect topBL = topBarline.Control.GetBounds(this);
                    // The top barline's bounds are moved by its whitespace margins, so the
                    // connecting line starts where the mark is drawn rather than where its area of
                    // influence begins.
                    topBL = topBL.MoveRectangle(topBarline.AreaOfInfluenceDouble.WhiteSpaceLeft, topBarline.AreaOfInfluenceDouble.WhiteSpaceTop);
                    VR_Mark_Simple botBarline = barview.Item2;
                    // The bottom end is the bottom barline's drawn top plus the height of its area
                    // of influence; the viewer's Height is set to match so its own layout agrees
                    // with the arranged rect.
                    double botTop = botBarline.Control.GetBounds(this).Top + botBarline.AreaOfInfluenceDouble.WhiteSpaceTop +
                        botBarline.AreaOfInfluence.Height;
                    height = botTop - topBL.Top;
                    barview.Item3.Height = height;
                    loc = topBL.TopLeft;
                }
                barview.Item3.Arrange(new Rect(loc, new Size(barview.Item3.DesiredSize.Width, height)));
            }
        }
    }
}
