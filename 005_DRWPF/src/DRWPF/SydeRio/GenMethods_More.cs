/*
 * Extension and static helpers over music objects: beat-range overlap tests, tuplet membership,
 * picking the earliest or latest object with CompareByBeatEtc, and minima and maxima of a
 * projected value across a mark list and a note list. The beat comparisons themselves are
 * delegated to GenMethods and Comparers, so these methods only choose which beats and bars to
 * compare. The Min and Max helpers pick whichever of the two lists has items, throw when neither
 * has any, and otherwise combine the two per-list results. Other helpers deep-clone sequences,
 * order objects by beat, and union the areas of influence of objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF.HighLevel;
using System.Windows.Controls;

namespace DRWPF.SydeRio
{
public static class GenMethods_More
    {
        public static bool BeatRangeOverlaps(this MusObj m, float bBeat, float bBeatTo)
        {
            return BeatRangesOverlap(m, bBeat, bBeatTo);
        }

        public static bool BeatRangeOverlaps(this MusObj m, MusObj m2)
        {
            return BeatRangesOverlap(m, m2);
        }

        public static bool BeatRangesOverlap(MusObj m, MusObj m2)
        {
            // Objects in different bars never overlap, even when their beat numbers do, because
            // beats are compared only after the bar numbers match.
            return m.ParentBar.BarNumber == m2.ParentBar.BarNumber && GenMethods.BeatRangesOverlap(m.beat, m.beat_to, m2.beat, m2.beat_to);
        }

        public static bool BeatRangesOverlap(MusObj m, float bBeat, float bBeatTo)
        {
            // Unlike the two-object form, this does not check the bar; the caller supplies beats
            // that belong to the same bar as m.
            return GenMethods.BeatRangesOverlap(m.beat, m.beat_to, bBeat, bBeatTo);
        }

        public static bool BeatWithin(this TupletType m, float beat2Test)
        {
            // Half-open range: a tuplet that starts on beat 2 with TotalLengthReal 1 contains beat
            // 2 but not beat 3.
            return GenMethods.Beat1LargerThanOrEqual(beat2Test, m.timingStartOn) &&
                   GenMethods.Beat1SmallerThan(beat2Test, m.timingStartOn + m.TotalLengthReal);
        }

        public static bool BeatWithinTuplet(this IMusObjPlaceHolder m, TupletType tt)
        {
            return tt.BeatWithin(m.beat);
        }

        /// <summary>
        /// Returns null for an empty sequence. Ties keep the earlier item, because only a strictly
        /// smaller comparison replaces min. The sequence is enumerated three times (Any, First and
        /// foreach), so a lazy query is run again each time.
        /// </summary>
        public static MusObj Min_MusObjByBeatEtc(IEnumerable<MusObj> array)
        {
            if (!array.Any())
            {
                return null;
            }
            MusObj min = array.First();
            foreach (var item in array)
            {
                if (CompareByBeatEtc.CompareStatic(item, min) < 0)
                {
                    min = item;
                }
            }
            return min;
        }

        public static MusObj Max_MusObjByBeatEtc(IEnumerable<MusObj> array)
        {
            if (!array.Any())
            {
                return null;
            }
            MusObj max = array.First();
            foreach (var item in array)
            {
                // A strictly greater comparison is needed to replace max, so the first of equal
                // items wins.
                if (CompareByBeatEtc.CompareStatic(item, max) > 0)
                {
                    max = item;
                }
            }
            return max;
        }

        public static float Min_Transformed(List_MarkType list1, List_NoteType list2, Func<MusObj, float> transform2CalcMin)
        {
            // The list that has items decides the result; when both do, the smaller of the two
            // minima is returned, and when both are empty an exception is thrown.
            if (list1.Count == 0 && list2.Any())
            {
                return list2.Min(transform2CalcMin);
            }
            else if (list1.Any() && list2.Count == 0)
            {
                return list1.Min(transform2CalcMin);
            }
            else if (list1.Any() && list2.Any())
            {
                return Math.Min(list1.Min(a => transform2CalcMin(a)), list2.Min(a => transform2CalcMin(a)));
            }
            else
            {
                throw new Exception("Both lists are empty");
            }
        }

        public static float Min_Transformed(List_MarkType list1, Func<MusObj_MarkType, bool> pred4list1, List_NoteType list2, Func<MusObj, float> transform2CalcMin)
        {
            // The predicate filters only list1; every item of list2 counts. An exception is thrown
            // when no item of list1 matches and list2 is empty.
            bool hasAny1 = list1.Any(pred4list1);

            if ((!hasAny1) && list2.Any())
            {
                return list2.Min(transform2CalcMin);
            }
            else if (hasAny1 && list2.Count == 0)
            {
                // This Min overload of List_MarkType takes the predicate, so only matching marks
                // feed the minimum.
                return list1.Min(transform2CalcMin, pred4list1);
            }
            else if (hasAny1 && list2.Any())
            {
                return Math.Min(list1.Min(a => transform2CalcMin(a), pred4list1), list2.Min(a => transform2CalcMin(a)));
            }
            else
            {
                throw new Exception("Both lists are empty Or have no values That fit the predicate");
            }
        }

        public static float Max_Transformed(List_MarkType list1, List_NoteType list2, Func<MusObj, float> transform2CalcMax)
        {
            if (list1.Count == 0 && list2.Any())
            {
                return list2.Max(transform2CalcMax);
            }
            else if (list1.Any() && list2.Count == 0)
            {
                return list1.Max(transform2CalcMax);
            }
            else if (list1.Any() && list2.Any())
            {
                return Math.Max(list1.Max(a => transform2CalcMax(a)), list2.Max(a => transform2CalcMax(a)));
            }
            else
            {
                throw new Exception("Both lists are empty");
            }
        }
        public static float Max_Transformed(List_MarkType list1, Func<MusObj_MarkType, bool> pred4list1, List_NoteType list2, Func<MusObj, float> transform2CalcMax)
        {
            // Mirrors the predicate form of Min_Transformed: list1 is filtered, list2 is not, and
            // an exception is thrown when neither has a value.
            bool hasAny1 = list1.Any(pred4list1);

            if ((!hasAny1) && list2.Any())
            {
                return list2.Max(transform2CalcMax);
            }
            else if (hasAny1 && list2.Count == 0)
            {
                return list1.Max(transform2CalcMax, pred4list1);
            }
            else if (hasAny1 && list2.Any())
            {
                return Math.Max(list1.Max(a => transform2CalcMax(a), pred4list1), list2.Max(a => transform2CalcMax(a)));
            }
            else
            {
                throw new Exception("Both lists are empty");
            }
        }

        public static T[] CloneList_Deep<T>(IEnumerable<T> deepCloneMe) where T : IDeepCloneable
        {
            // Count and then ElementAt for each index re-walk a sequence that cannot be indexed,
            // once per item. An empty sequence gives an empty array.
            T[] returnValue = new T[deepCloneMe.Count()];
            for (int listitem = 0; listitem < returnValue.Length; listitem++)
            {
                returnValue[listitem] = (T)deepCloneMe.ElementAt(listitem).DeepClone();
            }
            return returnValue;
        }

        //-------------//
        public static T[] OrderByBeat<T>(IEnumerable<T> list) where T : MusObj
        {
            // GnOrder breaks ties between objects on the same beat.
            return list.OrderBy(a => a.beat).ThenBy(a => a.GnOrder).ToArray();
        }

        public static Stem[] OrderByBeatAndParentAAP(this IEnumerable<Stem> list)
        {
            // Priority is negated, so among stems with equal beat and GnOrder the one whose parent
            // note has the higher AutoArrangePriority comes first.
            return list.OrderBy(a => a.beat).ThenBy(a => a.GnOrder).ThenBy(a => -a.ParentNote.AutoArrangePriority).ToArray();
        }

        //-------------//
        public static bool ContainsFloat(this IEnumerable<float> lookIn, float look4)
        {
            // Equality is decided by Comparers.BeatComparer instead of the default float equality.
            return lookIn.Contains(look4, Comparers.BeatComparer);
        }


        //--------------//
        public static float[] IncrementalArray_Beat(float startAt, float totalDur, DurationLengthType splitInto, TupletType tt)
        {
            // The step is the real duration of one splitInto note inside the tuplet tt; GenMethods
            // then builds the beats from startAt across totalDur in steps of that size.
            double dur = tt.GetRealDuration(splitInto);
            return GenMethods.IncrementalArray_Beat(startAt, totalDur, dur);
        }

        //--------------//
        public static RectangleInt Union(IEnumerable<MusObj> AOIs2Join, bool includeInvisibleItems)
        {
            // Objects marked DontDraw are left out unless includeInvisibleItems is true; the union
            // is then taken over the AreaOfInfluence of each remaining object.
            IEnumerable<MusObj> array = includeInvisibleItems ? AOIs2Join : AOIs2Join.Where(a => !a.DontDraw);
            return array.Select(a => a.AreaOfInfluence).Union();
        }
    }
}
