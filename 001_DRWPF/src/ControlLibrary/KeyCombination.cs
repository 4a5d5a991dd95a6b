using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// A key press: the key, or for text input the character, with the modifier keys held.
    /// </summary>
    public struct KeyCombination
    {
        public Key key;
        public char C;
        public ModifierKeys Modifiers;
    }
}
