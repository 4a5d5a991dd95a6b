/*
 * Draws a mark (time signature, ledger lines, tuplet number or key signature) by building one
 * child viewer inside the template's "layoutRoot" grid when the template is applied. The viewer is
 * chosen by the mark type that AttachOverride reads from the attached mark, so attachment must
 * come before template application. Each Setup method creates its viewer and then calls the
 * matching Refresh method. Each Refresh copies that viewer's current shapes into the shared Paths
 * list, which RefreshColour paints with the focus brush. Refresh calls made before the template
 * exists only store their values, and the Setup methods use those values later.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    public class MarkControl_SelfDrawing : ControlMusObjBase
    {
        private Grid layoutRoot;
        private Viewbox vb;
        private TimeSigViewer timeSigViewer;
        /// <summary>
        /// Holds the shapes drawn by the active viewer so RefreshColour can recolour them; each
        /// Refresh clears it and refills it from its viewer.
        /// </summary>
        private readonly List<Path> Paths = new List<Path>();
        private TextBlock tupTextViewer;
        private KS_Viewer keySigViewer;
        /// <summary>
        /// Set only when the attached mark is a KeySignature; SetupKS hands it to the key signature
        /// viewer.
        /// </summary>
        internal KeySignature MRKeySignature;
        private Viewbox_Edit vb_edit;
        private LedgerLinesViewer ledgerLinesViewer;
        /// <summary>
        /// Ledger line settings are kept here so values given before the template exists are used
        /// by SetupLedgerLines.
        /// </summary>
        internal int NoStaffLinesToDraw;
        internal bool BelowStave;
        internal MarkType MRGenericMarktype;
        internal TimeSignature MRGenericTimeSig;

        public KS_Viewer KeySigViewer { get { return keySigViewer; } }

        protected override bool IsAllowedNotActivatedFocusState { get { return false; } }

        static MarkControl_SelfDrawing() { DefaultStyleKeyProperty.OverrideMetadata(typeof(MarkControl_SelfDrawing), new FrameworkPropertyMetadata(typeof(MarkControl_SelfDrawing))); }

        public MarkControl_SelfDrawing()
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Every Setup method adds its viewer to this grid, so the template must supply a Grid
            // named "layoutRoot".
            layoutRoot = (GetTemplateChild("layoutRoot") as Grid);

            // Branches on the mark type stored by AttachOverride; any type not listed throws, so
            // only these four kinds can use this control.
            switch (MRGenericMarktype)
            {
                case MarkType.TIMESIG:
                    SetupTimeSig();
                    break;

                case MarkType.LEDGER_LINES:
                    SetupLedgerLines();
                    break;

                case MarkType.TUPLET_STARTTEXT:
                case MarkType.TUPLET_ENDTEXT:
                    SetupTupText();
                    break;

                case MarkType.KEYSIG:
                    SetupKS();
                    break;

                default: throw new NotSupportedException("Marktype not supported in this version");
            }

            // Runs after setup so the newly built paths or text start with the brush for the
            // current focus state.
            RefreshColour(M.IsFocussed);
        }

        protected override void AttachOverride()
        {
            base.AttachOverride();

            Mark m = M.MusicRepresentation as Mark;
            MRGenericMarktype = m.Marktype;

            //Specialised Marks
            if (m is KeySignature)
            {
                MRKeySignature = m as KeySignature;
            }
            else if (MRGenericMarktype == MarkType.TIMESIG)
            {
                MRGenericTimeSig = m.TimeSig;
            }
        }

        public override void GoToState(object state, VR_StateFamily fam)
        {
            // Mark type states are ignored because the drawing is fixed by the viewer built in
            // OnApplyTemplate; every other state family goes to the base class.
            if (fam == VR_StateFamily.MarkType)
            {
                return;
            }

            base.GoToState(state, fam);
        }
        //Timesig control
        #region Time Signature Link
        public void SetupTimeSig()
        {
            timeSigViewer = new TimeSigViewer(GetSession());
            timeSigViewer.HorizontalAlignment = HorizontalAlignment.Stretch;
            timeSigViewer.VerticalAlignment = VerticalAlignment.Stretch;
            layoutRoot.Children.Add(timeSigViewer);
            RefreshTimeSig();
        }

        public void RefreshTimeSig(TimeSignature newTS)
        {
            // The value is stored even before the template is applied, and SetupTimeSig draws it
            // later.
            MRGenericTimeSig = newTS;

            // layoutRoot is only set once OnApplyTemplate has run, so before that the value just
            // waits in MRGenericTimeSig.
            if (layoutRoot != null)
            {
                RefreshTimeSig();
            }
        }

        public void RefreshTimeSig()
        {
            timeSigViewer.RefreshTimeSig(MRGenericTimeSig, GetSession());
            // Paths is replaced rather than extended, because the viewer's path set can change
            // with each refresh.
            Paths.Clear();
            Paths.AddRange(timeSigViewer.Paths);
        }

        #endregion

        #region Tuplet Text

        public void SetupTupText()
        {

            // Tuplet text has no Path shapes, so RefreshColour colours it through Foreground
            // instead.
            Paths.Clear();

            tupTextViewer = new TextBlock();

            DrawingParamsHolder_Control dph = GetSession().P;

            tupTextViewer.FontFamily = dph.txtMark_Font_Large.Family;
            tupTextViewer.FontSize = dph.txtMark_Font_Large.Size;
            tupTextViewer.FontStyle = dph.txtMark_Font_Large.Style;
            tupTextViewer.FontWeight = dph.txtMark_Font_Large.Weight;
            tupTextViewer.HorizontalAlignment = HorizontalAlignment.Left;
            tupTextViewer.VerticalAlignment = VerticalAlignment.Top;

            // The Viewbox scales the text to the size of the layoutRoot cell.
            vb = new Viewbox();
            vb.Child = tupTextViewer;
            layoutRoot.Children.Add(vb);

            RefreshTupText();
        }

        public void RefreshTupText_IfPossible()
        {
            if (layoutRoot != null && tupTextViewer != null)
            {
                RefreshTupText();
            }
        }

        public void RefreshTupText()
        {
            TupletType tupType = M.MusicRepresentation.GetTupType();
            // Shows the GroupedIn count of the tuplet type as plain text; for example, a GroupedIn
            // of 3 gives "3".
            tupTextViewer.Text = tupType.GroupedIn.ToString();
        }


        private void MRGeneric_TupletChangedEvent(object sender, EventArgs e)
        {
            if (layoutRoot != null && tupTextViewer != null)
            {
                RefreshTupText();
            }
        }
        #endregion

        #region Key Signature
        public void SetupKS()
        {
            keySigViewer = new KS_Viewer(MRKeySignature);

            keySigViewer.HorizontalAlignment = HorizontalAlignment.Stretch;
            keySigViewer.VerticalAlignment = VerticalAlignment.Stretch;

            layoutRoot.Children.Add(keySigViewer);

            RefreshKS();
        }

        public void RefreshKS()
        {
            DrawingParamsHolder_Control dph = GetSession().P;


            // The viewer is refreshed first because the usable path lists read below come from
            // that refresh.
            keySigViewer.Refresh(dph);
            // Flat, sharp and natural paths are all gathered so the whole key signature takes one
            // colour.
            Paths.Clear();
            Paths.AddRange(keySigViewer.UsablePaths_Flat);
            Paths.AddRange(keySigViewer.UsablePaths_Sharp);
            Paths.AddRange(keySigViewer.UsablePaths_Natural);
        }
        #endregion

        #region Ledger Lines
        public void SetupLedgerLines()
        {
            ledgerLinesViewer = new LedgerLinesViewer();

            vb_edit = new Viewbox_Edit();
            vb_edit.Children.Add(ledgerLinesViewer);
            layoutRoot.Children.Add(vb_edit);


            // Uses any values stored by earlier RefreshLedgerLines calls, otherwise 0 lines and
            // above the stave.
            RefreshLedgerLines(NoStaffLinesToDraw, BelowStave);
        }

        public void RefreshLedgerLines(int noStaffLines, bool belowStave)
        {
            NoStaffLinesToDraw = noStaffLines;
            BelowStave = belowStave;

            // The viewer is null until SetupLedgerLines runs, and the values stored above are then
            // applied there.
            if (ledgerLinesViewer != null)
            {
                ledgerLinesViewer.SetLines(NoStaffLinesToDraw, BelowStave, GetSession());
            }
        }

        internal void SetWidthHeight_LedgeLines(double w, double h)
        {
            // Calls made before ledger lines are set up do nothing.
            if (vb_edit != null)
            {
                vb_edit.Width = w;
                vb_edit.Height = h;
            }
        }
        #endregion

        public void RefreshColour(State_Focus activatedState)
        {
            // The brush comes from M.IsFocussed and is used for both fill and stroke of every
            // collected path.
            Brush br = PAC.FocussedStateToBrush(M.IsFocussed);

            foreach (Path pa in Paths)
            {
                pa.Fill = br;
                pa.Stroke = br;
            }

            if (tupTextViewer != null) { tupTextViewer.Foreground = br; }
        }
    }
}
