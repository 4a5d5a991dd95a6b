/*
 * Holds shared command instances and maps a SafeActionType to its command; FromSAT returns null
 * for any action without one, and callers read null as unsupported.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;

namespace DRWPF.Commands
{
    public static class All
    {
        public readonly static UnavailableProCommand EditMidiData
            = new UnavailableProCommand("Edit MIDI Mark Data", RegisteredManagers.GetErrorLogger());

        public static PritezoCommand FromSAT(SafeActionType sat)
        {
            switch (sat)
            {
                default: return null;
                case SafeActionType.EDIT_EditMidiData: return EditMidiData;
            }
        }
    }
}
