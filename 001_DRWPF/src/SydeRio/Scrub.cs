/*
 * Gives a MIDI mark's raw value, possibly null, and its channel message.
 */
using System.Collections.Generic;

namespace DRWPF.SydeRio;

public interface IMidiMarkData
{
	int? GetMidiDataRaw();

	Sanford.Multimedia.Midi.ChannelMessage GetMidiExtra_MidiMark();
}
