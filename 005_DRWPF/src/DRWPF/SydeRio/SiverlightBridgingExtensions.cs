/*
 * List, enum and string helpers: predicate-based removal from a List, enum names and values, and
 * splitting text into lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable CheckNamespace

namespace DRWPF.SydeRio
{
    public static class SiverlightBridgingExtensions
    {
        /// <summary>Removes the elements from the list that match the specified predicate</summary>
        /// <returns>The number of items removed from the list</returns>
        public static int RemoveAll<T>(this List<T> list, Func<T, bool> pred)
        {
            int initCount = list.Count();

            // Walks from the end so that RemoveAt does not shift the indices still to be visited.
            for (int i = initCount - 1; i > -1; i--)
            {
                if (pred(list[i]))
                {
                    list.RemoveAt(i);
                }
            }

            return initCount - list.Count();
        }

        public static string[] GetNames(this Enum e) { return e.GetType().GetEnumNames(); }

        public static int[] GetValues(this Enum e) { return GetValues(e.GetType()); }

        /// <summary>
        /// Cast&lt;int&gt; unboxes each value, which requires the enum's underlying type to be int.
        /// </summary>
        public static int[] GetValues(Type enumType) { return ((System.Collections.IEnumerable)enumType.GetEnumValues()).Cast<int>().ToArray(); }

        public static string[] ReadAllLines(string string2split) { return ReadAllLines(StringSplitOptions.None, string2split); }

        public static string[] ReadAllLines(StringSplitOptions sso, string string2Split)
        {
            // "\r\n" is listed first so that a Windows line break counts as one break rather than
            // two.
            string[] ret = string2Split.Split(new string[] { "\r\n", "\r", "\n" }, sso);
            // Drops one trailing empty entry left by a final line break: "a\nb\n" gives ["a","b"],
            // and "" with StringSplitOptions.None gives an empty array.
            if (ret.Last().Equals(String.Empty))
            {
                string[] ret2 = new string[ret.Length - 1];
                Array.ConstrainedCopy(ret, 0, ret2, 0, ret2.Length);
                return ret2;
            }
            return ret;
        }
    }
}
