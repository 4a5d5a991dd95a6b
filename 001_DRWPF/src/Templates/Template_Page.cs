using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using DRWPF.SydeRio;
using System.Runtime.Serialization;
using DRWPF.HighLevel;

namespace DRWPF.Templates
{
    /// <summary>
    /// A single Page's Template. Holds the list of LayoutLabelItem (LLIs) of arbitraryText,
    /// the locations where bell described by the music can be put,
    /// and the definition of margins.
    /// </summary>
    [DataContract]
    public class Template_Page : IDeepCloneable
    {

        #region Private/Internal Fields

        // For serialisation (backwards-compatible)
        private const int mostRecentTemplatePageFileVersion = 1;        // this must be edited every time the file structure changes.

        private ObservableCollection2<TemplateItem> _labelItems;

        private SizeInt _canvasSize;
        private bool _musicOnThisPage;
        private RectangleInt _musicLocation;
        internal bool suppressSetMusicAreaMethods;  // Used to suppress the recalculation of the music area
        private MarginLoc _marginLWidth;
        private MarginLoc _marginRWidth;
        private MarginLoc _marginTopWidth;
        private MarginLoc _marginBottomWidth;
        private MarginLoc _marginBottomWidth_FromText;
        private MarginLoc _marginTopWidth_FromText;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the list of LayoutLabelItems (LLIs) defined on this template.
        /// NON-SERIALISED.
        /// </summary>
        public ObservableCollection2<TemplateItem> LabelItems => _labelItems;

        /// <summary>
        /// Gets or sets the size of this layout template canvas.
        /// Serialised separately as Ser_CanvasSize.
        /// </summary>
        public SizeInt CanvasSize
        {
            get { return _canvasSize; }
            set
            {
                // Both dimensions must be at least one pixel, otherwise this throws and leaves the
                // size and margin limits unchanged.
                if (value.Height < 1 || value.Width < 1) { throw new Exception("The canvas size cannot be thinner or shorter than one pixel"); }
                _canvasSize = value;
                //Reset the max margin barriers:
                bool saveReset;
                // Changing a MaxValue can raise the margin Modified events, which would
                // recalculate the music area once per margin. The flag is saved and restored so
                // those six changes trigger no recalculation and any suppression the caller set is
                // kept.
                saveReset = suppressSetMusicAreaMethods;
                suppressSetMusicAreaMethods = true;
                // The left and right margins may each take just under half the width. For example,
                // a width of 800 gives a maximum of 399 each. Math.Max keeps the limit at 0 for a
                // one-pixel canvas, where 1/2-1 would be -1.
                MarginLWidth.MaxValue = Math.Max((_canvasSize.Width / 2) - 1, 0);
                MarginRWidth.MaxValue = Math.Max((_canvasSize.Width / 2) - 1, 0);
                // The top and bottom margins may each take just under a quarter of the height. For
                // example, a height of 1100 gives a maximum of 274.
                MarginTopWidth.MaxValue = Math.Max((_canvasSize.Height / 4) - 1, 0);
                MarginBottomWidth.MaxValue = Math.Max((_canvasSize.Height / 4) - 1, 0);
                MarginTopWidth_FromText.MaxValue = Math.Max((_canvasSize.Height / 4) - 1, 0);
                MarginBottomWidth_FromText.MaxValue = Math.Max((_canvasSize.Height / 4) - 1, 0);
                suppressSetMusicAreaMethods = saveReset;
                // Labels are clamped into the new canvas before the music area is worked out, so
                // the gaps are measured from positions that lie on the page.
                ForceLLILocationsWithinBoundries();
                SetMusicArea();
                CanvasSizeChanged?.Invoke(null, null);
            }
        }
        /// <summary>
        /// Serialisable version of CanvasSize. Serialised as "CanvasSize".
        /// </summary>
        [DataMember(Name = "CanvasSize")]
        public string Ser_CanvasSize
        {
            get { return CanvasSize.ToString(); }
            // This writes the field directly, without the margin limits, clamping or events.
            // During deserialisation the margins and labels do not exist yet.
            // DeserialisationFinished later passes this value through the CanvasSize setter.
            set { _canvasSize = SizeInt.FromString(value); }
        }

        /// <summary>
        /// The user-defined space between each row (of a given segment) where the outer-most bells' (of) the same rows... in bottom-most and top-most segments) should be.
        /// </summary>
        [DataMember(Name = "SB_Rows")]
        public int spaceBetweenRowsHeight_SameSections = 38;

        /// <summary>
        /// The user-defined space between the rows of one segment and the rows of the next segment.
        /// </summary>
        [DataMember(Name = "SB_Sections")]
        public int spaceBetweenRowsHeight_DiffSections = 100;

        /// <summary>
        /// The user-defined space between subrows in a row.
        /// </summary>
        [DataMember(Name = "SB_SubRows")]
        public int spaceBetweenSubrows = 19;


        /// <summary>
        /// Indicates whether or not this page has a music symbol on it.
        /// </summary>
        public bool MusicOnThisPage
        {
            get { return _musicOnThisPage; }
            set
            {
                if (_musicOnThisPage == value) { return; }
                _musicOnThisPage = value;
                // Turning music on lifts any suppression and recalculates the music area at once.
                if (value) {
                    suppressSetMusicAreaMethods = false;
                    SetMusicArea();
                }
                else
                {
                    // Turning music off freezes the area as a 1x1 placeholder at the origin. Later
                    // label or margin changes leave it there until music is turned on again.
                    suppressSetMusicAreaMethods = true;
                    MusicLocation = new RectangleInt(0, 0, 1, 1);
                }
            }
        }

        /// <summary>
        /// The music location, set by the music area calculation methods of this class.
        /// </summary>
        internal RectangleInt MusicLocation
        {
            private set
            {
                _musicLocation = value;
                // This is raised on every assignment, even when the rectangle is unchanged.
                MusicLocationChanged?.Invoke(null, null);
            }
            get { return _musicLocation; }
        }

        /// <summary>
        /// Forces the top-most edge of each label to be within the label boundaries.
        /// </summary>
        private void ForceLLILocationsWithinBoundries()
        {
            foreach (TemplateItem lli in LabelItems)
            {
                // The top-centre anchor is clamped to the canvas rectangle from (0,0). The rest of
                // the label can still extend past the edge.
                lli.LocationTopCentre = GenMethods.MoveWithinBoundaries(new RectangleInt(new PointInt(0, 0), CanvasSize), lli.LocationTopCentre);
            }
        }
        #endregion

        #region Public Non-serialised Calculated properties

        internal event EventHandler<EventArgs> CanvasSizeChanged;
        internal event EventHandler<EventArgs> MusicLocationChanged;
        /// <summary>
        /// Indicates whether there is enough mid-page location for Page bell music. Check this before sending requesting bellMusic to go on a Page.
        /// </summary>
        public bool RoomForMusicOnPage { get; private set; }

        /// <summary>
        /// Gets the margin between the left of the canvas and the label. Read-only; cannot set. Set with SetMargins.
        /// </summary>
        public MarginLoc MarginLWidth => _marginLWidth;

        /// <summary>
        /// Lengthwise position in canvas of left margin.
        /// </summary>
        public int MarginLPos => (int)MarginLWidth;

        /// <summary>
        /// Gets the margin between the right of the canvas and the label. Read-only; cannot set. Set with SetMargins.
        /// </summary>
        public MarginLoc MarginRWidth => _marginRWidth;

        /// <summary>
        /// Lengthwise position in canvas of right margin.
        /// </summary>
        public int MarginRPos => CanvasSize.Width - MarginRWidth;

        /// <summary>
        /// Gets the margin between the top of the canvas and the label. Read-only; cannot set. Set with SetMargins.
        /// </summary>
        public MarginLoc MarginTopWidth => _marginTopWidth;

        /// <summary>
        /// Lengthwise position in canvas of top margin.
        /// </summary>
        public int MarginTopPos => (int)MarginTopWidth;

        /// <summary>
        /// Gets the margin between the bottom of the canvas and the label. Read-only; cannot set. Set with SetMargins.
        /// </summary>
        public MarginLoc MarginBottomWidth => _marginBottomWidth;

        /// <summary>
        /// Lengthwise position in canvas of bottom margin.
        /// </summary>
        public int MarginBottomPos => CanvasSize.Height - MarginBottomWidth;
        public MarginLoc MarginBottomWidth_FromText => _marginBottomWidth_FromText;
        public MarginLoc MarginTopWidth_FromText => _marginTopWidth_FromText;
        #endregion

        #region Serialised Properties

        [DataMember(Name = "Items")]
        public IEnumerable<TemplateItem> Ser_Items { get; set; }
        [DataMember(Name = "MWidth_L")]
        public int Ser_MarginLWidth { get; set; }
        [DataMember(Name = "MWidth_R")]
        public int Ser_MarginRWidth { get; set; }
        [DataMember(Name = "MWidth_T")]
        public int Ser_MarginTopWidth { get; set; }
        [DataMember(Name = "MWidth_B")]
        public int Ser_MarginBottomWidth { get; set; }
        /// <summary>
        /// Serialised version of MarginTopWidth_FromText. Optional.
        /// </summary>
        [DataMember(Name = "MWidth_T_FT", IsRequired = false)]
        public int Ser_MarginTopWidth_FromText { get; set; }
        /// <summary>
        /// Serialised version of MarginBottomWidth_FromText. Optional.
        /// </summary>
        [DataMember(Name = "MWidth_B_FT", IsRequired = false)]
        public int Ser_MarginBottomWidth_FromText { get; set; }
        [DataMember(Name = "MusicOnPage")]
        public bool Ser_MusicOnPage { get; set; }
        /// <summary>
        /// Read mode uses this to measure label text. The constructor always sets it to 96.
        /// </summary>
        internal int dpi = 96;
        #endregion

        #region Constructors and Factory Constructors


        /// <summary>
        /// This Constructor, which is intended for loading in a template from the database should not be used anywhere else as it uses environment-specific non-static components.
        /// </summary>
        /// <param name="canvasSize"></param>
        /// <param name="layoutLabelItems"></param>
        /// <param name="marginL_Width"></param>
        /// <param name="marginR_Width"></param>
        /// <param name="marginBottom_Width"></param>
        /// <param name="marginTop_Width"></param>
        public Template_Page(IEnumerable<TemplateItem> layoutLabelItems, int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText, int distBetwnRows_SameSection, int distBetwnRows_DiffSect, int distBetwnSubRows,SizeInt canvasSize)
        {
            spaceBetweenRowsHeight_DiffSections = distBetwnRows_DiffSect;
            spaceBetweenRowsHeight_SameSections = distBetwnRows_SameSection;
            spaceBetweenSubrows = distBetwnSubRows;
            dpi = 96;

            Template_PageCommon(layoutLabelItems, marginL_Width, marginR_Width, marginBottom_Width, marginTop_Width, marginBottom_Width_FromText, marginTop_Width_FromText, canvasSize, true, false);
        }

        /// <summary>
        /// The order matters. Margins must exist before handlers are attached to them. The
        /// collection handler must be attached before AddRange so that each added item gets its own
        /// handlers. CanvasSize is set after the labels so that they are clamped and the area is
        /// calculated with them. The suppression flag is applied last, so this call still
        /// calculates the area once.
        /// </summary>
        public void Template_PageCommon(IEnumerable<TemplateItem> layoutLabelItems, int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText,int marginTop_Width_FromText, SizeInt canvasSize, bool musikOnThisPage,bool suppressTheSetMusicAreaMethods)
        {
            _musicOnThisPage = musikOnThisPage;
            SetMargins(marginL_Width, marginR_Width, marginBottom_Width, marginTop_Width, marginBottom_Width_FromText, marginTop_Width_FromText);
            _labelItems = new ObservableCollection2<TemplateItem>();
            if (TemplateItem.EditModeOn)
            {
                LoadEventsAndDelegates();
            }
            // ToList enumerates the source once, so a lazy or null-free sequence is read a single
            // time. A null sequence throws here.
            LabelItems.AddRange(layoutLabelItems.ToList());
            CanvasSize = canvasSize;
            suppressSetMusicAreaMethods = suppressTheSetMusicAreaMethods;

        }
        #endregion



        #region Serialisation-Specific Methods

        /// <summary>
        /// Called immediately prior to serialisation.
        /// </summary>
        /// <param name="context">Streaming context, unused here.</param>
        [OnSerializing]
        public void PrepareSerialisation(StreamingContext context)
        {
            //populate the serialisation properties
            Ser_Items = _labelItems;
            // The margins are stored as plain ints, so their limits are not saved. The limits are
            // rebuilt from the canvas size on load.
            Ser_MarginBottomWidth = (int)MarginBottomWidth;
            Ser_MarginLWidth = (int)MarginLWidth;
            Ser_MarginRWidth = (int)MarginRWidth;
            Ser_MarginTopWidth = (int)MarginTopWidth;
            Ser_MarginBottomWidth_FromText = (int)MarginBottomWidth_FromText;
            Ser_MarginTopWidth_FromText = (int)MarginTopWidth_FromText;
            Ser_MusicOnPage = MusicOnThisPage;
        }

        /// <summary>
        /// Called immediately after deserialisation is complete.
        /// </summary>
        /// <param name="context">Unused streaming context.</param>
        [OnDeserialized]
        public void DeserialisationFinished(StreamingContext context)
        {
            // Margins that are missing from older files deserialise as 0.
            Template_PageCommon(Ser_Items, Ser_MarginLWidth, Ser_MarginRWidth, Ser_MarginBottomWidth, Ser_MarginTopWidth, Ser_MarginBottomWidth_FromText, Ser_MarginTopWidth_FromText, _canvasSize, Ser_MusicOnPage, false);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the margin values. Each margin has a minimum of 0; its maximum is set from the canvas size.
        /// </summary>
        /// <param name="marginL_Width"></param>
        /// <param name="marginR_Width"></param>
        /// <param name="marginBottom_Width"></param>
        /// <param name="marginTop_Width"></param>
        /// <param name="marginBottom_Width_FromText"></param>
        /// <param name="marginTop_Width_FromText"></param>
        private void SetMargins(int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText)
        {
            // Each margin starts with a minimum of 0 and with its maximum equal to its own value.
            // The CanvasSize setter widens these maxima afterwards.
            _marginLWidth = new MarginLoc(0, marginL_Width, marginL_Width, Side.Left);
            _marginRWidth = new MarginLoc(0, marginR_Width, marginR_Width, Side.Right);
            _marginBottomWidth = new MarginLoc(0, marginBottom_Width, marginBottom_Width, Side.Bottom);
            _marginTopWidth = new MarginLoc(0, marginTop_Width, marginTop_Width, Side.Top);
            _marginTopWidth_FromText = new MarginLoc(0, marginTop_Width_FromText, marginTop_Width_FromText, Side.Top);
            _marginBottomWidth_FromText = new MarginLoc(0, marginBottom_Width_FromText, marginBottom_Width_FromText, Side.Bottom);
        }

        private void LoadEventsAndDelegates()
        {
            LabelItems.CollectionChanged_Suppressable += LoadItemEventsAndDelegates;
            MarginLWidth.Modified += LayoutSheet_Page_MarginsChanged;
            MarginRWidth.Modified += LayoutSheet_Page_MarginsChanged;
            MarginBottomWidth.Modified += LayoutSheet_Page_MarginsChanged;
            MarginTopWidth.Modified += LayoutSheet_Page_MarginsChanged;
            MarginBottomWidth_FromText.Modified += LayoutSheet_Page_MarginsChanged;
            MarginTopWidth_FromText.Modified += LayoutSheet_Page_MarginsChanged;
        }
        private void UnloadEventsAndDelegates()
        {
            LabelItems.CollectionChanged_Suppressable -= LoadItemEventsAndDelegates;
            MarginLWidth.Modified -= LayoutSheet_Page_MarginsChanged;
            MarginRWidth.Modified -= LayoutSheet_Page_MarginsChanged;
            MarginBottomWidth.Modified -= LayoutSheet_Page_MarginsChanged;
            MarginTopWidth.Modified -= LayoutSheet_Page_MarginsChanged;
            MarginBottomWidth_FromText.Modified -= LayoutSheet_Page_MarginsChanged;
            MarginTopWidth_FromText.Modified -= LayoutSheet_Page_MarginsChanged;
            foreach (TemplateItem lli in LabelItems)
            {
                UnloadItemEventsDelegates(lli);
            }

        }
        private void LoadItemEventsAndDelegates(object sender, NotifyCollectionChangedEventArgs2<TemplateItem> e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (TemplateItem lli in e.NewItems)
                {
                    LoadItemEventsAndDelegates(lli);
                }
            }
            // This runs for every kind of collection change, including removals, so the area stays
            // current when labels go away.
            SetMusicArea_EditMode();
        }
        private void LoadItemEventsAndDelegates(TemplateItem lli)
        {
            lli.VR.TopOrBottomChanged += SetMusicArea;
            lli.VR.LeftChanged += SetMusicArea;
        }
        private void UnloadItemEventsDelegates(TemplateItem lli)
        {
            lli.VR.TopOrBottomChanged -= SetMusicArea;
            lli.VR.LeftChanged -= SetMusicArea;
        }



        /// <summary>
        /// Called from the ViewRectEdited delegate.
        /// </summary>
        /// <param name="nullMe"></param>
        /// <param name="nullMe2"></param>
        internal void SetMusicArea(object nullMe, EventArgs nullMe2)
        {
            if (TemplateItem.EditModeOn)
            {
                SetMusicArea_EditMode();
                return;
            }

            SetMusicArea_ReadMode();
        }
        /// <summary>
        /// Calls SetMusicArea_EditMode when in edit mode, otherwise SetMusicArea_ReadMode.
        /// Called by the constructor, where the item delegates have not been set up yet.
        /// </summary>
        internal void SetMusicArea()
        {
            if (TemplateItem.EditModeOn)
            {
                SetMusicArea_EditMode();
                return;
            }

            SetMusicArea_ReadMode();
        }



        /// <summary>
        /// Called when editing, not for read-only tests which is done in SetMusicArea_ReadMode
        /// </summary>
        private void SetMusicArea_EditMode()
        {
            // Reassigning the same value still raises MusicLocationChanged, so listeners redraw
            // without a recalculation.
            if (suppressSetMusicAreaMethods) { MusicLocation = MusicLocation; return; }
            try
            {
                // Only labels with visible text and a view rectangle take up vertical space. Each
                // one is expanded by the from-text margins.
                var VRectsInOrder = LabelItems.Where(a => a.VR != null && !string.IsNullOrWhiteSpace(a.Text)).Select(a => RectangleInt.FromExpandedRect(a.VR.GetBounds((int)MarginBottomWidth_FromText, (int)MarginTopWidth_FromText))).ToArray();
                // Gap starts are the top margin line plus the bottom of each label.
                var topSideOfNextRow = new int[VRectsInOrder.Length + 1];
                topSideOfNextRow[0] = MarginTopPos;
                GenMethods.CopyArrayContentsAcross(ref topSideOfNextRow, 1, VRectsInOrder.Select(a => a.Bottom));
                // Gap ends are the bottom margin line plus the top of each label.
                var bottomSideOfPreviousRow = new int[VRectsInOrder.Length + 1];
                bottomSideOfPreviousRow[0] = MarginBottomPos;
                GenMethods.CopyArrayContentsAcross(ref bottomSideOfPreviousRow, 1, VRectsInOrder.Select(a => a.Top));
                int selectingIndex;
                int selectedIndex;
                var heightOfMaxGap = MaxGap(topSideOfNextRow, bottomSideOfPreviousRow, out selectingIndex, out selectedIndex);
                int right = MarginRPos, left = MarginLPos;
                int width = right - left;

                // The Y of the area is the chosen gap start, and its height is the gap length. The
                // width always spans the left and right margin lines.
                MusicLocation = new RectangleInt(left, selectingIndex, width, heightOfMaxGap);
                // A boundary that falls strictly inside the chosen gap means labels overlap it, so
                // music is reported as not fitting.
                if (topSideOfNextRow.Concat(bottomSideOfPreviousRow).Any(a => a < selectedIndex && a > selectingIndex))
                {
                    RoomForMusicOnPage = false;
                    return;
                }
                RoomForMusicOnPage = true;
                return;
            }
            catch (Exception ex)
            {
                // If the calculation fails, a 1x1 area is used and music is still reported as
                // fitting. The error is only logged.
                MusicLocation = new RectangleInt(0, 0, 1, 1);
                RoomForMusicOnPage = true;
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(ex);
            }
        }
      
        /// <summary>
        /// Calculates the music area from the text sizes of the labels when not editing.
        /// </summary>
        private void SetMusicArea_ReadMode()
        {
            if (!suppressSetMusicAreaMethods)
            {
                // Here text size is measured from the label at this dpi. There is no view
                // rectangle, and RoomForMusicOnPage is left unchanged.
                var vRectsYLocations = LabelItems.Where(a => !string.IsNullOrWhiteSpace(a.Text)).ToList().Select(a => a.GetTopAndBottom_ReadModeOnly(dpi, (int)MarginTopWidth_FromText, (int)MarginBottomWidth_FromText)).ToList();
                var topSideOfNextRow = new int[vRectsYLocations.Count + 1];
                topSideOfNextRow[0] = MarginTopPos;
                // Flooring bottoms and ceiling tops rounds inward, so the gap never includes a
                // fractional pixel of a label.
                GenMethods.CopyArrayContentsAcross(ref topSideOfNextRow, 1, vRectsYLocations.Select(a => (int)Math.Floor(a.Bottom)));
               
                var bottomSideOfPreviousRow = new int[vRectsYLocations.Count + 1];
                bottomSideOfPreviousRow[0] = MarginBottomPos;
                GenMethods.CopyArrayContentsAcross(ref bottomSideOfPreviousRow, 1, vRectsYLocations.Select(a => (int)Math.Ceiling(a.Top)));

                int selectingIndex;
                int selectedIndex;
                var heightOfMaxGap = MaxGap(topSideOfNextRow, bottomSideOfPreviousRow, out selectingIndex, out selectedIndex);
                int right = MarginRPos, left = MarginLPos;
                int width = right - left;

                MusicLocation = new RectangleInt(left, selectingIndex, width, heightOfMaxGap);

                return;
            }
        }
        /// <summary>
        /// Rules are:
        ///   -result of gap between previous Bottom and arbitraryVRect is larger than all others
        ///   -no other VRects are in that gap (this is done by keeping the gap as small as possible).
        /// </summary>
        /// <param name="smallerNums"></param>
        /// <param name="largerNums"></param>
        /// <returns></returns>
        internal static int MaxGap(int[] smallerNums, int[] largerNums, out int chosenSmaller, out int chosenLarger)
        {
            // Both arrays are sorted in place, which reorders the caller's arrays.
            Array.Sort(smallerNums);
            Array.Sort(largerNums);
            chosenSmaller = 0;
            chosenLarger = 0;
            var history = int.MinValue;
            // Each start is paired with the smallest end above it. The pair counts only if the
            // next start lies beyond that end, so no other gap begins inside it. For example,
            // starts [50,300] and ends [200,1000] give pairs 50..200, which is 150, and 300..1000,
            // which is 700. The result is 700, with 300 and 1000 chosen.
            for (int i = 0; i < smallerNums.Length; i++)
            {
                var pairedSmall = smallerNums[i];
                if (largerNums.Any(a => a > pairedSmall))
                {
                    var pairedLarge = GenMethods.MinWithCriteria_AssumeSortedFromSmallestToLargest(largerNums, a => a > pairedSmall);
                    // The last start has no next start, so it is always eligible.
                    if (i < smallerNums.Length - 1 ? smallerNums[i + 1] > pairedLarge : true)
                    {
                        var currentVal = pairedLarge - pairedSmall;
                        // The comparison is strict, so on a tie the earliest, topmost gap is kept.
                        if (currentVal > history)
                        {
                            chosenSmaller = pairedSmall;
                            chosenLarger = pairedLarge;
                            history = currentVal;
                        }
                    }
                }

            }

            // If no pair qualifies, this returns int.MinValue and both chosen values stay 0. With
            // no labels, the gap runs from the top margin line to the bottom margin line.
            return history;
        }


        #endregion
        private PointInt DoNothing(PointInt p) { return p; }
        private RectangleInt DoNothing(RectangleInt p) { return p; }

        #region DeepCloning IDeepCloneable
        /// <summary>
        /// Prime candidate for breaking into a generic deep clone method. List of classes have a similar clone method.
        /// </summary>
        /// <returns></returns>
        public IDeepCloneable DeepClone()
        {
            // MemberwiseClone shares the event lists, margin objects and label collection with the
            // source. Each of these is cut loose or replaced below.
            Template_Page ret = (Template_Page)MemberwiseClone();
            ret.UnloadEventsAndDelegates();
            //now to unlink all delegates... = null.
            ret.CanvasSizeChanged = null;
            ret.MusicLocationChanged = null;

            ret._marginLWidth = (MarginLoc)_marginLWidth.DeepClone();
            ret._marginRWidth = (MarginLoc)_marginRWidth.DeepClone();
            ret._marginBottomWidth = (MarginLoc)_marginBottomWidth.DeepClone();
            ret._marginTopWidth = (MarginLoc)_marginTopWidth.DeepClone();
            ret._marginTopWidth_FromText = (MarginLoc)_marginTopWidth_FromText.DeepClone();
            ret._marginBottomWidth_FromText = (MarginLoc)_marginBottomWidth_FromText.DeepClone();
            ret._labelItems = new ObservableCollection2<TemplateItem>();
            // Handlers are attached before the items are copied in, so every cloned label is
            // hooked through the collection event. This happens whether or not edit mode is on.
            ret.LoadEventsAndDelegates();
            foreach (TemplateItem lli in LabelItems)
            {
                // Each Add raises a collection change and so recalculates the area of the copy.
                ret.LabelItems.Add((TemplateItem)lli.DeepClone());
            }
            return ret;
        }
        #endregion
        #region VirtualMethods
        /// <summary>
        /// Makes sense that the margins having changed should recalculate where the music can go.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void LayoutSheet_Page_MarginsChanged(object sender, EventArgs_KeyAndValue<Side, int> e)
        {
            // Any change to a margin, including the from-text margins, recalculates the music
            // area.
            SetMusicArea();
        }
        #endregion
    }
}
