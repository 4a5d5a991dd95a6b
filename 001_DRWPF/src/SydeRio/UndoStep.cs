/*
 * Holds one undoable action as its action type plus its undo operations, and can describe the
 * operations or dispose of them.
 */
using System;
using System.Linq;
using System.Text;

namespace DRWPF.SydeRio
{
    class UndoStep : IDisposable
    {
        public UndoOperation[] ops;
        public SafeActionType actPerformed;

        public UndoLevel MaxLevel
        {
            get
            {
                // Gives the highest level across ops, so ops must be non-null.
                return ops.Max(a => a.level);
            }
        }

        public void GetDetails(StringBuilder sb)
        {
            // Failures while building the report are caught and replaced by a crash line, and a
            // failure while writing that line is also swallowed.
            try
            {
                sb.AppendLine("Operation:\t" + actPerformed.ToString());
                if (ops == null)
                {
                    sb.AppendLine("Ops are null");
                    return;
                }

                foreach (var a in ops)
                {
                    sb.AppendLine(a.level.ToString() + "\t" + a.loc.ToString());
                }
            }
            catch
            {

                try
                {
                    sb.AppendLine("Crash writing details");
                }
                catch { }
            }
        }

        public void Dispose()
        {
            // Disposes each operation in turn; ops must be non-null here.
            ops.ForEach(a => a.Dispose());
        }
    }
}
