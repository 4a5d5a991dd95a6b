using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep
    {
        /// <summary>
        /// Beams a group of stems: each stem is paired with its neighbour (FindIndexOfPair), the
        /// pair gets as many connected lines as their lengths share (8ths one, 16ths two, 32nds
        /// three), and a tail is made or reused for it. Returns only the newly made tails; reused
        /// ones are already in the bar.
        /// </summary>
        private List<TTail> GenerateTails_Joined<TStem, TTail>(StemGroup<TStem> listOfStemDetails, byte no8thsPerBeat)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            var returnVal = new List<TTail>();
            var checklist = new List<ChecklistItem>(listOfStemDetails.Count);
            for (int i = 0; i < listOfStemDetails.Count; i++)
                checklist.Add(new ChecklistItem(i, false));

            for (int i = 0; i < listOfStemDetails.Count; i++)
            {
                int pair = FindIndexOfPair(listOfStemDetails, i);
                // A link found from both of its stems is made once.
                if (checklist[i].connectedTo.Any(a => a.Item1 == pair))
                    continue;

                int left = Math.Min(i, pair), right = Math.Max(i, pair);
                byte highestLevelOfSim = GetHighestLevelOfSimilarity(listOfStemDetails[left].Duration_tup,
                                                                     listOfStemDetails[right].Duration_tup,
                                                                     no8thsPerBeat);
                ConnectedTailDetails dets = SetConnStemVals(listOfStemDetails[left].Stemm,
                                                            listOfStemDetails[right].Stemm,
                                                            checklist, left, right,
                                                            highestLevelOfSim,
                                                            TailConnectedLineState.Connect);
                // Lengths of a quarter or more share no line: the pair stays unbeamed.
                if (checklist[left].tailDrawn)
                    GenerateTails_Joined_Make(listOfStemDetails, returnVal, checklist, left,
                                              listOfStemDetails[left].Stemm.VR as VR_Stem, dets, right);
            }

            return returnVal;
        }
    }
}
