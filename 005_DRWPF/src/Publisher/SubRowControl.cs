using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using DRWPF.SydeRio;
using DRWPF.Templates;
using DRWPF.ControlLibrary;

namespace Publisher
{
    //Note: This class also represents a Piano stave underneath a normal stave. Search for SetAsPianoStave to find this out.
    //Pianos can't have titles, which means sometimes the tb variable (below) will be null
    internal class SubRowControl : Panel

    {
        //Title of this row. This is set in Attach, and is null if there's no title or if this row is a piano stave.
        private TemplateItem tb;
        //Array of VoiceRows. Initialized in Attach
        private VirtualisedPanel_Voice[] voicePanels;

        public VirtualisedPanel_Voice[] VoicePanels => voicePanels;

        //This is set in Attach.
        private SubRow _musicRepresentation;

        //These are set internally before MeasureOverride is called
        private double arrange_spaceToLeaveForTextAndBrackets, arrange_spaceToLeaveForBrackets;

        internal SubRow MusicRepresentation => _musicRepresentation;

        //Stops the title being drawn next to this subrow, until DressRows is called again. Call this after updating settings that will mess up the drawing
        internal void SetAsPianoStave()
        {
            // Remove the control before clearing tb; once tb is null nothing else can find the
            // title control to take it out of Children.
            if (tb != null)
            {
                Children.Remove(tb.VR.Control);
                tb = null;
            }
        }

        public void Attach(SubRow sr, DrawingParamsHolder_Control docSettings)
        {
            sr.Control = this;
            _musicRepresentation = sr;

            // Only titles in the Text_Normal position become children of this panel, so tb stays
            // null for every other position.
            if (sr.Title != null && sr.Title.SubRowPosition == RowHeaderPosition.Text_Normal)
            {
                tb = sr.Title;
                Children.Add(tb.VR.Control);
            }

            // voicePanels is only created when the row has music.
            if (sr.Music.Any())
            {
                var rearr = sr.Music.RearrangeDimensions();
                // There is one voice panel per entry of the rearranged music, and index i also
                // picks sr.VoiceVR[i], so VoiceVR needs at least rearr.Length entries.
                voicePanels = new VirtualisedPanel_Voice[rearr.Length];
                for (int i = 0; i < rearr.Length; i++)
                {
                    VirtualisedPanel_Voice vr = new VirtualisedPanel_Voice();

                    vr.Attach(sr.VoiceVR[i]);

                    voicePanels[i] = vr;
                    Children.Add(vr);
                }
            }
        }
        
        /// <summary>
        /// The two offsets are stored before Measure because MeasureOverride and ArrangeOverride
        /// both read them.
        /// </summary>
        public void MeasureMe(double widestWidthOfTextInAllSubRows, double widthOfBrackets, Size availableSize)
        {
            arrange_spaceToLeaveForTextAndBrackets = widestWidthOfTextInAllSubRows;
            arrange_spaceToLeaveForBrackets = widthOfBrackets;

            Measure(availableSize);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if(tb != null)
                tb.VR.Control.Measure(availableSize);

            // Each voice is measured in the width left after the space reserved for titles and
            // brackets.
            if (voicePanels != null)
                foreach (VirtualisedPanel_Voice child in voicePanels)
                    child.MeasureMe(new Size(availableSize.Width - arrange_spaceToLeaveForTextAndBrackets, availableSize.Height), 0, 0);
            
            // The reported size comes from the music model's bounds, not from the children's
            // desired sizes.
            return new Size(_musicRepresentation.Bounds.Width, _musicRepresentation.Bounds.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (tb != null)
            {
                //The top of title is the distance needed to pad the top of the title so its on the same line as the voices.
                int topOfTitle = _musicRepresentation.Title.Location_YTop_Image - _musicRepresentation.Bounds.Top;

                //tb is shifted right so there's space for the group brackets
                tb.VR.Control.Arrange(GenMethods.MoveRectangle(arrange_spaceToLeaveForBrackets, topOfTitle, _musicRepresentation.Title.VR.GetBounds(0, 0)));
            }

            // This aligns every voice on line zero. The voice with the largest LineZeroPos sits at
            // y 0 and the others are pushed down by the difference. With 30 and 12, the offsets
            // are 0 and 18, so both line zeros land at y 30.
            if (voicePanels != null && voicePanels.Length > 0)
            {
                float voiceZeroEndY = voicePanels.Max(a => a.VR.LineZeroPos);
                foreach (VirtualisedPanel_Voice rep in voicePanels)
                {
                    float thisY = voiceZeroEndY - rep.VR.LineZeroPos;
                    //this might not be pixel aligned, but we can't do anything about that at the moment.
                    rep.Arrange(new Rect(arrange_spaceToLeaveForTextAndBrackets, thisY, rep.DesiredSize.Width, rep.DesiredSize.Height));
                }
            }

            
            // finalSize is ignored, and the panel keeps the size it reported from measuring.
            return DesiredSize;
        }
    }
}
