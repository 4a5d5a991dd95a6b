/*
 * Bit flags for the loading and connection state of MIDI output; they are stored in a byte, so
 * states combine with |.
 */
using DRWPF.SydeRio;
using System;

namespace DRWPF.Sound
{
    [Flags]
    public enum JavaLoadedStatus : byte
    {
        LookedFor = 0b001,
        NoMidiDevices = 0b010,
        Connected = 0b100,
        MidiConnectionError = 0b1000,
        SendMessageErrorInProgress = 0b10000,
        /// <summary>
        /// Two bits set at once: 0b001 | 0b100 = 0b101, which is 5.
        /// </summary>
        FunctioningOK = LookedFor | Connected,
        None = 0,
        // Other spellings of members above; each takes that member's value.
        ConnectionGood = Connected,
        FlawedDevice = MidiConnectionError,
        Initialized = LookedFor,
        ConnectionFailed = SendMessageErrorInProgress
    }
}
