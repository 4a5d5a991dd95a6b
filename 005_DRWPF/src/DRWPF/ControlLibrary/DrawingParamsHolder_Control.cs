/*
 * Works out the sizes used to lay out music notation from one notehead height, and answers
 * questions about glyph and text extents. Most lengths are given in design units, which are
 * thousandths of a notehead height, and FromDesignUnits turns them into pixels. The constructor
 * sets the notehead height first, then loads the per-symbol image table through
 * GenerateDictionary, then scans that table for padding, then clones the text-mark fonts and
 * measures text. GetImageInfo looks up and caches image metrics by symbol, grace size and state.
 * GetTextAOI measures a string with FormattedText and returns the layout box and the padded ink
 * area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Media;
using System.Windows;
using DRWPF.SydeRio;
using Publisher.ControlLibrary;
using ST;

namespace DRWPF.ControlLibrary
{
    public class DrawingParamsHolder_Control:IDisposable
    {
        public const string fontFamilyDef = "Times New Roman";
        public const bool fontStyleDef = true;
        public const Byte fontWeightDef = 1;
        public const float fontSizeDef = (float)8.25;

        /// <summary>
        /// Returns the same value as stemWidth; there is no separate staff-line field.
        /// </summary>
        public float StaffLineWidth {
            get { return stemWidth; }
        }
        public float stemWidth;
        public float tupBracketWidth;                              //physical width of a tuple bracket.
        public float distBetweenLines;                            //distance between adjacent lines in the same staff
        public int distBtwnStaffLines;                            //distance between adjacent staves    
        public int barPaddingR_min;                              // padding after the barline; the minimum amount of padding, which is what will be used unless another of the paddings is greater.
        public int barPaddingL_1;                                //padding before the the barline - to allow for ledger lines
        public int barPaddingL_2;                                //residual padding before the the barline - for when the leftmost object is a notehead
        public int barPaddingR_Dyn;                              //padding after the barline- enough to allow for the largest dynamic mark.
        public int paddingBetweenBeats;                         
        public int minDistBetweenQuarters;
        public float graceNoteSizeMultiplier =0.7f;
		public int minMarginWidthLeft;
		public int minMarginWidthRight;
		public float t_connectedLengthAsPropOfDistBtwnNotes =0.33f;
        public int distBtweenRHSOfSubRowTitleTextAndLHSMusic;

        /// <summary>
        /// Base unit for the whole class: one design unit is nh_height_def / 1000 pixels. It must
        /// be set before any FromDesignUnits call.
        /// </summary>
        public float nh_height_def;

        private float stemHeight_def;

        public float t_distFromStemEndForroll_16thTail;
        public float t_distFromStemEndForroll_8thTail;
		public float t_distFromStemEndForroll_32ndTail;
        /// <summary>
        /// Vertical step between stacked tails, at full size; GetHeightBetweenTails scales it for
        /// grace notes.
        /// </summary>
        private float t_heightBetweenTails;
        private float t_connectedWidth;

        /// <summary>
        /// The time-signature sizes come from the staff spacing: the total height is four staff
        /// spaces, and the half height is one digit's height.
        /// </summary>
        public float ts_height_Total;
        public float ts_height_Half;
        public float ts_DistBetweenDigits;


        /// <summary>
        /// Cache used by GetSpaceToTopOfCapital, keyed by the font object that was measured.
        /// </summary>
        Dictionary<DRWPF.SydeRio.Font_SL, double> txt_TopOfCapital = new Dictionary<Font_SL, double>();

        public Font_SL txtMark_Font;
        public Font_SL txtMark_Font_Large;
        
        /// <summary>
        /// These hold the last FormattedText built by SetFormattedText for each font size; they are
        /// overwritten on every measurement.
        /// </summary>
        FormattedText txtMeasure;
        FormattedText txtMeasure_Large;

        public float tie_Thickness;
        internal float tie_maxHeight;
        internal float tie_sigmoidalParameter1;
        internal float tie_sigmoidalParameter2;

        public double volta_Height;

        private float DPI;
        private Session sess;
		internal float LedgerLine_LengthAsPropOfParentNoteheadWidth =(float)1.1;


		/// <summary>
		/// Outer key is the symbol name, plus a second entry with "_grace" appended; inner key is a
		/// modifying state: "CatchAll", "_" plus one state, or a cached concatenation of several
		/// states.
		/// </summary>
		public readonly Dictionary<string, Dictionary<string, ImageInfo_Control>> Images = new Dictionary<string, Dictionary<string, ImageInfo_Control>>();

        /// <summary>
        /// The order of steps matters: GenerateDictionary needs nh_height_def, the symbol scan
        /// needs the loaded table, and GetTextAOI needs the cloned fonts. Example with
        /// sizeMultiplier 1 and 3 notehead heights: nh_height_def = 11.785, distBtwnStaffLines =
        /// 12, distBetweenLines = 6, paddingBetweenBeats = ceil(1.1785) = 2, minDistBetweenQuarters
        /// = ceil(35.355) = 36, ts_height_Total = 48.
        /// </summary>
        public DrawingParamsHolder_Control(float sizeMultiplier, float minDistBetweenQuartersInNoteheadHeights, float dpi, Session session, Font_SL textMarkFontFromTemplate)
		{           
			sess = session;

            // Floored at 2 pixels so that very small multipliers still give nonzero spacing. Every
            // later FromDesignUnits result scales with this value.
            nh_height_def = Math.Max(11.785f * sizeMultiplier, 2);
            t_connectedWidth = Math.Max(FromDesignUnits(273),1);
            stemWidth = Math.Max(FromDesignUnits(91 ),1);
            tupBracketWidth = Math.Max(FromDesignUnits(100), 2);
            distBtwnStaffLines = (int)Math.Round(nh_height_def);
            // Derived from the rounded staff distance, so it is always a multiple of 0.5.
            distBetweenLines = distBtwnStaffLines / 2.0f;
            paddingBetweenBeats = (int)Math.Ceiling(FromDesignUnits(100));
            minDistBetweenQuarters =(int)Math.Ceiling(Math.Max(nh_height_def * minDistBetweenQuartersInNoteheadHeights, paddingBetweenBeats));


            stemHeight_def = FromDesignUnits(3500);
            barPaddingL_2 = (int)Math.Ceiling(FromDesignUnits(800));      //padding before the the barline - for when the leftmost object is a notehead
            barPaddingR_min = (int)Math.Round(FromDesignUnits(2000));
            t_heightBetweenTails = (float)(.5786802 * nh_height_def);
            ts_height_Total = distBtwnStaffLines * 4;                     // glyph height
            ts_height_Half = ts_height_Total / 2;
            ts_DistBetweenDigits = ts_height_Half / 10;

            DPI = dpi;
            
            tie_Thickness =2 * stemWidth;
            tie_maxHeight = 3 * nh_height_def;
            tie_sigmoidalParameter1 = 135* sizeMultiplier;
            tie_sigmoidalParameter2 = 1;

            // Fills Images. It must run only once per instance, because a second run re-adds
            // existing keys and throws.
            GenerateDictionary();

            distBtweenRHSOfSubRowTitleTextAndLHSMusic = (int)nh_height_def;


              float a = 0;
            string[] noStates = new string[0];
   
            // Finds the widest AOI among all non-rest symbols in their CatchAll form, so that the
            // padding after a barline fits any dynamic mark. Every non-rest Symbol needs a row in
            // the table, otherwise the Images lookup throws here.
            foreach (Symbol nextVal in Enum.GetValues(typeof(Symbol)))
            {
                if (nextVal.IsRest()) {continue;}
                var imgInfo = GetImageInfo(nextVal, false, noStates);
                if (imgInfo.AOIWidth.Value > a)
                {
                    a = imgInfo.AOIWidth.Value;
                }
            }

            barPaddingR_Dyn = (int)Math.Ceiling(a);
         
            
            // The fonts are cloned so that setting their sizes below does not change the template
            // font.
            txtMark_Font = textMarkFontFromTemplate.DeepClone();
            txtMark_Font_Large= textMarkFontFromTemplate.DeepClone();
            
            txtMark_Font.Size = Pixels2FontSize_Points_SL(FromDesignUnits(1500));
            txtMark_Font_Large.Size = Pixels2FontSize_Points_SL(FromDesignUnits(2000));
            
            // Measures digits in the large text-mark font; only the padded AOI height is kept.
            volta_Height = GetTextAOI("01234567890" + TextMarkControl.ConvertToFancyNumbers("0123456789"), false,true, true).AOI.Height;
        }

        /// <summary>
        /// Measures "M" and returns its baseline minus the cap height times the font size, which is
        /// the gap from the top of the text box to the top of a capital. The result is cached under
        /// the font object, so only the first call for each font builds a FormattedText.
        /// </summary>
        internal double GetSpaceToTopOfCapital(bool largeFont, bool gnSize) {
            var currFontObj = largeFont ? txtMark_Font_Large : txtMark_Font;
            if(!this.txt_TopOfCapital.ContainsKey(currFontObj)) {
                Typeface t; float f; FormattedText ft;
                this.SetFormattedText("M", largeFont, gnSize, out t, out f, out ft);                
                var val = ft.Baseline - t.CapsHeight * f;
                txt_TopOfCapital.Add(currFontObj, val);
            }

            return this.txt_TopOfCapital[currFontObj];
        }

        /// <summary>
        /// With no states, returns the CatchAll entry. Otherwise the concatenated states form a
        /// cache key; on a miss, the matching "_state" entries are combined with CatchAll, and the
        /// result is stored so later calls return it directly. States with no entry are skipped.
        /// Example: states "A","B" give the key "AB" and look up "_A" and "_B".
        /// </summary>
        private ImageInfo_Control GetImageInfo(string firstKey, IEnumerable<string> stateKeys, bool isGNSized)
        {
            Dictionary<string, ImageInfo_Control> IIForfirstKey = Images[firstKey];
            var IIForFirstKey_CatchAll = IIForfirstKey["CatchAll"];
            ImageInfo_Control IIForImageWithSpecificStates;
            if (stateKeys.Any())
            {
                string stateKey0 = string.Concat(stateKeys);
                if (IIForfirstKey.ContainsKey(stateKey0))
                {
                    return IIForfirstKey[stateKey0];
                }
               
                var temp = new List<ImageInfo_Control>(stateKeys.Count());

                for (int i = 0; i < stateKeys.Count(); i++)
                {
                    string newKey = "_" + stateKeys.ElementAt(i);
                    if (IIForfirstKey.ContainsKey(newKey))
                    {
                     temp.Add(IIForfirstKey[newKey]);
                    }
                   
                }
                IIForImageWithSpecificStates = new ImageInfo_Control(IIForFirstKey_CatchAll, temp, isGNSized, this.graceNoteSizeMultiplier);
                IIForfirstKey.Add(stateKey0, IIForImageWithSpecificStates);
                   
                return IIForImageWithSpecificStates;
            }
            else
            {
                return IIForFirstKey_CatchAll;
            }
        }

        public ImageInfo_Control GetImageInfo(Tail s, string[] relevantModifyingStates)
        {
            return GetImageInfo(s.TType, s.IsGraceNoteSize, relevantModifyingStates);
        }

        public ImageInfo_Control GetImageInfo(TailType t_type, bool isGraceNoteSize, string[] relevantModifyingStates)
        {
            // upAndDown has no row of its own and uses the diag8ths_Down metrics.
            if (t_type == TailType.upAndDown) {t_type = TailType.diag8ths_Down;}
            var key = t_type.ToDeclaredName() + (isGraceNoteSize ? "_grace" : "");
            return GetImageInfo(key, relevantModifyingStates, isGraceNoteSize);
        }

        public ImageInfo_Control GetImageInfo(Symbol s, bool isGraceNoteSize, string[] relevantModifyingStates)
        { 
            string key = GetKey(s, isGraceNoteSize);
            return GetImageInfo(key, relevantModifyingStates,isGraceNoteSize);
        }

        /// <summary>
        /// Returns the CatchAll entry only. The key passed in is used exactly as given.
        /// </summary>
        public ImageInfo_Control GetImageInfo_NoModifiers(string knownKeyBase, bool isGraceNoteSize = false)
        {
            GetKey(knownKeyBase, isGraceNoteSize);
            return Images[knownKeyBase]["CatchAll"];
        }

        public ImageInfo_Control GetImageInfo(MarkType s, bool isGraceNoteSize, params string[] relevantModifyingStates)
        {
            string key = GetKey(s, isGraceNoteSize);
            return GetImageInfo(key, relevantModifyingStates,isGraceNoteSize);
        }

        public ImageInfo_Control GetImageInfo(MarkType s, bool isGraceNoteSize)
        {
            string key = GetKey(s, isGraceNoteSize);
            return GetImageInfo_NoModifiers(key, isGraceNoteSize);
        }

        public ImageInfo_Control GetImageInfo(TextMarkType s, bool isGraceNoteSize)
        {
            string key = GetKey("TextMark_"+s.ToDeclaredName(), isGraceNoteSize);
            return GetImageInfo_NoModifiers(key, isGraceNoteSize);
        }

        /// <summary>
        /// Enums use their declared name and other objects use ToString. Grace-size lookups add
        /// "_grace", which matches the second dictionary that GenerateDictionary adds for each row.
        /// </summary>
        private string GetKey(object o, bool isGraceNoteSize)
        {
            string name = o is Enum ? ((Enum)o).ToDeclaredName() : o.ToString();
            if (!isGraceNoteSize)
            {
                return name;
            }
            else
            {
                return name + "_grace";
            }

        }      

        /// <summary>
        /// Reads the embedded tab-delimited table. Row 0 is skipped as a header. Column 0 is the
        /// symbol key and column 1 is not read. From column 2 on, each group of 17 columns holds a
        /// state name followed by 16 values. The first group is stored without a prefix, so it has
        /// to be named CatchAll for the lookups to find it; later groups are stored with a "_"
        /// prefix. Any exception in the loop, such as a duplicate key or a short row, is replaced
        /// by a generic formatting exception.
        /// </summary>
        public void GenerateDictionary()
        {
            var dblArrayOfValues = TabDelimited.readTabDelimitedFile_string(ResourcesForControls.ControlImageInfo);
         
           try
            {
                for (int i = 1; i < dblArrayOfValues.Length; i++)
                {
                    var currRow = dblArrayOfValues[i];
                    string key = currRow[0];
                    // Capacity is the number of 17-column groups. For example, a 36-column row
                    // gives (36 - 2) / 17 = 2 groups, at columns 2 and 19.
                    var d = new Dictionary<string, ImageInfo_Control>((currRow.Length - 2) / 17);
                    Images.Add(key, d);
                    var d_gn = new Dictionary<string, ImageInfo_Control>((currRow.Length-2)/17);
                    Images.Add(key + "_grace", d_gn);

                    for (int column = 2; dblArrayOfValues[i].Length > column; column += 17)
                    {
                        string currModState = currRow[column];
                        if (string.IsNullOrEmpty(currModState)) //for getting around the fact that there will be extra columns of extra nulls at the ends of some rows.
                        {
                            break;
                        }
                        if (column > 2) { currModState = "_" + currModState; }

                        // Offsets 1 to 8 are stored as read; offsets 9 to 16 are in design units
                        // and are converted to pixels.
                        float? graceNoteAOIReduction = ReadNullableFloat(currRow, column + 1);
                        float? stemToNoteRatio = ReadNullableFloat(currRow, column + 2);
                        float? phys = ReadNullableFloat(currRow, column + 3);
                        float? UpStemExtensionLength = ReadNullableFloat(currRow, column + 4);
                        float? DownExtensionLength = ReadNullableFloat(currRow, column + 5);
                        float? LeftAOIOffset = ReadNullableFloat(currRow, column + 6);
                        float? RightAOIOffset = ReadNullableFloat(currRow, column + 7);
                        float? TopAOIOffset = ReadNullableFloat(currRow, column + 8);
                        float? AOIWidth = ReadNullableFloat_FromDU(currRow, column + 9);
                        float? AOIHeight = ReadNullableFloat_FromDU(currRow, column + 10);
                        float? TopAOImage = ReadNullableFloat_FromDU(currRow, column + 11);
                        float? RightAOIExtension = ReadNullableFloat_FromDU(currRow, column + 12);
                        float? BottomAOImage = ReadNullableFloat_FromDU(currRow, column + 13);
                        float? LeftAOImage = ReadNullableFloat_FromDU(currRow, column + 14);
                        float? RightBoundingOffset = ReadNullableFloat_FromDU(currRow, column + 15);
                        float? LeftBoundingOffset = ReadNullableFloat_FromDU(currRow, column + 16);

                        var ii = new ImageInfo_Control(AOIHeight, AOIWidth, RightAOIExtension, TopAOImage, BottomAOImage, LeftAOImage, RightBoundingOffset, LeftBoundingOffset, stemToNoteRatio, graceNoteAOIReduction, UpStemExtensionLength, phys, RightAOIOffset, DownExtensionLength, TopAOIOffset, LeftAOIOffset);
                        d.Add(currModState, ii);

                        // The grace-size copy scales only the eight design-unit extents by
                        // graceNoteSizeMultiplier. Ratios and offsets are copied unchanged. For
                        // example, a 10 px AOI width becomes 7 px.
                        AOIHeight = AOIHeight == null ? null : AOIHeight * this.graceNoteSizeMultiplier;
                        AOIWidth = AOIWidth == null ? null : AOIWidth * this.graceNoteSizeMultiplier;
                        TopAOImage = TopAOImage == null ? null : TopAOImage * this.graceNoteSizeMultiplier;
                        RightAOIExtension = RightAOIExtension == null ? null : RightAOIExtension * this.graceNoteSizeMultiplier;
                        BottomAOImage = BottomAOImage == null ? null : BottomAOImage * this.graceNoteSizeMultiplier;
                        LeftAOImage = LeftAOImage == null ? null : LeftAOImage * this.graceNoteSizeMultiplier;
                        RightBoundingOffset = RightBoundingOffset == null ? null : RightBoundingOffset * this.graceNoteSizeMultiplier;
                        LeftBoundingOffset = LeftBoundingOffset == null ? null : LeftBoundingOffset * this.graceNoteSizeMultiplier;

                        var ii_gn = new ImageInfo_Control(AOIHeight, AOIWidth, RightAOIExtension, TopAOImage, BottomAOImage, LeftAOImage, RightBoundingOffset, LeftBoundingOffset, stemToNoteRatio, graceNoteAOIReduction, UpStemExtensionLength, phys, RightAOIOffset, DownExtensionLength, TopAOIOffset, LeftAOIOffset);
                        d_gn.Add(currModState, ii_gn);
                    }
                }
            }
            catch
           {
               throw new Exception("Spreadsheet appears to be incorrectly formatted. Ensure that all fields are filled for each line, And that no duplicate key entries exist "); 
            } 

            
        }

        /// <summary>
        /// Parses with the invariant culture, so a decimal point is always '.'. A blank or
        /// unparsable cell gives null instead of failing. A column past the end of the row throws,
        /// which GenerateDictionary turns into its formatting error.
        /// </summary>
        private float? ReadNullableFloat(string[] currRow, int column) {
            
            if (float.TryParse(currRow[column],NumberStyles.Number, CultureInfo.InvariantCulture, out float val))
            {
                return val;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same as ReadNullableFloat, but also converts the value from design units to pixels.
        /// </summary>
        private float? ReadNullableFloat_FromDU(string[] currRow, int column)
        {
            if (float.TryParse(currRow[column], NumberStyles.Number, CultureInfo.InvariantCulture, out float val))
            {
                return FromDesignUnits(val);
            }
            else
            {
                return null;
            }
        }
        
        private float FromDesignUnits(string designUnits)
        {
            return ((float.Parse(designUnits,CultureInfo.InvariantCulture)/1000) * nh_height_def);
        }

        /// <summary>
        /// Example at nh_height_def 11.785: 1000 design units give 11.785 px, and 91 give about
        /// 1.072 px.
        /// </summary>
        public double FromDesignUnits(double designUnits)
        {
            return (designUnits / 1000) * nh_height_def;
        }

        public float FromDesignUnits(float designUnits)
        {
            return (designUnits / 1000) * nh_height_def;
        }

        /// <summary>
        /// Inverse of FromDesignUnits: multiplies by 1000 / nh_height_def. For example, 11.785 px
        /// gives 1000.
        /// </summary>
        internal float ToDesignUnits(float actualUnits) {
            return actualUnits*(1/this.FromDesignUnits(1));
        }

        private float GetSizeMultiplier(MusObj a) { return GetSizeMultiplier(a.IsGraceNoteSize); }

        private float GetSizeMultiplier(bool isGraceNoteSized)
        {
           
            float sizeMultiplier;
            if (isGraceNoteSized)
            {
                sizeMultiplier = this.graceNoteSizeMultiplier;
            }
            else
            {
                sizeMultiplier = 1;
            }

            return sizeMultiplier;
        }

        /// <summary>
        /// Example at nh_height_def 11.785: 3500 design units give 41.2475, which rounds to 41. At
        /// grace size the value is 28.87, which rounds to 29.
        /// </summary>
        public int GetStemHeight_def(bool isGraceNoteSize)
        {
            var stemHeight = stemHeight_def;
            if (isGraceNoteSize) {stemHeight *= this.graceNoteSizeMultiplier;}
           return (int)Math.Round(stemHeight);
        }

        public float GetTail_ConnectedWidth(bool graceNoteSize)
        {
            return t_connectedWidth * GetSizeMultiplier(graceNoteSize);
        }

        public float GetHeightBetweenTails(MusObj parentStem)
        {
            return t_heightBetweenTails * GetSizeMultiplier(parentStem);
        }

        public float GetTail_ConnectedWidth(MusObj parentStem)
        { return t_connectedWidth * GetSizeMultiplier(parentStem); }

        private void SetFormattedText(string str, bool largeFont, bool gnSized) {
            Typeface typefaceUsed;float fontSizeUsed; FormattedText measureUsed;
            SetFormattedText(str, largeFont, gnSized, out typefaceUsed, out fontSizeUsed, out measureUsed);
        }

        /// <summary>
        /// Empty input becomes "_" so that the measurement still has one line. Each empty line
        /// becomes "|", so a leading or trailing CRLF still adds a measured line; for example,
        /// "\r\nA" becomes "|\r\nA". LineHeight is set after construction, so Height, Baseline and
        /// Extent reflect the font's maximum line height times the size used.
        /// </summary>
        private void SetFormattedText(string str, bool largeFont, bool gnSized, out Typeface typefaceUsed, out float fontSizeUsed, out FormattedText measureUsed)
		{
			if (string.IsNullOrEmpty(str))
			{
				str = "_";
			}

			var splitStr = str.Split(new[] { "\r\n" }, StringSplitOptions.None); //If text begins or ends with a new-line, the FormattedText constructor doesn't appropriately create extra lines.To get around this, we replace new-line spaces with space characters.
			Font_SL fontPicked;
			for (int i = 0; i < splitStr.Length; i++) {
				if (splitStr[i] == "")
				{
					splitStr[i] = "|";
				}
			}
			str = splitStr.Array2ConcatenatedString("\r\n");

			GetTypefaceAndFontSize(largeFont, gnSized,out typefaceUsed, out fontSizeUsed, out fontPicked);

			measureUsed = new FormattedText(str, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceUsed, fontSizeUsed, new SolidColorBrush());
			if (largeFont) {
                this.txtMeasure_Large = measureUsed;
			} else { txtMeasure = measureUsed; }

			measureUsed.Trimming = TextTrimming.None; //This is the default, anyway.
			measureUsed.LineHeight = fontPicked.GetMaxLineHeight() * fontSizeUsed;
		}

        /// <summary>
        /// Picks the large or normal text-mark font. Grace-size text multiplies the font size by
        /// graceNoteSizeMultiplier.
        /// </summary>
        private void GetTypefaceAndFontSize(bool largeFont, bool gnSized, out Typeface typefaceUsed, out float fontSizeUsed, out Font_SL fontPicked) {

            if (largeFont)
            {
                fontPicked = this.txtMark_Font_Large;
                fontSizeUsed = this.txtMark_Font_Large.Size;
            }
            else
            {
                fontPicked = txtMark_Font;
                fontSizeUsed = fontPicked.Size;
            }
            typefaceUsed = GetTypefaceAndFontSize_Sub(fontPicked);
            if (gnSized) { fontSizeUsed = fontSizeUsed * this.graceNoteSizeMultiplier; }
        }

        public static Typeface GetTypefaceAndFontSize_Sub(Font_SL fontPicked)
        {
            return new Typeface(fontPicked.Family, fontPicked.Style, fontPicked.Weight, new FontStretch());
        }

        /// <summary>
        /// Builds the measurement with the chosen font and size, then converts it into the layout
        /// box and the AOI rectangle.
        /// </summary>
        internal Rectangle_ControlAOI GetTextAOI(string text, bool isGraceNoteSized, bool largeFont, bool textmarkTrueTextBlockFalse = true) {
			Typeface typefaceUsed; float fontSizeUsed; FormattedText measureUsed;
			this.SetFormattedText(text, largeFont, isGraceNoteSized, out typefaceUsed, out fontSizeUsed, out measureUsed);
			return GetTextAOI_Sub(measureUsed, textmarkTrueTextBlockFalse, fontSizeUsed);
        }

        public static Rectangle_ControlAOI GetTextAOI_ExternalTestingOnly(FormattedText ft, bool textmarkTrueTextblockFalse, double fontSz) {
            
           double aoi_height, control_height, aoi_width, control_width, aoiLeft, controlLeft, aoiTop, controlTop;
            GetTestAOI_Sub1(ft, textmarkTrueTextblockFalse, fontSz, out aoi_height, out control_height, out aoi_width, out control_width, out aoiLeft, out controlLeft, out aoiTop, out controlTop);
            Rect controlBnds_AOI = new Rect(aoiLeft, aoiTop, aoi_width, aoi_height);

            return new Rectangle_ControlAOI(new Rect(controlLeft, controlTop, control_width, control_height), controlBnds_AOI );
        }

        /// <summary>
        /// For text marks, the top of the AOI is clamped to one notehead height, measured as 1000
        /// design units. The excess is added to the AOI height, so the bottom edge stays where it
        /// was. Example with a limit of 11.785 and aoiTop of 15: aoiTop becomes 11.785 and the AOI
        /// height grows by 3.215.
        /// </summary>
        private Rectangle_ControlAOI GetTextAOI_Sub(FormattedText ft, bool textmarkTrueTextblockFalse, double fontSz)
        {
            double aoi_height, control_height, aoi_width, control_width, aoiLeft, controlLeft, aoiTop, controlTop;
            GetTestAOI_Sub1(ft, textmarkTrueTextblockFalse, fontSz, out aoi_height, out control_height, out aoi_width, out control_width, out aoiLeft, out controlLeft, out aoiTop, out controlTop);

            //correcting for an issue with the formatted text object, which seems to place upper-case text as though the leading were still for normal lines of text, even when it's set to a custom value.
            if (textmarkTrueTextblockFalse)
            {
                var limit = this.FromDesignUnits(1000);
                if (aoiTop >= limit) {
                    var addToControlHeight = aoiTop - limit;
                    aoiTop = limit;
                    aoi_height +=  addToControlHeight;
                }
            }

            Rect controlBnds_AOI = new Rect(aoiLeft, aoiTop, aoi_width, aoi_height);
            return new Rectangle_ControlAOI(new Rect(controlLeft, controlTop, control_width, control_height), controlBnds_AOI);
        }

        /// <summary>
        /// The AOI is the ink area and the control box is the full layout area starting at 0,0. The
        /// ink width is the full width minus the leading and trailing overhangs. The AOI is then
        /// padded by a tenth of the font size on every side; for example, a 12 pt font gives 1.2 on
        /// each edge, so the width and height each grow by 2.4.
        /// </summary>
        private static void GetTestAOI_Sub1(FormattedText ft, bool textmarkTrueTextblockFalse, double fontSz, out double aoi_height, out double control_height, out double aoi_width, out double control_width, out double aoiLeft, out double controlLeft, out double aoiTop, out double controlTop) {
            aoi_height = ft.Extent;
            control_height = ft.Height;
            aoi_width = ft.WidthIncludingTrailingWhitespace - ft.OverhangLeading - ft.OverhangTrailing;
            control_width = ft.WidthIncludingTrailingWhitespace;
            aoiLeft = ft.OverhangLeading;
            controlLeft = 0;
            controlTop = 0;

            double falseTop = Text_GetFalseTop(ft);
            aoiTop = falseTop;

            if (textmarkTrueTextblockFalse) { control_width += 4; /*trying to prevent problems where text is too big of a font size to fit inside the control. */}
            else { control_width += 6; control_height += 2; /* trying to prevent problems where text is too big of a font size to fit inside the control.*/ }

            var padAOIbyThisMuch = fontSz * .1;
            aoiLeft -= padAOIbyThisMuch;
            aoi_width += padAOIbyThisMuch * 2;

            aoiTop -= padAOIbyThisMuch;
            aoi_height += padAOIbyThisMuch * 2;
        }
        
        /// <summary>
        /// The top of the ink is found by measuring up from its bottom by the Extent.
        /// </summary>
        private static double Text_GetFalseTop(FormattedText measure) { return Text_GetSafeBottom(measure) - measure.Extent; }

        /// <summary>
        /// The bottom of the ink is one line height plus OverhangAfter, plus one more line height
        /// for each '\n' in the text.
        /// </summary>
        private static double Text_GetSafeBottom(FormattedText measure) { return measure.LineHeight + measure.OverhangAfter + GetLineHeightDueToReturns(measure.Text, measure.LineHeight); }
        
        private static double GetLineHeightDueToReturns(string Txt, double explicitLineHeight) { return Txt.Count(a => a == '\n') * explicitLineHeight; }

        /// <summary>
        /// Converts a pixel height into a font size with a fixed factor.
        /// </summary>
        private static float Pixels2FontSize_Points_SL(float heightInDesignUnits) { return (float)1.4933333 * heightInDesignUnits; }
       

        public void Dispose() { this.sess = null; }

    }
}
