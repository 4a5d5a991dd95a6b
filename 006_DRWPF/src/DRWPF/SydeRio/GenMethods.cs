using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;

namespace DRWPF.SydeRio
{
    public class ImageInfoReduced
    {
        public string fileName;
        public int defLine;

        //these are all drawmetrics-y measures, now
        public float proportionShiftL;
        public float proportionShiftUp;

        public float PreferredHeight;

        //new drawmetrics
        private float StemBindPos_stemsUp_proportion, StemBindPos_stemsDown_proportion;//proportion of height.

        public float ShiftL(float Width)
        { return proportionShiftL *Width; }
        public float ShiftUp(float Height)
        { return proportionShiftUp * Height; }

        /// <summary>
        /// This is the share of the height left below the upward shift. With proportionShiftUp 0.25
        /// and Height 40, it returns 30.
        /// </summary>
        public float ShiftUpInverse(float Height)
        { return (1 - proportionShiftUp) * Height; }

        public float StemBindPos_stemsUp(float Height)
        {
            // A NaN proportion is passed through as NaN, not scaled. Callers test for NaN to tell
            // that this symbol has no stem anchor.
            if (float.IsNaN(StemBindPos_stemsUp_proportion))
                return float.NaN;
            else
                return StemBindPos_stemsUp_proportion * Height;
        }
        public float StemBindPos_stemsDown(float Height)
        {
            if (float.IsNaN(StemBindPos_stemsDown_proportion))
                return float.NaN;
            else
                return StemBindPos_stemsDown_proportion * Height;
        }

        public bool IsUnsuitableForAOICalculation//this is just a quick fix to using too much memoery by using a quickly-generated area-of-image, when none is needed.
        {//just return true if it's the blank image (which has always been an exception and requires no area-of-image stuff)
            get
            {
                // Splitting on both backslash and dot makes the second-to-last piece the bare file
                // name. "img\\blank.png" gives "blank". A name with no dot or backslash makes the
                // index -1 and throws.
                string[] namesplit = fileName.Split(new char[] { '\\', '.' });

                return namesplit[namesplit.Length - 2].Equals("blank");
            }
        }

        public ImageInfoReduced(string myFileName, int MyDefLine, float height, float propShiftLeft, float propShiftDown, float StemBindPosAsPropOfHeight_stemsUp, float StemBindPosAsPropOfHeight_stemsDown)
        {
            fileName = myFileName; defLine = MyDefLine;
            // The propShiftDown argument is stored as the upward shift proportion.
            proportionShiftL = propShiftLeft; proportionShiftUp = propShiftDown;
            PreferredHeight = height;
            StemBindPos_stemsUp_proportion = StemBindPosAsPropOfHeight_stemsUp;
            StemBindPos_stemsDown_proportion = StemBindPosAsPropOfHeight_stemsDown;
        }

        public ImageInfoReduced(ImageInfoReduced copyMe, bool isGraceNoteSized, float graceNoteSizeMultiplier)
        {
            fileName = copyMe.fileName;
            defLine = copyMe.defLine;

            proportionShiftL = copyMe.proportionShiftL;
            proportionShiftUp = copyMe.proportionShiftUp;

            // Only the height is scaled. Shifts and stem anchors are proportions of height, so
            // they scale with it automatically. The isGraceNoteSized flag is not read, and the
            // multiplier is always applied.
            PreferredHeight = copyMe.PreferredHeight * graceNoteSizeMultiplier;
            StemBindPos_stemsUp_proportion = copyMe.StemBindPos_stemsUp_proportion;
            StemBindPos_stemsDown_proportion = copyMe.StemBindPos_stemsDown_proportion;
        }

        /// <summary> Semantically pointless, just here for convenience. </summary>
        /// <remarks> Since this isn't in its own file, it's not easily searchable, hence this comment. </remarks>
        public void Dispose()
        {

        }
    }

    public class LambdaComparer<T> : IEqualityComparer<T>, IComparer<T>
    {
        private readonly Func<T, T, bool> _lambdaComparer;
        private readonly Func<T, int> _lambdaHash;
        readonly Func<T, T, int> compare;
        public LambdaComparer(Func<T, T, bool> lambdaComparer) :
            this(lambdaComparer, o => 0)
        {
        }

        /// <summary>
        /// This constructor is the only one that sets compare. Instances built any other way throw
        /// NullReferenceException when used as an IComparer.
        /// </summary>
        public LambdaComparer(Func<T, IComparable> convert) :
            this((a, b) => convert(a).CompareTo(convert(b)) == 0, o => 0)
        {
            compare = (a, b) => convert(a).CompareTo(convert(b));
        }

        public LambdaComparer(Func<T, T, bool> lambdaComparer, Func<T, int> lambdaHash)
        {
            _lambdaComparer = lambdaComparer;
            _lambdaHash = lambdaHash;
        }

        public bool Equals(T x, T y)
        {
            return _lambdaComparer(x, y);
        }

        public int GetHashCode(T obj)
        {
            return _lambdaHash(obj);
        }

        int IComparer<T>.Compare(T x, T y)
        {
            return compare(x, y);
        }
    }

    public struct LocationY
    {
        public sbyte Line;
        public float yOffset;
        public LocationY(sbyte p, float yOffset_2)
        {
            Line = p;

            yOffset = yOffset_2;
        }
        /// <summary>
        /// Exact float comparison is used, so offsets that differ only by rounding are unequal.
        /// </summary>
        public bool Equals(LocationY obj)
        {
            return Line == obj.Line && yOffset == obj.yOffset;
        }
    }

    [ProtoBuf.ProtoContract]
    public struct Location_Doc
    {
        [ProtoBuf.ProtoMember(1)]
        public int PageNo;
        [ProtoBuf.ProtoMember(2)]
        public int RowNo;
        [ProtoBuf.ProtoMember(3)]
        public int SubRow;

        public Location_Doc(int pageNum, int rowNum, int subRowNo)
        {
            PageNo = pageNum; RowNo = rowNum;  SubRow = subRowNo; 
        }

        public bool Equals(Location_Doc obj)
        {
            return PageNo == obj.PageNo && RowNo == obj.RowNo && SubRow == obj.SubRow;
        }
    }

    public class NotifyCollectionChangedEventArgs2<T> : EventArgs
    {
        public readonly T[] NewItems, OldItems;
        public readonly System.Collections.Specialized.NotifyCollectionChangedAction Action;

        public NotifyCollectionChangedEventArgs2(System.Collections.Specialized.NotifyCollectionChangedEventArgs n)
        {
            this.Action = n.Action;
            // OfType quietly drops entries that are not T. A null list becomes an empty array, so
            // callers never see null here.
            this.NewItems = n.NewItems == null ? new T[0] : n.NewItems.OfType<T>().ToArray();
            this.OldItems = n.OldItems == null ? new T[0] : n.OldItems.OfType<T>().ToArray();
        }
        /// <summary>
        /// For single item added/removed
        /// </summary>
        public NotifyCollectionChangedEventArgs2(T added, T removed)
        {
            this.Action = System.Collections.Specialized.NotifyCollectionChangedAction.Replace;
            this.NewItems = new T[] { added };
            this.OldItems = new T[] { removed };
        }
        /// <summary>
        /// This is only really useful for argument-showing purposes, rather than anything with consequence.
        /// </summary>

        public NotifyCollectionChangedEventArgs2(System.Collections.Specialized.NotifyCollectionChangedAction act, System.Collections.Generic.IEnumerable<T> items)
        {
            Action = act;
            // For Replace and Move, both item arrays are left null, unlike the other constructors.
            switch (act)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    NewItems = items.ToArray();
                    OldItems = new T[0];
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                // Reset puts the supplied items in OldItems, as if they were removed.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    OldItems = items.ToArray();
                    NewItems = new T[0];
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    break;
            }
        }
    }

    /// <summary> A struct, but accepting null if UseDefaultValue is false. </summary>
    /// <remarks> The purpose of this struct is when you need something to be either nullable or to use a value which is a default but of the class's choosing (i.e. they don't know it at compile-time) </remarks>
    public class NullableOrDefault<T> where T : struct
    {
        public bool UseDefaultValue { get; set; } = false;

        public T? NullableVal { get; set; } = null;

        public NullableOrDefault(bool useDef, T? val = null) { UseDefaultValue = useDef; NullableVal = val; }

        /// <summary>
        /// An implicit conversion from T? goes through here, so a converted value never uses the
        /// default.
        /// </summary>
        public NullableOrDefault(T? val = null) { UseDefaultValue = false; NullableVal = val; }

        public static implicit operator NullableOrDefault<T>(T? nullableVal)
        { return new NullableOrDefault<T>(nullableVal); }
    }

    //compare to Range<T>, which uses min/max not from/to 
    public class Pair_Range_float
    {
        public float From, To;

        public Pair_Range_float() { }

        public Pair_Range_float(float from, float to) { From = from; To = to; }

        /// <summary>
        /// Length is negative when To is less than From.
        /// </summary>
        public float Length => To - From;

        public bool BeatIsWithin_Inclusive(float beat)
        {
            // BeatIsWithin_Inclusive uses the tolerant beat comparisons in GenMethods rather than
            // raw less-than, so both From and To count as inside. It assumes From is no greater
            // than To.
            return GenMethods.BeatSmallerThanOrEqual(beat, To) && GenMethods.BeatLargerThanOrEqual(beat, From);
        }
    }

    public class Pair_Y
    {
        public float Top, Bottom;
        /// <summary>
        /// Height is positive only when Bottom is below Top in screen coordinates, where y grows
        /// downwards.
        /// </summary>
        public float Height => Bottom - Top;
        public Pair_Y() { }
        public Pair_Y(float top, float bottom) { Top = top; Bottom = bottom; }
    }

    public class Pair_Y_Double
    {
        public double Top, Bottom;
        public double Height => Bottom - Top;
        public Pair_Y_Double(double top, double bottom) { Top = top; Bottom = bottom; }
    }

    public static class PointConversion
    {
        /// <summary>
        /// This just excises the namespace collision mess, so far it's convenient and if it's low-runtime - which it is now - I'll keep it like this.
        /// </summary>
        public static Point ToPoint(this System.Drawing.PointF obj) { return new Point(obj.X, obj.Y); }

        /// <summary>
        /// The narrowing to float can lose precision for large doubles.
        /// </summary>
        public static System.Drawing.PointF ToPointF(Point obj) { return new System.Drawing.PointF((float)obj.X, (float)obj.Y); }
    }

    ///<summary> Because Protobuffers doesn't recognise the jagged arrays used and they're fairly essential...
    ///you need to call setup when serialising and ReadOut when reading in. </summary>
    [ProtoBuf.ProtoContract]
    public class SerialisationHelper_JaggedArray_RefDynamic<T>
    {
        [ProtoBuf.ProtoMember(1)]
        public int[] ArrayLengths;
        [ProtoBuf.ProtoMember(2, AsReference = true)]//as-reference doesn't really matter it's dynamic need for certain objects esp param-enums.
        public T[] Items;

        public SerialisationHelper_JaggedArray_RefDynamic() { }

        /// <summary>Pre-serialisation</summary>
        public void Setup(T[][] jagArray)
        {
            // The lengths are kept separately because the items are flattened into one array. For
            // rows of sizes 2, 0 and 3, the lengths are [2,0,3] and Items holds 5 elements.
            ArrayLengths = jagArray.Select(a => a.Length).ToArray();
            Items = jagArray.SelectMany(a => a).ToArray();
        }

        /// <summary>Post-serialisation</summary>
        public T[][] ReadOut()
        {
            // Row lengths drive the rebuild, so ArrayLengths and Items must come from the same
            // Setup call and their order must match exactly.
            var items = new T[ArrayLengths.Length][];
            int currIndexStart = 0;
            for (int i = 0; i < items.Length; i++)
            {
                int len = ArrayLengths[i];
                // SubArray_Ienum takes an inclusive end index, so a run of length 3 starting at 5
                // reads items 5 through 7. Zero-length rows skip the call because the end would
                // fall before the start.
                items[i] = len == 0 ? new T[0] : GenMethods.SubArray_Ienum(Items, currIndexStart, currIndexStart + len - 1).ToArray();
                currIndexStart += len;
            }
            return items;
        }
    }

    ///<summary> Because Protobuffers doesn't recognise the jagged arrays used and they're fairly essential...
    ///you need to call setup when serialising and ReadOut when reading in. </summary>
    [ProtoBuf.ProtoContract]
    public class SerialisationHelper_PosXReps<TKey, TVal> where TVal : class
    {
        [ProtoBuf.ProtoMember(1)]
        public TKey[] keys;
        [ProtoBuf.ProtoMember(2)]
        public SerialisationHelper_JaggedArray_RefDynamic<TVal> valsHelper = new SerialisationHelper_JaggedArray_RefDynamic<TVal>();

        public SerialisationHelper_PosXReps() { }

        /// <summary>Pre-serialisation</summary>
        public void Setup(System.Collections.Generic.Dictionary<TKey, TVal[]> dict)
        {
            // Keys and values are taken from the same dictionary with no change in between, so
            // index i of keys matches row i of the values. ReadOut relies on that pairing.
            keys = dict.Keys.ToArray(); valsHelper.Setup(dict.Values.ToArray());
        }

        /// <summary>Post-serialisation</summary>
        public System.Collections.Generic.Dictionary<TKey, TVal[]> ReadOut()
        {
            TVal[][] vals = valsHelper.ReadOut();
            var outDict = new System.Collections.Generic.Dictionary<TKey, TVal[]>(keys.Length);
            for (int i = 0; i < keys.Length; i++)
            { outDict.Add(keys[i], vals[i]); }
            return outDict;
        }
    }

    public static class SiverlightBridgingExtensions
    {
        public static int RemoveAll<T>(this List<T> list, Func<T, bool> pred)
        {
            int startLength = list.Count();
            // Walking backwards keeps the indices still to be visited valid after each RemoveAt.
            // The return value is the number of items removed.
            for (int i = startLength - 1; i > -1; i--)
                if (pred(list[i])) list.RemoveAt(i);
            return startLength - list.Count();
        }
        /// <summary>
        /// Clone of typical StackOverflow answer to get this result of Enum.GetNames as string[] instead of Array, except extension method.
        /// </summary>
        public static string[] GetNames(this Enum e)
        {
            return e.GetType().GetEnumNames();
        }
        /// <summary>
        /// Equivalent of e.GetType().GetEnumValues() but as an array.
        /// </summary>
        public static int[] GetValues(this Enum e)
        {
            return GetValues(e.GetType());
        }
        /// <summary>
        /// Static extension version of e.GetType().GetEnumValues() but as an array.
        /// </summary>
        public static int[] GetValues(Type enumType)
        {
            // The Cast to int only succeeds for enums whose underlying type is int. Other
            // underlying types throw InvalidCastException.
            return enumType.GetEnumValues().Cast<int>().ToArray();
        }

        public static string[] ReadAllLines(this string string2split)
        {
            return ReadAllLines(StringSplitOptions.None, string2split);
        }
        public static string[] ReadAllLines(StringSplitOptions sso, string string2Split)
        {
            // Splitting on "\r\n" before "\r" and "\n" keeps a Windows line break as one separator
            // rather than two, which would add an empty line.
            var str = string2Split.Split(new[] { "\r\n", "\r", "\n" }, sso);

            // With StringSplitOptions.None, text ending in a line break yields a trailing empty
            // entry, and only that one is dropped. An empty input gives one empty entry and so
            // returns an empty array.
            if (str.Length > 0 && str.Last().Equals(string.Empty))
            {
                string[] strWolast = new string[str.Length - 1];
                Array.ConstrainedCopy(str, 0, strWolast, 0, strWolast.Length);
                return strWolast;
            }
            else return str;
        }
    }
}
