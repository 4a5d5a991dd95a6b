// Stand-in for the Sanford.Multimedia.Midi library (a modified fork of the C# MIDI Toolkit),
// holding only what this program calls: the MIDI messages and the bytes they stand for.
using System.IO;

namespace Sanford.Multimedia.Midi
{
    /// <summary>Common base of the messages a Track holds.</summary>
    public abstract class MidiMessage_Base
    {
        /// <summary>Writes the message as it stands in a MIDI file, without its delta time.</summary>
        internal abstract void Write(Stream s);

        /// <summary>Orders messages at the same moment: note-offs (50) before the rest (100), note-ons (200) last.</summary>
        public virtual short SubSortOrder => 100;
    }

    public enum ChannelCommand
    {
        NoteOff = 0x80,
        NoteOn = 0x90,
        Controller = 0xB0,
        ProgramChange = 0xC0,
    }

    public abstract class ShortMessage : MidiMessage_Base
    {
        /// <summary>Status byte in the low byte, then data 1 and data 2, as a MIDI out device takes it.</summary>
        public abstract int Message { get; }
    }

    public class ChannelMessage : ShortMessage
    {
        public ChannelCommand Command { get; }
        public int MidiChannel { get; }
        public int Data1 { get; }
        public int Data2 { get; }

        /// <summary>The fork's fifth argument is passed as true by every caller; its meaning
        /// does not show in them, and the stand-in does not use it.</summary>
        public ChannelMessage(ChannelCommand command, int midiChannel, int data1, int data2, bool flag)
        {
            Command = command;
            MidiChannel = midiChannel;
            Data1 = data1;
            Data2 = data2;
        }

        /// <summary>A note-on with velocity 0 also ends a note.</summary>
        public bool CommandIsNoteOff => Command == ChannelCommand.NoteOff || (Command == ChannelCommand.NoteOn && Data2 == 0);

        public override short SubSortOrder => CommandIsNoteOff ? (short)50 : Command == ChannelCommand.NoteOn ? (short)200 : (short)100;

        public override int Message => ((int)Command | MidiChannel) | (Data1 << 8) | (Data2 << 16);

        internal override void Write(Stream s)
        {
            s.WriteByte((byte)((int)Command | MidiChannel));
            s.WriteByte((byte)Data1);
            // A program change carries one data byte only.
            if (Command != ChannelCommand.ProgramChange)
            {
                s.WriteByte((byte)Data2);
            }
        }
    }

    public enum MetaType
    {
        EndOfTrack = 0x2F,
        Tempo = 0x51,
        TimeSignature = 0x58,
        KeySignature = 0x59,
    }

    public class MetaMessage : MidiMessage_Base
    {
        public MetaType MetaType { get; }
        private readonly byte[] data;

        public MetaMessage(MetaType type, byte[] data)
        {
            MetaType = type;
            this.data = data;
        }

        internal override void Write(Stream s)
        {
            s.WriteByte(0xFF);
            s.WriteByte((byte)MetaType);
            Track.WriteVariableLength(s, data.Length);
            s.Write(data, 0, data.Length);
        }
    }
}
