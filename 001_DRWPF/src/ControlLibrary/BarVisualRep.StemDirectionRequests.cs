/*
 * Re-applies default stem directions to the tuplets queued in record_RefreshStemDirection across a
 * bar and its married bars, then empties those queues. StemDirection_PerformRequests picks which
 * tuplets qualify, and SetStemDirsToDefault_NonGN applies each tuplet's default direction, raising
 * it to Up for whole-note tuplets when the document forces whole-note stems up.
 */
using System.Linq;
using Sanford.Multimedia.Midi;
using System.Windows;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep
    {
        private void StemDirection_PerformRequests()
        {
            // With a fixed voice default and no whole-note forcing, no direction can change, so
            // only this bar's queue is dropped.
            if (!b.GetParentDocument().S.forceWholeNoteStemsUp && b.parentVoice.settings.defStemDirection.HasValue)
            {
                record_RefreshStemDirection.Clear();
                return;
            }

            var barr = b.parentVoice.ParentMuso.GetMarriedBars(b).Select(a => a.VR).ToArray();

            // Queued beats from all married bars map to tuplets; Distinct processes each tuplet
            // once.
            var s = barr.SelectMany(a => a.record_RefreshStemDirection).Select(a => GetTupletType(a.beat)).Distinct();

            TupletType[] tuplets;

            if (!b.parentVoice.settings.defStemDirection.HasValue)
            {
                tuplets = s.ToArray();
            }
            else
            {
                // Under a fixed default, only whole-note forcing can change stems, so only tuplets
                // holding a whole note are kept.
                tuplets = s.Where(a_tt => b.GetNotesInTuplet(a_tt).Any(a_nh => a_nh.SymbolType.IsWholeNote())).ToArray();
            }

            SetStemDirsToDefault_NonGN(barr, tuplets);
        }

        private void SetStemDirsToDefault_NonGN(BarVisualRep[] bvrs, TupletType[] records)
        {
            bool forceWholeNotesUp = b.GetParentDocument().S.forceWholeNoteStemsUp;

            foreach (TupletType tt in records)
            {
                StemDirection dirToChangeTo = b.GetStemDirection_Def(tt, false);

                if (forceWholeNotesUp)
                {
                    if (dirToChangeTo != StemDirection.Up)
                    {
                        if (b.GetNotesInTuplet(tt).Any(a => a.SymbolType.IsWholeNote()))
                        {
                            dirToChangeTo = StemDirection.Up;
                        }
                    }
                }

                ChangeStemDirOfNoteAndGuides_Safe(dirToChangeTo, tt);
            }

            // Every married bar's queue is cleared, even where no tuplet qualified.
            bvrs.ForEach(a => a.record_RefreshStemDirection.Clear());
        }
    }
}
