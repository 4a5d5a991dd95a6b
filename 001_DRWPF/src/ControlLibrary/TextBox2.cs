/*
 * A TextBox with a settable IgnoreKeyPressesFromMe flag, true by default and backed by a plain
 * field, for other code to consult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
    public class TextBox2 : TextBox
    {
        public bool IgnoreKeyPressesFromMe
        {
            get { return _ignoreKeyPressesFromMe; }
            set { _ignoreKeyPressesFromMe = value; }
        }
        bool _ignoreKeyPressesFromMe = true;
    }
}
