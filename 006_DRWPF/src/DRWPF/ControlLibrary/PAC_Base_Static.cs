/*
 * Static lookup data shared by every PAC_Base control. A switch maps each MarkType to a fixed
 * width and height for its clickable path, and readonly fields hold colours, a stroke width and
 * font defaults. The sizes are computed on each call and the fields are set once when the type is
 * initialised, so no call order is needed. Most colours are built from hex strings by
 * StringToColour, which is imported statically from GenMethods; a few are taken straight from
 * Colors.
 */
using DRWPF.SydeRio;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static DRWPF.SydeRio.GenMethods;
using Colors = System.Windows.Media.Colors;
using Path = System.Windows.Shapes.Path;


namespace DRWPF.ControlLibrary
{
    // ReSharper disable once InconsistentNaming
    public abstract partial class PAC_Base
    {
        /// <summary>
        /// Returns the width and height listed for the given mark type, read straight from the
        /// switch, with nothing scaled or measured. Several types share a size: HiHatOpen,
        /// HiHatHalfOpen and HiHatClose all give 667 by 666. Any type without its own case falls to
        /// the default and gets 0 by 0, so callers should expect an empty Size for an unlisted
        /// mark.
        /// </summary>
        public static Size GetClickablePathSize(MarkType mt)
        {
            switch (mt)
            {
                case MarkType.Flat:
                    return new Size(774, 2000);
                case MarkType.FlatDouble:
                    return new Size(1597, 2000);
                case MarkType.Segno:
                    return new Size(3000, 2305);
                case MarkType.Dot_dur:
                    return new Size(350, 350);
                case MarkType.HiHatOpen:
                    return new Size(667, 666);
                case MarkType.HiHatHalfOpen:
                    return new Size(667, 666);
                case MarkType.HiHatClose:
                    return new Size(667, 666);
                // All barlines share a height of 4000 and differ only in width, from 191 for
                // Barline_Striped up to 3338 for Barline_Repeat_BackAndForward.
                case MarkType.Barline_Normal:
                    return new Size(192, 4000);
                case MarkType.Barline_Last:
                    return new Size(1091, 4000);
                case MarkType.Barline_Repeat_BackAndForward:
                    return new Size(3338, 4000);
                case MarkType.Barline_Repeat_Back:
                    return new Size(1970, 4000);
                case MarkType.Barline_Repeat_Forward:
                    return new Size(1878, 4000);
                case MarkType.Barline_Double:
                    return new Size(763, 4000);
                case MarkType.Barline_Double_Striped:
                    return new Size(768, 4000);
                case MarkType.Barline_Striped:
                    return new Size(191, 4000);
                case MarkType.ClefAlto:
                    return new Size(2651, 4000);
                // Plain ClefBass is 3200 high, shorter than the octave-shifted bass variants
                // below, which are all 4000 high.
                case MarkType.ClefBass:
                    return new Size(2765, 3200);
                case MarkType.ClefBass8H:
                    return new Size(2601, 4000);
                case MarkType.ClefBass8L:
                    return new Size(2614, 4000);
                case MarkType.ClefBass15H:
                    return new Size(2623, 4000);
                case MarkType.ClefBass15L:
                    return new Size(2614, 4000);
                case MarkType.ClefNeutral1:
                    return new Size(1791, 2000);
                case MarkType.ClefNeutral2:
                    return new Size(1152, 3500);
                case MarkType.ClefTAB:
                    return new Size(4000, 1404);
                // The treble clef variants are the tallest entries in the table, between 6900 and
                // 7967 high.
                case MarkType.ClefTreble:
                    return new Size(2567, 6900);
                case MarkType.ClefTreble8H:
                    return new Size(2569, 7967);
                case MarkType.ClefTreble8L:
                    return new Size(2569, 7967);
                case MarkType.ClefTreble15H:
                    return new Size(2584, 7967);
                case MarkType.ClefTreble15L:
                    return new Size(2554, 7920);
                case MarkType.GhostBracketsL:
                    return new Size(362, 1100);
                case MarkType.GhostBracketsR:
                    return new Size(362, 1100);
                case MarkType.GhostBrackets_Square_L:
                    return new Size(256, 1100);
                case MarkType.GhostBrackets_Square_R:
                    return new Size(256, 1100);
                // Accent and BowDownward share 1293 by 666, and Tenuto has the same width but a
                // height of only 206.
                case MarkType.Accent:
                    return new Size(1293, 666);
                case MarkType.AntiAccent:
                    return new Size(1261, 666);
                case MarkType.Staccato:
                    return new Size(350, 350);
                case MarkType.Staccatissimo:
                    return new Size(770, 1000);
                case MarkType.MarcatoStrong:
                    return new Size(775, 1000);
                case MarkType.Tenuto:
                    return new Size(1293, 206);
                case MarkType.SnapPizzicato:
                    return new Size(667, 887);
                case MarkType.Fermata:
                    return new Size(1811, 1000);
                case MarkType.Caesura:
                    return new Size(2224, 2000);
                case MarkType.StickingL:
                    return new Size(1364, 1500);
                case MarkType.StickingR:
                    return new Size(1520, 1500);
                case MarkType.PedalUp:
                    return new Size(2054, 2000);
                case MarkType.PedalDown:
                    return new Size(3307, 2000);
                case MarkType.BowUpward:
                    return new Size(644, 1596);
                case MarkType.BowDownward:
                    return new Size(1293, 666);
                case MarkType.Sharp:
                    return new Size(861, 2800);
                case MarkType.SharpDouble:
                    return new Size(800, 800);
                case MarkType.BreathMark:
                    return new Size(551, 1000);
                case MarkType.Natural:
                    return new Size(691, 2800);
                case MarkType.MordentUpper:
                    return new Size(2597, 1000);
                case MarkType.MordentLower:
                    return new Size(2594, 1571);
                case MarkType.Gruppetto:
                    return new Size(2066, 1000);
                // RepeatBar is the only entry with a fractional width, 2346.7; Repeat2Bars has the
                // same height of 2000.
                case MarkType.RepeatBar:
                    return new Size(2346.7, 2000);
                case MarkType.Repeat2Bars:
                    return new Size(3668, 2000);
                case MarkType.Coda:
                    return new Size(2756, 3000);
                case MarkType.CodaB4Beat1:
                    return new Size(2756, 3000);
                case MarkType.DropLine:
                    return new Size(2416, 3000);
                case MarkType.DoNotDropLine:
                    return new Size(1876, 2500);
                // Five cases share this line. RimShot, CrossStick, Square and Square_Small return
                // 0 by 0, the same as the default branch, while MIDI returns 2000 by 2000.
                case MarkType.RimShot:                  return new Size(0, 0);             case MarkType.CrossStick:               return new Size(0, 0);             case MarkType.Square:                   return new Size(0, 0);             case MarkType.Square_Small:             return new Size(0, 0);             case MarkType.MIDI:                     return new Size(2000, 2000);       default:
                    return new Size(0, 0);
            }
        }

        /// <summary>
        /// These colour fields are static readonly, so each StringToColour call runs once during
        /// type initialisation. Every control then reads the same values, and no field can be
        /// reassigned afterwards.
        /// </summary>
        public static readonly Color b0 = StringToColour("#ff000000");
        public static readonly Color b1 = StringToColour("#ff191919");
        public static readonly Color b2 = StringToColour("#ff252525");
        public static readonly Color grey1 = StringToColour("#ff525252");
        public static readonly Color grey2 = StringToColour("#ffd3dce8");
        public static readonly Color grey3 = StringToColour("#ffe8f2ff");
        public static readonly Color grey4 = StringToColour("#ffeef3f9");
        public static readonly Color gold1 = StringToColour("#ffff9500");
        public static readonly Color gold2 = StringToColour("#ffffa11f");
        public static readonly Color blue1 = StringToColour("#ff1553ac");
        public static readonly Color blue2 = StringToColour("#ff1b6de0");

        public static readonly Color altTextColour = StringToColour("#ff5291ea");
        /// <summary>
        /// Three fields are declared on this one line. ActivatedNotFocussedMusObj takes the
        /// built-in black from Colors instead of parsing a string.
        /// </summary>
        public static readonly Color disabled = StringToColour("#97252525");       public static readonly Color disabledObj = StringToColour("#ff777779");    public static readonly Color ActivatedNotFocussedMusObj = Colors.Black; 

        /// <summary>
        /// Staff lines also use the built-in black rather than a hex string.
        /// </summary>
        public static readonly Color Colour_Stafflines = Colors.Black;

         private static readonly object pathDicLockObj = new object();

        public static readonly double PathData_FlamStrikeWidth = 60;

        /// <summary>
        /// The FontFamily object is created once and shared by every reader of this field.
        /// </summary>
        public static readonly FontFamily defFontFamily = new FontFamily("Trebuchet MS");
        /// <summary>
        /// WPF font sizes are in device-independent units of 1/96 inch, so 18 here and 16 in
        /// FontSize_Med are not point sizes.
        /// </summary>
        public static readonly double defFontSize = 18;
        public static readonly double FontSize_Med = 16;
        public static readonly double defCharSpacing = 25;
        public static readonly FontWeight defFontWeight = FontWeights.Normal;
    }
}
