/*
 * Adds three enum predicates as extension methods, each a stateless comparison on the enum value.
 */
using DRWPF.SydeRio;
using System.Windows.Markup;

namespace DRWPF.SydeRio
{
    public static class EnumExtensionMethod
    {
        public static bool IsForTemplateEditor(this ActionType at)
        {
            // Compares the underlying integer, so 9999 gives false and 10000 or anything larger
            // gives true.
            return (int)at > (10000 - 1);
        }

        public static bool IsNonDocumentUndoable (this UndoLevel ul)
        {
            return ul == UndoLevel.SectionSwitched || ul == UndoLevel.ControlSettings;
        }

        public static bool UsesMidiData(this MarkType mt)
        {
            return mt == MarkType.MIDI || mt == MarkType.Fermata || mt == MarkType.Caesura;
        }
    }
}
