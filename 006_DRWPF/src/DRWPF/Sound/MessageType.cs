/*
 * Kinds of MIDI message; they take the values 0 to 4 in order.
 */
namespace DRWPF.Sound
{
    public enum MessageType 
    {
        Channel,
        SystemExclusive,
        SystemCommon,
        SystemRealtime,
        Meta
    }
}
