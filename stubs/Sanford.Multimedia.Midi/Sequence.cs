// Stand-in for the Sanford.Multimedia.Midi library (a modified fork of the C# MIDI Toolkit),
// holding only what this program calls: tracks of timed messages, saved as a standard MIDI file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Sanford.Multimedia.Midi
{
    public class Track
    {
        private readonly List<KeyValuePair<int, MidiMessage_Base>> events = new List<KeyValuePair<int, MidiMessage_Base>>();

        /// <summary>The tick of the end of the track; never before the last message.</summary>
        public int Length { get; set; }

        /// <summary>A message goes after those already at the same tick. The fork's third argument
        /// is passed as true by every caller; its meaning does not show in them, and the stand-in
        /// does not use it.</summary>
        public void Insert(int ticks, MidiMessage_Base message, bool flag)
        {
            int i = events.Count;
            while (i > 0 && events[i - 1].Key > ticks)
            {
                i--;
            }
            events.Insert(i, new KeyValuePair<int, MidiMessage_Base>(ticks, message));
        }

        internal byte[] GetBytes()
        {
            var s = new MemoryStream();
            int last = 0;
            foreach (var e in events)
            {
                WriteVariableLength(s, e.Key - last);
                e.Value.Write(s);
                last = e.Key;
            }
            WriteVariableLength(s, Math.Max(Length - last, 0));
            new MetaMessage(MetaType.EndOfTrack, new byte[0]).Write(s);
            return s.ToArray();
        }

        internal static void WriteVariableLength(Stream s, int value)
        {
            // Seven bits a byte, most significant first; every byte but the last has its top bit set.
            int shift = 28;
            while (shift > 0 && (value >> shift) == 0)
            {
                shift -= 7;
            }
            for (; shift > 0; shift -= 7)
            {
                s.WriteByte((byte)(0x80 | ((value >> shift) & 0x7F)));
            }
            s.WriteByte((byte)(value & 0x7F));
        }
    }

    public class Sequence : IDisposable
    {
        /// <summary>Ticks per quarter note, as the program's Settings_Midi.NoTicksInQuarter says the file writer has it.</summary>
        private const int Division = 24;

        private readonly List<Track> tracks = new List<Track>();

        public void Add(Track track)
        {
            tracks.Add(track);
        }

        /// <summary>Writes a format 1 MIDI file: a header chunk, then one track chunk per track.</summary>
        public void Save(Stream stream)
        {
            WriteChunk(stream, "MThd", new byte[] { 0, 1, (byte)(tracks.Count >> 8), (byte)tracks.Count, 0, Division });
            foreach (Track t in tracks)
            {
                WriteChunk(stream, "MTrk", t.GetBytes());
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            foreach (char c in type)
            {
                stream.WriteByte((byte)c);
            }
            for (int shift = 24; shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(data.Length >> shift));
            }
            stream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            tracks.Clear();
        }
    }
}
