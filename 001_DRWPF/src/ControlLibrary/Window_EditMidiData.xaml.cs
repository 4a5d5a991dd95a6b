/*
 * Declares a ChildWindow subclass whose parameterless constructor has an empty body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
    public partial class Window_EditMidiData : ChildWindow
    {
        public Window_EditMidiData()
        {
        }
    }
}
