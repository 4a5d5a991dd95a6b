using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
    public static class ColourConverter
    {
        /// <summary>
        /// Reads a colour as XAML does, e.g. "#FF1551ac" or "Red". Throws on text that is not a
        /// colour.
        /// </summary>
        public static Color FromString(string s)
        {
            return (Color)ColorConverter.ConvertFromString(s);
        }
    }
}
