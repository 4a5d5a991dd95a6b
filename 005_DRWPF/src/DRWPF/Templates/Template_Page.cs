/*
 * Describes one template page: its label items, canvas size, six margins, row spacing, and a music
 * rectangle placed in the tallest clear vertical band between the top and bottom margins that no
 * item's text covers. Setting CanvasSize, switching MusicOnThisPage on, or calling SetMusicArea
 * recomputes that rectangle through SetMusicArea_ReadMode and MaxGap, unless
 * suppressSetMusicAreaMethods is true. Persistence uses data contracts: PrepareSerialisation
 * copies live state into the Ser_ properties, and DeserialisationFinished feeds them back through
 * Template_PageCommon. DeepClone copies the page with fresh margins and items and no event
 * subscribers.
 */
using DRWPF.SydeRio;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace DRWPF.Templates
{
    /// <summary>
    /// Only members marked DataMember are written, so dpi, the suppression flag and the music
    /// rectangle are rebuilt after loading rather than stored.
    /// </summary>
    [DataContract]
    public class Template_Page : IDeepCloneable
    {
        private const int mostRecentTemplatePageFileVersion = 1;
        private ObservableCollection2<TemplateItem> _labelItems;
        private SizeInt _canvasSize;
        private bool _musicOnThisPage;
        private RectangleInt _musicLocation;
        /// <summary>
        /// While true, SetMusicArea_ReadMode returns without touching MusicLocation, so the
        /// rectangle keeps whatever value it last had.
        /// </summary>
        internal bool suppressSetMusicAreaMethods = false;
        private MarginLoc _marginLWidth;
        private MarginLoc _marginRWidth;
        private MarginLoc _marginTopWidth;
        private MarginLoc _marginBottomWidth;
        /// <summary>
        /// The two FromText margins are not page positions; they are handed to each item when its
        /// text extent is measured in SetMusicArea_ReadMode.
        /// </summary>
        private MarginLoc _marginBottomWidth_FromText;
        private MarginLoc _marginTopWidth_FromText;

        public ObservableCollection2<TemplateItem> LabelItems { get { return _labelItems; } }
        public SizeInt CanvasSize { get { return _canvasSize; }
            // A zero or negative dimension throws before any state changes; a valid size first
            // recomputes the music area, then raises CanvasSizeChanged with null sender and
            // arguments.
            set
            {
                if (value.Height < 1 || value.Width < 1)
                {
                    throw new Exception("The canvas size cannot be thinner or shorter than one pixel");
                }
                else
                {
                    _canvasSize = value;
                    SetMusicArea();
                    if (CanvasSizeChanged != null) { CanvasSizeChanged(null, null); }
                }
            }
        }
        /// <summary>
        /// This writes the field directly, so loading skips the size check, the recompute and the
        /// event; DeserialisationFinished later passes the value through CanvasSize to run them.
        /// </summary>
        [DataMember(Name = "CanvasSize")] public string Ser_CanvasSize { get { return _canvasSize.ToString(); } set { _canvasSize = SizeInt.FromString(value); } }
        public bool MusicOnThisPage
        {
            get { return _musicOnThisPage; }
            set {
                // Only a real change acts: turning music off suppresses recomputes and collapses
                // MusicLocation to a 1x1 rectangle at the origin, while turning it on lifts
                // suppression and recomputes.
                if (_musicOnThisPage != value)
                {
                    _musicOnThisPage = value;
                    if (value)
                    {
                        suppressSetMusicAreaMethods = false;
                        this.SetMusicArea();
                    }
                    else
                    {
                        suppressSetMusicAreaMethods = true;

                        this.MusicLocation = new RectangleInt(0,0,1,1);
                    }
                }
            }
        }

        internal RectangleInt MusicLocation
        {
            get { return _musicLocation; }
            // The event fires on every assignment, even when the new rectangle equals the old one.
            private set { _musicLocation = value; if (MusicLocationChanged != null) { MusicLocationChanged(null, null); } }
        }





        /// <summary>
        /// Each item's top-centre point is moved into the rectangle from (0,0) with the canvas
        /// size.
        /// </summary>
        private void ForceLLILocationsWithinBoundries()
        {
            foreach (var item in this.LabelItems)
            {
                item.LocationTopCentre = GenMethods.MoveWithinBoundaries(new RectangleInt(new PointInt(0, 0), CanvasSize), item.LocationTopCentre);
            }
        }

        internal event EventHandler<EventArgs> CanvasSizeChanged;
        internal event EventHandler<EventArgs> MusicLocationChanged;

        public bool RoomForMusicOnPage
        {
            get; private set;
        }

        public MarginLoc MarginLWidth { get { return _marginLWidth; } }
        public int MarginLPos { get { return (int)this.MarginLWidth; } }
        public MarginLoc MarginRWidth { get { return _marginRWidth; } }
        /// <summary>
        /// Left and top positions equal their widths, but right and bottom positions are measured
        /// back from the far edge: canvas width 800 with right margin 40 gives 760.
        /// </summary>
        public int MarginRPos { get { return CanvasSize.Width - this.MarginRWidth; } }
        public MarginLoc MarginTopWidth { get { return _marginTopWidth; } }
        public int MarginTopPos { get { return (int)MarginTopWidth; } }
        public MarginLoc MarginBottomWidth { get { return _marginBottomWidth; } }
        public int MarginBottomPos { get { return CanvasSize.Height - MarginBottomWidth; } }



        public MarginLoc MarginBottomWidth_FromText { get { return _marginBottomWidth_FromText; } }
        public MarginLoc MarginTopWidth_FromText { get { return _marginTopWidth_FromText; } }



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
        /// When the data lacks these entries, loading still succeeds and the ints stay 0.
        /// </summary>
        [DataMember(Name = "MWidth_T_FT", IsRequired = false)]
        public int Ser_MarginTopWidth_FromText { get; set; }
        [DataMember(Name = "MWidth_B_FT", IsRequired = false)]
        public int Ser_MarginBottomWidth_FromText { get; set; }

        [DataMember(Name = "MusicOnPage")]
        public bool Ser_MusicOnPage { get; set; }
        [DataMember(Name = "SB_Rows")]
        public int spaceBetweenRowsHeight_SameSections = 38;
        [DataMember(Name = "SB_Sections")]
        public int spaceBetweenRowsHeight_DiffSections = 100;
        [DataMember(Name = "SB_SubRows")]
        public int spaceBetweenSubrows = 19;
        /// <summary>
        /// Not serialized, so both construction paths reset it to 96; it is passed to every item's
        /// text measurement.
        /// </summary>
        internal int dpi = 96;

        public Template_Page(IEnumerable<TemplateItem> layoutLabelItems, int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText, int distBetwnRows_SameSection, int distBetwnRows_DiffSect,
            int distBetwnSubRows, SizeInt canvasSize)
        {
            spaceBetweenRowsHeight_DiffSections = distBetwnRows_DiffSect; spaceBetweenRowsHeight_SameSections = distBetwnRows_SameSection; spaceBetweenSubrows = distBetwnSubRows;



            dpi = 96;
            // Music on with suppression off means the CanvasSize assignment inside computes the
            // music area straight away.
            Template_PageCommon(layoutLabelItems, marginL_Width, marginR_Width, marginBottom_Width, marginTop_Width, marginBottom_Width_FromText, marginTop_Width_FromText, canvasSize, true, false);
        }
        public void Template_PageCommon(IEnumerable<TemplateItem> layoutLabelItems, int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText, SizeInt canvasSize, bool musikOnThisPage, bool suppressTheSetMusicAreaMethods)
        {
            // Assigning the field avoids MusicOnThisPage's toggle logic and its MusicLocation
            // changes.
            this._musicOnThisPage = musikOnThisPage;
            // Margins and items must be in place before CanvasSize is set, because its setter runs
            // the music computation that reads both.
            SetMargins(marginL_Width, marginR_Width, marginBottom_Width, marginTop_Width, marginBottom_Width_FromText, marginTop_Width_FromText);
            _labelItems = new ObservableCollection2<TemplateItem>(); this.LabelItems.AddRange(layoutLabelItems.ToList<TemplateItem>());
            this.CanvasSize = canvasSize;
            // The flag is assigned only after the canvas size, so the recompute above used the
            // flag's earlier value; callers wanting no recompute set it beforehand, as
            // DeserialisationFinished does.
            this.suppressSetMusicAreaMethods = suppressTheSetMusicAreaMethods;
        }

        [OnSerializing]
        public void PrepareSerialisation(StreamingContext context)
        {
            // This is the live collection itself, not a copy.
            Ser_Items = _labelItems;
            Ser_MarginBottomWidth = (int)MarginBottomWidth;
            Ser_MarginLWidth = (int)MarginLWidth;
            Ser_MarginRWidth = (int)MarginRWidth;
            Ser_MarginTopWidth = (int)MarginTopWidth;
            Ser_MarginBottomWidth_FromText = (int)MarginBottomWidth_FromText;
            Ser_MarginTopWidth_FromText = (int)MarginTopWidth_FromText;
            Ser_MusicOnPage = MusicOnThisPage;
        }
        [OnDeserialized]
        public void DeserialisationFinished(StreamingContext context)
        {
            // Passing _canvasSize back through the full setup validates it and, when music is on,
            // rebuilds the music area from the restored items and margins.
            dpi = 96;
            // With music off, suppression is raised before Template_PageCommon so its CanvasSize
            // step skips the recompute and the collapsed rectangle stays; with music on the flag
            // is still false after loading.
            if (!Ser_MusicOnPage)
            {
                suppressSetMusicAreaMethods = true;
                MusicLocation = new RectangleInt(0, 0, 1, 1);
            }
            Template_PageCommon(Ser_Items, Ser_MarginLWidth, Ser_MarginRWidth, Ser_MarginBottomWidth, Ser_MarginTopWidth, Ser_MarginBottomWidth_FromText, Ser_MarginTopWidth_FromText, _canvasSize, Ser_MusicOnPage, !Ser_MusicOnPage);
        }

        private void SetMargins(int marginL_Width, int marginR_Width, int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText)
        {
            _marginLWidth = new MarginLoc(0,marginL_Width, marginL_Width, Side.L);
            _marginRWidth = new MarginLoc(0, marginR_Width, marginR_Width, Side.R);
            _marginBottomWidth = new MarginLoc(0, marginBottom_Width, marginBottom_Width, Side.Btm);
            _marginTopWidth = new MarginLoc(0, marginTop_Width, marginTop_Width, Side.Top);
            _marginTopWidth_FromText = new MarginLoc(0, marginTop_Width_FromText, marginTop_Width_FromText, Side.Top);
            _marginBottomWidth_FromText = new MarginLoc(0, marginBottom_Width_FromText, marginBottom_Width_FromText, Side.Btm);
        }
        /// <summary>
        /// The signature matches EventHandler so this can be subscribed to events; both arguments
        /// are ignored.
        /// </summary>
        internal void SetMusicArea(object nullMe, EventArgs nullMe2) { SetMusicArea_ReadMode(); }
        internal void SetMusicArea() { SetMusicArea_ReadMode(); }
        private void SetMusicArea_ReadMode()
        {
            if (!this.suppressSetMusicAreaMethods)
            {
                // Items whose text is null or blank are dropped and never block the music; each
                // remaining item's vertical extent is measured using dpi and the FromText margins.
                List<Pair_Y> allPairs = LabelItems.Where(a => !string.IsNullOrWhiteSpace(a.Text)).ToList().
                    Select(a => a.GetTopAndBottom_ReadModeOnly(this.dpi, (int)MarginTopWidth_FromText, (int)MarginBottomWidth_FromText)).ToList();

                // Candidate gap starts are the top margin position plus each item's bottom,
                // rounded down (300.7 becomes 300).
                int[] allSmaller = new int[(allPairs.Count) + 1]; allSmaller[0] = this.MarginTopPos;
                GenMethods.CopyArrayContentsAcross(ref allSmaller, 1, allPairs.Select(a => (int)Math.Floor((double)a.Bottom)), 0);

                // Candidate gap ends are the bottom margin position plus each item's top, rounded
                // up (199.2 becomes 200); both arrays hold one entry per item plus the margin.
                int[] allLarger = new int[allPairs.Count + 1]; allLarger[0] = this.MarginBottomPos;
                GenMethods.CopyArrayContentsAcross(ref allLarger, 1, allPairs.Select(a => (int)Math.Ceiling((double)a.Top)), 0);


                // MaxGap sorts these local arrays in place, returns the band height and reports
                // the band's start as topTemp.
                int gapTemp = MaxGap(allSmaller, allLarger, out int topTemp, out int bottomTemp);





                int rightTemp = this.MarginRPos;
                int leftTemp = this.MarginLPos;
                int widthTemp = rightTemp - leftTemp;
                // The rectangle spans between the left and right margins: left 40 and right 760
                // give x 40 and width 720, with the chosen start as top and the gap as height.
                MusicLocation = new RectangleInt(leftTemp, topTemp, widthTemp, gapTemp);
            }
        }

        /// <summary>
        /// Assumes ALL arrays are flipped by y value. AKA, larger numbers are lower on the page.
        /// </summary>
        internal static int MaxGap(int[] smallerNums, int[] largerNums, out int chosenSmaller, out int chosenLarger)
        {
            // Both arrays are sorted in place, so the caller's arrays come back reordered.
            Array.Sort(smallerNums);
            Array.Sort(largerNums);

            chosenSmaller = 0;
            chosenLarger = 0;

            // If no start qualifies, the result stays Int32.MinValue and both outputs stay 0.
            int largestGap = Int32.MinValue;

            for (int c0 = 0; c0 < smallerNums.Length; c0++)
            {
                int pairedSmall = smallerNums[c0];
                // A start with no later end is skipped, such as one at or below the bottom margin
                // position.
                if (largerNums.Any(a => a > pairedSmall))
                {
                    // The helper receives the ascending ends and the test a > pairedSmall; its
                    // result serves as the nearest end after this start.
                    var pairedLarger = GenMethods.MinWithCriteria_AssumeSortedFromSmallestToLargest(largerNums, a => a > pairedSmall);
                    // Example with a top margin position of 50, a bottom margin position of 950
                    // and one item spanning 200 to 300: the sorted starts are [50, 300] and the
                    // sorted ends are [200, 950]. From 50 the first end is 200, and no item covers
                    // the space just below 50, so the band is clear and the gap is 150. From 300 the
                    // first end is 950, giving 650, which wins.
                    if (smallerNums.Count(a => a <= pairedSmall) != largerNums.Count(a => a <= pairedSmall) + 1) //If any item still covers the space just below the chosen start, the gap is not clear, so skip this calculation.
                    {
                        // The same count rejects starts above the top margin position: with top
                        // margin 50 and an item spanning 10 to 30, start 30 has one start and one
                        // end at or below it, so it is skipped.
                        continue;
                    }
                    var gapTemp = pairedLarger - pairedSmall;
                    // The strict comparison keeps the earliest start among equal gaps, since
                    // starts are visited in ascending order.
                    if (gapTemp > largestGap)
                    {
                        chosenSmaller = pairedSmall; chosenLarger = pairedLarger; largestGap = gapTemp;
                    }
                }
            }
            return largestGap;
        }

        PointInt DoNothing(PointInt p) { return p; }
        RectangleInt DoNothing(RectangleInt p) { return p; }

        public IDeepCloneable DeepClone()
        {
            Template_Page o = (Template_Page)MemberwiseClone();
            // The memberwise copy would share the original's subscribers, so the clone's changes
            // would notify them without clearing these.
            o.CanvasSizeChanged = null;
            o.MusicLocationChanged = null;
            o._marginLWidth = (MarginLoc)_marginLWidth.DeepClone();
            o._marginRWidth = (MarginLoc)_marginRWidth.DeepClone(); 
            o._marginBottomWidth = (MarginLoc)_marginBottomWidth.DeepClone();
            o._marginTopWidth = (MarginLoc)_marginTopWidth.DeepClone();
            o._marginTopWidth_FromText = (MarginLoc)_marginTopWidth_FromText.DeepClone();
            o._marginBottomWidth_FromText = (MarginLoc)_marginBottomWidth_FromText.DeepClone();
            // A new collection of cloned items keeps edits to the clone away from the original
            // page's items.
            o._labelItems = new ObservableCollection2<TemplateItem>();
            foreach (var item in LabelItems)
            {
                o.LabelItems.Add((TemplateItem)item.DeepClone());
            }
            return o;
        }
    }
}
