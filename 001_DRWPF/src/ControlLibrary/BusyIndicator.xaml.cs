/*
 * Holds a busy indicator's state: the busy flag, progress bar visibility and value, and the
 * content shown, which defaults to a waiting message.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    internal class BusyIndicatorState
    {
        internal bool isBusy,
                      progressBarVisible;
        internal object Content
        {
            get
            {
                return _content;
            }
            set
            {
                // A null assignment is ignored, so Content keeps its last non-null value.
                if (value != null)
                {
                    _content = value;
                }
            }
        }
        private object _content = "Please wait...";
        internal double progressBarValue;
    }
}
