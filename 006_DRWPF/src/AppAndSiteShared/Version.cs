/*
 * Packs a four-part version (major, minor, pro flag, build) into an immutable object that can be
 * built from parts, from a dotted string or from one long. The long form major·10^12 + minor·10^8
 * + pro·10^4 + build drives everything else: ordering, equality and hashing all compare
 * VersionAsInt. ToInt64 packs the parts and ToIntegers unpacks them through the four Get* helpers,
 * which throw when a field is out of range. Strings use the order major.minor.pro.build, so
 * ToString output goes back through Parse to an equal Version.
 */
namespace AppAndSiteShared
{
    using System;
    using System.Linq;
    using System.Globalization;

    public class Version : IComparable<Version>, IComparable
    {
        /// <summary>
        /// Major may run from 1 to 9999, while minor and build may run from 0 to 9999, so each part
        /// fits its four-digit slot in the packed long.
        /// </summary>
        private const int minimumMaj = 1;
        private const int minimumMinOrBuild = 0;
        private const int maxMajMinOrBuild = 9999;

        /// <summary>
        /// The fields are readonly, so AsLite and DeepClone return new instances instead of
        /// changing this one.
        /// </summary>
        public readonly uint major;
        public readonly uint minor;
        public readonly uint build;
        public readonly bool isPro;

        /// <summary>
        /// For 2.5 pro build 37 this is 2_000_500_010_037.
        /// </summary>
        public long VersionAsInt
        {
            get { return ToInt64(major, minor, isPro, build); }
        }

        public bool IsLite
        {
            get { return !isPro; }
        }

        /// <summary>
        /// A negative value, or any slot outside its range, makes ToIntegers or its Get* helpers
        /// throw.
        /// </summary>
        public Version(long asInt)
        {
            ToIntegers(asInt, out major, out minor, out isPro, out build);
        }

        public Version(uint maj, uint min, bool isPro, uint build)
        {
            // An out-of-range part throws here, so every instance built from parts has slots that
            // decode again to the same values.
            if (!CheckArgs(maj, min, build)) { throw new ArgumentException(); }

            this.major = maj;
            this.minor = min;
            this.isPro = isPro;
            this.build = build;
        }

        public static bool CheckArgs(uint maj, uint min, uint build)
        {
            return
                   maj >= minimumMaj && maj <= maxMajMinOrBuild
                && min >= minimumMinOrBuild && min <= maxMajMinOrBuild
                && build >= minimumMinOrBuild && build <= maxMajMinOrBuild;
        }

        public Version AsLite()
        {
            return new Version(this.major, this.minor, false, this.build);
        }

        public static Version Parse(string s)
        {
            Version v;
            if (TryParse(s, out v))
            {
                return v;
            }
            throw new FormatException();
        }

        /// <summary>
        /// a.b.p.B
        /// p is 1 or 0
        /// </summary>
        /// <param name="s"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static bool TryParse(string s, out Version v)
        {
            // Rejects signs, spaces, letters and the empty string? No: the empty string passes
            // this filter but then fails the four-segment check below.
            if (s != null
             && s.All(a => a == '.' || (a >= '0' && a <= '9')))
            {
                string[] segments = s.Split('.');
                // Exactly four non-empty parts; "1..0.2" and "1.2.0" both fail.
                if (segments.Length != 4 || segments.Any(a => a.Length == 0))
                {
                    v = null;
                    return false;
                }

                uint maj = 0, min = 0, build = 0, pro;
                if (!uint.TryParse(segments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out maj) ||
                    !uint.TryParse(segments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out min) ||
                    !uint.TryParse(segments[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pro) ||
                    !uint.TryParse(segments[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out build)
                || ((pro != 0 && pro != 1) || !CheckArgs(maj, min, build)))
                {
                    v = null;
                    return false;
                }
                bool isItPro = (pro == 1);
                v = new Version(maj, min, isItPro, build);
                return true;
            }
            v = null;
            return false;
        }

        /// <summary>
        /// Sets minor and build to their maximum. Just lets you create Versions and test the forward compatibility
        ///  It is explicity known to be a forward-compatible cutpoint.
        /// </summary>
        /// <param name="majorVersion"></param>
        /// <returns></returns>
        public static Version GetHighestVersionWithinMajor(uint majorVersion, bool isPro)
        {
            // Minor and build are both 9999, so the result compares at or above every version with
            // this major and the same pro flag.
            return new Version(majorVersion, maxMajMinOrBuild, isPro, maxMajMinOrBuild);
        }

        /// <summary>
        /// a.b.c.d => a
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        internal static uint GetMajorVersion(string version)
        {
            return Version.Parse(version).major;
        }

        /// <summary>
        /// Yep, two way nasty multiplication shifting
        /// </summary>
        public static long ToInt64(uint major, uint minor, bool isPro, uint build)
        {
            // Each part takes its own slot: major 2, minor 5, pro, build 37 gives 37 + 10000 +
            // 500_000_000 + 2_000_000_000_000.
            return build
                + (isPro ? 10000 : 0)
                + minor * 100000000
                + (major * 1000000000000);
        }

        public static void ToIntegers(long VersionAsInt, out uint majorVersion, out uint minorVersion, out bool isPro, out uint build)
        {
            // Each Get* helper below checks its own slot and throws when that slot is out of
            // range.
            if (VersionAsInt < 0)
            {
                throw new ArgumentException("Version is negative");
            }
            majorVersion = GetMajorVersion(VersionAsInt);
            minorVersion = GetMinorVersion(VersionAsInt);
            isPro = GetIsPro(VersionAsInt);
            build = GetBuild(VersionAsInt);

            CheckArgs(majorVersion, minorVersion, build);
        }

        public Version DeepClone()
        {
            return new Version(major,minor,isPro,build);
        }

        /// <summary>
        /// Null sorts below every Version, and an object of any other type throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) { return 1; }
            var other = obj as Version;
            if ((object)other != null)
                return this.CompareTo(other);
            else
                throw new ArgumentException("Object is wrong type. Not comparable with Version", nameof(obj));
        }

        public int CompareTo(Version other)
        {
            // The major, then minor, then pro, then build decide, so 1.2 pro build 0 is above 1.2
            // lite build 9999.
            return this.VersionAsInt.CompareTo(other.VersionAsInt);
        }

        public int CompareTo_IgnorePro(Version other)
        {
            // Both sides are copied as lite, so only major, minor and build decide.
            return this.AsLite().CompareTo(other.AsLite());
        }


        #region ToSQL_UnSQLSerialise

        // Concat, and Unconcat
        // major * 10^12 + minor * 10^8 + pro * 10^4 + build

        /// <summary>
        /// First number...d o I look psycic? It's the major
        /// </summary>
        public static uint GetMajorVersion(long asInt)
        {
            // 2_000_500_010_037 / 10^12 gives 2; a result of 0 or above 9999 throws.
            long fromleft_bottomhalfkilo = asInt / 1_000_000_000_000;
            if (fromleft_bottomhalfkilo < minimumMaj || fromleft_bottomhalfkilo > maxMajMinOrBuild)
                throw new ArgumentOutOfRangeException(@"Major version");
            return (uint)fromleft_bottomhalfkilo;
        }

        public static uint GetMinorVersion(long asInt)
        {
            // 2_000_500_010_037 / 10^8 is 20005, and % 10000 gives 5.
            long val = (asInt / 100_000_000) % 10000;
            if (val < minimumMinOrBuild|| val > maxMajMinOrBuild)
                throw new ArgumentOutOfRangeException(@"Major version");
            return (uint)val;
        }

        public static bool GetIsPro(long asInt)
        {
            // 2_000_500_010_037 / 10^4 is 200_050_001, and % 10000 gives 1; any value from 2 to
            // 9999 in this slot throws.
            long bool_zeroone = ((asInt / 10_000) % 10000);
            if (bool_zeroone < 0 || bool_zeroone > 1)
                throw new ArgumentOutOfRangeException("Expected a 1 or 0");
            return bool_zeroone == 1;
        }

        public static uint GetBuild(long asInt)
        {
            // 2_000_500_010_037 % 10000 gives the build, 37.
            long val = (asInt) % 10_000;
            if (val < minimumMinOrBuild || val > maxMajMinOrBuild)
                throw new ArgumentOutOfRangeException(@"Major version");
            return (uint)val;
        }

        #endregion

        /// <summary>
        /// The order matches ToString and TryParse, with the pro flag as 0 or 1 in the third place.
        /// </summary>
        public uint[] ToArray() => new[] { this.major, this.minor, this.isPro == false ? (uint)0 : (uint)1, this.build, };

        public override string ToString()
        {
            return $"{this.major}.{this.minor}.{(this.isPro ? "1" : "0")}.{this.build}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Version))
                return false;

            return Equals((Version)obj);
        }

        public bool Equals(Version obj)
        {
            if ((object)obj == null)
                return false;

            // Equal packed values mean all four parts are equal, and this agrees with GetHashCode.
            return this.VersionAsInt == obj.VersionAsInt;
        }

        public override int GetHashCode()
        {
            return this.VersionAsInt.GetHashCode();
        }

        public static bool operator ==(Version left, Version right)
        {
            // Two nulls are equal, and a null is never equal to a Version.
            return (object)left == null ? (object)right == null : left.Equals(right);
        }

        public static bool operator !=(Version left, Version right)
        {
            return !(left == right);
        }

        public static bool operator <(Version left, Version right)
        {
            // A null left side is less than any non-null right side.
            return (object)left == null ? (object)right != null : left.CompareTo(right) < 0;
        }

        public static bool operator <=(Version left, Version right)
        {
            // A null left side is always less than or equal, even when the right side is null.
            return (object)left == null || left.CompareTo(right) <= 0;
        }

        public static bool operator >(Version left, Version right)
        {
            // A null left side is never greater.
            return (object)left != null && left.CompareTo(right) > 0;
        }

        public static bool operator >=(Version left, Version right)
        {
            // A null left side is greater than or equal only when the right side is also null.
            return (object)left == null ? (object)right == null : left.CompareTo(right) >= 0;
        }
    }
}
