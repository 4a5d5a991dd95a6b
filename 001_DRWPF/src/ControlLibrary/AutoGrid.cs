/*
 * Places each child, in order, into a grid of NoColumns columns, resizing the column and row
 * definitions to fit the child count on every measure pass. Setting NoColumns asks for a new
 * measure, so the layout follows the new width.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A grid that lays its children out in order, NoColumns to a row, adding the rows it needs.
	/// </summary>
	public class AutoGrid : Grid
	{
		private int noColumns = 3;

		public int NoColumns
		{
			get { return noColumns; }
			set
			{
				noColumns = value;
				InvalidateMeasure();
			}
		}

		protected override Size MeasureOverride(Size constraint)
		{
			while (ColumnDefinitions.Count < noColumns)
				ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			while (ColumnDefinitions.Count > noColumns)
				ColumnDefinitions.RemoveAt(ColumnDefinitions.Count - 1);
			// Ceiling division: 7 children in 3 columns give (7+2)/3 = 3 rows, and child 6 lands
			// at row 2, column 0. No children gives no rows.
			int rows = (Children.Count + noColumns - 1) / noColumns;
			while (RowDefinitions.Count < rows)
				RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			while (RowDefinitions.Count > rows)
				RowDefinitions.RemoveAt(RowDefinitions.Count - 1);
			for (int i = 0; i < Children.Count; i++)
			{
				SetRow(Children[i], i / noColumns);
				SetColumn(Children[i], i % noColumns);
			}
			return base.MeasureOverride(constraint);
		}
	}
}
