/*
 * Models a template text label as two linked objects. TemplateItem holds the data-contract state:
 * key, default text, font and top-centre position. TemplateItemVR holds the measured canvas
 * geometry and an optional WPF TextBlock. Until GenerateLabel attaches a TemplateItemVR, position
 * reads and writes use TemplateItem's own fields; after that they are routed to the VR. Text and
 * font changes flow into the VR through NotifyTextChanged and NotifyFontChanged, which re-measure
 * with FormattedText and re-place the label around a fixed horizontal centre.
 */
using System;
using System.Runtime.Serialization;
using DRWPF.SydeRio;
using DRWPF.WCF;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace DRWPF.Templates
{
    /// <summary>
    /// DataContractSerializer skips constructors and field initializers, so after reading,
    /// PostDeser is what builds the VR and moves the position held in the fallback fields into it.
    /// </summary>
    [DataContract]
    public class TemplateItem : IDeepCloneable
    {
        #region Serialization/Non-Serialized Properties
        /// <summary>
        /// Point size of the current font, kept in step with _fontNonZoom by SetFont and by the
        /// Ser_FontNonZoom setter.
        /// </summary>
        private float _fontEmSize;
        private Font_SL _fontNonZoom;

        private const int mostRecentTIFileVersion = 1;

        public float FontEmSize
        {
            get
            {
                return _fontEmSize;
            }
        }
        public Font_SL FontNonZoom
        {
            get
            {
                return _fontNonZoom;
            }
        }
        [DataMember(Name = "Key")]
        public string key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = GenMethods.RemoveNonValidXMLCharacters(value);
            }
        }
        /// <summary>
        /// The setter writes X before Y, and each write may raise its own change event.
        /// </summary>
        public PointInt LocationTopCentre
        {
            get
            {
                return new PointInt(Location_CentreX_Image, Location_YTop_Image);
            }
            set
            {
                Location_CentreX_Image = value.X;
                Location_YTop_Image = value.Y;
            }
        }
        /// <summary>
        /// Uses the fallback field while VR is null and the VR's canvas top otherwise; the VR
        /// getter rounds that top to an int.
        /// </summary>
        internal int Location_YTop_Image
        {
            get
            {
                if (VR == null)
                    return defaultLocation_YTop_Image;
                else
                    return VR.LocationTopCentre_Control.Y;
            }
            set
            {
                // The old value is read through the same getter, so the comparison uses the same
                // source (field or VR) as the new value; writing 40 over 40 raises nothing.
                int old = Location_YTop_Image;

                if (VR == null)
                    defaultLocation_YTop_Image = value;
                else
                    VR.LocationTopCentre_Control = new PointInt(Location_CentreX_Image, value);

                if (old != Location_YTop_Image && LocationYChanged != null)
                    LocationYChanged(this, new EventArgs_ChangedGeneric<int>(old, Location_YTop_Image));
            }
        }
        /// <summary>
        /// Same routing as Location_YTop_Image: the fallback field without a VR, the VR's stored
        /// centre X with one.
        /// </summary>
        public int Location_CentreX_Image
        {
            get
            {
                if (VR == null)
                    return defaultLocation_CentreX_Image;
                else
                    return VR.CentreX_Control;
            }
            set
            {
                int old = Location_CentreX_Image;

                if (VR == null)
                    defaultLocation_CentreX_Image = value;
                else
                    VR.SetCentreX(new PointInt(value, 0).X);

                if (old != Location_CentreX_Image && LocationXChanged != null)
                    LocationXChanged(this, new EventArgs_ChangedGeneric<int>(old, Location_CentreX_Image));
            }
        }
        /// <summary>
        /// The DefaultText setter updates this through SetText, while the constructor assigns it
        /// directly without notifying any VR.
        /// </summary>
        string _text = "";
        public string Text { get { return _text; } }
        [DataMember(Name = "DefTxt")]
        public string DefaultText
        {
            get
            {
                return _defaultText;
            }
            // SetText comes after the assignment, so the displayed text is the value as stored in
            // _defaultText.
            set
            {
                _defaultText = GenMethods.RemoveNonValidXMLCharacters(value);
                SetText(_defaultText);
            }
        }
        internal TemplateItemVR VR
        {
            get
            {
                return _VR;
            }
            set
            {
                _VR = value;
            }
        }
        #endregion

        #region Events
        public event EventHandler<EventArgs_ChangedGeneric<int>> LocationXChanged;
        public event EventHandler<EventArgs_ChangedGeneric<int>> LocationYChanged;
        #endregion

        #region Private Fields
        private string _key, _defaultText;
        private int defaultLocation_YTop_Image;
        private int defaultLocation_CentreX_Image;
        private TemplateItemVR _VR;
        #endregion

        internal bool suppressMovedEvent = false;

        /// <summary>
        /// Shared by every TemplateItem; when set, PostDeser fills an empty Text from the key.
        /// </summary>
        public static bool EditModeOn;

        #region Ser-Only Props
        /// <summary>
        /// The setter also copies value.Size into _fontEmSize but does not notify a VR; a VR built
        /// later reads the font when it is constructed.
        /// </summary>
        [DataMember(Name = "Font")]
        public DRWPF.SydeRio.Font_SL Ser_FontNonZoom
        {
            get
            {
                return _fontNonZoom;
            }
            set
            {
                _fontNonZoom = value;
                this._fontEmSize = value.Size;
            }
        }
        /// <summary>
        /// On read, VR is normally still null, so both coordinates land in the fallback fields
        /// until PostDeser calls GenerateLabel.
        /// </summary>
        [DataMember(Name = "TopCentre")]
        public String Ser_LocationTopCentre
        {
            get
            {
                return new PointInt(Location_CentreX_Image, Location_YTop_Image).ToString();
            }
            set
            {
                var loc = PointInt.FromString(value);
                Location_CentreX_Image = loc.X;
                Location_YTop_Image = loc.Y;
            }
        }
        #endregion


        #region Constructors
        /// <summary>
        /// Leaves font, key and VR unset; members that go through VR or the font need SetFont and
        /// GenerateLabel first.
        /// </summary>
        public TemplateItem()
        {
        }
        
        /// <summary>
        /// Positions are written while VR is still null, so they go to the fallback fields. SetFont
        /// then sets the font the measurement needs, and GenerateLabel copies the stored position
        /// into the new VR.
        /// </summary>
        public TemplateItem(Font_SL thefont_Zoomed, string defTxt, string uniqueKey, int top_image, int xCentre_image, bool generateLabelControl)
        {
            key = uniqueKey;
            _text = defTxt;
            Location_CentreX_Image = xCentre_image;
            Location_YTop_Image = top_image;

            SetFont(thefont_Zoomed);
            GenerateLabel(generateLabelControl);

        }
        #endregion

        #region Methods
        /// <summary>
        /// These narrow overloads change one aspect and keep the rest from the current
        /// _fontNonZoom, so a font must already be set.
        /// </summary>
        internal void SetFont(FontFamily newFF)
        {
            SetFont(newFF, this._fontNonZoom.Weight, this._fontNonZoom.Style, this._fontNonZoom.Size, this._fontNonZoom.Underline);
        }
        internal void SetFont(float newFontSizeInPoints)
        {
            SetFont(this._fontNonZoom.Family, this._fontNonZoom.Weight, this._fontNonZoom.Style, newFontSizeInPoints, this._fontNonZoom.Underline);
        }
        internal void SetFont(Font_SL newFont)
        {
            SetFont(newFont.Family, newFont.Weight, newFont.Style, newFont.Size, newFont.Underline);
        }
        /// <summary>
        /// The new font is built from the size just stored in _fontEmSize, keeping the two in step;
        /// any VR then re-measures and re-places the text.
        /// </summary>
        internal void SetFont(FontFamily ff, FontWeight fw, FontStyle fs, float newFontSizeInPoints,bool fu)
        {
            this._fontEmSize = newFontSizeInPoints;
            Font_SL newFont = new Font_SL(ff, fs, fw, this.FontEmSize,fu);

            this._fontNonZoom = newFont;

            if (VR != null)
                VR.NotifyFontChanged();
        }
        /// <summary>
        /// LocationTopCentre is read before VR is replaced, so the position comes from the previous
        /// VR if there is one, otherwise from the fallback fields. The new VR starts at 0,0 and is
        /// then moved.
        /// </summary>
        internal void GenerateLabel(bool generateControl)
        {
            TemplateItemVR t = new TemplateItemVR(generateControl, this, 0, 0);
            t.LocationTopCentre_Control = this.LocationTopCentre;

            VR = t;
        }
        internal void SetText(string newText)
        {
            // Unchanged text returns early, so there is no re-measure and no events.
            if (!String.Equals(_text, newText))
            {
                _text = String.Copy(newText);

                if (VR != null)
                    VR.NotifyTextChanged();

            }
        }      
        #endregion

        /// <summary>
        /// Top is the item's top minus addHeightAbove; Bottom is Top plus the VR's measured height
        /// and both additions. For example, top 100, above 5, below 3 and height 20 give Top 95 and
        /// Bottom 123.
        /// </summary>
        internal Pair_Y GetTopAndBottom_ReadModeOnly(float dpi, int addHeightAbove, int addHeightBelow)
        {
            var pair = new Pair_Y();

            pair.Top = (int)LocationTopCentre.Y - addHeightAbove;

            float height = (float)_VR.GetHeight() + (float)addHeightAbove + (float)addHeightBelow;
            pair.Bottom = pair.Top + height;

            return pair;
        }

        public override string ToString()
        {
            return String.Copy(key);
        }

        #region IDeepCloneable Members

        /// <summary>
        /// MemberwiseClone shares events and VR with the original. The clone therefore clears its
        /// handlers and VR, rebuilds its font and key, copies the position into its fallback
        /// fields, then gets its own VR, with a control only if the original's VR has one.
        /// </summary>
        public IDeepCloneable DeepClone()
        {
            TemplateItem newTI = (TemplateItem)this.MemberwiseClone();
            newTI.LocationXChanged = null;
            newTI.LocationYChanged = null;

            newTI.VR = null;
            newTI.SetFont(this._fontNonZoom.Family, this._fontNonZoom.Weight, this._fontNonZoom.Style, FontEmSize, this.FontNonZoom.Underline);
            newTI.key = String.Copy(key);
            newTI.LocationTopCentre = this.LocationTopCentre;
            newTI.GenerateLabel(VR.HasControl);
            return newTI;
        }

        /// <summary>
        /// Runs after DataContractSerializer fills the members and always creates a VR with a
        /// TextBlock. With EditModeOn and no text read, the text is derived from the key.
        /// </summary>
        [OnDeserialized]
        public void PostDeser(StreamingContext context)
        {
            GenerateLabel(true);

            if(EditModeOn && String.IsNullOrEmpty(Text))
                SetText(Translation.ConvertTemplateItemKeyToText(key));
        }
        #endregion

    }
    /// <summary>
    /// The stored anchor is the horizontal centre _centreX, and the canvas left is derived as
    /// centre minus half the measured width. A text or font change therefore grows the label
    /// equally to both sides; centre 100 and width 40 give left 80.
    /// </summary>
    public class TemplateItemVR
    {
        private TextBlock _control;
        internal TextBlock Control { get { return _control; } }
        internal readonly TemplateItem Parent;
        private double _canvasTop = 1, _canvasLeft = 1, _canvasBottom;
        public double CanvasTop { get { return _canvasTop; } }
        public double CanvasLeft { get { return _canvasLeft; } }

        public event EventHandler TopOrBottomChanged;
        public event EventHandler LeftChanged;


        /// <summary>
        /// Measurement of Parent's current text and font. Every width, height and baseline query
        /// reads it, so RefreshCalc must run after each text or font change, before positions are
        /// recomputed.
        /// </summary>
        private FormattedText sizeCalculator;

        /// <summary>
        /// RefreshCalc runs first because SetCanvasLeft and SetCanvasTop measure through
        /// sizeCalculator. The given left becomes a centre: left 0 and width 40 give centre 20.
        /// </summary>
        internal TemplateItemVR(bool createControl, TemplateItem par, double left, double top)
        {
            this.Parent = par;

            if (createControl)
            {
                // Focusable with IsTabStop off lets a mouse click focus the label while keyboard
                // tab navigation skips it.
                _control = new TextBlock { Focusable = true };
                _control.SetValue(System.Windows.Controls.Control.IsTabStopProperty, false);
                _control.MouseLeftButtonUp += new MouseButtonEventHandler(_control_MouseLeftButtonUp);

            }

            RefreshCalc();
            SetCanvasLeft(left);
            SetCanvasTop(top);
            NotifyFontChanged();
            NotifyTextChanged();

        }

        void _control_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _control.Focus();
        }

        /// <summary>
        /// The setter places the top before the centre.
        /// </summary>
        internal PointInt LocationTopCentre_Control
        {
            get
            {
                return new PointInt(CentreX_Control, (int)Math.Round(this.CanvasTop));
            }
            set
            {
                SetCanvasTop(value.Y);
                SetCentreX(value.X);
            }
        }
        internal int CentreX_Control { get { return _centreX; } }

        int _centreX = 0;

        public bool HasControl { get { return _control != null; } }

        /// <summary>
        /// The old centre is kept across the re-measure and reapplied with forceEvent, so
        /// LeftChanged fires even though only the left edge moved.
        /// </summary>
        public void NotifyTextChanged()
        {
            var oldCentreX = CentreX_Control;

            if (_control != null)
                _control.Text = Parent.Text;

            RefreshCalc();
            SetCentreX(oldCentreX, true);
        }
        /// <summary>
        /// Builds a FontFamily from the source name and maps Underline to TextDecorations. It then
        /// re-measures and reapplies centre and top, so listeners see the new left and bottom.
        /// </summary>
        public void NotifyFontChanged()
        {
            var font = this.Parent.FontNonZoom;

            if (_control != null)
            {
                _control.FontFamily = new FontFamily(font.Family.Source);
                _control.FontSize = font.Size;
                _control.FontStyle = font.Style;
                _control.FontWeight = font.Weight;
                _control.TextDecorations = font.Underline ? TextDecorations.Underline : null;
            }
            RefreshCalc();
            RefreshCanvas();
        }
        /// <summary>
        /// LeftChanged always fires here; TopOrBottomChanged fires only if the height changed.
        /// </summary>
        internal void RefreshCanvas()
        {
            SetCentreX(CentreX_Control, true);
            SetCanvasTop(CanvasTop);
        }
        private void SetCanvasTop(double top)
        {
            // TopOrBottomChanged fires only when the top or the bottom really changes, so a font
            // change that alters the height raises it too.
            var eventOccurs = !(_canvasTop == top && _canvasBottom == top + GetHeight());

            _canvasTop = top;
            _canvasBottom = top + GetHeight();

            if (_control != null)
                Canvas.SetTop(_control, top);
            if (eventOccurs && TopOrBottomChanged != null)
                TopOrBottomChanged(this, null);
        }
        /// <summary>
        /// Converts a left edge to the centre it implies: left 10 and width 30 give centre 25.
        /// </summary>
        private void SetCanvasLeft(double left)
        {
            SetCentreX( (int) Math.Round( left + GetWidth() / 2.0) ) ;
        }
        internal void SetCentreX(int val)
        {
            SetCentreX(val, false);
        }
        /// <summary>
        /// Without forceEvent, LeftChanged fires only when the centre changes, but the left is
        /// recomputed and applied either way. The left may be fractional: centre 100 and width 41
        /// give 79.5.
        /// </summary>
        internal void SetCentreX(int val, bool forceEvent)
        {
            var eventOccurs = forceEvent || !(val == _centreX);

            _centreX = val;
            
            var width = GetWidth();
            var newLeft = _centreX - width / 2.0;

            _canvasLeft = newLeft;

            if (_control != null)
                Canvas.SetLeft(_control, _canvasLeft);

            if (eventOccurs && LeftChanged != null)
                LeftChanged(this, null);


        }

        /// <summary>
        /// Rebuilt from scratch from the parent's text and font; the brush only satisfies the
        /// constructor.
        /// </summary>
        private void RefreshCalc()
        {
            sizeCalculator = new System.Windows.Media.FormattedText(
              Parent.Text,
              System.Globalization.CultureInfo.InvariantCulture,
              System.Windows.FlowDirection.LeftToRight,
              new Typeface(Parent.FontNonZoom.Family, Parent.FontNonZoom.Style, Parent.FontNonZoom.Weight, new FontStretch()),
              Parent.FontNonZoom.Size,
              new SolidColorBrush());

        }
        public double GetHeight()
        {

            return sizeCalculator.Height;
        }
        /// <summary>
        /// Trailing whitespace counts toward the width, so trailing spaces shift the left edge when
        /// centring.
        /// </summary>
        public double GetWidth()
        {

            return sizeCalculator.WidthIncludingTrailingWhitespace;
        }
        /// <summary>
        /// Baseline offset within the text plus the item's top gives the baseline in image
        /// coordinates.
        /// </summary>
        internal double GetBaselineY()
        {
            return sizeCalculator.Baseline + Parent.Location_YTop_Image;
        }
        /// <summary>
        /// Moves up from the baseline by GetCapsHeight scaled by FontEmSize: baseline 15, em size
        /// 20, caps height 0.7 and top 100 give 101.
        /// </summary>
        internal double GetTopOfCapM()
        {
            return sizeCalculator.Baseline - (Parent.FontNonZoom.GetCapsHeight() * Parent.FontEmSize) + Parent.Location_YTop_Image;
        }
        /// <summary>
        /// Not added to the item's top, so this is a height rather than a position.
        /// </summary>
        internal double GetHeightToBottomOfDescent()
        {
            return (Parent.FontNonZoom.GetLineSpacingOfBottomLine() * Parent.FontEmSize);
        }

        /// <summary>
        /// The Rect starts addAbove above the canvas top, and its height adds both margins to the
        /// measured height.
        /// </summary>
        public Rect GetBounds(int addAbove, int addBelow)
        {
            return new Rect(CanvasLeft, CanvasTop - addAbove, GetWidth(), GetHeight() + addAbove + addBelow);
        }
    }
}
