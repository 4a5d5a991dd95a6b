/*
 * A toolbar whose items live in the Children collection and are laid out in mainPanel1, with items
 * that do not fit moved into comboBox_OverflowItems. Any change to the collection, a new
 * collection, or a widening of the control rebuilds the layout: every item goes back into the
 * panel, and the overflow combo is emptied and hidden. During its measure pass the panel reports
 * the items that overflow, and those are moved into the combo. InternalAlignment positions the
 * inner grid, and DisableAll/EnableAll toggle the Control items.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
	public partial class ToolStrip : UserControl
	{
		#region Dependency Properties
		public enum InternalAlignment { Left, Stretch, Right }

		/// <summary>
		/// Registered with no default value; the constructor gives each instance its own
		/// collection.
		/// </summary>
		public static readonly DependencyProperty ChildrenProperty
			= DependencyProperty.RegisterAttached("Children", typeof(ObservableCollection2<UIElement>), typeof(ToolStrip), new PropertyMetadata(OnChildrenChanged));
		public ObservableCollection2<UIElement> Children
		{
			get { return ((ObservableCollection2<UIElement>)GetValue(ToolStrip.ChildrenProperty)); }
			set { SetValue(ToolStrip.ChildrenProperty, value); }
		}
		public static void SetChildren(UIElement element, ObservableCollection2<UIElement> value) { element.SetValue(ChildrenProperty, value); }
		public static ObservableCollection2<UIElement> GetChildren(UIElement element) { return (ObservableCollection2<UIElement>)element.GetValue(ChildrenProperty); }
		/// <summary>
		/// Moves the ChildrenModified subscription from the old collection to the new one, so only
		/// the current collection triggers rebuilds. Setting this on an element that is not a
		/// ToolStrip just stores the value.
		/// </summary>
		private static void OnChildrenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ToolStrip)
			{
				ToolStrip ts = d as ToolStrip;

				if (e.OldValue != null)
				{
					(e.OldValue as ObservableCollection2<UIElement>).CollectionChanged_Suppressable -= ts.ChildrenModified;
				}
				if (e.NewValue != null)
				{
					(e.NewValue as ObservableCollection2<UIElement>).CollectionChanged_Suppressable += ts.ChildrenModified;
				}
				
				// ChildrenModified ignores its arguments, so nulls are enough to force a rebuild
				// for the new collection.
				ts.ChildrenModified(null, null);
			}
		}

		public static readonly DependencyProperty InternalAlignmentProperty =
			DependencyProperty.RegisterAttached("InternalAlignment", typeof(InternalAlignment), typeof(ToolStrip), new PropertyMetadata(OnInternalAlignmentChanged));
		public static void SetInternalAlignment(UIElement element, InternalAlignment value) { element.SetValue(InternalAlignmentProperty, value); }
		public static InternalAlignment GetInternalAlignment(UIElement element) { return (InternalAlignment)element.GetValue(InternalAlignmentProperty); }
		/// <summary>
		/// Left and Right also set the centre padding column to zero width; Stretch leaves that
		/// column's width as it is.
		/// </summary>
		private static void OnInternalAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ToolStrip)
			{
				ToolStrip ts = d as ToolStrip;

				switch ((InternalAlignment)e.NewValue)
				{
					case InternalAlignment.Left:
						{
							ts.InnerGrid.HorizontalAlignment = HorizontalAlignment.Left;
							ts.Column_CentrePadding.Width = new GridLength(0, GridUnitType.Pixel);
							break;
						}
					case InternalAlignment.Right:
						{
							ts.InnerGrid.HorizontalAlignment = HorizontalAlignment.Right;
							ts.Column_CentrePadding.Width = new GridLength(0, GridUnitType.Pixel);
							break;
						}
					case InternalAlignment.Stretch:
						{
							ts.InnerGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
							break;
						}
				}
			}
		}
		#endregion
		public ToolStrip()
		{
			this.InitializeComponent();

			// Setting the value runs OnChildrenChanged, which subscribes to the collection and
			// rebuilds; InitializeComponent has already created the panel and combo.
			this.SetValue(ChildrenProperty, new ObservableCollection2<UIElement>());

			// MinHeight is copied once here; later changes to it are not passed to the combo.
			this.comboBox_OverflowItems.MinHeight = this.MinHeight;

			this.mainPanel1.ItemsInOverFlowDuringMeasure += mainPanel1_ItemsInOverFlowDuringMeasure;

			RefreshChildrenContainers();
			this.SizeChanged += new SizeChangedEventHandler(ToolStrip_SizeChanged);
		}

		private void mainPanel1_ItemsInOverFlowDuringMeasure(object sender, EventArgs_Generic<UIElement[]> e)
		{
			RefreshChildrenContainers(e.ProvidedData);
		}
		/// <summary>
		/// Only widening rebuilds. Putting every item back into the panel lets items in the combo
		/// be measured again, while narrowing is handled by the panel's overflow report.
		/// </summary>
		private void ToolStrip_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.PreviousSize.Width < e.NewSize.Width)
			{
				RefreshChildrenContainers();
			}
		}
		private void ChildrenModified(object sender, NotifyCollectionChangedEventArgs2<UIElement> e)
		{
			RefreshChildrenContainers();
		}
		/// <summary>
		/// Both containers are cleared before items are re-added, because a WPF element can have
		/// only one parent and adding an item still held by the combo would throw. Resetting
		/// Visibility undoes the collapsing of Rectangles in the overflow pass.
		/// </summary>
		private void RefreshChildrenContainers()
		{
			if (this.mainPanel1 != null)
			{
				if (this.mainPanel1.Children != null)
				{
					this.mainPanel1.Children.Clear();
				}

				if (this.comboBox_OverflowItems.Items != null)
				{
					this.comboBox_OverflowItems.Items.Clear();
					this.comboBox_OverflowItems.Visibility = Visibility.Collapsed;
				}

				foreach (UIElement ut in this.Children)
				{
					ut.Visibility = System.Windows.Visibility.Visible;
					mainPanel1.Children.Add(ut);
				}
			}
		}
		/// <summary>
		/// Each item is removed from the panel before it is inserted into the combo, which keeps it
		/// to a single parent. Inserting at index i keeps the overflow array's order at the front
		/// of the list, and Rectangles are collapsed instead of being shown as entries.
		/// </summary>
		private void RefreshChildrenContainers(UIElement[] overflowItems)
		{
			this.comboBox_OverflowItems.Visibility = Visibility.Visible;

			for (int i = 0; i < overflowItems.Length; i++)
			{
				UIElement ut = overflowItems[i];

				this.mainPanel1.Children.Remove(ut);
				this.comboBox_OverflowItems.Items.Insert(i, ut);

				if (ut is Rectangle)
				{
					ut.Visibility = Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// exclude must not be null, since Contains would throw. Only Control items change; other
		/// elements such as Rectangles are skipped.
		/// </summary>
		public void DisableAll(UIElement[] exclude)
		{
			foreach (UIElement ut in Children)
			{
				if (!exclude.Contains(ut) && ut is Control)
				{
					(ut as Control).IsEnabled = false;
				}
			}
		}
		/// <summary>
		/// This mirrors DisableAll; excluded items and non-Control items keep their current state.
		/// </summary>
		public void EnableAll(UIElement[] exclude)
		{
			foreach (UIElement ut in Children)
			{
				if (!exclude.Contains(ut) && ut is Control)
				{
					(ut as Control).IsEnabled = true;
				}
			}
		}
	}
}
