using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Windows.Automation.Peers;

using System.Windows.Controls;
using System.Windows.Documents;

using DRWPF.SydeRio;
using System.Xml.Linq;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
    public static class ControlHelperMethods
    {

        /// <summary>
        /// Bounds relative to window, from top of window. Measured through screen points, as an
        /// element in a popup (a menu's drop-down) is in a visual tree apart from the window's.
        /// </summary>
        public static double GetDistFromTopToBottomOFScreen(this UIElement me)
        {
            FrameworkElement mainWin = Application.Current.MainWindow;

            Point mainWinBottomInMeCoords = new();
            mainWinBottomInMeCoords = me.PointFromScreen(mainWin.PointToScreen(new Point(0, mainWin.ActualHeight)));

            return mainWinBottomInMeCoords.Y;
        }

        /// <summary>
        /// Calculates a rect which is tightly bound to this control's bounds, MAYBE with the padding of this control
        /// 
        /// Do not cast what is returned into FrameworkElement because Window.Null returns the RenderSize.
        /// </summary>
        /// <param name="boundsOfMe"></param>
        /// <param name="relativeTo"></param>
        /// <returns>A rect which is tightly bound to this control's bounds, MAYBE with the padding of this control.</returns>
        public static Rect GetBounds(this UIElement boundsOfMe, UIElement relativeTo)
        {
            Rect r = new(0, 0, boundsOfMe.RenderSize.Width, boundsOfMe.RenderSize.Height);
            r = boundsOfMe.TransformToVisual(relativeTo).TransformBounds(r);
            return r;
        }

        public static Rect GetBounds_VisibleChildrenOnly(this FrameworkElement boundsOfMe, FrameworkElement relativeTo, IEnumerable<Type> onlyReturnTypesOrNull, bool ignorePanelsAndViewBoxesBounds)
        {

            var children = boundsOfMe.GetVisibleChildren(onlyReturnTypesOrNull, ignorePanelsAndViewBoxesBounds);
            return GetBounds_VisibleChildrenOnly(boundsOfMe, relativeTo, children);
        }

        /// <summary>
        /// Sames as above, but DOES not call children.getvisible
        /// Allows you to call filtering in one spot for performance.
        /// 
        /// Can pass an empty collect to get childrents where the bounds is Height and width 0 and zero because AL kids invisible
        /// </summary>
        public static Rect GetBounds_VisibleChildrenOnly(this UIElement boundsOfMe, UIElement relativeTo, IEnumerable<UIElement> visibleKids)
        {
            Rect r;
            if (visibleKids.Any())
            {

                // Union here is an extension over Rect[] that merges all child rects into one
                // bounding rect. It runs only when there is at least one child.
                r = visibleKids.Select(a =>
                    a.GetBounds(relativeTo)
                                ).ToArray().Union();
            }
            else
            {
                // When no child is visible, the result keeps this control's origin but has zero
                // size, so callers still get a usable position.
                r = boundsOfMe.GetBounds(relativeTo);
                r.Width = 0;
                r.Height = 0;
            }



            return r;
        }

        /// <summary>
        /// Probably a performance bottleneck, refactor this method if it becomes unworkable in production.
        /// </summary>
        /// <returns>The children of this dependency object, which have a Visibility set to visible, and an opacity of some value > 0</returns>
        public static IEnumerable<UIElement> GetVisibleChildren(this DependencyObject kidsOfMe, IEnumerable<Type> onlyReturnTypesOrNull, bool ignorePanelsAndViewBoxesBounds)
        {
            // An element counts as visible only when Visibility is Visible and Opacity is above
            // zero. A collapsed parent does not hide its children here, because each element is
            // tested on its own.
            IEnumerable<UIElement> kids = GetAllChildren(kidsOfMe).Where(a => a.Visibility == Visibility.Visible && a.Opacity > 0);
            if (ignorePanelsAndViewBoxesBounds)
            {
                // Panels and Viewboxes are dropped so that their layout area does not inflate the
                // measured bounds.
                kids = kids.Where(a => !(a is Panel || a is Viewbox));
            }
            if (onlyReturnTypesOrNull != null)
            {
                List<FrameworkElement> typeList = new(kids.Count());
                // This cast throws InvalidCastException when a kept UIElement is not a
                // FrameworkElement.
                foreach (FrameworkElement k in kids)
                {
                    Type tk = k.GetType();
                    foreach (var t in onlyReturnTypesOrNull)
                    {
                        // A child is added once for every matching type in the filter, so
                        // overlapping filter types can produce duplicates.
                        if (tk.Equals(t) || tk.IsSubclassOf(t))
                        {
                            typeList.Add(k);
                        }
                    }
                }
                kids = typeList;
            }
            return kids;

        }

        public static List<System.Windows.Controls.MenuItem> GetAllChildMenuItems(this Menu m)
        {
            // Walks nested MenuItem.Items from the Menu. The cast to Menu is reached only for the
            // root, because every deeper node is a MenuItem.
            var r = m.GetAllDeps<Control>(c => ((c as System.Windows.Controls.MenuItem)?.Items ?? ((Menu)c).Items).OfType<System.Windows.Controls.MenuItem>()).Cast<System.Windows.Controls.MenuItem>().ToList();
            return r;
        }

        public static IEnumerable<UIElement> GetAllChildren(this DependencyObject getKidsOf) //not necessarily a TREE
        {
            //https://stackoverflow.com/questions/974598/find-all-controls-in-wpf-window-by-type/1759366#1759366
            List<DependencyObject> all = new() { getKidsOf };

            // Breadth-first walk: the list grows while it is being iterated, so each added child
            // gets visited in turn.
            GetAllChildrenSUB(all);

            // The start object was seeded into the list only to drive the walk, so it is removed
            // from the result.
            all.Remove(getKidsOf); //because it passed itself

            return all.OfType<UIElement>();
        }

        /// <summary>
        /// Appends every visual descendant to the list it is given. The list must be seeded with at
        /// least one root, and the caller owns its mutation.
        /// </summary>
        public static void GetAllChildrenSUB(List<DependencyObject> children)
        {
            for (int i = 0; i < children.Count; i++)
            {
                // This array is used only for its length. The children are added straight to the
                // list.
                var kids = new DependencyObject[VisualTreeHelper.GetChildrenCount(children[i])];

                for (int j = 0; j < kids.Length; j++)
                {
                    children.Add(VisualTreeHelper.GetChild(children[i], j));
                }
            }

        }

        public static DependencyObject[] GetChildren_1Layer(DependencyObject obj)
        {
            DependencyObject[] kids = new DependencyObject[VisualTreeHelper.GetChildrenCount(obj)];
            for (int i = 0; i < kids.Length; i++)
            {
                kids[i] = VisualTreeHelper.GetChild(obj, i);
            }
            return kids;
        }

        /// <summary>Sees the margin as positive to be like padding (for as they should) </summary>
        /// <param name="u"></param>
        /// <param name="topL"> Top L MUST be Global Position (ControlLibrary.GetBounds(with relative to window)</param>
        public static void MoveInGrid(UIElement u, Point topL)
        {
            // The margin is shifted so its Left and Top equal topL, and Right and Bottom shrink by
            // the same amount, so the element keeps its size. For example, a margin of
            // (10,5,10,5) with topL (30,20) becomes (30,20,-10,-10).
            Thickness curM = (Thickness)u.GetValue(FrameworkElement.MarginProperty);
            Thickness old = curM;
            double diffX = topL.X - curM.Left;
            double diffY = topL.Y - curM.Top;
            curM.Left += diffX;
            curM.Right -= diffX;
            curM.Top += diffY;
            curM.Bottom -= diffY;

            // Setting the value only when it changed avoids a needless layout pass.
            if (!curM.Equals(old))
            {
                u.SetValue(FrameworkElement.MarginProperty, curM);
            }

        }

        /// <summary>
        /// Checks the Parent of the child item (via the Parent is the weak way, not FrameworkElement version) to see if its equal to the parent argument.
        /// To say it another, if you want to find out of this window is the parent obj.Parent using the ways mentioned above.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="potentialChild"></param>
        /// <returns>True if the potentialChild.Parent.Equals(Parent) (via the Parent is the weak way, not FrameworkElement version)</returns>
        public static bool IsChildOf(object parent, object potentialChild)
        {
            FrameworkElement fe = potentialChild as FrameworkElement;
            // This uses only the logical FrameworkElement.Parent, so visual-only parents and
            // non-FrameworkElement children give false.
            return fe != null && fe.Parent == parent;
        }

        public static bool ChildrenAny(this Panel p) => p.Children.Count > 0;

        /// <summary>
        /// Cast throws if any item is not a T. The OfType variant below skips those items instead.
        /// </summary>
        public static T Items_FirstByName<T>(this ItemsControl cb, string name) where T : FrameworkElement => cb.Items.Cast<T>().First(a => a.Name.Equals(name));

        public static T Items_FirstByNameAndType<T>(this ItemsControl cb, string name) where T : FrameworkElement => cb.Items.OfType<T>().First(a => a.Name.Equals(name));

        public static IEnumerable<ComboBoxItem> Items_ComboBox(this ComboBox cb) => cb.Items.OfType<ComboBoxItem>();

        public static ComboBoxItem Items_ComboBox_FirstByName(this ComboBox cb, string name) => cb.Items.Cast<ComboBoxItem>().First(a => a.Name.Equals(name));

        /// <summary>
        /// Missing some overloads for object? type, but hoping untouch function of c# can handle the discrimination and use the secific T type in these cases.
        /// </summary>
        public static ComboBoxItem Items_ComboBox_FirstByTag(this ComboBox cb, string tag) => cb.Items.Cast<ComboBoxItem>().First(a => Equals(a.Tag, tag));

        /// <summary>
        /// Discriminates between null refrence and null Tag by unsure if I can rely on that yet.
        /// </summary>
        public static ComboBoxItem Items_ComboBox_FirstByTag(this ComboBox cb, object tag) //Missing some overlads for object? type, but hoping untouch function of c# can handle the discrimination and use the secific T type in these cases.
        {
            var r = cb.Items.Cast<ComboBoxItem>();
            if (tag is null)
            {
                // A null tag is handled here because calling tag.Equals on null would throw.
                return r.First(a => a.Tag is null);
            }
            else
            {
                // Equality is called on the argument rather than on a.Tag, so items with a null
                // Tag do not throw.
                return r.First(a => tag.Equals(a.Tag));
            }
        }

        public static void SelectItem_FirstByTag<T>(this ComboBox cb, T tag) //Missing some overlads for object? type, but hoping untouch function of c# can handle the discrimination and use the secific T type in these cases.
        {
            var r = cb.Items.Cast<ComboBoxItem>();
            if (tag is null)
            {
                cb.SelectedItem = r.First(a => a.Tag is null);
            }
            else
            {
                cb.SelectedItem = r.First(a => tag.Equals(a.Tag));
            }

        }

        /// <summary>
        /// The static Equals compares tags so that items with a null Tag do not throw.
        /// </summary>
        public static ComboBoxItem Items_ComboBox_FirstByTagOrDefault(this ComboBox cb, object tag) => cb.Items.Cast<ComboBoxItem>().FirstOrDefault(a => Equals(a.Tag, tag));

        public static ComboBoxItem Items_ComboBox_FirstByContent(this ComboBox cb, string content) => cb.Items.Cast<ComboBoxItem>().First(a => a.Content is string a1 && a1.Equals(content));

        public static ComboBoxItem Items_ComboBox_FirstByContent_OfType<T>(this ComboBox cb, T content) => cb.Items.OfType<ComboBoxItem>().First(a => a.Content is T a1 && a1.Equals(content));

        public static ComboBoxItem Items_ComboBox_FirstByNameOrDefault(this ComboBox cb, string name) => cb.Items.Cast<ComboBoxItem>().FirstOrDefault(a => a.Name.Equals(name));

        public static IEnumerable<ListViewItem> Items_ListView(this ListView cb) => cb.Items.Cast<ListViewItem>();

        public static ListViewItem Items_ListView_FirstByName(this ListView cb, string name) => cb.Items.Cast<ListViewItem>().First(a => a.Name.Equals(name));

        public static ListViewItem Items_ListView_FirstByNameOrDefault(this ListView cb, string name) => cb.Items.Cast<ListViewItem>().FirstOrDefault(a => a.Name.Equals(name));

        public static IEnumerable<FrameworkElement> Children_FE(this Panel cb) => cb.Children.OfType<FrameworkElement>();

        public static IEnumerable<UIElement> Children_Ienum(this Panel cb) => cb.Children.Cast<UIElement>();

        public static List<DependencyObject> GetObjectsUnderCursor(MouseEventArgs e)
        {
            return GetObjectsUnderCursor(e, Application.Current.MainWindow);
        }
        public static List<DependencyObject> GetObjectsUnderCursor(MouseEventArgs e, FrameworkElement relTo)
        {
            List<DependencyObject> hitResultsList = new();
            // Continue collects every visual under the point, from topmost to bottom, not only the
            // first hit.
            VisualTreeHelper.HitTest(relTo
                                    , null
                                    , new HitTestResultCallback((h) => {hitResultsList.Add(h.VisualHit); return HitTestResultBehavior.Continue; })
                                    , new PointHitTestParameters(e.GetPosition(relTo)));

            return hitResultsList;
        }

        /// <summary>
        /// Throws if nothing is selected, if the selected item is not a ComboBoxItem, or if the Tag
        /// is not a T.
        /// </summary>
        public static T SelectedItem_TagAsType<T>(this ComboBox cb) => (T)((ComboBoxItem)cb.SelectedItem).Tag;

    }

}
