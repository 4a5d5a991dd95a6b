/*
 * Manages a page-layout template whose pages are stored by page type (First, Odd, Even), each page
 * carrying canvas size, margins, row spacing, dpi and text label items. A page number is mapped to
 * a page type. When that type is missing, lookups fall back to a sibling type, and GetPage_Clone
 * can deep-clone the fallback and store it under the requested type. Scale multiplies every
 * size-related value on the template, its pages and their items by one factor. Each TemplateItem
 * label keeps its key, text, font and top-centre position. Once it has a TemplateItemVR, position
 * reads and writes go through that object, which measures the text with FormattedText, derives
 * canvas left as centre X minus half the width, and can mirror all of this onto a WPF TextBlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;
using System.Globalization;
using Publisher;
using System.Windows;
using System.Windows.Input;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DRWPF.Templates
{
    [DataContract()]
    public class Template
    {
        private const int mostRecentTemplateFileVersion = 1;
        [DataMember]
        public string Name
        {
            get { return name; }
            // Characters that are not valid in XML are stripped before storing, so the stored name
            // can be shorter than the value assigned.
            set { name = GenMethods.RemoveNonValidXMLCharacters(value); }
        }
        private string name;

        /// <summary>
        /// minimum distance from centre notehead between adjacent 1/4 notelines above or below, units: notehead heights
        /// </summary>
        [DataMember(Name = "minDistQuarters")]
        public float minDistBetweenQuartersInNoteheadHeights = 0.25f;
        /// <summary>
        /// used as a uniform scale factor when converting the star template into Drawit notation
        /// </summary>
        [DataMember(Name = "DPZoom")]
        public float drawingParamsZoomFactor = 1;
        /// <summary>
        /// Setting Dpi also overwrites dpi on every page now in Pages, so this needs Pages to be
        /// non-null. Dpi is not marked as a data member, so the serializer does not write it.
        /// </summary>
        public int Dpi
        {
            get => _dpi;
            set
            {
                _dpi = value;
                foreach (var templatePageAndType in Pages)
                {
                    templatePageAndType.Value.dpi = _dpi;
                }
            }
        }
        int _dpi = 96;
        /// <summary>
        /// Not serialised directly; Ser_Pages carries it with byte keys.
        /// </summary>
        public Dictionary<Template_PageType, Template_Page> Pages;
        /// <summary>
        /// The serializer sees the page types as bytes. Each key is cast to byte on write and back
        /// to Template_PageType on read, and the setter replaces the whole Pages dictionary with
        /// the converted copy.
        /// </summary>
        [DataMember(Name = "Pages")]
        internal Dictionary<byte, Template_Page> Ser_Pages
        {
            set
            {
                this.Pages = value.ToDictionary(a => (Template_PageType)a.Key, a => a.Value);
            }
            get
            {
                return Pages.ToDictionary(a => ((byte)a.Key), a => a.Value);
            }
        }


        /// <summary>
        /// Default text-mark font, whose size Scale multiplies along with the other dimensions.
        /// </summary>
        [DataMember(Name = "TMFont")]
        public Font_SL textMarkFont = new Font_SL("Times New Roman",
            Font_SL.FontStyleFromBool(true),
            Font_SL.FontWeightFromByte(1), 8.25f);

        /// <summary>
        /// Leaves Pages null until something assigns it, for example Ser_Pages during
        /// deserialisation.
        /// </summary>
        internal Template()
        {
        }



        /// <summary>
        /// Starts a template with a single First page holding no items, with the given canvas size.
        /// The numeric arguments are passed to Template_Page as they stand.
        /// </summary>
        internal Template(string myName, SizeInt canvasSize)
        {
            this.Name = myName;
            Pages = new Dictionary<Template_PageType, Template_Page>(1);
            Pages.Add(Template_PageType.First, new Template_Page(new TemplateItem[0], 0, 0, 0, 0, 19, 19, 38, 100, 19, canvasSize));
        }
        internal Template(string myName, IEnumerable<KeyValuePair<Template_PageType, Template_Page>> pageList)
        {
            this.Name = myName;
            // pageList is enumerated twice, once for the capacity and once for the copy. A page
            // type that appears twice makes Add throw ArgumentException.
            Pages = new Dictionary<Template_PageType, Template_Page>(pageList.Count());

            foreach (KeyValuePair<Template_PageType, Template_Page> page in pageList)
            {
                Pages.Add(page.Key, page.Value);
            }

        }

        internal Template_Page GetFirstExistingPage(int firstPageNum)
        {
            // Passing firstPageNum as both page and first-page number makes it resolve to First
            // when a First page exists. Example: firstPageNum 3 with only Odd and Even pages gives
            // Odd by parity, which exists, so the Odd page is returned. Throws
            // KeyNotFoundException if the redirected type is absent.
            return Pages[GetTemplatePageType_Redirect(firstPageNum, firstPageNum)];
        }

        /// <summary>
        /// Return type non-null.  Tries to guarantee pt even if not existent.
        /// </summary>
        internal Template_Page GetPage_Clone(Template_PageType pt, bool autoAddPagesThatDontExist, out bool pageWasGenerated, out Template_Page pageCopied)
        {
            Template_PageType typeRedirectedTo;

            // typeRedirectedTo tells whether the stored page for pt was found or a sibling was
            // substituted.
            Template_Page pageToReturn = GetPage_Redirect(pt, out typeRedirectedTo);
            // The requested type exists, so the stored page itself is returned and not a copy.
            // Edits to it change the template.
            if (typeRedirectedTo == pt)
            {
                pageWasGenerated = false;
                pageCopied = null;
            }
            else
            {
                // A sibling was substituted, so it is deep-cloned. Edits to the new page then
                // leave the source page untouched, and pageCopied reports that source.
                pageCopied = pageToReturn;
                pageToReturn = (Template_Page)pageCopied.DeepClone();
                pageWasGenerated = true;

                // Storing the clone under pt makes later lookups for pt find it directly. Add
                // cannot collide here because redirection only happens when pt is absent.
                if (autoAddPagesThatDontExist)
                {
                    Pages.Add(pt, pageToReturn);
                }
            }
            return pageToReturn;
        }


        /// <summary>
        /// Return type non-null.  Tries to guarantee pt even if not existent.
        /// </summary>
        internal Template_Page GetPage_Redirect(Template_PageType pt)
        {
            Template_PageType pageTypeReceived;
            // Same lookup, with the type actually used thrown away.
            return GetPage_Redirect(pt, out pageTypeReceived);
        }

        /// <summary>
        /// Return type non-null.  Tries to guarantee pt even if not existent.
        /// </summary>
        internal Template_Page GetPage_Redirect(Template_PageType pt, out Template_PageType actualPageTypeReturned)
        {
            Template_Page pageToReturn;
            // An existing page of the requested type always wins. Otherwise exactly one fallback
            // type is tried, with no further chain.
            if (this.Pages.ContainsKey(pt))
            {
                actualPageTypeReturned = pt;
                pageToReturn = this.Pages[pt];
            }
            else
            {
                // Fallback table: Odd goes to Even else First, Even goes to Odd else First, and
                // First goes to Odd else Even. Example: Pages holds only First and pt is Odd; Even
                // is absent, so the First page is returned.
                switch (pt)
                {
                    case Template_PageType.Odd:
                        actualPageTypeReturned = Pages.ContainsKey(Template_PageType.Even) ? Template_PageType.Even : Template_PageType.First;
                        break;
                    case Template_PageType.Even:
                        actualPageTypeReturned = Pages.ContainsKey(Template_PageType.Odd) ? Template_PageType.Odd : Template_PageType.First;
                        break;
                    case Template_PageType.First:
                        actualPageTypeReturned = Pages.ContainsKey(Template_PageType.Odd) ? Template_PageType.Odd : Template_PageType.Even;
                        break;

                    default:
                        // Reached only for a type outside the three handled ones that is also
                        // absent from Pages.
                        throw new NotSupportedException(" Layout sheet page type type not supported in this version");
                }


                if (Pages.ContainsKey(actualPageTypeReturned))
                {
                    pageToReturn = Pages[actualPageTypeReturned];
                }
                else
                {
                    // For the three handled types this happens only when none of First, Odd and
                    // Even is present.
                    throw new Exception("No suitable page exists to copy");
                }
            }
            return pageToReturn;
        }

        /// <summary>
        /// User should not modify the returned array
        /// </summary>
        /// <returns></returns>
        internal Template_PageType[] GetAllTemplatePageTypes()
        {
            // The array is allocated here, sized to the key count and filled in the dictionary's
            // key enumeration order.
            Template_PageType[] pagetypes = new Template_PageType[Pages.Keys.Count];
            GenMethods.CopyArrayContentsAcross(ref pagetypes, 0, Pages.Keys, 0);
            return pagetypes;
        }

        internal Template_PageType GetTemplatePageType_Redirect(int pageNum, int firstPageNum)
        {
            Template_PageType pt = GetTemplatePageType(pageNum, firstPageNum);
            // Uses the same fallback table as GetPage_Redirect but returns only a type. It does
            // not check that the fallback exists, so a caller's Pages[...] lookup can still throw.
            if (!Pages.ContainsKey(pt))
            {
                //see if that pagetype can be redirected to another that already exists
                switch (pt)
                {
                    case Template_PageType.Odd:
                        pt = Pages.ContainsKey(Template_PageType.Even) ? Template_PageType.Even : Template_PageType.First;
                        break;
                    case Template_PageType.Even:
                        pt = Pages.ContainsKey(Template_PageType.Odd) ? Template_PageType.Odd : Template_PageType.First;
                        break;
                    case Template_PageType.First:
                        pt = Pages.ContainsKey(Template_PageType.Odd) ? Template_PageType.Odd : Template_PageType.Even;
                        break;

                    default:
                        throw new NotSupportedException(" Layout sheet page type type not supported in this version");
                }
            }
            return pt;
        }


        internal Template_PageType GetTemplatePageType(int pageNum, int firstPageNumber)
        {
            Template_PageType pt;
            // Any page number of 1 or less is always First. A page equal to firstPageNumber counts
            // as First only when a First page exists; otherwise parity decides. Example:
            // firstPageNumber 5 with no First page gives Odd for page 5 and Even for page 6.
            if (pageNum <= 1 || ((pageNum == firstPageNumber) && Pages.ContainsKey(Template_PageType.First)))
            {
                pt = Template_PageType.First;
            }
            else if (pageNum % 2 == 0)
            {
                pt = Template_PageType.Even;
            }
            else
            {
                pt = Template_PageType.Odd;
            }
            return pt;
        }


        #region metadata, scaling

        public TupleMutable<string, string>[] GetAllFields()
        {
            // Flattens the label items of every page and collapses items with equal keys. Each
            // remaining item becomes a (key, default text) pair, in page-dictionary enumeration
            // order.
            return Pages.SelectMany(a => a.Value.LabelItems).Distinct((a, b) => a.key.Equals(b.key)).Select(a => new TupleMutable<string, string>(a.key, a.DefaultText)).ToArray();
        }

        /// <summary>
        /// Currently scales all pagetypes, by consistent proportion.  If it really needed to scale differently for each pagetype (not a desired feature... yet), 
        /// the specific ones would be chosen here then.
        /// It is more useful to pick 'firstpage' longest side length, because scaling the whole notation has hilgher level ramifications based on the according to which page type 
        /// </summary>
        /// <param name="maxLengthOfLongestSideOfFirstPage"></param>
        public void ScaleSoLongestSideOfFirstPageIs(int maxLengthOfLongestSideOfFirstPage, int firstPageNum)
        {
            // The factor comes from the first existing page only, but Scale applies it to every
            // page.
            Template_Page first = GetFirstExistingPage(firstPageNum);

            // Example: a 1200×900 canvas gives 1200 / 6 = 200, so a requested 400 yields a
            // resizeFactor of 2.
            float traceCanvas = Math.Max(first.CanvasSize.Width, first.CanvasSize.Height) / 6f; //applies only to first pagetype.  but not a serious issue really.
            float resizeFactor = maxLengthOfLongestSideOfFirstPage / traceCanvas;
            Scale(resizeFactor);

        }
        public void Scale(float scaleBy)
        {
            // Writes _dpi and not Dpi, so the page dpi values are scaled on their own below
            // instead of being overwritten with the template value. Example: 96 × 1.5 = 144.
            _dpi = (int)Math.Round(_dpi * scaleBy);
            drawingParamsZoomFactor *= scaleBy;
            textMarkFont.Size *= scaleBy;
            this.minDistBetweenQuartersInNoteheadHeights *= scaleBy;
            foreach (var page in Pages.Select(a => a.Value))
            {
                // Each dimension is rounded and clamped to at least 1. Example: width 3 × 0.1 =
                // 0.3 rounds to 0, then becomes 1. Math.Round rounds midpoints to even, so 2.5
                // becomes 2, and repeated scaling can drift.
                page.CanvasSize = new SizeInt((int)Math.Max(Math.Round(page.CanvasSize.Width * scaleBy), 1),
                    (int)Math.Max(Math.Round(page.CanvasSize.Height * scaleBy), 1));
                page.MarginBottomWidth.Scale(scaleBy);
                page.MarginTopWidth.Scale(scaleBy);
                page.MarginLWidth.Scale(scaleBy);
                page.MarginRWidth.Scale(scaleBy);
                page.MarginBottomWidth_FromText.Scale(scaleBy);
                page.MarginTopWidth_FromText.Scale(scaleBy);
                page.spaceBetweenRowsHeight_DiffSections = (int)Math.Round(page.spaceBetweenRowsHeight_DiffSections * scaleBy);
                page.spaceBetweenRowsHeight_SameSections = (int)Math.Round(page.spaceBetweenRowsHeight_SameSections * scaleBy);
                page.spaceBetweenSubrows = (int)Math.Round(page.spaceBetweenSubrows * scaleBy);
                page.dpi = (int)Math.Round(page.dpi * scaleBy);
                foreach (var item in page.LabelItems)
                {
                    // The font is resized first. Through the item's VR this re-measures the text
                    // before the position is re-applied on the next line, so the canvas left is
                    // derived from the new width.
                    item.SetFont(item.FontEmSize * scaleBy);
                    item.LocationTopCentre = new PointInt((int)Math.Round(item.LocationTopCentre.X * scaleBy), (int)Math.Round(item.LocationTopCentre.Y * scaleBy));
                }
            }
        }


        #endregion

        /// <summary>
        /// An item is switched when any family of its font also appears in allFontDetails, compared
        /// with FontFamily equality. SetFont(FontFamily) keeps the item's weight, style, size and
        /// underline.
        /// </summary>
        internal void ReplaceNoAccessFontsWithArial(System.Windows.Media.FontFamily[] allFontDetails)
        {
            foreach (var page in Pages)
            {
                foreach (TemplateItem item in page.Value.LabelItems)
                {
                    if (item.FontNonZoom.Families.Intersect(allFontDetails).Any())
                    {
                        item.SetFont(new System.Windows.Media.FontFamily("Arial"));
                    }
                }
            }
        }
    }





    [DataContract()]
    public class TemplateItem : IDeepCloneable
    {
        private const int mostRecentTIFileVersion = 1;

        public const bool EditModeOn = false;

        internal bool suppressMovedEvent;

        /// <summary>
        /// Holds the same value as _fontNonZoom.Size. SetFont and the serialised Font setter each
        /// write both together.
        /// </summary>
        private float _fontEmSize;
        /// <summary>
        /// Ensure to always keep this in agreement with the other fields in sl_font.
        /// </summary>
        public float FontEmSize
        {
            get { return _fontEmSize; }
        }
        Font_SL _fontNonZoom;
        public Font_SL FontNonZoom
        { get { return _fontNonZoom; } }

        [DataMember(Name = "Key")]
        public string key
        {
            get { return _key; }
            // XML-invalid characters are stripped here. The space check exists only in the
            // constructor, so assigning key directly skips it.
            set { _key = GenMethods.RemoveNonValidXMLCharacters(value); }
        }
        private string _key;
        /// <summary>
        /// Not a data member, so the serializer does not write it. DeepClone carries it over
        /// through MemberwiseClone.
        /// </summary>
        public RowHeaderPosition SubRowPosition { get; set; }

        #region location and formatting


        /// <summary>
        /// Using top left can be handy sometimes, but is not really user friendly
        /// </summary>
        public PointInt LocationTopCentre
        {
            // The setter writes X then Y. With a VR present, the Y write re-applies the current
            // centre X as well.
            get { return new PointInt(Location_CentreX_Image, Location_YTop_Image); }
            set { Location_CentreX_Image = value.X; Location_YTop_Image = value.Y;  }
        }

        internal int Location_YTop_Image
        {
            get
            {
                // Until a VR exists, the position lives in the default fields. GenerateLabel later
                // copies it into the new VR.
                if (VR == null)
                {
                    return defaultLocation_YTop_Image;
                }
                // With a VR, the value is the VR's canvas top rounded to an int.
                return VR.LocationTopCentre_Control.Y;
            }
            set
            {
                if (VR == null)
                {
                    this.defaultLocation_YTop_Image = value;
                }
                else
                {
                    //just ignores the x value, which is ok:
                    VR.LocationTopCentre_Control = new PointInt(Location_CentreX_Image, value);
                }
            }
        }

        /// <summary>
        /// Controlcoords are always synced to centrex
        /// </summary>
        public int Location_CentreX_Image {
            get
            {
                if (VR == null)
                {
                    // Read before any VR exists, for example during deserialisation or inside
                    // DeepClone before GenerateLabel.
                    return defaultLocation_CentreX_Image;
                }
                return VR.CentreX_Control;
            }
            set {
                if (VR == null)
                {
                    this.defaultLocation_CentreX_Image = value;
                }
                else
                {
                    VR.SetCentreX(new PointInt(value, 0).X);
                }
            }
        }


        /// <summary>
        /// Changed only through SetText, which the DefaultText setter also calls.
        /// </summary>
        public string Text { get { return _text; } }


        #endregion

        /// <summary>
        /// DefTxt
        /// </summary>
        [DataMember(Name = "DefTxt")]
        public string DefaultText {
            get { return _defaultText; }
            // Assigning DefaultText always replaces the current Text. During deserialisation no VR
            // exists yet, so SetText only stores the string.
            set
            {
                value = GenMethods.RemoveNonValidXMLCharacters(value);
                _defaultText = value;
                SetText(_defaultText);
            }
        }
        string _text = "";
        string _defaultText;

        /// <summary>
        /// These two fields hold the position only while VR is null. Once a VR exists they are
        /// neither read nor updated.
        /// </summary>
        int defaultLocation_YTop_Image;

        int defaultLocation_CentreX_Image;

        /// <summary>
        /// Null until GenerateLabel runs. The constructor, DeepClone and PostDeser call it.
        /// </summary>
        internal TemplateItemVR VR
        {
            get { return _VR; }
            set { _VR = value; }
        }

        TemplateItemVR _VR;





        #region SER

        [DataMember(Name = "Font")]
        public Font_SL Ser_FontNonZoom
        {
            get { return _fontNonZoom; }
            // Unlike SetFont, this setter does not call VR.NotifyFontChanged, so a font assigned
            // here after the VR exists is not re-measured.
            set
            {
                _fontNonZoom = value;
                this._fontEmSize = value.Size;
            }
        }
        /// <summary>
        /// x,y
        /// </summary>
        [DataMember(Name = "TopCentre")]
        public string Ser_LocationTopCentre
        {
            // Written in PointInt's string form, with centre X first and top Y second.
            get { return new PointInt(Location_CentreX_Image, Location_YTop_Image).ToString(); }
            set
            {
                // During deserialisation VR is null, so the parsed values go to the default fields
                // until PostDeser builds the VR.
                var parsed = PointInt.FromString(value);
                Location_CentreX_Image = parsed.X;
                Location_YTop_Image = parsed.Y;
            }
        }
        #endregion


        public TemplateItem() { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="thefont_Zoomed"></param>
        /// <param name="defTxt"></param>
        /// <param name="uniqueKey"></param>
        /// <param name="top_image">YTop_Image</param>
        /// <param name="xCentre_image"></param>
        /// <param name="generateLabelControl"></param>
        /// <param name="pos"></param>
        public TemplateItem(Font_SL thefont_Zoomed, string defTxt, string uniqueKey, int top_image, int xCentre_image, bool generateLabelControl, RowHeaderPosition pos)
        {
            this.SubRowPosition = pos;
            // Only the space character is checked; other whitespace passes. The key setter then
            // strips XML-invalid characters.
            if (uniqueKey.Contains(' '))
            {
                throw new Exception("Keys are not allowed spaces in WPF");
            }
            key = uniqueKey;
            _text = defTxt;
            _defaultText = defTxt;

            // VR is still null here, so the position goes to the default fields that GenerateLabel
            // reads.
            this.Location_CentreX_Image = xCentre_image;
            this.Location_YTop_Image = top_image;
            // The font must be set before GenerateLabel, because the VR constructor measures
            // Parent.Text with Parent.FontNonZoom.
            SetFont(thefont_Zoomed);
            GenerateLabel(generateLabelControl);
        }


        #region Customisation

        /// <summary>
        /// Replaces only the family. Weight, style, size and underline come from the current font.
        /// </summary>
        internal void SetFont(System.Windows.Media.FontFamily newFF)
        {
            SetFont(newFF, _fontNonZoom.Weight, _fontNonZoom.Style, this._fontNonZoom.Size, this._fontNonZoom.Underline);
        }

        internal void SetFont(float newFontSizeInPoints)
        {
            // Replaces only the size. This is the overload Scale uses.
            SetFont(_fontNonZoom.Family, _fontNonZoom.Weight, _fontNonZoom.Style, newFontSizeInPoints, this._fontNonZoom.Underline);
        }


        internal void SetFont(Font_SL newFont)
        {
            SetFont(newFont.Family, newFont.Weight, newFont.Style, newFont.Size, newFont.Underline);
        }

        internal void SetFont(System.Windows.Media.FontFamily ff, System.Windows.FontWeight fw, System.Windows.FontStyle fs,
            float newFontSizeInPoints, bool fu)
        {
            // Each call builds a new Font_SL, so earlier Font_SL instances are not changed. The VR
            // notification re-measures the text and keeps the centre X fixed while shifting canvas
            // left.
            this._fontEmSize = newFontSizeInPoints;
            this._fontNonZoom = new Font_SL(ff, fs, fw, this.FontEmSize, fu);
            if (VR != null)
            {
                VR.NotifyFontChanged();
            }

        }


        /// <summary>
        /// WARNING. Expects that LocationCentreX and LocationTopCentre have been set correctly already.
        /// </summary>
        /// <param name="generateControl"></param>
        internal void GenerateLabel(bool generateControl)
        {
            // The new VR starts at left 0 and top 0 and is then moved to the item's current top
            // centre. That position is read from the old VR if there is one, otherwise from the
            // default fields. Any TextBlock of a replaced VR is left as it was.
            var readSetupLabel = new TemplateItemVR(generateControl, this, 0, 0);
            readSetupLabel.LocationTopCentre_Control = this.LocationTopCentre;
            VR = readSetupLabel;
        }

        internal void SetText(string newText)
        {
            // This is a no-op when the text is unchanged. string.Copy stores a distinct string
            // instance, and the VR notification re-measures the text while keeping centre X.
            if (!string.Equals(_text, newText))
            {
                _text = string.Copy(newText);
                if (VR != null)
                {
                    VR.NotifyTextChanged();
                }
            }
        }

        #endregion




        /// <summary>
        /// 
        /// </summary>
        /// <param name="dpi"></param>
        /// <param name="addHeightAbove">user-credited additional height.  Default convention for a labelled 
        /// separator line is -1 above and 0 below.  Default convention for normal row/expression is -(height above half cap M) and -(height below half cap M)</param>
        /// <param name="addHeightBelow">user-credited additional height.  Default convention for a labelled 
        /// separator line is -1 above and 0 below.  Default convention for normal row/expression is -(height above half cap M) and -(height below half cap M)</param>
        /// <returns></returns>
        internal Pair_Y GetTopAndBottom_ReadModeOnly(float dpi, int addHeightAbove, int addHeightBelow)
        {
            Pair_Y toReturn = new Pair_Y();
            // Example: top 100, addHeightAbove 3, addHeightBelow 2 and a measured height of 20
            // give Top 97, a height of 25 and Bottom 122. Needs _VR to be non-null.
            toReturn.Top = this.LocationTopCentre.Y - addHeightAbove;
            float height = (float)_VR.GetHeight() + addHeightAbove + addHeightBelow;

            toReturn.Bottom = toReturn.Top + height;
            return toReturn;
        }

        public override string ToString()
        {
            // Throws if key is null.
            return string.Copy(this.key);
        }

        #region clones, load and save

        public IDeepCloneable DeepClone()
        {
            // MemberwiseClone shares references. Clearing VR first means the location copy below
            // goes into the clone's default fields and not into the source's VR.
            TemplateItem clone = (TemplateItem)this.MemberwiseClone();
            clone.VR = null;
            // Gives the clone its own Font_SL instance instead of sharing the source's one.
            clone.SetFont(this._fontNonZoom.Family, _fontNonZoom.Weight, _fontNonZoom.Style, this.FontEmSize, FontNonZoom.Underline);
            clone.key = string.Copy(this.key);
            clone.LocationTopCentre = this.LocationTopCentre;//int, no deep copy
            // Reads this.VR, so the source must already have a VR. The clone gets a TextBlock only
            // if the source has one.
            clone.GenerateLabel(this.VR.HasControl);
            return clone;
        }

        [OnDeserialized]
        public void PostDeser(StreamingContext context)
        {
            // Members are set before this callback runs, so the VR is built from the deserialised
            // font, text and position, without a TextBlock. GenerateControl adds the TextBlock
            // later.
            GenerateLabel(false);
        }

        #endregion


        internal void GenerateControl()
        {
            // Needs an existing VR. The check that follows compares the family name, with extra
            // symbols removed, against Font_SL.FontList.
            VR.GenerateControl();
            string font_supportFamilyOnly = Font_SL.FontFamily_RemoveExtraSymbols(FontNonZoom.Family.Source);
            var font_Arial = Font_SL.FontList.FirstOrDefault(a => a.Source.Equals(font_supportFamilyOnly));
            if (font_Arial == null)
            {
                // Assigns the family on the existing Font_SL and not through SetFont. For that
                // reason the VR is notified explicitly on the next line, which re-measures the
                // text and restyles the TextBlock.
                FontNonZoom.Family = Font_SL.ToFontFamily_WithExtraSymbols("Arial");
                VR.NotifyFontChanged();
                Publisher.Publisher.AddWarning("The template requested the font '" + font_supportFamilyOnly + "', which was not installed on your computer. Arial was used instead");
            }
        }
    }







    /// <summary>
    /// Visual representation of a labelitem.<para/>
    /// There are separate sizes and positions in canvas (zoomed) and image (template) coords.
    /// They are kept in sync by methods of this VR class.  The classes are therefore loosely coupled.
    /// </summary>
    public class TemplateItemVR
    {
        /// <summary>
        /// Null when no TextBlock was requested. Positions and measurements are still tracked in
        /// the fields below, so layout queries work without any UI.
        /// </summary>
        TextBlock _control;
        internal TextBlock Control
        {
            get { return _control; }
        }
        public double CanvasTop { get { return _canvasTop; } }
        public double CanvasLeft { get { return _canvasLeft; } }



        internal PointInt LocationTopCentre_Control
        {
            get
            {
                // Y is the canvas top rounded to an int, and X is the stored integer centre.
                return new PointInt(this.CentreX_Control,
                    (int)Math.Round(CanvasTop));
            }
            set
            {
                // Top is applied before the centre, and setting the centre recomputes canvas left
                // from the current width.
                SetCanvasTop(value.Y);
                SetCentreX(value.X);
            }
        }


        internal readonly TemplateItem Parent;
        /// <summary>
        /// The centre is the stored anchor, and canvas left is always derived from it. Example:
        /// centre 100 and width 41 give left 79.5.
        /// </summary>
        internal int CentreX_Control//centre is used instead of top left because many more things need to be centered in the image.
        {
            get { return _centreX; }
        }
        int _centreX;


        public bool HasControl
        {
            get { return _control != null; }
        }

        public void NotifyTextChanged()
        {
            // Centre X is cached before re-measuring and re-applied afterwards, so the label grows
            // or shrinks around its centre. Example: width 40→60 at centre 100 moves left from 80
            // to 70.
            int xcentreCached = CentreX_Control;
            if (_control != null)
            {
                _control.Text = Parent.Text;
            }
            RefreshCalc();
            //any change in center requires refresh of others
            SetCentreX(xcentreCached, true);
        }


        public void NotifyFontChanged()
        {
            var f = Parent.FontNonZoom;
            if (_control != null)
            {
                // Copies every font attribute onto the TextBlock, then re-measures the text and
                // re-derives canvas left and top from the stored centre and top.
                _control.FontFamily = new System.Windows.Media.FontFamily(f.Family.Source);
                _control.FontSize = f.Size;
                _control.FontStyle = f.Style;
                _control.FontWeight = f.Weight;
                _control.TextDecorations = f.Underline ? TextDecorations.Underline : null;
            }
            RefreshCalc();

            RefreshCanvas();
        }

        internal void RefreshCanvas()
        {
            // Re-derives canvas left from the centre using the current width, and re-applies the
            // top to the TextBlock.
            SetCentreX(CentreX_Control);
            SetCanvasTop(CanvasTop);
        }

        double _canvasTop = 1;
        double _canvasLeft = 1;

        void SetCanvasTop(double top)
        {
            _canvasTop = top;
            if (_control != null)
            {
                Canvas.SetTop(_control, top);
            }
        }

        void SetCanvasLeft(double left)
        {
            // Left is converted to an integer centre by adding half the current width, and the
            // centre then fixes the left. Example: left 0 and width 41 give round(20.5) = 20 under
            // round-half-to-even, so the stored left becomes -0.5.
            SetCentreX((int)Math.Round(left + GetWidth() / 2));
        }

        /// <summary>
        /// the centre is forced, to any original val, so really the control coordinate only depends upon width.
        /// </summary>
        /// <param name="val"></param>
        internal void SetCentreX(int val)
        {
            SetCentreX(val, false);
        }
        /// <summary>
        /// the centre is forced, to any original val, so really the control coordinate only depends upon width.
        /// </summary>
        /// <param name="val"></param>
        internal void SetCentreX(int val, bool forceEvent)
        {
            var willCauseEvent = val != _centreX || forceEvent;
            _centreX = val;
            var wdth = GetWidth();
            // Integer centre minus half the measured width, kept as a double.
            double canvasLeft = _centreX - (wdth / 2);
            _canvasLeft = canvasLeft;
            if (_control != null)
            {
                Canvas.SetLeft(_control, this._canvasLeft);
            }
        }
        private void RefreshCalc()
        {
            // Measures Parent.Text in Parent's font at Font_SL.Size, using the invariant culture
            // and left-to-right flow. GetWidth and GetHeight read this result, so it must run
            // after any change to text or font.
            sizeCalculator = new FormattedText(Parent.Text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(Parent.FontNonZoom.Family, Parent.FontNonZoom.Style,
                Parent.FontNonZoom.Weight, new FontStretch()), Parent.FontNonZoom.Size, new SolidColorBrush());
        }

        System.Windows.Media.FormattedText sizeCalculator;

        internal TemplateItemVR(bool createControl, TemplateItem par, double left, double top)
        {
            // Parent is set first because RefreshCalc reads its text and font.
            this.Parent = par;
            if (createControl)
            {
                this._control = new TextBlock();
            }
            // The text is measured before SetCanvasLeft because that call needs the width. Both
            // Notify calls then sync the TextBlock, if there is one, and re-measure.
            RefreshCalc();
            SetCanvasLeft(left);
            SetCanvasTop(top);
            NotifyFontChanged();
            NotifyTextChanged();
        }

        public void GenerateControl()
        {
            // Replaces any existing TextBlock with a new one. Passing CanvasLeft back through
            // SetCanvasLeft recovers the same integer centre, because left plus half the width is
            // that centre.
            this._control = new TextBlock();
            SetCanvasLeft(CanvasLeft);
            SetCanvasTop(CanvasTop);
            NotifyFontChanged();
            NotifyTextChanged();
        }



        public double GetHeight()
        {
            return sizeCalculator.Height;
        }


        public double GetWidth()
        {
            // Trailing spaces count toward the width, so they shift the centring.
            return sizeCalculator.WidthIncludingTrailingWhitespace;
        }



        /// <summary>
        /// In image coordinates.
        /// </summary>
        internal double GetBaselineY()
        {
            // Adds the measured baseline offset to the item's image top.
            return this.sizeCalculator.Baseline + this.Parent.Location_YTop_Image;
        }
        /// <summary>
        /// In image coordinates
        /// </summary>
        internal double GetTopOfCapM()
        {
            // Example: baseline 16, GetCapsHeight 0.7, em size 20 and top 100 give 16 − 14 + 100 =
            // 102.
            return (this.sizeCalculator.Baseline - (Parent.FontNonZoom.GetCapsHeight() * Parent.FontEmSize)) + this.Parent.Location_YTop_Image;
        }


        internal double GetHeightToBottomOfDescent()
        {
            // A height in the same units as the em size. It is not offset by the item's location.
            return Parent.FontNonZoom.GetLineSpacingOfBottomLine() * Parent.FontEmSize;
        }

        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="addAbove">height added above the canvas top</param>
        /// <param name="addBelow">height added below the text</param>
        /// <returns></returns>
        public Rect GetBounds(int addAbove, int addBelow)
        {
            // Example: left 79.5, top 50, addAbove 3, addBelow 2, width 41 and height 20 give a
            // rect at (79.5, 47) sized 41×25.
            return new Rect(this.CanvasLeft, this.CanvasTop - addAbove, GetWidth(), GetHeight() + addAbove + addBelow);
        }
    }
}
