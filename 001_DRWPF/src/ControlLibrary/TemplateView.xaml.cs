/*
 * A WPF user control that searches templates by text and tags, splits the returned IDs into pages
 * and shows each page's thumbnails as selectable radio buttons. All data access goes through the
 * static delegates, which must be assigned before a view is built because the constructor invokes
 * GetTags at once; the view passes itself so replies can arrive through GetTagsCallback,
 * SearchResultCallback and GetTemplatesThumbnailCallback. Thumbnails fetched for a search are
 * cached and reused when paging back, and the cache is cleared on each new search. Visual states
 * on LayoutRoot track tag loading and search progress, and checking a thumbnail sets SelectedFile,
 * which raises FileSelectedChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;
using ST.Web;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace DRWPF.ControlLibrary
{
    [TemplateVisualState(GroupName = "LoadingStates", Name = "TagsNotLoaded")]
    [TemplateVisualState(GroupName = "LoadingStates", Name = "TagsLoaded")]
    [TemplateVisualState(GroupName = "SearchingStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "SearchingStates", Name = "Searching")]
    [TemplateVisualState(GroupName = "SearchingStates", Name = "NoneFound")]
    [TemplateVisualState(GroupName = "SearchingStates", Name = "LoadingTemplates")]
    public partial class TemplateView : UserControl
    {
        #region SetInMeasurementSystem
        /// <summary>
        /// Page size used both to slice searchResults and to compute noPages.
        /// </summary>
        private int _noPreviewsPerPage = 20;
        public int NoPreviewsPerPage
        {
            get { return _noPreviewsPerPage; }
            set { _noPreviewsPerPage = value; }
        }
        #endregion

        #region Externals
        /// <summary>
        /// Arguments are the search text or null, the checked tag IDs or null, the view to reply
        /// to, and whether other users' templates are included.
        /// </summary>
        public static Action<string, long[], TemplateView, bool> Search;
        public static Action<TemplateView> GetTags;
        public static Action<ObservableCollection<long>, TemplateView> GetTemplateThumbnails;
        public static Func<long, bool> DeleteTemplateById;
        #endregion

        #region private fields
        /// <summary>
        /// Every ID from the latest search, in the order received; emptied when a search starts or
        /// finds nothing.
        /// </summary>
        long[] searchResults;
        private CheckBox[] checkbox_Tags;
        private ItemControlGenerator<TemplateThumbnail, TemplateThumbnailFile> ThumbnailViewerGenerator;
        private List<TemplateThumbnailFile> cachedThumbnails = new List<TemplateThumbnailFile>();
        private int noPages;
        private int pageShown;
        /// <summary>
        /// IDs of the page on display; a thumbnail reply is accepted only if it matches this set.
        /// </summary>
        private long[] indexOfShown;
        #endregion
        #region public fields
        public bool Closed;
        public bool? TagsLoadedOK = null;
        #endregion
        public TemplateView()
        {
            InitializeComponent();
            // On recycle, the thumbnail's RadioButton loses its Content and leaves wrapPanel1,
            // freeing the thumbnail to be placed in a new button by LoadThumbnails.
            ThumbnailViewerGenerator = new ItemControlGenerator<TemplateThumbnail, TemplateThumbnailFile>(
                tt =>
                {
                    var parent = tt.Value.Parent as RadioButton;
                    parent.Content = null;
                    this.wrapPanel1.Children.Remove(parent);
                });
            GetTags(this);
        }

        #region Tags
        internal void GetTagsCallback(DRWPF.Data.Cache_Tag[] legalTags)
        {
            // On null, TagsLoadedOK is false, the state stays TagsNotLoaded and checkbox_Tags
            // stays null, so searches send no tag filter.
            if (legalTags == null)
            {
                TagsLoadedOK = false;
                return;
            }
            else
            {
                TagsLoadedOK = true;
            }
            var textColour = PAC_Base.Brush_altTextColour;
            // One bold header and one WrapPanel per family; the panel's Tag holds the enum value
            // so tags can find their panel below.
            foreach (TemplateTagFamily val in Enum.GetValues(typeof(TemplateTagFamily)))
            {
                var familyName = val.ToString().Replace('_', ' ');
                var header = new TextBlock() { Text = familyName, FontWeight = FontWeights.Bold, Foreground = textColour, Margin = new System.Windows.Thickness(0, 5, 0, 1) };
                sp.Children.Add(header);
                var wp = new WrapPanel() { Tag = val };
                sp.Children.Add(wp);
            }
            this.checkbox_Tags = new CheckBox[legalTags.Length];
            for (int i = 0; i < legalTags.Length; i++)
            {
                var cb = new CheckBox() { Tag = legalTags[i].ID, Content = legalTags[i].HumanReadableName };
                // Tags start checked; unchecking any one clears the All Tags box through
                // cb_Unchecked.
                cb.IsChecked = true;
                cb.Unchecked += this.cb_Unchecked;
                var fam = legalTags[i].Family;
                // A tag whose family has no panel is not added to the view.
                var wp = sp.Children.OfType<WrapPanel>().FirstOrDefault(a => fam.Equals(a.Tag));
                if (wp != null)
                {
                    wp.Children.Add(cb);
                    checkbox_Tags[i] = cb;
                }
            }
            GotoState("TagsLoaded");
        }

        private void cb_Unchecked(object sender, RoutedEventArgs e)
        {
            this.checkbox_AllTags.IsChecked = false;
        }
        private void checkbox_AllTags_Checked(object sender, RoutedEventArgs e)
        {
            if (this.checkbox_Tags != null)
            {
                this.checkbox_Tags.ForEach(a => a.IsChecked = true);
            }
        }

        /// <summary>
        /// Click fires only on user clicks, so clearing All Tags from cb_Unchecked leaves the other
        /// tags as they are; only the user unticking All Tags clears them all.
        /// </summary>
        private void checkbox_AllTags_Click(object sender, RoutedEventArgs e)
        {
            if (this.checkbox_Tags != null)
            {
                if (this.checkbox_AllTags.IsChecked == false)
                {
                    this.checkbox_Tags.ForEach(a => a.IsChecked = false);
                }
            }
        }
        #endregion
        private void Button_Search_Click(object sender, RoutedEventArgs e)
        {
            SearchTemplates(checkbox_IncludePublic.IsChecked == true);
        }

        private void SearchTemplates(bool includeOthersTemplates)
        {
            SelectedFile = null;
            searchResults = new long[0];
            string searchString = textBox_Search.Text;
            // No filter when All Tags is ticked or tags never loaded; otherwise e.g. tags 3 and 7
            // checked gives {3, 7}. An empty list and blank text are sent as null.
            long[] checkedTagIds = checkbox_AllTags.IsChecked == true || checkbox_Tags == null ? new long[0] : checkbox_Tags.Where(a => a.IsChecked == true).Select(a => (long)a.Tag).ToArray();
            cachedThumbnails.Clear();
            ThumbnailViewerGenerator.RecycleAll();
            this.GotoState("Searching");
            Search(string.IsNullOrWhiteSpace(searchString) ? null : searchString, checkedTagIds.Any() ? checkedTagIds : null, this, includeOthersTemplates);
        }

        public void SearchResultCallback(ObservableCollection<long> templateIDs)
        {
            if (templateIDs == null || !templateIDs.Any())
            {
                GotoState("NoneFound");
                searchResults = new long[0];
                noPages = 0;
                this.textbox_pagePosition.Text = "";
                this.button_prev.IsEnabled = false;
                this.button_next.IsEnabled = false;
            }
            else
            {
                GotoState("Normal");
                searchResults = templateIDs.ToArray();
                // Float division so the ceiling counts a partial page: 45 results at 20 per page
                // gives 2.25, so 3 pages.
                noPages = (int)Math.Ceiling(searchResults.Length / (float)NoPreviewsPerPage);
                this.LoadPage(0);
            }
        }

        public void LoadPage(int page)
        {
            int minIndex = page * NoPreviewsPerPage;
            pageShown = page;
            // The end index is clamped to the last result: page 2 of 45 results gives minIndex 40
            // and end min(59, 44) = 44.
            this.indexOfShown = searchResults.SubArray_Ienum(minIndex, Math.Min(minIndex + NoPreviewsPerPage - 1, searchResults.Length - 1)).ToArray();
            // The cache is used only if every ID on the page is in it; otherwise the whole page is
            // fetched again.
            if (indexOfShown.All(a => cachedThumbnails.Any(b => b.TemplateID == a)))
            {
                this.LoadThumbnails(this.indexOfShown.Select(a => cachedThumbnails.First(b => b.TemplateID == a)));
            }
            else
            {
                this.DownloadAndLoadThumbnails(this.indexOfShown);
            }
            // Buttons are disabled at the first and last page, which keeps the next and previous
            // handlers in range.
            this.button_prev.IsEnabled = page > 0;
            this.button_next.IsEnabled = page < noPages - 1;
            this.textbox_pagePosition.Text = "Page " + (page + 1) + " of " + noPages;
        }

        public void DownloadAndLoadThumbnails(IEnumerable<long> templateIDs)
        {
            this.GotoState("LoadingTemplates");
            GetTemplateThumbnails(new ObservableCollection<long>(templateIDs), this);
        }

        public void GetTemplatesThumbnailCallback(TemplateThumbnailFile[] files)
        {
            // Drops a reply whose IDs differ from the page now shown, such as one arriving after
            // the user paged on.
            if(this.indexOfShown.ContentsMatch_OrderIrrelevant(files, (l, f) => l == f.TemplateID))
            {
                var f = files;
                // Reorders the reply to page order before caching and display.
                files = this.indexOfShown.Select(a => f.First(b => b.TemplateID == a)).ToArray();
                this.cachedThumbnails.AddRange(files);
                this.LoadThumbnails(files);
            }
        }

        public void LoadThumbnails(IEnumerable<TemplateThumbnailFile> files)
        {
            var style = Application.Current.Resources["Style_RadioButton_NoButton"] as Style;
            foreach (var item in files)
            {
                bool newControl;
                var content = this.ThumbnailViewerGenerator.GetOrGenerateNext(item, out newControl);
                var button = new RadioButton() { Content = content, Style = style };
                button.Checked += this.rb_Checked;
                this.wrapPanel1.Children.Add(button);
            }
            this.ThumbnailViewerGenerator.FinishGeneration();
            this.GotoState("Normal");
        }

        private void rb_Checked(object sender, RoutedEventArgs e)
        {
            // OriginalSource is a button built in LoadThumbnails, so its Content is the generated
            // thumbnail.
            this.SelectedFile = ((e.OriginalSource as RadioButton).Content as TemplateThumbnail).File;
        }

        private void GotoState(string state)
        {
            // GoToElementState targets LayoutRoot directly, where the state groups are defined;
            // false switches states without transitions.
            VisualStateManager.GoToElementState(LayoutRoot, state, false);
        }
        #region User Control Functions

        public event EventHandler<EventArgs> FileSelectedChanged;

        private TemplateThumbnailFile _selectedFile;
        public TemplateThumbnailFile SelectedFile
        {
            get
            {
                return _selectedFile;
            }
            set
            {
                // Raises the event on every set, even to the same value; SearchTemplates sets null
                // so listeners see the selection cleared.
                _selectedFile = value;
                if (FileSelectedChanged != null)
                {
                    FileSelectedChanged(this, new EventArgs());
                }
            }
        }
        #endregion

        private void button_next_Click(object sender, RoutedEventArgs e)
        {
            this.LoadPage(pageShown + 1);
        }

        private void button_prev_Click(object sender, RoutedEventArgs e)
        {
            this.LoadPage(pageShown - 1);
        }

        private void but_getMyTemplates_Click(object sender, RoutedEventArgs e)
        {
            // Ticking All Tags removes the tag filter for this search.
            this.checkbox_AllTags.IsChecked = true;
            this.SearchTemplates(false);
        }

        private void but_getAllTemplates_Click(object sender, RoutedEventArgs e)
        {
            this.checkbox_AllTags.IsChecked = true;
            this.SearchTemplates(true);
        }

        /// <summary>
        /// Acts only on a deletable selection, and only after the confirmation dialog returns true.
        /// </summary>
        public void DeleteSelected()
        {
            if (_selectedFile != null
                && _selectedFile.IsDeleteable)
            {
                var cw = new ConfirmationWindow((ushort)25);

                ChildWindowHelper.Show(cw, () =>
                {
                    if (cw.DialogResult == true)
                    {
                        // _selectedFile is read when the dialog closes; the search that follows
                        // refreshes the list whether or not the delete succeeded.
                        if (!DeleteTemplateById(_selectedFile.TemplateID))
                        {
                            ChildWindowHelper.ShowMessageWindow("Delete failed", "Delete failed. Please try again");
                        }
                        SearchTemplates(this.checkbox_IncludePublic.IsChecked == true);
                    }
                }, null);
            }
        }
    }
}
