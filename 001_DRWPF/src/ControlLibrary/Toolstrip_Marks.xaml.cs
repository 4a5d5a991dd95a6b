/*
 * Keeps the marks toggle buttons either in a compact strip (sp) or in a wider popup panel
 * (popup_childrenHolder), and TransferChildren moves them between the two. Hovering the more
 * button opens the popup, and leaving the control closes it unless the pin is checked. Each click
 * lowers a button's OrderInSP key, so buttons used often drift toward the front of the strip.
 * Pinning, docking and undocking resize the control, and the pin raises Pinned or UnPinned so a
 * host can reposition it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace DRWPF.ControlLibrary
{
    public class Toolstrip_Marks : FloatableMiniWindow
    {
        #region Events

        public event EventHandler Pinned, UnPinned;

        #endregion

        WrapPanel popup_childrenHolder;
        System.Windows.Controls.Primitives.ToggleButton
            toggle_Sharp, toggle_Natural, toggle_Flat, toggle_Accent, toggle_Staccato, toggle_Tenuto,
            toggle_HiHatOpen, toggle_HiHatClose;
        public System.Windows.Controls.Primitives.ToggleButton toggle_Slur, toggle_Tie;
        StackPanel sp;
        System.Windows.Controls.Primitives.ToggleButton button_more, tb_pin;
        Canvas popup;
        Grid popup_grid;

        public bool IsPinned
        {
            get
            {
                return this.tb_pin.IsChecked == true;
            }
        }

        static Toolstrip_Marks()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Toolstrip_Marks), new FrameworkPropertyMetadata(typeof(Toolstrip_Marks)));
        }

        /// <summary>
        /// OrderInPopup holds each button's template index, and OrderInSP holds a rank adjusted by
        /// use. OnApplyTemplate fills both for each child of popup_childrenHolder.
        /// </summary>
        Dictionary<UIElement, int> OrderInPopup = new Dictionary<UIElement, int>();
        Dictionary<UIElement, int> OrderInSP = new Dictionary<UIElement, int>();

        public Toolstrip_Marks()
        {
            this.docked = true;
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Initialise_GetControl(ref tb_pin, "tb_pin");
            tb_pin.Checked += tb_pin_Checked;
            tb_pin.Unchecked += tb_pin_Unchecked;

            Initialise_GetControl(ref popup_childrenHolder, "popup_childrenHolder");
            Initialise_GetControl(ref sp, "sp");
            Initialise_GetControl(ref button_more, "button_more");
            button_more.MouseEnter += button_more_MouseEnter;

            button_more.Unchecked += button_more_Unchecked;
            button_more.Checked += button_more_Checked;

            Initialise_GetControl(ref popup, "popup");
            Initialise_GetControl(ref popup_grid, "popup_grid");

            Initialise_GetControl(ref toggle_Sharp, "toggle_Sharp");
            Initialise_GetControl(ref toggle_Natural, "toggle_Natural");
            Initialise_GetControl(ref toggle_Flat, "toggle_Flat");
            Initialise_GetControl(ref toggle_Accent, "toggle_Accent");
            Initialise_GetControl(ref toggle_Staccato, "toggle_Staccato");
            Initialise_GetControl(ref toggle_Tenuto, "toggle_Tenuto");
            Initialise_GetControl(ref toggle_Slur, "toggle_Slur");
            Initialise_GetControl(ref toggle_Tie, "toggle_Tie");
            Initialise_GetControl(ref toggle_HiHatOpen, "toggle_HiHatOpen");
            Initialise_GetControl(ref toggle_HiHatClose, "toggle_HiHatClose");

            // The popup children are read as ToggleButtons. Each gets the click counter and an
            // entry in both maps before the strip ranks are set.
            for (int i = 0; i < this.popup_childrenHolder.Children.Count; i++)
            {
                var tb = this.popup_childrenHolder.Children[i] as System.Windows.Controls.Primitives.ToggleButton;
                tb.Click += this.asTb_Click;

                OrderInPopup.Add(tb, i);
                OrderInSP.Add(tb, 0);
            }
            // Ranks are spaced two apart. Tenuto starts at -10, behind Staccato at -12. At -12 the
            // stable sort keeps their current order, and after three clicks Tenuto reaches -13 and
            // goes ahead.
            OrderInSP[toggle_Sharp] = -20;
            OrderInSP[toggle_Natural] = -18;
            OrderInSP[toggle_Flat] = -16;
            OrderInSP[toggle_Accent] = -14;
            OrderInSP[toggle_Staccato] = -12;
            OrderInSP[toggle_Tenuto] = -10;
            OrderInSP[toggle_Slur] = -8;
            OrderInSP[toggle_Tie] = -6;
            OrderInSP[toggle_HiHatOpen] = -4;
            OrderInSP[toggle_HiHatClose] = -2;
            // The buttons start in the popup and are moved into the strip by these ranks, so the
            // control opens in its compact layout.
            TransferChildren(this.popup_childrenHolder, this.sp);
        }

        private void Initialise_GetControl<T>(ref T setTo, string controlName) where T : FrameworkElement
        {
            setTo = this.GetTemplateChild(controlName) as T;
        }

        public IEnumerable<System.Windows.Controls.Primitives.ToggleButton> GetChildren()
        {
            if (popup_childrenHolder.ChildrenAny())
            {
                return popup_childrenHolder.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>();
            }
            return sp.Children.Cast<System.Windows.Controls.Primitives.ToggleButton>().Where(a => a != this.button_more).Select(a => a);
        }

        private void asTb_Click(object sender, RoutedEventArgs e)
        {
            var tb = sender as System.Windows.Controls.Primitives.ToggleButton;
            // A lower rank sorts earlier, but the new order shows only when the buttons next move
            // back into sp.
            OrderInSP[tb] -= 1;
        }
        private void button_more_Checked(object sender, RoutedEventArgs e)
        {
            TransferChildren(this.sp, this.popup_childrenHolder);

            this.popup.Visibility = Visibility.Visible;
            Panel.SetZIndex(this, 0);
        }
        private void TransferChildren(Panel from, Panel to)
        {
            Func<UIElement, int> orderFunc;
            // Slur and Tie size themselves in the strip but take a fixed width of 54 in the popup.
            if (to == this.sp)
            {
                orderFunc = a => OrderInSP[a];
                this.toggle_Tie.Width = double.NaN;
                this.toggle_Slur.Width = double.NaN;
            }
            else
            {
                this.toggle_Tie.Width = 54;
                this.toggle_Slur.Width = 54;
                orderFunc = a => OrderInPopup[a];
            }
            // ToArray copies the sorted list because the loop changes from.Children. Each element
            // is removed before it is added, since it can have only one parent panel. button_more
            // stays where it is.
            foreach (var w in (from a in @from.Children.Cast<UIElement>()
                               where a != this.button_more
                               orderby orderFunc(a)
                               select a).ToArray()
                )
            {
                from.Children.Remove(w);
                to.Children.Add(w);
            }
        }

        public override void NotifyDocked()
        {
            base.NotifyDocked();
            this.UpdateSize();
            this.tb_pin.IsEnabled = true;
        }
        public override void NotifyUnDocked()
        {
            base.NotifyUnDocked();
            this.UpdateSize();
            // A floating marks bar is forced into the pinned popup layout. Setting IsChecked runs
            // tb_pin_Checked, which raises Pinned.
            this.tb_pin.IsChecked = true;
            this.tb_pin.IsEnabled = false;
        }

        private void button_more_Unchecked(object sender, RoutedEventArgs e)
        {
            this.popup.Visibility = Visibility.Hidden;
            TransferChildren(this.popup_childrenHolder, this.sp);
            // If the bar was pinned, this runs tb_pin_Unchecked and raises UnPinned.
            this.tb_pin.IsChecked = false;

            Panel.SetZIndex(this, -10);
        }
        private void tb_pin_Unchecked(object sender, RoutedEventArgs e)
        {
            // Collapses the popup and sizes the control to the strip, with its height left
            // automatic (NaN).
            this.popup.Width = 0;
            this.Width = sp.Width;
            this.Height = double.NaN;
            sp.Visibility = Visibility.Visible;

            this.UnPinned(this, null);
        }
        private void tb_pin_Checked(object sender, RoutedEventArgs e)
        {
            this.UpdateSize();
            sp.Visibility = Visibility.Hidden;

            this.Pinned(this, null);
        }

        private void UpdateSize()
        {
            // A floating bar adds its horizontal padding and border. For example, padding 2 and
            // border 1 on each side with a 200-wide grid give 206. A docked bar adds nothing and
            // is 240 high instead of 247.
            double extraSize;
            if (this.Docked)
            {
                extraSize = 0;
                this.Height = 240;
            }
            else
            {
                extraSize = Padding.Left + Padding.Right + BorderThickness.Left + BorderThickness.Right;
                this.Height = 247;
            }

            this.popup.Width = this.popup_grid.Width + extraSize;
            this.Width = this.popup_grid.Width + extraSize;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // A pinned popup stays open. Otherwise, unchecking button_more hides the popup and
            // returns the buttons to the strip.
            if (!tb_pin.IsChecked.Value)
            {
                button_more.IsChecked = false;
            }
            base.OnMouseLeave(e);
        }
        private void button_more_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering alone opens the popup, through button_more_Checked.
            button_more.IsChecked = true;
        }
    }
}
