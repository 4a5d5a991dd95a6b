/*
 * Keeps marks and text marks in two beat-sorted observable collections and registers both with the
 * base class, whose change handlers mirror every add and remove into one combined beat-sorted
 * view. Adding dispatches on the object's Type to the matching collection through the shared
 * Add_Sub helper. CommonConstructor has to run before the collections are registered, because it
 * creates the registry and the sorted view. DeepClone builds a fresh list and re-adds deep-cloned
 * items through the public Add path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using ST.DRShared;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class List_MarkType : List_Base<MusObj_MarkType>
    {

        #region Attribute-Lists

        ObservableCollection2_BeatSorted<Mark> _Marks;

        /// <remarks>This is the current scale/arpeggio collection used by each modified
        /// score: when it is loaded it will become the collection of marks for that bar</remarks>
        public ObservableCollection2_BeatSorted<Mark> Marks
        {
            get { return _Marks; }
            private set
            {
                _Marks = value;
            }
        }

        ObservableCollection2_BeatSorted<TextMark> _TextMarks;

        public ObservableCollection2_BeatSorted<TextMark> TextMarks
        {
            get { return _TextMarks; }
            private set
            {
                _TextMarks = value;
            }
        }

        #endregion


        #region SerialisationProperties

        /// <summary>
        /// Serialisation property
        /// </summary>
        public ObservableCollection2_BeatSorted<Mark> Ser_Marks { get { return _Marks; } }

        /// <summary>
        /// Serialisation property
        /// </summary>
        public ObservableCollection2_BeatSorted<TextMark> Ser_TextMarks { get { return _TextMarks; } }

        #endregion


        public List_MarkType()
        {
            // This must come first. It creates allLists and ByBeat, and AddList and the
            // collection-changed handlers depend on both.
            CommonConstructor();

            Marks = new ObservableCollection2_BeatSorted<Mark>();
            TextMarks = new ObservableCollection2_BeatSorted<TextMark>();

            // Registering subscribes to each collection's CollectionChanged2, so the base's sorted
            // view follows it. The base Remove methods also search only the registered
            // collections.
            AddList(Marks);
            AddList(TextMarks);
        }

        protected override bool Add(MusObj_MarkType addMe, bool subscribe2ParameterChanged)
        {
            // The switch is on the Type property, not the runtime class, so the cast below throws
            // if the two disagree.
            switch (addMe.Type)
            {
                case MusObj.MusObjType.Mark:
                    return Add((Mark)addMe, subscribe2ParameterChanged);
              
                case MusObj.MusObjType.Text:
                    return Add((TextMark)addMe, subscribe2ParameterChanged);
                default:
                    // AddRange calls Add item by item, so this exception stops it partway and
                    // leaves the earlier items added.
                    throw new NotSupportedException(" Music object type not supported in this version");
            }
        }

        protected bool Add(Mark addMe, bool subscribe2ParameterChanged)
        {
            // Add_Sub returns false, and drops the subscription it made, if the collection's own
            // Add throws.
            return Add_Sub(addMe, subscribe2ParameterChanged, Marks);
        }

        protected bool Add(TextMark addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, TextMarks);
        }




        /// <summary>
        /// Groups each mark with its mutual dependants; a mark already in a group is not grouped
        /// again.
        /// </summary>
        internal List<List<MusObj_MarkType>> GetMutualDependantGroups()
        {
            List<List<MusObj_MarkType>> res = new List<List<MusObj_MarkType>>();

            // Each mark not already in an earlier group starts a new group: its mutual dependants
            // followed by itself. A dependant that appears in a group is never given a group of
            // its own.
            foreach (MusObj_MarkType t in this)
            {
                if (!res.Any(g => g.Contains(t)))
                {
                    List<MusObj_MarkType> lst = new List<MusObj_MarkType>(t.GetMutualAOIDependants_MarkType());
                    lst.Add(t);
                    res.Add(lst);
                }
            }

            return res;
        }




        /// <remarks>Instead of <see cref="SortedSet2{T, TComparer}.QuickSearch_SmallerThanAll"/></remarks>
        public MusObj_MarkType[] FindAll_BeatBetweenExclusive_shiftStandaloneMarksForward(float betweenMeInclusive, float andMeExclusive)
        {
            Func<MusObj_MarkType, bool> shiftedBeatStandalone = m =>
            {
                float beat = m.beat;
                // Only Mark instances with a standalone type can be shifted; every other item is
                // tested at its own beat.
                if (m is Mark)
                {
                    Mark mark = m as Mark;
                    if (mark.Marktype.IsStandalone())
                    {
                        float Offset = mark.IsStandalone_BeatShifted() ? 0.0011f : 0;
                        beat = m.beat + Offset;
                    }
                }

                return beat.BeatLargerThanOrEqual(betweenMeInclusive) && beat.BeatSmallerThan(andMeExclusive);


            };

            // The candidates are items with beats below andMeExclusive, so the forward shift can
            // only drop items from the result, never add ones at or past the bound.
            return FindAll_BeatSmallerThan(andMeExclusive).Where(shiftedBeatStandalone).ToArray();
        }


        public override IDeepCloneable DeepClone()
        {
            List_MarkType res = new List_MarkType();

            // The clones go through the public Add, so they subscribe to this new list's
            // sorting-parameter events.
            res.AddRange(Marks.DeepClone_nonObj());
            res.AddRange(TextMarks.DeepClone_nonObj());

            return res;
        }

        class CompareByBeat : IComparer<MusObj_MarkType>
        {
            public int Compare(MusObj_MarkType a, MusObj_MarkType b)
            {
                // Items are ordered by beat, then by grace-note size via Comparer_TrueFirst, then
                // by AutoArrangePriority. Items equal on all three compare as 0.
                int res = a.beat.BeatCompare(b.beat);

                if (res == 0)
                {
                   res = Comparer_TrueFirst.CompareStatic(a.IsGraceNoteSize, b.IsGraceNoteSize);

                   if (res == 0)
                   {
                       // NOTE: we don't want any other properties  - eg "satellite" or line number etc to determine ordering here!
                       res = a.AutoArrangePriority.CompareTo(b.AutoArrangePriority);
                   }

                }


                return res;
            }


        }

        class CompareByAAP : IComparer<MusObj_MarkType>
        {
            public int Compare(MusObj_MarkType a, MusObj_MarkType b)
            {
                // This orders by AutoArrangePriority alone and ignores beat.
                return a.AutoArrangePriority.CompareTo(b.AutoArrangePriority);
            }


        }
        
    }
}
