using Sanford.Multimedia.Midi;

namespace DRWPF.Sound {
    public static class EnumExtensionMethods {
        // used for sorting Notes/ChannelMessages
        // note we assume c comes after c2 if its ChannelCommand is NoteOn
        public static int Compare(this ChannelCommand c, ChannelCommand c2) {
            if (c == c2) return 0;
            // When c is NoteOn it compares greater than any other command, so note-on events sort
            // after others at the same moment.
            if (c == ChannelCommand.NoteOn) return 1;
            if (c2 == ChannelCommand.NoteOn) return -1;
            return c.CompareTo(c2);
        }
    }
}
