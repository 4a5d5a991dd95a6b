using System;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Where a component sits in the document: section, musician (stave), voice and bar, each an
    /// index into its parent's list. A struct, so a location handed on is a copy. Fields below
    /// the component's own level stay 0.
    /// </summary>
    public struct LocationDoc_Doc : IEquatable<LocationDoc_Doc>
    {
        public int SectionIndex { get; set; }
        public int MusicianNumber { get; set; }
        public int VoiceIndex { get; set; }
        public int BarNumber { get; set; }

        public bool Equals(LocationDoc_Doc other)
        {
            return SectionIndex == other.SectionIndex && MusicianNumber == other.MusicianNumber
                && VoiceIndex == other.VoiceIndex && BarNumber == other.BarNumber;
        }

        /// <summary>
        /// Compares only the indices down to the given level: at Bar level all four, at Voice
        /// level section, musician and voice, and so on. At Document level and above (settings,
        /// section switches) any two locations are equal.
        /// </summary>
        public bool Equals(LocationDoc_Doc other, UndoLevel level)
        {
            return (level > UndoLevel.Section || SectionIndex == other.SectionIndex)
                && (level > UndoLevel.Musician || MusicianNumber == other.MusicianNumber)
                && (level > UndoLevel.Voice || VoiceIndex == other.VoiceIndex)
                && (level > UndoLevel.Bar || BarNumber == other.BarNumber);
        }

        public override bool Equals(object obj)
        {
            return obj is LocationDoc_Doc && Equals((LocationDoc_Doc)obj);
        }

        public override int GetHashCode()
        {
            return ((SectionIndex * 397 ^ MusicianNumber) * 397 ^ VoiceIndex) * 397 ^ BarNumber;
        }

        public override string ToString()
        {
            return "Section " + SectionIndex + ", musician " + MusicianNumber + ", voice " + VoiceIndex + ", bar " + BarNumber;
        }
    }
}
