using System;
using System.Windows.Threading;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep
    {
        /// <summary>
        /// The dispatcher of the bar's control; null while the bar has no control.
        /// </summary>
        Dispatcher Dispatcher => control?.Dispatcher;

        /// <summary>
        /// Runs act on the control's thread: at once when already on it, else queued there
        /// (asynchronously, or waiting for it when async is false).
        /// </summary>
        void Dispatcher_PerformSafely(Action act, bool async)
        {
            Dispatcher d = Dispatcher;
            if (d == null || d.CheckAccess())
                act();
            else if (async)
                d.BeginInvoke(act);
            else
                d.Invoke(act);
        }
    }
}
