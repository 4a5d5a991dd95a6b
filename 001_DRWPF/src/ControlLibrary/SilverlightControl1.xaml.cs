/*
 * Styles the second child of LayoutRoot, a Grid, as a menu item. Once the control has loaded, that
 * Grid gets its idle brush and handlers for mouse-leave and click. The last clicked Grid is kept
 * in Selected so that hover changes leave its colour alone. A click paints the selected brush and,
 * if anyone subscribes, raises ItemSelected with the Symbol whose name matches the Grid's Name.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
	public partial class SilverlightControl1 : UserControl
	{
		/// <summary>
		/// Hover handlers compare against this so they don't repaint the selected Grid. Each click
		/// replaces it, so the previously selected Grid keeps its selected brush until the mouse
		/// next leaves it.
		/// </summary>
		public Grid Selected;	//store the button pressed LAST time

		public SilverlightControl1()
		{
			this.InitializeComponent();
			this.Loaded += new RoutedEventHandler(NoteModifier_Loaded);
		}

		void NoteModifier_Loaded(object sender, RoutedEventArgs e)
		{
			this.ApplyTemplate();
			//animation triggered by mouse moving
			(this.LayoutRoot.Children[1] as Grid).Background = Application.Current.Resources["MenuItem_MouseNotOverBrush"] as Brush;
			(this.LayoutRoot.Children[1] as Grid).MouseLeave += new MouseEventHandler(Grid_MouseLeave);
			(this.LayoutRoot.Children[1] as Grid).MouseLeftButtonUp += new MouseButtonEventHandler(Grid_MouseLeftButtonUp);
		}

		#region item selection event

		public event EventHandler<DRWPF.SydeRio.EventArgs_Generic<DRWPF.SydeRio.Symbol>> ItemSelected=null;
		

		#endregion

		
		void Grid_MouseEnter(object sender, MouseEventArgs e)
		{
			if (sender != this.Selected)
			{
				(sender as Grid).Background = Application.Current.Resources["MenuItem_MouseOverBrush"] as SolidColorBrush;
			}
		}

#pragma warning disable 67
		void Grid_MouseLeave(object sender, MouseEventArgs e)
		{
			if (sender != this.Selected)
			{
				(sender as Grid).Background = Application.Current.Resources["MenuItem_MouseNotOverBrush"] as Brush;
			}
		}
#pragma warning restore 67

		/// <summary>
		/// When clicking once, change its color and invoke ItemSelected event
		/// </summary>
		void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{	
			Grid g = sender as Grid;
			this.Selected = g;

			(sender as Grid).Background = Application.Current.Resources["MenuItem_SelectedBrush"] as Brush;

			if (ItemSelected != null)
			{
				DRWPF.SydeRio.Symbol s = this.ConvertSelected2Symbol(g);
				this.ItemSelected(this, new DRWPF.SydeRio.EventArgs_Generic<DRWPF.SydeRio.Symbol>(s));
			}
		}

		DRWPF.SydeRio.Symbol ConvertSelected2Symbol(Grid grid) 
		{
			// The Grid's Name must match a Symbol member name exactly, because ignoreCase is
			// false; any other name makes Enum.Parse throw before ItemSelected is raised.
			return (DRWPF.SydeRio.Symbol)Enum.Parse(typeof(DRWPF.SydeRio.Symbol), grid.Name, false);
		}
	}
}
