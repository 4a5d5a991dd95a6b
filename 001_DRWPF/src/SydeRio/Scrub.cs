using System.Collections.Generic;

namespace DRWPF.SydeRio;

public interface IDocumentComponent : DRWPF.ControlLibrary.IBubbleGetParent
{
	bool IsDisposed { get; }

	UndoLevel GetUndoLevel();

	IDocumentComponent GetParent();

	System.Collections.Generic.IEnumerable<IDocumentComponent> GetChildrenDocComponents();
}
public interface IDocumentComponentSurrogate
{
	IDocumentComponent MusicRepresentation { get; }
}
/// <summary>
/// GetMidiDataRaw returns null when no raw value is set.
/// </summary>
public interface IMidiMarkData
{
	int? GetMidiDataRaw();

	Sanford.Multimedia.Midi.ChannelMessage GetMidiExtra_MidiMark();
}
