/*
 * A templated WPF menu item that keeps its child menu items in an observable collection and
 * mirrors them into a StackPanel placed inside the template's gridThatHoldsStuff, wrapped in a
 * ScrollViewer when no child has children of its own. On Loaded it applies the template, fills the
 * text, right-hand and left-icon presenters, links the children to this item as their parent, and
 * tells the children how much icon, checkbox and arrow space to reserve. RefreshState maps the
 * current flags onto visual states and does nothing until that load step has run. A mouse-up on
 * LayoutRoot either opens the drop-down through the static RequestExpand, which tracks a single
 * focused item across all menus, or, for a leaf, finds the MenuBar above the top-level item and
 * raises Click. Losing focus to anything outside the focused item and the items reached from it
 * collapses the whole chain from its root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

using DRWPF.SydeRio;
using DRWPF.ControlLibrary.AutomationPeers;

using DRWPF.HighLevel;

using System.Linq;
using System.Windows.Automation.Peers;
using MenuItemAutomationPeer = DRWPF.ControlLibrary.AutomationPeers.MenuItemAutomationPeer;


namespace DRWPF.ControlLibrary
{
    // Because of ContentProperty("items"), child elements written inside a MenuItem in XAML are
    // added to the items collection.
    [TemplatePart(Name = "ContentPres", Type = typeof(ContentPresenter))]
    [TemplateVisualState(Name = "ShowItemsStates", GroupName = "ShowItems")]
    [TemplateVisualState(Name = "HasItemsStates", GroupName = "DoesNotHaveItems")]
    [TemplateVisualState(Name = "HasItemsStates", GroupName = "OthersHaveItems")]
    [TemplateVisualState(Name = "HasItemsStates", GroupName = "HasItems")]
    [TemplateVisualState(Name = "ShowItemsStates", GroupName = "HideItems")]
    [TemplateVisualState(Name = "HasRightIconStates", GroupName = "OthersHaveRightIcons")]
    [TemplatePart(Name = "ContentPres_Right", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "ContentPres_Left", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "ContentPres_TB_Right", Type = typeof(TextBlock))]
    [TemplateVisualState(Name = "Checked", GroupName = "CheckedState")]
    [TemplateVisualState(Name = "UnChecked", GroupName = "CheckedState")]
    [TemplateVisualState(Name = "Indeterminate", GroupName = "CheckedState")]
    [TemplateVisualState(Name = "ItemHighlightedMI", GroupName = "menuNavigationMI")]
    [TemplateVisualState(Name = "noneHighlightedMI", GroupName = "menuNavigationMI")]
    [ContentProperty("items")]
    [TemplatePart(Name = "ContentPres_TB", Type = typeof(TextBlock))]
    [TemplatePart(Name = "LayoutRoot", Type = typeof(Grid))]
    [TemplateVisualState(Name = "OrientationStates", GroupName = "PopUpOnLeft")]
    [TemplateVisualState(Name = "OrientationStates", GroupName = "PopUpBelow")]
    [TemplateVisualState(Name = "HasLeftIconStates", GroupName = "Yes")]
    [TemplateVisualState(Name = "HasLeftIconStates", GroupName = "No")]
    [TemplateVisualState(Name = "HasRightIconStates", GroupName = "YesRight")]
    [TemplateVisualState(Name = "HasRightIconStates", GroupName = "NoRight")]
    public class MenuItem : Control
    {
        #region PRIVATE METHODS

        #region DEPENDANCY PROPERTIES

        // Sizes for an ordinary left icon, used by RefreshState when neither a checkbox nor
        // checkbox-sized space is needed.
        const double LeftIconHeightDefault = 22;
        const double LeftIconWidthDefault = 17;

        // Resolved again from RegisteredManagers on every access; used for non-fatal logging in
        // RefreshState and the click handler.
        static ST.HighLevel.IErrorLogger ErrorLogger => DRWPF.HighLevel.RegisteredManagers.GetErrorLogger();

        // The 25 by 25 size used for the left column when CheckedIsInUse or LeaveSpaceForChecked
        // is set.
        const double LeftCheckboxWidthDefault = 25;
        const double LeftCheckboxHeightDefault = 25;

        // Has no default value and no callback, so the instance constructor creates a separate
        // collection for each item.
        public static readonly DependencyProperty itemsProperty = DependencyProperty.Register(
            "items", // the name of the property
            typeof(ObservableCollection<MenuItem>), // the type of property
            typeof(MenuItem), // the type of the owner
            null ); // property changed call back and default value, None are set here
        // The stored value is cast to ObservableCollection2, whose CollectionChanged_Suppressable
        // event the constructor subscribes to.
        public ObservableCollection2<MenuItem> items
        {
            get { return (ObservableCollection2<MenuItem>)GetValue(itemsProperty); }
            set { SetValue(itemsProperty, value); }
        }

        // A string is shown in ContentPres_TB. Any other object goes into ContentPres.
        // MenuTextChanged applies the value.
        public static readonly DependencyProperty MenuTextProperty = DependencyProperty.Register(
            "MenuText", // the name of the property
            typeof(object), // the type of property
            typeof(MenuItem), // the type of the owner
            new PropertyMetadata( new PropertyChangedCallback(MenuTextChanged) ) ); // property changed call back and default value
        public object MenuText
        {
            get { return GetValue(MenuTextProperty); }
            set { SetValue(MenuTextProperty, value); }
        }

        // Leaves 5 units between the left icon and the text.
        static Thickness LeftIconMarginDefault = new Thickness(0, 0, 5, 0);

        public static readonly DependencyProperty LeftIconHeightProperty = DependencyProperty.Register(
            "LeftIconHeight",
            typeof(double),
            typeof(MenuItem),
            new PropertyMetadata(LeftIconHeightDefault)
            );
        // RefreshState writes this on every refresh after loading, so a value set from outside
        // lasts only until the next refresh.
        public double LeftIconHeight
        {
            get { return (double)GetValue(LeftIconHeightProperty); }
            set { SetValue(LeftIconHeightProperty, value); }
        }

        public static readonly DependencyProperty LeftIconWidthProperty = DependencyProperty.Register(
            "LeftIconWidth",
            typeof(double),
            typeof(MenuItem),
            new PropertyMetadata(LeftIconWidthDefault)
            );
        // RefreshState also rewrites this on every refresh after loading, to 25 for a checkbox and
        // to 17 otherwise.
        public double LeftIconWidth
        {
            get { return (double)GetValue(LeftIconWidthProperty); }
            set { SetValue(LeftIconWidthProperty, value); }
        }

        public static readonly DependencyProperty LeftIconMarginProperty = DependencyProperty.Register(
            "LeftIconMargin",
            typeof(Thickness),
            typeof(MenuItem),
            new PropertyMetadata(LeftIconMarginDefault)
            );
        // RefreshState changes only the right margin, and only when checkbox space is reserved
        // without a checkbox in use.
        public Thickness LeftIconMargin
        {
            get { return (Thickness)GetValue(LeftIconMarginProperty); }
            set { SetValue(LeftIconMarginProperty, value); }
        }

        // A plain property with no change notification. MenuText_Right_Refresh reads it during
        // Loaded, and the parent reads it when setting right-side spacing.
        public object MenuText_Right{get; set;}

        // Read only once, in Loaded. A Path placed here has its Fill bound to the Foreground of
        // the template's cc control.
        public object Content_Left{get; set;}
        // Reserves checkbox-sized space on the left even when this item shows no checkbox.
        public bool LeaveSpaceForChecked { get; set; }


        CheckBox cb_ischecked;
        // A three-state check value whose default is null. Any change refreshes the visual states.
        public static readonly DependencyProperty CheckedProperty = DependencyProperty.Register(
            "Checked",
            typeof(bool?),
            typeof(MenuItem),
            new PropertyMetadata( null, new PropertyChangedCallback(OnCheckedChanged) )
            );
        public bool? Checked
        {
            get { return (bool?)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }
        static void OnCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MenuItem mi = d as MenuItem;
            if (mi != null)
                mi.RefreshState();
        }


        bool _isSplitter;
        // The setter sets PathButton's extra visibility right away. The splitter layout (hidden
        // cc, zero MinHeight, disabled) is applied only in Loaded, so set this before the item
        // loads.
        public bool IsSplitter 
        { 
            get 
            { 
                return _isSplitter; 
            } 
            set 
            { 
                _isSplitter = value;
                
                PathButton.SetExtraVisibility(this, value == true? 
                    System.Windows.Visibility.Visible : 
                    System.Windows.Visibility.Collapsed
                    );


            } 
        }


        // Template parts, assigned in OnApplyTemplate.
        public Grid LayoutRoot;
        public ContentPresenter ContentPres;
        public TextBlock ContentPres_TB;
        public ContentPresenter ContentPres_Right;
        public TextBlock ContentPres_TB_Right;
        private Grid gridThatHoldsStuff;
        private ContentPresenter ContentPres_Left;
        // Created again on every OnApplyTemplate call and holds the child MenuItem elements.
        public StackPanel itemHolderMI;
        ContentControl cc;

        // Set only in Loaded, and only when items is non-empty at that moment. It decides whether
        // a click expands the item or raises Click.
        bool hasItems;

        bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                // Refreshes only on a real change, so setting the same value again costs nothing.
                if (isExpanded != value)
                {
                    isExpanded = value;
                    RefreshState();
                }
            }
        }

        bool isHighlighted;
        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set
            {
                if (this.isHighlighted != value)
                {
                    this.isHighlighted = value;

                    // Clearing a highlight recurses through the setter, so every descendant is
                    // also cleared and refreshed.
                    if(isHighlighted == false)
                    {
                        // dehighlights all the children
                        foreach (MenuItem item in this.items)
                        {
                            item.IsHighlighted = false;
                        }
                    }

                    RefreshState();
                }
            }
        }

        MenuItem parentMenuItem;
        public MenuItem ParentMenuItem
        {
            get { return parentMenuItem; }
            set
            {
                // The collection handler and RequestCollapse read or write the backing field
                // directly, which does not trigger this refresh.
                if (this.parentMenuItem != value)
                {
                    parentMenuItem = value;      
                    RefreshState();
                }
            }
        }

        // When set, RefreshState sizes the left column for a checkbox, and the parent reserves
        // left space for all siblings.
        public bool CheckedIsInUse { get; set; }

        #region Click

        // Backing delegate for Click. It is invoked directly in the mouse-up handler.
        RoutedEventHandler dlx;
        public event RoutedEventHandler Click
        {
            add
            {
                RoutedEventHandler value2;
                RoutedEventHandler value3 = this.dlx;
                // Lock-free update: combine with the delegate just read, then swap only if the
                // field still holds it, and retry when another thread changed it in between.
                do
                {
                    value2 = value3;
                    RoutedEventHandler value4 = (RoutedEventHandler)System.Delegate.Combine(value2, value);
                    value3 = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(
                        ref this.dlx, value4, value2);
                }
                while (value3 != value2);
            }
            remove
            {
                RoutedEventHandler value2;
                RoutedEventHandler value3 = this.dlx;
                do
                {
                    value2 = value3;
                    RoutedEventHandler value4 = (RoutedEventHandler)System.Delegate.Remove(value2, value);
                    value3 = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(
                        ref this.dlx, value4, value2);
                }
                while (value3 != value2);
            }
        }

        #endregion

        // Recomputed on every collection change and read by OnApplyTemplate to decide whether the
        // child panel goes inside a ScrollViewer.
        public bool ChildIsScrollable { get; set; }

        #endregion DEPENDANCY PROPERTIES

        #endregion




        #region CONSTRUCTOR AND ON APPLY TEMPLATE

        static MenuItem()
        {
            // Makes the item look up its default style under the MenuItem type key.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(MenuItem),
                new FrameworkPropertyMetadata(typeof(MenuItem))
                ); // establishes a relationship between the static default style key property in super class FrameworkElement with this derived class
        }

        public MenuItem()
        {
            this.Loaded += new RoutedEventHandler(MenuItem_Loaded);
            this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(MenuItem_IsEnabledChanged);

            // items always starts null here, because the property has no default, so each instance
            // gets its own collection.
            if (items == null)
                items = new ObservableCollection2<MenuItem>();
            // Subscribing in the constructor means children added later from XAML are seen by the
            // handler.
            items.CollectionChanged_Suppressable += items_CollectionChanged;

            // An empty string keeps MenuText a string, so MenuTextChanged and ToString take the
            // text path.
            if (this.MenuText == null)
                this.MenuText = "";

            this.parentMenuItem = null;
        }

        // Before the template exists, children only live in the collection, and Loaded moves them
        // into the panel. Afterwards this keeps the panel and the parent links in step with
        // additions and removals.
        void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs2<MenuItem> e)
        {
            if (itemHolderMI != null)
            {
                if (e.OldItems != null)
                {
                    foreach (MenuItem item in e.OldItems)
                    {
                        itemHolderMI.Children.Remove(item);
                        item.parentMenuItem = null;
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (MenuItem item in e.NewItems)
                    {
                        itemHolderMI.Children.Add(item);
                        item.parentMenuItem = this;
                    }
                }
            }

            // True when no child has children. Examples: children A and B, both without children,
            // give true; if A has children it is false; an empty collection gives true.
            ChildIsScrollable = !(items.Any(a => a.items.Any()));
        }

        // The hard casts throw if a part has the wrong type. LayoutRoot and gridThatHoldsStuff
        // must exist, since handlers and panels are attached to them without null checks.
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.LayoutRoot = (Grid)this.GetTemplateChild("LayoutRoot");
            this.ContentPres = (ContentPresenter)this.GetTemplateChild("ContentPres");
            this.ContentPres_TB = this.GetTemplateChild("ContentPres_TB") as TextBlock;
            this.ContentPres_Right = (ContentPresenter)this.GetTemplateChild("ContentPres_Right");
            this.ContentPres_TB_Right = this.GetTemplateChild("ContentPres_TB_Right") as TextBlock;
            this.gridThatHoldsStuff = this.GetTemplateChild("gridThatHoldsStuff") as Grid;
            this.ContentPres_Left = this.GetTemplateChild("ContentPres_Left") as ContentPresenter;
            this.cb_ischecked = this.GetTemplateChild("cb_ischecked") as CheckBox;
            this.cc = this.GetTemplateChild("cc") as ContentControl;


            this.itemHolderMI = new StackPanel
            {
                Background = new SolidColorBrush(Colors.Transparent)
            };

            // Flat lists scroll vertically, and ShowDropDown caps their height. Nested menus are
            // added without a scroller.
            if (ChildIsScrollable == true)
            {
                // A transparent brush, unlike a null one, stays hit-testable, so empty areas of
                // the popup still receive mouse input.
                ScrollViewer sv = new ScrollViewer()
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Background = new SolidColorBrush(Colors.Transparent)
                };

                gridThatHoldsStuff.Children.Add(sv);
                sv.Content = this.itemHolderMI;

                foreach (MenuItem item in items)
                {
                    // Zeroes only the left and right margins so children span the scroller's
                    // width. Top and bottom margins are kept.
                    item.Margin = new Thickness(0, item.Margin.Top, 0, item.Margin.Bottom);
                }
            }
            else
            {
                gridThatHoldsStuff.Children.Add(this.itemHolderMI);
            }

            this.LayoutRoot.MouseEnter += new MouseEventHandler(this.ItemHighlight_MouseEnter);
            this.LayoutRoot.MouseLeave += new MouseEventHandler(this.ItemHighlight_MouseLeave);
            this.LayoutRoot.MouseLeftButtonUp += new MouseButtonEventHandler(this.ItemHighlight_MouseLeftButtonUp);

            this.gridThatHoldsStuff.LostFocus += new RoutedEventHandler(gridThatHoldsStuff_LostFocus);
        }

        void MenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again when the element re-enters the visual tree. The flag
            // makes this setup run only once.
            if (this.loaded == true)
                return;

            // Ensures the template parts exist, because ContentPres_Left and cc are used just
            // below.
            ApplyTemplate(); // forces creation of control template

            if (Content_Left == null)
            {
                this.ContentPres_Left.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.ContentPres_Left.Visibility = Visibility.Visible;

                // HACK START
                if(this.Content_Left is Path)
                {
                    // Makes the icon's fill follow cc's foreground, so it changes colour together
                    // with the text in each visual state.
                    Binding bindingMenuItem_BarSpecificPage_And_SetNecessary = new Binding
                    {
                        Source = cc,
                        Mode = BindingMode.OneWay,
                        Path = new PropertyPath(ContentControl.ForegroundProperty)
                    };

                    (this.Content_Left as Path).SetBinding(Path.FillProperty, bindingMenuItem_BarSpecificPage_And_SetNecessary);
                }
                // HACK END



                this.ContentPres_Left.Content = this.Content_Left;
            }

            // The MenuText callback already ran in the constructor, before any template part
            // existed, so the text is applied again now.
            MenuTextChanged();
            MenuText_Right_Refresh();

            if (IsSplitter == true)
            {
                cc.Visibility = Visibility.Collapsed;
                this.MinHeight = 0;
                this.IsEnabled = false;
            }


            // Setting ParentMenuItem through the property refreshes each child, which has no
            // effect until that child has loaded too.
            if (items != null && items.Count > 0)
            {
                hasItems = true;
                foreach (MenuItem item in items)
                {
                    item.ParentMenuItem = this;
                    this.itemHolderMI.Children.Add(item);
                }
            }

            // Top-level items reserve no icon or arrow space, overriding the defaults of true.
            if (ParentMenuItem == null)
            {
                leaveSpaceForIconOnLeft = false;
                leaveSpaceForIconOnRight = false;
                leaveSpaceForArrowOnRight = false;
            }

            this.RefreshChildrenIconSpace();

            // The flag must be set before RefreshState, which returns immediately while it is
            // false.
            this.loaded = true;
            RefreshState();
        }

        // Returns early until the template supplies ContentPres_TB_Right. A string goes to that
        // TextBlock, any other object to ContentPres_Right, and null collapses both.
        internal void MenuText_Right_Refresh()
        {
            if (ContentPres_TB_Right == null)
                return;

            if (MenuText_Right != null)
            {
                if (MenuText_Right is string)
                {
                    this.ContentPres_TB_Right.Text = MenuText_Right as string;
                    this.ContentPres_Right.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.ContentPres_Right.Content = MenuText_Right;
                    this.ContentPres_TB_Right.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                this.ContentPres_TB_Right.Visibility = System.Windows.Visibility.Collapsed;
                this.ContentPres_Right.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        // Also fires for the constructor's empty-string assignment, so the instance method must
        // cope with template parts that don't exist yet.
        static void MenuTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MenuItem).MenuTextChanged();
        }

        void MenuTextChanged()
        {
            // Returns silently while ContentPres is null, which is why Loaded calls this again
            // once the template exists.
            if (this.MenuText != null && ContentPres != null)
            {
                if (this.MenuText is string)
                {
                    this.ContentPres_TB.Text = MenuText as string;
                    this.ContentPres.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.ContentPres.Content = this.MenuText;
                    this.ContentPres_TB.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        void MenuItem_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshState();
        }

        // Aligns siblings in columns. For example, if any one child has Content_Left or uses a
        // checkbox, every child reserves left icon space. The flags are set on the children, not
        // on this item.
        public void RefreshChildrenIconSpace()
        {
            if (this.items != null && this.items.Any())
            {
                bool anyLeftHasContent = items.Any(a => a.Content_Left != null || a.CheckedIsInUse);
                bool anyRightHasContent = items.Any(a => a.MenuText_Right != null);
                bool anyItemHasItem = items.Any(a => a.items != null && a.items.Any());

                foreach (MenuItem child in items)
                {
                    child.leaveSpaceForIconOnLeft = anyLeftHasContent;
                    child.leaveSpaceForIconOnRight = anyRightHasContent;
                    child.leaveSpaceForArrowOnRight = anyItemHasItem;

                    child.RefreshState();
                }
            }
        }


        public bool FullOnly
        {
            get
            {
                return _fullOnly;
            }
            set 
            {
                // true collapses the item. false only records the value and does not change
                // Visibility.
                if(value == true)
                {
                    this.Visibility = System.Windows.Visibility.Collapsed;
                }

                _fullOnly = value; 
            }
        }
        bool _fullOnly; // set in sub menu setup stuff



        public bool HideNonTickedCheckbox
        {
            get
            {
                return _hideNonTickedCheckbox;
            }
            set
            {
                // An unticked item is then shown in the Indeterminate state instead of UnChecked.
                _hideNonTickedCheckbox = value;
                RefreshState();
            }
        }
        bool _hideNonTickedCheckbox;



        // Each starts true until the parent's RefreshChildrenIconSpace or the top-level branch of
        // Loaded overwrites it.
        bool leaveSpaceForIconOnLeft = true;
        bool leaveSpaceForIconOnRight = true;
        bool leaveSpaceForArrowOnRight = true;

        private bool loaded;

        // Every call sets one state in each group, so the visual state always reflects all current
        // flags, not only the one that changed.
        void RefreshState()
        {
            if (!this.loaded)
                return;

            try
            {
                if (this.ParentMenuItem == null)
                {
                    //currently must be IN this order, to make the initial popup appear in the right spot on the first attempt, as it is window relative (not the prev assignment into PopUpBelow).
                    VisualStateManager.GoToState(this, "PopUpBelow", ControlSettings.S.performance_useTransitions);
                }
                else
                {
                    // Nested items open their drop-down beside the parent rather than below it.
                    VisualStateManager.GoToState(this, "PopUpOnLeft", ControlSettings.S.performance_useTransitions);
                }



                if (this.isExpanded == true)
                {
                    VisualStateManager.GoToState(this, "ShowItems", ControlSettings.S.performance_useTransitions);
                }
                else
                {
                    VisualStateManager.GoToState(this, "HideItems", ControlSettings.S.performance_useTransitions);
                }

                if (this.IsHighlighted == true)
                {
                    VisualStateManager.GoToState(this, "ItemHighlightedMI", ControlSettings.S.performance_useTransitions);
                }
                else
                {
                    VisualStateManager.GoToState(this, "noneHighlightedMI", ControlSettings.S.performance_useTransitions);
                }


                // check boxes
                string temp_state;
                // true maps to Checked; null maps to Indeterminate; false maps to UnChecked, or to
                // Indeterminate when HideNonTickedCheckbox is set.
                bool? b_Checked = this.Checked;
                if (b_Checked.HasValue && b_Checked.Value == true)
                {
                    temp_state = "Checked";
                }
                else if(b_Checked.HasValue == false || HideNonTickedCheckbox == true)
                {
                    temp_state = "Indeterminate";
                }
                else
                {
                    temp_state = "UnChecked";
                }

                if(CheckedIsInUse == true || LeaveSpaceForChecked == true)
                {
                    // A checkbox in use gives a 25 by 25 left column.
                    LeftIconHeight = LeftCheckboxWidthDefault;

                    if(CheckedIsInUse == true)
                    {
                        LeftIconWidth = LeftCheckboxHeightDefault;
                    }
                    else
                    {
                        LeftIconWidth = LeftIconWidthDefault;
                        // Reserved space without a checkbox keeps a 17-wide icon and sets the
                        // right margin to 25 - 17 = 8, in place of the default 5, so text lines up
                        // with sibling checkboxes.
                        LeftIconMargin = new Thickness(LeftIconMarginDefault.Left, LeftIconMarginDefault.Top, LeftCheckboxHeightDefault - LeftIconWidthDefault, LeftIconMarginDefault.Bottom);
                    }
                }
                else
                {
                    LeftIconHeight = LeftIconHeightDefault;
                    LeftIconWidth = LeftIconWidthDefault;
                }

                GoToState(temp_state);


                temp_state = this.IsEnabled ? "Normal" : "Disabled";
                GoToState(temp_state);

                temp_state = leaveSpaceForIconOnLeft ? "Yes" : "No";
                GoToState(temp_state);

                if(ContentPres_Right.Content != null || string.IsNullOrEmpty(ContentPres_TB_Right.Text) == false)
                {
                    // if there is any text in the ContentPres_Right:
                    temp_state = "YesRight";
                }

                // The right-side state comes from the flag the parent set for all siblings.
                if (leaveSpaceForIconOnRight)
                {
                    temp_state = "OthersHaveRightIcons";
                }
                else
                {
                    temp_state = "NoRight";
                }
                GoToState(temp_state);

                // Only nested items show the arrow state for their own children. A top-level item
                // with children has leaveSpaceForArrowOnRight cleared in Loaded, so it ends in
                // DoesNotHaveItems.
                if (hasItems && ParentMenuItem != null)
                {
                    temp_state = "HasItems";
                }
                else if (leaveSpaceForArrowOnRight)
                {
                    temp_state = "OthersHaveItems";
                }
                else
                {
                    temp_state = "DoesNotHaveItems";
                }
                GoToState(temp_state);
            }
            catch (Exception ex)
            {
                // Any failure while changing states is logged as non-fatal and the item is
                // disabled. The resulting IsEnabledChanged refreshes once more, and if that
                // refresh also fails, IsEnabled is already false and no further event follows.
                ErrorLogger.LogError_NonFatal_Async(ex, true);
                this.IsEnabled = false;
            }
        }

        void GoToState(string state)
        {
            // Whether transitions animate follows the global ControlSettings performance option.
            VisualStateManager.GoToState(this, state, ControlSettings.S.performance_useTransitions);
        }




        // Collapses the subtree depth-first, children before this item.
        void CollapseDropDown()
        {
            if(hasItems)
                CollapseChildDropDownMenus();

            this.IsExpanded = false;
        }

        void CollapseChildDropDownMenus()
        {
            foreach (MenuItem item in items)
            {
                item.CollapseDropDown();
            }
        }

        public void ShowDropDown()
        {
            IsExpanded = true;

            if(this.ChildIsScrollable == true && this.gridThatHoldsStuff != null)
            {
                // The distance from this item to the bottom of the screen, less 100. For example,
                // 700 gives a 600 cap.
                double screen_remaining = ControlHelperMethods.GetDistFromTopToBottomOFScreen(this) - 100;
                // never below 1, so a collapsed container does not end up with a zero height
                gridThatHoldsStuff.MaxHeight = Math.Max(screen_remaining, 1);
            }
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            // Looks up focus within the main window's focus scope. A focused child element is then
            // resolved to its nearest MenuItem through GetFirstParentOfType.
            UIElement focusedElement = FocusManager.GetFocusedElement(Application.Current.MainWindow) as UIElement;

            if (focusedElement != null && !(focusedElement is MenuItem))
                focusedElement = focusedElement.GetFirstParentOfType<MenuItem>(true);


            // Only the globally focused item reacts. Focus moving to one of the items that
            // GetAllDeps reaches through items keeps the menu open.
            if (this == MenuItem.focussedMI && focusedElement != this)
            {
                if (focusedElement == null || !this.GetAllDeps(a => a.items).Contains(focusedElement) )
                {
                    MenuItem.RequestCollapse(this);
                }
            }
        }

        void ItemHighlight_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover highlighting. Leaving also clears the highlight of all descendants through the
            // IsHighlighted setter.
            IsHighlighted = true;
        }

        void ItemHighlight_MouseLeave(object sender, MouseEventArgs e)
        {
            IsHighlighted = false;
        }

        void gridThatHoldsStuff_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        // Also called by Automation_Click with null event arguments, which the finally block
        // checks before marking the event handled.
        void ItemHighlight_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (hasItems)
                {
                    RequestExpand(this);
                }
                else
                {
                    // A leaf lives in its parent's drop-down popup, whose visual tree ends at the
                    // popup root, so the MenuBar is searched from the top-level item.
                    MenuItem root = this;
                    while (root.ParentMenuItem != null)
                        root = root.ParentMenuItem;
                    MenuBar onlyOneSearched = root.GetFirstParentOfType<MenuBar>(true);

                    // Without a MenuBar, the item's Name and Tag are logged and Click is not
                    // raised.
                    if (onlyOneSearched == null)
                    {
                        string temp_ls = "KNOWN BUG #177716. My Name: " + this.Name.NullToWordNull() + " My Tag: " + this.Tag.NullToWordNull();
                        ErrorLogger.LogError_NonFatal_Async(null, true, temp_ls);
                        return;
                    }


                    // The MenuBar is told before Click handlers run. The handlers receive this
                    // item as sender and fresh RoutedEventArgs.
                    onlyOneSearched.NotifyMenuItemClickAboutToFire();
                    if (dlx != null)
                        dlx(this, new RoutedEventArgs());

                }
            }
            finally
            {
                // Marks the mouse-up as handled so it stops routing after this item has processed
                // it.
                if (e != null)
                    e.Handled = true;
            }
        }

        #endregion



        // Supplies the library's own MenuItemAutomationPeer, which goes with Automation_Click.
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new MenuItemAutomationPeer(this);
        }




        #region HELPER METHODS


        #region REQUEST HELPERS
        // One value shared by all menu items: the item last opened through RequestExpand.
        private static MenuItem focussedMI;
        // Walks from the item up to its root, and only the root is collapsed, which recursively
        // collapses its whole subtree. For C under B under A, A collapses, then B, then C. A null
        // item does nothing.
        public static void RequestCollapse(MenuItem me)
        {
            MenuItem ancestor = me;
            while (ancestor != null)
            {
                if (ancestor.parentMenuItem == null)
                {
                    ancestor.CollapseDropDown();
                }

                ancestor = ancestor.parentMenuItem;
            }

            return;
        }



        public static void RequestExpand(MenuItem me)
        {
            // Clicking the already focused and expanded item again does nothing.
            if(me == MenuItem.focussedMI)
            {
                if(me == null || me.IsExpanded == true)
                {
                    return;
                }
            }



            // Closes the previously focused chain. If that chain was A and the click is on B under
            // A, A collapses here and is reopened by the loop below.
            RequestCollapse(focussedMI);

            if (me != null)
            {
                MenuItem ancestor = me;

                while (true)
                {
                    // Expands this item and then each ancestor up to the root, so the whole path
                    // stays visible.
                    ancestor.ShowDropDown();

                    ancestor = ancestor.parentMenuItem;

                    if (ancestor == null)
                    {
                        break;
                    }
                }

                // Recorded before Focus, so the previous item's OnLostFocus finds it is no longer
                // the focused item and does not collapse the menu just opened.
                focussedMI = me;
                me.Focus();
            }

            return;
        }

        // Runs the same path as a mouse-up, without event arguments. It throws when the item is
        // disabled or not visible.
        internal void Automation_Click()
        {
            if(IsEnabled && IsVisible)
            {
                ItemHighlight_MouseLeftButtonUp(this.LayoutRoot, null);
            }
            else
            {
                throw new Exception("Can't click");
            }
        }

        public override string ToString()
        {
            // Returns the text when MenuText is a string. Since the constructor sets it to an
            // empty string, that is returned until other content is assigned.
            if(MenuText != null && MenuText is string)
            {
                return MenuText as string;
            }

            return base.ToString();
        }
        #endregion
        #endregion
    }
}
