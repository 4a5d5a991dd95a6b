/*
 * A class with no state or behaviour beyond a parameterless constructor.
 */
using System.Windows;

namespace DRWPF.SydeRio {
    public class IYesNoMessageBoxContent {
        public IYesNoMessageBoxContent() { }
    }
}
