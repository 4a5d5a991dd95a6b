/*
 * Holds a font description (family, italic flag, weight, size and underline) that can be saved
 * through both DataContract and protobuf. The WPF family, style and weight are not saved directly;
 * converting properties write them as a family-name string, a bool and a byte code and rebuild
 * them on load. Family names given as strings get the MusSymb font from the CustomFonts folder
 * under the application base directory put in front of them, and that prefix is removed again when
 * the family is written out or matched by name. Static per-thread lists expose the installed
 * families, two fixed name lists and their intersection. Instance helpers derive typefaces, cap
 * heights and line spacing from the family, with fixed values for a few named fonts.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [DataContract]
    [ProtoContract]
    public class Font_SL // SL=Serializable
    {
        //---Static---//
        //Store in thread since WPF requires that FontFamilies are created on the UI thread
        [ThreadStatic]
        private static FontFamily[] _fontList;
        /// <summary>
        /// Like _fontList, each of these three arrays is built at most once per thread, on the
        /// first read of its property.
        /// </summary>
        [ThreadStatic]
        private static FontFamily[] _fontList_ComesWithPritezo;
        [ThreadStatic]
        private static FontFamily[] _fontList_ComesWithWindows;
        [ThreadStatic]
        private static FontFamily[] _fontList_PritezoAvaliable;

        /// <summary>
        /// The value uses WPF's folder#Family form, which makes WPF look for the MusSymb family
        /// among the font files in that folder instead of among the installed fonts.
        /// </summary>
        public static string MusSymbString
        {
            get //because of thread static, don't store this in a static field.
            {
                return System.AppDomain.CurrentDomain.BaseDirectory + @"CustomFonts/#MusSymb";
            }
        }

        public static FontFamily[] FontList
        {
            get 
            {
                // A [ThreadStatic] field with no initializer starts as null on every thread, so
                // each thread that reads this builds its own snapshot of the installed families
                // once and keeps it.
                if (_fontList == null)
                {
                    _fontList = Fonts.SystemFontFamilies.ToArray();
                }
                return _fontList; 
            }
        }

        public static FontFamily[] FontList_ComesWithPritezo
        {
            get
            {
                if (_fontList_ComesWithPritezo == null)
                {
                    // Each name becomes a FontFamily even when that font is not installed;
                    // FontList_PritezoAvaliable filters these lists against the installed fonts.
                    _fontList_ComesWithPritezo = new string[]{
                        "Abril Fatface",
                        "Aguafina Script",
                        "Aladin",
                        "Amaranth",
                        "Anonymous Pro",
                        "Bree Serif",
                        "Bubblegum Sans",
                        "Chopin Script",
                        "ChunkFive",
                        "Crimson",
                        "Didact Gothic",
                        "Dr Sugiyama",
                        "Dynalight",
                        "EB Garamond",
                        "Fondamento",
                        "Herr Von Muellerhoff",
                        "IM FELL Double Pica SC",
                        "IM FELL French Canon",
                        "Jim Nightshade",
                        "Jura",
                        "League Gothic",
                        "Linden Hill",
                        "Magra",
                        "Marck Script",
                        "Mate",
                        "Mate SC",
                        "Metamorphous",
                        "Mr Dafoe",
                        "Mr De Haviland",
                        "Mrs Sheppards",
                        "New Athena Unicode",
                        "Oldenburg",
                        "Open Baskerville 0.0.53",
                        "Open Sans",
                        "Otama.ep",
                        "Overlock",
                        "Passero One",
                        "Passion One",
                        "Patrick Hand Regular",
                        "Piedra",
                        "Pierce",
                        "Plaster",
                        "Play",
                        "Playfair Display",
                        "Ribeye",
                        "Ribeye Marrow",
                        "Righteous",
                        "Ruluko",
                        "Sarina",
                        "Sorts Mill Goudy",
                        "Spinnaker",
                        "Stoke",
                        "Titan One",
                        "Ubuntu Condensed",
                        "Viga"
                        }.Select(a => new FontFamily(a)).ToArray();
                }
                return _fontList_ComesWithPritezo;
            }
        }

        /// <summary>
        /// As with FontList_ComesWithPritezo, names become FontFamily objects whether or not the
        /// font is installed.
        /// </summary>
        public static FontFamily[] FontList_ComesWithWindows
        {
            get
            {
                if (_fontList_ComesWithWindows == null)
                {
                    _fontList_ComesWithWindows = new string[]{
                        "Arial",
                        "Arial Black",
                        "Comic Sans MS",
                        "Courier New",
                        "Georgia",
                        "Impact",
                        "Lucida Console",
                        "Lucida Sans Unicode",
                        "Palatino Linotype",
                        "Tahoma",
                        "Times New Roman",
                        "Trebuchet MS",
                        "Verdana",
                        "Symbol",
                        "Webdings",
                        "Wingdings",
                        "MS Sans Serif",
                        "MS Serif"
                    }.Select(a => new FontFamily(a)).ToArray();
                }
                return _fontList_ComesWithWindows;
            }
        }

        public static FontFamily[] FontList_PritezoAvaliable
        {
            get
            {
                if (_fontList_PritezoAvaliable == null)
                {
                    // Intersect keeps the order of the first sequence (the Windows names, then the
                    // other list), drops duplicates and keeps only families that FontFamily
                    // equality matches with an installed family, so names missing from this
                    // machine are absent from the result.
                    _fontList_PritezoAvaliable = FontList_ComesWithWindows.Concat(FontList_ComesWithPritezo).Intersect(FontList).ToArray();
                }
                return _fontList_PritezoAvaliable;
            }
        }


        /// <summary>
        /// Saved as the plain family list, without the MusSymb prefix and with characters that are
        /// not valid in XML removed; loading puts the prefix back. For example, a Family whose
        /// source is the MusSymb name followed by ",Arial, Georgia" is saved as "Arial, Georgia"
        /// and read back with the prefix in front again.
        /// </summary>
        [DataMember (Name = "Fam")]
        [ProtoMember (1)]
        public string Ser_Family {
            // A null Family is saved as null.
            get { if(this.Family != null)
                    return GenMethods.RemoveNonValidXMLCharacters(FontFamily_RemoveExtraSymbols(this.Family.Source));
                    else return null;}
            set { this.Family = ToFontFamily_WithExtraSymbols(value); } }




        /// <summary>
        /// Only FontStyles.Italic is saved as true, so an Oblique style is saved as false and comes
        /// back as Normal.
        /// </summary>
        [DataMember (Name="I")]
        [ProtoMember(2)]
        public bool Ser_StyleIsItalic {
            get { return FontStyleToBool(this.Style); }
            set { this.Style = FontStyleFromBool(value); } }




        /// <summary>
        /// The byte codes are stored in saved data, so FontWeightToByte and FontWeightFromByte have
        /// to keep the same pairs.
        /// </summary>
        [DataMember(Name = "Weight")]
        [ProtoMember(3)]
        public byte Ser_Weight {
            get { return FontWeightToByte(this.Weight); }
            set { this.Weight = FontWeightFromByte(value); } }




        [DataMember]
        [ProtoMember(4)]
        public float Size;
        
        [DataMember(Name = "U")]
        [ProtoMember(4)]
        public bool Underline;






        //---Not Saved Memeber Variables---//
        public FontFamily Family;
        public FontStyle Style;
        public FontWeight Weight;



        /// <summary>
        /// Cache for Families; it is filled on the first read and is not rebuilt, so it reflects
        /// the Family that was set at that time.
        /// </summary>
        private FontFamily[] _families;
        public FontFamily[] Families
        {
            get
            {
                if (_families == null) //don't want to recalc every time
                {
                    // Splits the family source at commas into one FontFamily per entry. A prefixed
                    // source gives the MusSymb family first and then each named font, trimmed of
                    // spaces.
                    _families = this.Family.Source.Split(',').Select(a => new FontFamily(a.Trim())).ToArray();
                }
                return _families;
            }
        }

        //---Contructors---//
        public Font_SL() { }
        /// <summary>
        /// The FontFamily overloads store the family exactly as given and add no MusSymb prefix.
        /// </summary>
        public Font_SL(FontFamily fam, FontStyle styl, FontWeight w8, float size) : this(fam, styl, w8, size, false) { }
        public Font_SL(FontFamily fam, FontStyle styl, FontWeight w8, float size, bool underline)
        {
            Family = fam;
            Style = styl;
            Weight = w8;
            Size = size;
            Underline = underline;
        }

        public Font_SL(string fam, FontStyle styl, FontWeight w8, float size) : this(fam, styl, w8, size, false) { }
        /// <summary>
        /// The string overloads add the MusSymb prefix through ToFontFamily_WithExtraSymbols, the
        /// same way loading does.
        /// </summary>
        public Font_SL(string fam, FontStyle styl, FontWeight w8, float size, bool underline)
        {
            Family = ToFontFamily_WithExtraSymbols(fam);
            Style = styl;
            Weight = w8;
            Size = size;
            Underline = underline;
        }


        //---Converstion---//
        public static FontFamily ToFontFamily_WithExtraSymbols(string fontfamilyNames)
        {
            // Builds a comma-separated WPF fallback list. For example, "Arial" becomes the MusSymb
            // name followed by ",Arial", so WPF tries MusSymb first and uses Arial for characters
            // that MusSymb lacks.
            return new FontFamily(MusSymbString + "," + fontfamilyNames);
        }
        public static string FontFamily_RemoveExtraSymbols(string fontfamilyNames)
        {
            // Inverse of ToFontFamily_WithExtraSymbols: the remaining names are joined with ", "
            // by Array2ConcatenatedString.
            return GetAllFontsExceptMusSymb(fontfamilyNames).Array2ConcatenatedString(", ");
        }
        internal FontFamily[] GetFontFamiliesExceptMusSymb()
        {
            // Removes only the entries whose source equals the MusSymb name exactly, after
            // Families has split and trimmed them.
            return Families.Where(a => !(a.Source.Equals(MusSymbString))).ToArray();
        }

        private static string[] GetAllFontsExceptMusSymb(string fontfamilyNames)
        {
            // Drops any comma-separated entry that contains the MusSymb name, so surrounding
            // spaces do not stop it from matching, and then trims the names that remain.
            return fontfamilyNames.Split(',').Where(a => !(a.Contains(MusSymbString))).Select(a => a.Trim()).ToArray();
        }

        public double GetMaxLineHeight()
        {
            // Families always has at least one entry, because Split returns at least one piece, so
            // Max has a value to return. Any MusSymb entry counts toward the maximum as well.
            return Families.Max(a => a.LineSpacing);
        }


        //---Clone---//
        public Font_SL DeepClone()
        {
            // MemberwiseClone copies Size, Underline and the Style and Weight structs. Family is
            // then replaced with a new FontFamily built from the same source, so the clone does
            // not share that instance.
            Font_SL ret = (Font_SL)this.MemberwiseClone();
            ret.Family = new FontFamily(this.Family.Source);
            return ret;
        }

        /// <summary>
        /// FontWeight equality compares the numeric weight, so aliases map too: Regular gives 7
        /// like Normal, and Heavy gives 0 like Black. Any other weight gives 0.
        /// </summary>
        public static byte FontWeightToByte(FontWeight Weight)
        {
            if (Weight.Equals(FontWeights.Black)) return 0;
            if (Weight.Equals(FontWeights.Bold)) return 1;
            if (Weight.Equals(FontWeights.ExtraBlack)) return 2;
            if (Weight.Equals(FontWeights.ExtraBold)) return 3;
            if (Weight.Equals(FontWeights.ExtraLight)) return 4;
            if (Weight.Equals(FontWeights.Light)) return 5;
            if (Weight.Equals(FontWeights.Medium)) return 6;
            if (Weight.Equals(FontWeights.Normal)) return 7;
            if (Weight.Equals(FontWeights.SemiBold)) return 8;
            if (Weight.Equals(FontWeights.Thin)) return 9;
            else return 0;
        }

        public static FontWeight FontWeightFromByte(byte b)
        {
            // Codes above 9 give Normal.
            switch (b)
            {
                case 0:
                    return FontWeights.Black;
                case 1:
                    return FontWeights.Bold;
                case 2:
                    return FontWeights.ExtraBlack;
                case 3:
                    return FontWeights.ExtraBold;
                case 4:
                    return FontWeights.ExtraLight;
                case 5:
                    return FontWeights.Light;
                case 6:
                    return FontWeights.Medium;
                case 7:
                    return FontWeights.Normal;
                case 8:
                    return FontWeights.SemiBold;
                case 9:
                    return FontWeights.Thin;
                default:
                    return FontWeights.Normal;
            }
        }

        public static bool FontStyleToBool(FontStyle fs)
        {
            return fs.Equals(FontStyles.Italic);
        }

        public static FontStyle FontStyleFromBool(bool b)
        {
            if (b) return FontStyles.Italic;
            else return FontStyles.Normal;
        }
        //---Equals---//

        public bool Equals(Font_SL f)
        {
            // Size is compared with exact float equality, and both this.Family and f must be
            // non-null, because both are dereferenced.
            return (this.Family.Equals(f.Family) && this.Size == f.Size && this.Style.Equals(f.Style) && this.Underline == f.Underline && this.Weight.Equals(f.Weight));
        }

        internal double GetCapsHeight()
        {
            // Only a weight exactly equal to Bold counts here; SemiBold, ExtraBold and Black take
            // the non-bold values.
            bool isBold = this.Weight == FontWeights.Bold;
            // This matches the Source string without the symbol prefix, so prefixed families
            // match their named case.
            switch (FontFamily_RemoveExtraSymbols(this.Family.Source))
            {
                case "Abril Fatface":
                    // For example, Abril Fatface in Bold returns 0.73, while any other weight
                    // falls back to the cap height of the family's first typeface.
                    return isBold ? 0.73 : this.Family.GetTypefaces().First().CapsHeight;
                case "Patrick Hand Regular":
                    return isBold ? 0.695 : 0.678;
                case "Aladin":
                    return isBold ? 0.755 : 0.736;
                case "Bubblegum Sans":
                    return isBold ? 0.705 : 0.670;
                case "Overlock":
                    // Overlock returns 0.680 whatever the weight.
                    return 0.680;
                case "Stoke":
                    return isBold ? 0.775 : 0.750;
                default:
                    return this.Family.GetTypefaces().First().CapsHeight;
            }
        }

        internal double GetLineSpacingOfBottomLine()
        {
            // As in GetCapsHeight, the case only matches when the family source, without the
            // prefix, is exactly one of these names; a list such as "Abril Fatface, Arial" falls
            // to the default.
            switch (FontFamily_RemoveExtraSymbols(this.Family.Source))
            {
                case "Abril Fatface":
                    return 1.31;
                case "Sorts Mill Goudy":
                    return 1.16;
                default:
                    return this.Family.LineSpacing;
            }
        }

        internal double GetLineSpacingOfBottomLine_Pixels()
        {
            // Scales the em-relative spacing by the font size; for example, Abril Fatface at Size
            // 20 gives 1.31 × 20 = 26.2.
            return this.GetLineSpacingOfBottomLine() * Size;
        }


        internal Typeface ToTypeFace()
        {
            // The stretch is always Normal, because Font_SL has no stretch of its own.
            return new Typeface(Family, Style, Weight, FontStretches.Normal);
        }
    }
}
