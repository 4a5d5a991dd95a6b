/*
 * Tracks, per message id, how many times a message has been shown and when it was last shown. It
 * checks that history against a message's limits to decide whether to show the message again. It
 * also stores and loads lists of these records in a versioned binary format. AddView returns a new
 * record, so callers must keep the result. Serialise writes a version header and count that
 * DeserialiseArray reads back in the same order.
 */
using AppAndSiteShared.Messaging;
using System;
using System.Collections.Generic;
using System.IO;

namespace DRWPF.Web
{
    /// <summary>
    /// Equality compares all three fields but the hash uses only uid, so equal records always share
    /// a hash.
    /// </summary>
    public readonly struct ApplicationMessageShownRecord : IEquatable<ApplicationMessageShownRecord>
    {
        public readonly Guid uid;
        public readonly DateTime lastShownUtc;
        public readonly uint shownNoTimes;

        public ApplicationMessageShownRecord(Guid uid, uint shownNoTimes, DateTime lastShownUtc)
        {
            this.uid = uid;
            this.lastShownUtc = lastShownUtc;
            this.shownNoTimes = shownNoTimes;
        }

        public ApplicationMessageShownRecord AddView()
        {
            return new ApplicationMessageShownRecord(uid, shownNoTimes + 1, DateTime.UtcNow);
        }

        public static void Serialise(BinaryWriter bw, ICollection<ApplicationMessageShownRecord> items)
        {
            // The leading 1 is the format version, and DeserialiseArray rejects any other value.
            bw.Write((int)1);
            bw.Write(items.Count);
            foreach (ApplicationMessageShownRecord r in items)
                r.Serialise(bw);
        }

        /// <summary>
        /// Each record takes 28 bytes: 16 for the Guid, 8 for the ticks and 4 for the count. The
        /// DateTime Kind is not stored, so values read back have Kind Unspecified.
        /// </summary>
        public void Serialise(BinaryWriter bw)
        {
            bw.Write(uid.ToByteArray());
            bw.Write(lastShownUtc.Ticks);
            bw.Write(shownNoTimes);
        }

        /// <summary>
        /// Any exception while reading, such as a truncated stream, gives false with read set to
        /// null.
        /// </summary>
        public static bool TryDeserialise(BinaryReader br, out ApplicationMessageShownRecord[] read)
        {
            try
            {
                read = DeserialiseArray(br);
                return true;
            }
            catch
            {
                read = null;
                return false;
            }
        }

        public static ApplicationMessageShownRecord[] DeserialiseArray(BinaryReader bw)
        {
            if (bw.ReadInt32() != 1)
                throw new IOException("Corrupt or file version newer than supported");
            int len = bw.ReadInt32();
            // A negative count is rejected before the array is allocated.
            if (len < 0)
                throw new InvalidDataException();
            ApplicationMessageShownRecord[] arr = new ApplicationMessageShownRecord[len];
            for (int i = 0; i < arr.Length; i++)
            {
                ApplicationMessageShownRecord s = Deserialise(bw);
                arr[i] = s;
            }
            return arr;
        }

        public static ApplicationMessageShownRecord Deserialise(BinaryReader bw)
        {
            Guid id = new Guid(bw.ReadBytes(16));
            DateTime lastShownUtc = new DateTime(bw.ReadInt64());
            uint shownTimes = bw.ReadUInt32();
            return new ApplicationMessageShownRecord(id, shownTimes, lastShownUtc);
        }

        public bool ShouldShow(ApplicationMessageInfo cur)
        {
            // With daysBetweenRepeatShows 7 and showNoTimes 3, a record shown twice, last 8 days
            // ago, gives true. After a third view it gives false however much time has passed.
            return cur.daysBetweenRepeatShows <= (DateTime.UtcNow - lastShownUtc).TotalDays && cur.showNoTimes > shownNoTimes;
        }

        public bool Equals(ApplicationMessageShownRecord other)
        {
            return (other.uid == uid && other.shownNoTimes == shownNoTimes && other.lastShownUtc == lastShownUtc);
        }

        public override bool Equals(object obj)
        {
            return (obj is ApplicationMessageShownRecord r && Equals(r));
        }

        public override int GetHashCode()
        {
            return uid.GetHashCode();
        }
    }
}
