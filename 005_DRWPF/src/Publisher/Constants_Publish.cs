/*
 * Holds one public compile-time limit for the longest side of publisher icons.
 */
using System.Windows;

namespace Publisher {
    public static class Constants_Publish {
        public const int IconLongestSideLength = 200;
    }
}
