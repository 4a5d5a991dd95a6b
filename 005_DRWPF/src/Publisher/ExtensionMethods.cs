/*
 * Helpers that read a whole stream into bytes, phrase an elapsed time as rough English, and map a
 * FileFormat to an extension.
 */
using System;
using System.IO;

namespace Publisher
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Rewinds first, so the current position doesn't matter; the stream must support seeking
        /// and Length.
        /// </summary>
        public static Byte[] ToByteArray(this Stream s) { s.Position = 0; Byte[] bytes = new Byte[s.Length]; s.Read(bytes, 0, bytes.Length); return bytes; }
        public static string ToStringFriendly(this DateTime when, bool whenIsInUniversalTime)
        { return ToStringFriendly(DateTime.Now.ToUniversalTime() - (whenIsInUniversalTime ? when : when.ToUniversalTime())); }
        /// <summary>
        /// Thresholds are strict: 10 days gives "1 week ago", exactly 48 hours gives "48 hours
        /// ago", and 30 seconds gives "0 minutes ago".
        /// </summary>
        public static string ToStringFriendly(this TimeSpan howLongAgo)
        {
            int toReport;
            if (howLongAgo > new TimeSpan(7, 0, 0, 0))
            { toReport = ((int)howLongAgo.TotalDays) / 7; return toReport + (toReport == 1 ? " week ago" : " weeks ago"); }
            if (howLongAgo > new TimeSpan(48, 0, 0))
            { toReport = (int)howLongAgo.TotalDays; return toReport + (toReport == 1 ? " day ago" : " days ago"); }
            if (howLongAgo > new TimeSpan(0, 0, 60, 0))
            { toReport = (int)howLongAgo.TotalHours; return toReport + (toReport == 1 ? " hour ago" : " hours ago"); }
            toReport = (int)howLongAgo.TotalMinutes; return toReport + (toReport == 1 ? " minute ago" : " minutes ago");
        }
        /// <summary>
        /// PDF and XPS reuse their lower-cased enum names; any other value throws.
        /// </summary>
        public static string ToExtension(this FileFormat ff)
        { switch (ff) { case FileFormat.PDF: { return ff.ToString().ToLower(); } case FileFormat.PNGZip: { return "zip"; } case FileFormat.XPS: { return ff.ToString().ToLower(); } default: { throw new NotSupportedException(); } } }
    }
}
