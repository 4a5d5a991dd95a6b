using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// General helpers: beat arithmetic with one tolerance, durations, collections, strings and a
    /// few WPF value types. Beats are floats counted in quarters, so they are never compared with ==.
    /// </summary>
    public static partial class GenMethods
    {
        #region Beats

        /// <summary>
        /// Two beats closer than this are the same beat. It absorbs the float error of tuplet
        /// arithmetic and of beats rounded to 4 decimals, and stays well below the 0.001 and
        /// 0.0011000001 nudges used to keep clefs and standalone marks off a note's beat.
        /// </summary>
        public const float BeatTolerance = 0.0001f;

        public static bool BeatEquals(this float one, float two)
        {
            return Math.Abs(one - two) < BeatTolerance;
        }

        public static bool BeatsEqual(this float one, float two)
        {
            return BeatEquals(one, two);
        }

        /// <summary> True only when one is below two by at least the tolerance. </summary>
        public static bool BeatSmallerThan(this float one, float two)
        {
            return one < two && !BeatEquals(one, two);
        }

        public static bool BeatLargerThan(this float one, float two)
        {
            return one > two && !BeatEquals(one, two);
        }

        public static bool BeatSmallerThanOrEqual(this float one, float two)
        {
            return one < two || BeatEquals(one, two);
        }

        public static bool BeatLargerThanOrEqual(this float one, float two)
        {
            return one > two || BeatEquals(one, two);
        }

        public static bool Beat1SmallerThan(this float one, float two) { return BeatSmallerThan(one, two); }
        public static bool Beat1LargerThan(this float one, float two) { return BeatLargerThan(one, two); }
        public static bool Beat1SmallerThanOrEqual(this float one, float two) { return BeatSmallerThanOrEqual(one, two); }
        public static bool Beat1LargerThanOrEqual(this float one, float two) { return BeatLargerThanOrEqual(one, two); }

        /// <summary> 0 for equal beats (within the tolerance), otherwise -1 or 1 as one is earlier or later. </summary>
        public static int BeatCompare(this float one, float two)
        {
            if (BeatEquals(one, two)) return 0;
            return one < two ? -1 : 1;
        }

        /// <summary>
        /// Beats equal within a tolerance are not transitively equal (0, 0.00006 and 0.00012), so
        /// no bucketing of the value keeps every pair of equal beats in one bucket. All beats
        /// therefore share one hash and hashed lookups fall back on BeatEquals, as LambdaComparer
        /// does for its comparisons.
        /// </summary>
        public static int Beat2HashCode(this float one)
        {
            return 0;
        }

        /// <summary> From and to both count as inside. </summary>
        public static bool BeatWithin(float beat, float from, float to)
        {
            return BeatLargerThanOrEqual(beat, from) && BeatSmallerThanOrEqual(beat, to);
        }

        /// <summary> Strictly inside: a beat on from or to is outside. </summary>
        public static bool BeatWithin_Exlusive(float beat, float from, float to)
        {
            return BeatLargerThan(beat, from) && BeatSmallerThan(beat, to);
        }

        /// <summary>
        /// Both ranges include their ends, so ranges that only touch overlap, and a single-beat
        /// range (from == to) overlaps a range that contains its beat.
        /// </summary>
        public static bool BeatRangesOverlap(float aFrom, float aTo, float bFrom, float bTo)
        {
            return BeatSmallerThanOrEqual(aFrom, bTo) && BeatSmallerThanOrEqual(bFrom, aTo);
        }

        /// <summary> Both ranges exclude their end, so ranges that only touch do not overlap. </summary>
        public static bool BeatRangesOverlap_ExclusiveTo(float aFrom, float aTo, float bFrom, float bTo)
        {
            return BeatSmallerThan(aFrom, bTo) && BeatSmallerThan(bFrom, aTo);
        }

        /// <summary> start, start + 1, ... : count numbers. </summary>
        public static int[] IncrementalArray(int start, int count)
        {
            int[] ret = new int[count];
            for (int i = 0; i < count; i++) ret[i] = start + i;
            return ret;
        }

        /// <summary>
        /// The beats from startAt in steps of increment, up to but not including startAt +
        /// totalDur. Each beat is worked out in double from its index, so error does not pile up.
        /// </summary>
        public static float[] IncrementalArray_Beat(float startAt, float totalDur, double increment)
        {
            var ret = new List<float>();
            float end = startAt + totalDur;
            for (int i = 0; ; i++)
            {
                float beat = (float)(startAt + i * increment);
                if (!BeatSmallerThan(beat, end)) break;
                ret.Add(beat);
            }
            return ret.ToArray();
        }

        #endregion Beats

        #region Durations

        /// <summary>
        /// The length in quarters of a note value. A plain value is the note's denominator (4 a
        /// quarter, 8 an eighth); a dotted one adds 100 and is half as long again. So 4 gives 1,
        /// 8 gives 0.5, 2 gives 2 and 102 (dotted minim) gives 3.
        /// </summary>
        public static float DurationType2DurationTup(byte durationType)
        {
            bool dotted = durationType > 100;
            int denominator = dotted ? durationType - 100 : durationType;
            if (denominator == 0) throw new NotSupportedException("A duration type of none has no length");
            float dur = 4f / denominator;
            return dotted ? dur * 1.5f : dur;
        }

        public static float DurationType2DurationTup(DurationLengthType durationType)
        {
            return DurationType2DurationTup((byte)durationType);
        }

        /// <summary>
        /// True when duration_tup is a whole number of notes of the type dl, within the beat
        /// tolerance; groups is then set to that number.
        /// </summary>
        public static bool DurationDividesByEvenly(float duration_tup, DurationLengthType dl, ref int groups)
        {
            float count = duration_tup / DurationType2DurationTup(dl);
            int rounded = (int)Math.Round(count);
            if (rounded < 1 || !BeatEquals(count, rounded)) return false;
            groups = rounded;
            return true;
        }

        #endregion Durations

        #region Collections

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> act)
        {
            foreach (var item in items) act(item);
        }

        /// <summary> Appends the items at the end, in order. </summary>
        public static void AddRange<T>(this LinkedList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items) list.AddLast(item);
        }

        /// <summary> Runs act on each item straight away, like ForEach. </summary>
        public static void Do<T>(this IEnumerable<T> items, Action<T> act)
        {
            ForEach(items, act);
        }

        /// <summary> from, from + 1, ... up to but not including to. </summary>
        public static IEnumerable<int> Until(this int from, int to)
        {
            for (int i = from; i < to; i++) yield return i;
        }

        /// <summary> Index of the first item that matches, or -1. </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> criteria)
        {
            return IndexOf(items, criteria, 0);
        }

        /// <summary> Index of the first item at or after startAt that matches, or -1. </summary>
        public static int IndexOf<T>(IEnumerable<T> items, Func<T, bool> criteria, int startAt)
        {
            int i = 0;
            foreach (var item in items)
            {
                if (i >= startAt && criteria(item)) return i;
                i++;
            }
            return -1;
        }

        /// <summary> Index of the last item that matches, or -1. </summary>
        public static int IndexOf_Last<T>(this IEnumerable<T> items, Func<T, bool> criteria)
        {
            int i = 0, last = -1;
            foreach (var item in items)
            {
                if (criteria(item)) last = i;
                i++;
            }
            return last;
        }

        /// <summary>
        /// The item whose value is smallest (the first one on a tie), not the value itself.
        /// Throws on an empty sequence. Not an extension, so Linq's Min keeps its meaning.
        /// </summary>
        public static T Min<T, S>(IEnumerable<T> items, Func<T, S> value)
        {
            return Min(a => true, items, value);
        }

        /// <summary> As Min, among the items that pass criteria only. </summary>
        public static T Min<T, S>(Func<T, bool> criteria, IEnumerable<T> items, Func<T, S> value)
        {
            return Best(criteria, items, value, -1, true);
        }

        /// <summary> The item whose value is largest (the first one on a tie). Throws on an empty sequence. </summary>
        public static T Max<T, S>(IEnumerable<T> items, Func<T, S> value)
        {
            return Max(a => true, items, value);
        }

        public static T Max<T, S>(Func<T, bool> criteria, IEnumerable<T> items, Func<T, S> value)
        {
            return Best(criteria, items, value, 1, true);
        }

        /// <summary> As Min, but null (default) when no item passes criteria. </summary>
        public static T Min_Safe<T, S>(this IEnumerable<T> items, Func<T, bool> criteria, Func<T, S> value)
        {
            return Best(criteria, items, value, -1, false);
        }

        /// <summary> Min_Safe with Min's order of arguments. </summary>
        public static T MinOrNull<T, S>(Func<T, bool> criteria, IEnumerable<T> items, Func<T, S> value)
        {
            return Best(criteria, items, value, -1, false);
        }

        public static T Max_Safe<T, S>(this IEnumerable<T> items, Func<T, bool> criteria, Func<T, S> value)
        {
            return Best(criteria, items, value, 1, false);
        }

        /// <summary> The largest value, or valueIfEmpty when there is none. </summary>
        public static float Max_Safe(this IEnumerable<float> items, float valueIfEmpty)
        {
            return items.Any() ? items.Max() : valueIfEmpty;
        }

        /// <summary> sign -1 finds the smallest value, 1 the largest. </summary>
        private static T Best<T, S>(Func<T, bool> criteria, IEnumerable<T> items, Func<T, S> value, int sign, bool throwIfNone)
        {
            var comparer = Comparer<S>.Default;
            bool found = false;
            T best = default(T);
            S bestVal = default(S);
            foreach (var item in items)
            {
                if (!criteria(item)) continue;
                S val = value(item);
                if (!found || Math.Sign(comparer.Compare(val, bestVal)) == sign)
                {
                    best = item; bestVal = val; found = true;
                }
            }
            if (!found && throwIfNone) throw new InvalidOperationException("Sequence contains no matching element");
            return best;
        }

        /// <summary> Index of the item whose value is smallest (the first on a tie), or -1 when empty. </summary>
        public static int Min_Pos<T, S>(this IEnumerable<T> items, Func<T, S> value)
        {
            var comparer = Comparer<S>.Default;
            int i = 0, pos = -1;
            S min = default(S);
            foreach (var item in items)
            {
                S val = value(item);
                if (pos == -1 || comparer.Compare(val, min) < 0) { pos = i; min = val; }
                i++;
            }
            return pos;
        }

        /// <summary> Index of the largest item among those that pass criteria (the first on a tie), or -1. </summary>
        public static int Max_Pos<T>(this IEnumerable<T> items, Func<T, bool> criteria)
        {
            var comparer = Comparer<T>.Default;
            int i = 0, pos = -1;
            T max = default(T);
            foreach (var item in items)
            {
                if (criteria(item) && (pos == -1 || comparer.Compare(item, max) > 0)) { pos = i; max = item; }
                i++;
            }
            return pos;
        }

        /// <summary> The smallest value that passes criteria, or NaN when none does. </summary>
        public static float MinWithCriteria(this IEnumerable<float> items, Func<float, bool> criteria)
        {
            var passing = items.Where(criteria);
            return passing.Any() ? passing.Min() : float.NaN;
        }

        /// <summary> The smaller of the two values that pass criteria, or NaN when neither does. </summary>
        public static float MinWithCriteria(float one, float two, Func<float, bool> criteria)
        {
            return MinWithCriteria(new float[] { one, two }, criteria);
        }

        /// <summary> The largest value that passes criteria, or NaN when none does. </summary>
        public static float MaxWithCriteria(this IEnumerable<float> items, Func<float, bool> criteria)
        {
            var passing = items.Where(criteria);
            return passing.Any() ? passing.Max() : float.NaN;
        }

        /// <summary>
        /// The larger of two items, counting only those that pass isValid; default when neither
        /// does. oneLargerThanOrEqualTwo decides between two valid items, and one wins ties.
        /// </summary>
        public static T MaxWithCriteria<T>(T one, T two, Func<T, bool> isValid, Func<T, T, bool> oneLargerThanOrEqualTwo)
        {
            bool oneOk = isValid(one), twoOk = isValid(two);
            if (oneOk && twoOk) return oneLargerThanOrEqualTwo(one, two) ? one : two;
            if (oneOk) return one;
            if (twoOk) return two;
            return default(T);
        }

        /// <summary>
        /// For items sorted from smallest to largest the first item that passes criteria is the
        /// smallest that does, so the search stops there. Throws when none passes.
        /// </summary>
        public static T MinWithCriteria_AssumeSortedFromSmallestToLargest<T>(IEnumerable<T> sortedItems, Func<T, bool> criteria)
        {
            return sortedItems.First(criteria);
        }

        /// <summary> The value nearest to target (the first one on a tie). </summary>
        public static float Closest(this IEnumerable<float> items, float target)
        {
            return Min(items, a => Math.Abs(a - target));
        }

        public static void SwapItems<T>(ref T one, ref T two)
        {
            T temp = one;
            one = two;
            two = temp;
        }

        /// <summary> Sorts items, in order, into those that pass criteria and those that do not. </summary>
        public static void Split<T>(this IEnumerable<T> items, Func<T, bool> criteria, out List<T> passing, out List<T> failing)
        {
            passing = new List<T>();
            failing = new List<T>();
            foreach (var item in items)
            {
                if (criteria(item)) passing.Add(item);
                else failing.Add(item);
            }
        }

        /// <summary>
        /// The runs of items between separators, which are dropped; empty runs are left out. For
        /// example "a2.13" split on non-digits gives "2" and "13".
        /// </summary>
        public static T[][] SplitAndExclude<T>(this IEnumerable<T> items, Func<T, bool> isSeparator)
        {
            var ret = new List<T[]>();
            var curr = new List<T>();
            foreach (var item in items)
            {
                if (isSeparator(item))
                {
                    if (curr.Count > 0) ret.Add(curr.ToArray());
                    curr.Clear();
                }
                else curr.Add(item);
            }
            if (curr.Count > 0) ret.Add(curr.ToArray());
            return ret.ToArray();
        }

        /// <summary> As above, with every item equal to separator acting as a separator. </summary>
        public static T[][] SplitAndExclude<T>(this T[] items, T separator)
        {
            var comparer = EqualityComparer<T>.Default;
            return SplitAndExclude(items, a => comparer.Equals(a, separator));
        }

        /// <summary> The items from index start to the end. </summary>
        public static IEnumerable<T> SubArray_Ienum<T>(this IEnumerable<T> items, int start)
        {
            return items.Skip(start);
        }

        /// <summary> The items from index start to index end, both included. </summary>
        public static IEnumerable<T> SubArray_Ienum<T>(this IEnumerable<T> items, int start, int end)
        {
            return items.Skip(start).Take(end - start + 1);
        }

        /// <summary>
        /// Copies source, from index sourceStart on, into destination from index destStart on.
        /// A destination too short for it is lengthened.
        /// </summary>
        public static void CopyArrayContentsAcross<T>(ref T[] destination, int destStart, IEnumerable<T> source, int sourceStart)
        {
            T[] src = source.Skip(sourceStart).ToArray();
            if (destination.Length < destStart + src.Length) Array.Resize(ref destination, destStart + src.Length);
            Array.Copy(src, 0, destination, destStart, src.Length);
        }

        /// <summary> True when every item of lookFor is in lookIn. </summary>
        public static bool ContainsAll<T>(this IEnumerable<T> lookIn, IEnumerable<T> lookFor)
        {
            return lookFor.All(a => lookIn.Contains(a));
        }

        /// <summary> True when at least one item of lookFor is in lookIn. </summary>
        public static bool ContainsAny<T>(IEnumerable<T> lookIn, IEnumerable<T> lookFor)
        {
            return lookFor.Any(a => lookIn.Contains(a));
        }

        /// <summary>
        /// True when both hold the same number of items and each item of one can be paired, by
        /// match, with its own item of two, whatever their order.
        /// </summary>
        public static bool ContentsMatch_OrderIrrelevant<T, U>(this IEnumerable<T> one, IEnumerable<U> two, Func<T, U, bool> match)
        {
            var unpaired = two.ToList();
            if (one.Count() != unpaired.Count) return false;
            foreach (var item in one)
            {
                int i = unpaired.FindIndex(a => match(item, a));
                if (i == -1) return false;
                unpaired.RemoveAt(i);
            }
            return true;
        }

        /// <summary> Same length and equal items at every index. </summary>
        public static bool ArrayContentsMatch<T>(this T[] one, T[] two)
        {
            if (one.Length != two.Length) return false;
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < one.Length; i++)
                if (!comparer.Equals(one[i], two[i])) return false;
            return true;
        }

        public static K[] ExtractKeys<K, V>(this IEnumerable<KeyValuePair<K, V>> pairs)
        {
            return pairs.Select(a => a.Key).ToArray();
        }

        /// <summary>
        /// All matching items, for sequences whose matches sit next to each other (e.g. notes in
        /// beat order that share a beat): the scan stops at the first miss after a match.
        /// </summary>
        public static List<T> FindAll_AssumeMatchingAreTogether_Linear<T>(this IEnumerable<T> items, Func<T, bool> criteria)
        {
            var ret = new List<T>();
            foreach (var item in items)
            {
                if (criteria(item)) ret.Add(item);
                else if (ret.Count > 0) break;
            }
            return ret;
        }

        /// <summary>
        /// For a list sorted by comparer: the index of item, or, when it is absent, the bitwise
        /// complement of the index it would be inserted at (as Array.BinarySearch).
        /// </summary>
        public static int BinarySearch<T>(IList<T> sortedList, T item, IComparer<T> comparer)
        {
            int lo = 0, hi = sortedList.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                int c = comparer.Compare(sortedList[mid], item);
                if (c == 0) return mid;
                if (c < 0) lo = mid + 1;
                else hi = mid - 1;
            }
            return ~lo;
        }

        /// <summary> The items, in order, leaving out any item that equals an earlier one by areEqual. </summary>
        public static IEnumerable<T> Distinct<T>(this IEnumerable<T> items, Func<T, T, bool> areEqual)
        {
            var kept = new List<T>();
            foreach (var item in items)
                if (!kept.Any(a => areEqual(a, item))) kept.Add(item);
            return kept;
        }

        public static T[] ArrayOf<T>(T value, int length)
        {
            T[] ret = new T[length];
            for (int i = 0; i < length; i++) ret[i] = value;
            return ret;
        }

        public static T[] FlattenToArray<T>(this IEnumerable<IEnumerable<T>> items)
        {
            return items.SelectMany(a => a).ToArray();
        }

        /// <summary>
        /// Swaps the two dimensions: with items[i][j], the result holds it at [j][i]. E.g. a list
        /// of bars per bar number becomes an array of bars per voice.
        /// </summary>
        public static T[][] RearrangeDimensions<T>(this IEnumerable<T[]> items)
        {
            T[][] rows = items.ToArray();
            int length = rows.Length == 0 ? 0 : rows.Max(a => a.Length);
            T[][] ret = new T[length][];
            for (int j = 0; j < length; j++)
                ret[j] = rows.Where(a => j < a.Length).Select(a => a[j]).ToArray();
            return ret;
        }

        public static U[] ConvertArrayContents<T, U>(this IEnumerable<T> items, Func<T, U> convert)
        {
            return items.Select(convert).ToArray();
        }

        /// <summary> The first matching item, or null when there is none. </summary>
        public static T? FirstOrNull<T>(this IEnumerable<T> items, Func<T, bool> criteria) where T : struct
        {
            foreach (var item in items)
                if (criteria(item)) return item;
            return null;
        }

        public static string Array2ConcatenatedString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }

        /// <summary> Replaces the first item equal to find with replaceWith; throws when find is absent and throwIfNotFound is set. </summary>
        public static void ReplaceFirst<T>(this IList<T> list, T find, T replaceWith, bool throwIfNotFound)
        {
            int i = list.IndexOf(find);
            if (i > -1) list[i] = replaceWith;
            else if (throwIfNotFound) throw new ArgumentException("The item to replace is not in the list");
        }

        #endregion Collections

        #region Strings and other

        public static string NullToWordNull(this object obj)
        {
            return obj == null ? "null" : obj.ToString();
        }

        /// <summary> Not an extension, so the files with a static using of GenMethods can call it unqualified. </summary>
        public static string NullToEmptyString(string s)
        {
            return s ?? string.Empty;
        }

        /// <summary>
        /// "PercussiveDrumKit" becomes "Percussive Drum Kit" and "Strings2" "Strings 2": a space
        /// goes before a capital that follows a lower-case letter or digit, and before the first
        /// digit of a number that follows a letter.
        /// </summary>
        public static string InsertSpacesBeforeCapitalsAndNumbers(this string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0)
                {
                    char prev = s[i - 1], cur = s[i];
                    if ((char.IsUpper(cur) && (char.IsLower(prev) || char.IsDigit(prev)))
                        || (char.IsDigit(cur) && char.IsLetter(prev)))
                        sb.Append(' ');
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary> Leaves out every character that XML 1.0 does not allow, keeping valid surrogate pairs. </summary>
        public static string RemoveNonValidXMLCharacters(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (XmlConvert.IsXmlChar(s[i])) sb.Append(s[i]);
                else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i]))
                {
                    sb.Append(s[i]).Append(s[i + 1]);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary> The string as UTF-8, gzipped. </summary>
        public static byte[] CompressString(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary> Two nulls are equal; a null and a value are not. </summary>
        public static bool NullableEquals<T>(T? one, T? two) where T : struct
        {
            if (one.HasValue != two.HasValue) return false;
            return !one.HasValue || one.Value.Equals(two.Value);
        }

        public static bool NullableEquals_Class<T>(T one, T two) where T : class
        {
            if (one == null) return two == null;
            return one.Equals(two);
        }

        /// <summary> The next value in declaration order, going round to the first after the last.
        /// Each value counts once, whatever other names it has. </summary>
        public static T GetNextEnum<T>(T current) where T : struct
        {
            T[] values = Enum.GetValues(typeof(T)).Cast<T>().Distinct().ToArray();
            int i = Array.IndexOf(values, current);
            return values[(i + 1) % values.Length];
        }

        /// <summary>
        /// Runs toDo on a new STA thread (which WPF objects need) and waits for its result. An
        /// exception thrown there is thrown again here.
        /// </summary>
        public static T ExecuteInSTA<T>(Func<T> toDo, ThreadPriority priority)
        {
            T ret = default(T);
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { ret = toDo(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Priority = priority;
            thread.Start();
            thread.Join();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return ret;
        }

        /// <summary> Starts toDo on a new background STA thread and returns at once. </summary>
        public static void ExecuteInSTA_ASync(Action toDo)
        {
            var thread = new Thread(() => toDo());
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary> Selects the ComboBoxItem whose Tag reads as value does (e.g. Tag="Above" for an enum value Above). </summary>
        public static void SelectComboboxItemWithMatchingTag(ComboBox cb, object value)
        {
            string val = value == null ? null : value.ToString();
            cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(a => a.Tag != null && a.Tag.ToString() == val);
        }

        #endregion Strings and other

        #region Points, sizes and rectangles

        public static double Distance_Pythagoras(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        public static Size Multiply(this Size s, double by)
        {
            return new Size(s.Width * by, s.Height * by);
        }

        public static Point Minus(this Point p, Point subtract)
        {
            return new Point(p.X - subtract.X, p.Y - subtract.Y);
        }

        /// <summary> r shifted right and down by the given amounts. </summary>
        public static Rect MoveRectangle(this Rect r, double moveRight, double moveDown)
        {
            return new Rect(r.X + moveRight, r.Y + moveDown, r.Width, r.Height);
        }

        /// <summary> r with its top-left corner put at (left, top). </summary>
        public static Rect MoveRectangle(double left, double top, Rect r)
        {
            return new Rect(left, top, r.Width, r.Height);
        }

        /// <summary> r at the same top-left corner with the new width and height. </summary>
        public static Rect ExpandRectangle(this Rect r, double newWidth, double newHeight)
        {
            return new Rect(r.X, r.Y, newWidth, newHeight);
        }

        #endregion Points, sizes and rectangles
    }
}
