using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// A stack of suppression flags where the most recent push wins and an empty stack falls back
    /// to the default.
    /// </summary>
    public class SuppressionStateHolder : Stack<bool>
    {
        bool defaultVal;

        public bool Suppress
        {
            get { return this.Any() ? this.Peek() : defaultVal; }
            // Setting pushes rather than replaces, so each set must be paired with a RollBack to
            // restore the previous state.
            set { this.Push(value); }
        }

        public SuppressionStateHolder(bool defVal) { defaultVal = defVal; } 
        /// <summary>
        /// Throws on an empty stack; RollBack_Safe does nothing instead.
        /// </summary>
        public void RollBack() { this.Pop(); }
        public bool Equals(bool val) { return Suppress == val; }

        public void RollBack_Safe()
        {
            if (this.Any())
            {
                this.Pop();
            }
        }

        /// <summary>
        /// As RollBack_Safe(); an empty stack means a push and its rollback got out of step, which
        /// is traced when reportIfEmpty.
        /// </summary>
        public void RollBack_Safe(bool reportIfEmpty)
        {
            if (!this.Any() && reportIfEmpty)
                System.Diagnostics.Trace.TraceWarning("SuppressionStateHolder: rollback without a matching push");
            RollBack_Safe();
        }
    }
}
