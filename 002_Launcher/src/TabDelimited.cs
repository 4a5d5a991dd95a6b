/*
 * Splits text into rows and tab-separated cells and reads them back as strings, floats or ints,
 * and joins values into one tab-separated row. Whole-file readers first break text into lines with
 * SplitStringAtNewLines, then pass those lines to the range-based readers. The range-based readers
 * clamp the requested row and column bounds to the data, and the string reader can then drop blank
 * rows and rows starting with "//". Single-column readers turn missing, empty or unparseable cells
 * into null, an empty string or NaN rather than throwing.
 */
using System;

namespace Launcher
{

	public class TabDelimited
	{
		private readonly char[] tab = new char[] {'\t'};
		public TabDelimited()
		{
		}

		/// <summary>
		/// Gives one entry per input row, holding null where the row has too few cells or the cell
		/// is empty. An input with no rows returns null instead of an empty array.
		/// </summary>
		public string[] readTabDelimColumn_string(string[] allRows, int column2Read)
		{
			string[] allvals = new string[allRows.Length];

			if (allRows.Length > 0)
			{
				for (int i = 0; i < allRows.Length; i++)
				{
					string[] tokVal = allRows[i].Split(tab);

					if (tokVal.Length > column2Read && !(string.IsNullOrEmpty(tokVal[column2Read])))
					{
						allvals[i] = tokVal[column2Read];
					}
					else
					{
						allvals[i] = null;
					}
				}
			}
			else
			{
				allvals = null;
			}

			return allvals;
		}

		/// <summary>
		/// Same row-by-row walk as the string version, but every missing, empty or unparseable cell
		/// becomes NaN, so the result always lines up with the input rows.
		/// </summary>
		public float[] readTabDelimColumn(string[] allRows, int column2Read)
		{
			float[] allvals = new float[allRows.Length];

			if (allRows.Length > 0)
			{
				for (int i = 0; i < allRows.Length; i++)
				{
					string[] tokVal = allRows[i].Split(tab);

					if (tokVal.Length > column2Read && !(string.IsNullOrEmpty(tokVal[column2Read])))
					{

						try
						{
							// Parsing uses the invariant culture, so "1.5" reads the same way on
							// every machine.
							allvals[i] = System.Convert.ToSingle(tokVal[column2Read], System.Globalization.CultureInfo.InvariantCulture);
						}
						catch
						{
							allvals[i] = float.NaN;
						}
					}
					else
					{
						allvals[i] = float.NaN;
					}
				}
			}
			else
			{
				allvals = null;
			}

			return allvals;
		}

		/// <summary>
		/// A null or empty row yields NaN without being split.
		/// </summary>
		public float readSingleColumnVal(string row, int column2Read)
		{
			float allvals;

			if (string.IsNullOrEmpty(row))
			{
				allvals = float.NaN;
			}
			else
			{
				string[] tokVal = row.Split(tab);

				if (tokVal.Length > column2Read && !(string.IsNullOrEmpty(tokVal[column2Read])))
				{

					try
					{
						allvals = System.Convert.ToSingle(tokVal[column2Read], System.Globalization.CultureInfo.InvariantCulture);
					}
					catch
					{
						allvals = float.NaN;
					}
				}
				else
				{
					allvals = float.NaN;
				}
			}

			return allvals;
		}

		/// <summary>
		/// Unlike readTabDelimColumn_string, a missing or empty cell gives string.Empty here, not
		/// null.
		/// </summary>
		public string readSingleColumnVal_string(string row, int column2Read)
		{
			string allvals;

			string[] tokVal = row.Split(tab);

			if (tokVal.Length > column2Read && !(string.IsNullOrEmpty(tokVal[column2Read])))
			{
				allvals = tokVal[column2Read];
			}
			else
			{
				allvals = string.Empty;
			}


			return allvals;
		}

		/// <summary>
		/// Joins the ToString forms with tabs and adds no leading or trailing tab, so {1, 2, 3}
		/// gives "1\t2\t3" and an empty array gives "".
		/// </summary>
		public static string toTabDelimRow<T>(T[] items)
		{

			if (items.Length > 0)
			{
				System.Text.StringBuilder all = new System.Text.StringBuilder(items[0].ToString());

				for (int i = 1; i < items.Length; i++)
				{
					all.Append("\t" + items[i].ToString());
				}

				return all.ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// The reader goes to the caller through disposeMe, and the caller must dispose it. If
		/// anything throws, both the result and disposeMe are null. Blank and "//" rows are
		/// dropped.
		/// </summary>
		public static string[][] ReadTabDelimitedFile_File(System.IO.Stream fileLoc, out System.IO.StreamReader disposeMe)
		{
			try
			{
				System.IO.StreamReader reader = new System.IO.StreamReader(fileLoc);
				disposeMe = reader;

				string file = reader.ReadToEnd();

				return readTabDelimitedFile_string(file, true, true);
			}
			catch
			{
				disposeMe = null;
				return null;
			}
		}

		/// <summary>
		/// Keeps blank and commented rows.
		/// </summary>
		public static string[][] readTabDelimitedFile_string(string string2Split)
		{
			return readTabDelimitedFile_string(string2Split, false,false);
		}

		public static string[][] readTabDelimitedFile_string(string string2Split, bool removeBlankLines, bool removeCommentedLines)
		{
			string[] allrows = SplitStringAtNewLines(string2Split);
			return readTabDelimitedFile_string(allrows,new Pair_Range_int(0,allrows.Length),new Pair_Range_int(0,int.MaxValue), removeBlankLines, removeCommentedLines);
		}

		/// <summary>
		/// Column 0 of each row becomes its header, and the numbers start at column 1, so "a\t1\t2"
		/// gives header "a" and values {1, 2}.
		/// </summary>
		public int[][] readTabDelimitedFile(string[] file, out string[] rowHeaders)
		{
			rowHeaders = readTabDelimColumn_string(file, 0);
			return readTabDelimitedFile(file, new Pair_Range_int(0, file.Length), new Pair_Range_int(1, int.MaxValue));
		}

		public static int[][] readTabDelimitedFile(string[] file)
		{
			return readTabDelimitedFile(file, new Pair_Range_int(0, file.Length), new Pair_Range_int(0, int.MaxValue));
		}

		public static int[][] readTabDelimitedFile(string[] file, Pair_Range_int rowsFromTo, Pair_Range_int columnsFromTo)
		{
            string[] allRows = file;
			char[] tab = new char[] {'\t'};

			int rowsCount =allRows.Length;

			// To is treated as inclusive, so a request of (0, 3) on three rows is clamped to 2,
			// and the loop visits rows 0, 1 and 2.
			if (rowsFromTo.To > rowsCount - 1)
			{
				rowsFromTo.To = rowsCount - 1;
			}

			if (rowsFromTo.From < 0)
			{
				rowsFromTo.From = 0;
			}

			if (columnsFromTo.From < 0)
			{
				columnsFromTo.From = 0;
			}

			// Sized by the whole input, so entries past the requested rows stay null.
			int[][] allvals = new int[rowsCount][];
			int currentRow = 0;
			int currentCol = 0;



			for (int rows = rowsFromTo.From; rows < rowsFromTo.To + 1; rows++)
			{
				string[] singleRows = allRows[rows].Split(tab);

				// Column bounds are clamped per row, so short rows yield fewer values; a row with
				// no cells in the requested range gives an empty array.
				int toCol = System.Math.Min(columnsFromTo.To, singleRows.Length - 1);
				int fromCol = columnsFromTo.From;

				allvals[currentRow] = new int[System.Math.Max(0, toCol - fromCol + 1)];

				for (int cols = fromCol; cols <= toCol; cols++)
				{
					// int.Parse throws on any non-integer cell, and this method does not catch it.
					allvals[currentRow][currentCol] = int.Parse(singleRows[cols].ToString());
					currentCol++;
				}
				currentCol = 0;
				currentRow++;
			}



			return allvals;
		}

		public static string[][] readTabDelimitedFile_string(string[] file, Pair_Range_int rowsFromTo, Pair_Range_int columnsFromTo, bool removeBlankLines, bool removeCommentedLines)
		{
            string[] allRows = file;
			char[] tab = new char[] { '\t' };

			int rowsCount = allRows.Length;

			if (rowsFromTo.To > rowsCount - 1)
			{
				rowsFromTo.To = rowsCount - 1;
			}

			if (rowsFromTo.From < 0)
			{
				rowsFromTo.From = 0;
			}

			if (columnsFromTo.From < 0)
			{
				columnsFromTo.From = 0;
			}

			// Sized by the whole input, so when no filtering is asked for, entries past the
			// requested rows stay null.
			string[][] allvals = new string[rowsCount][];
			int currentRow = 0;
			int currentCol = 0;

			for (int rows = rowsFromTo.From; rows < rowsFromTo.To + 1; rows++)
			{
				string[] singleRows = allRows[rows].Split(tab);

				int toCol = System.Math.Min(columnsFromTo.To, singleRows.Length - 1);
				// From is also clamped to the last cell. Split always returns at least one cell,
				// so every visited row keeps at least one value.
				int fromCol = System.Math.Min(columnsFromTo.From, singleRows.Length - 1);

				allvals[currentRow] = new string[toCol - fromCol + 1];

				for (int cols = fromCol; cols <= toCol; cols++)
				{
					allvals[currentRow][currentCol] = singleRows[cols].ToString();
					currentCol++;
				}
				currentCol = 0;
				currentRow++;
			}


			if (removeBlankLines || removeCommentedLines)
			{
				System.Collections.Generic.List<string[]> nonblanks = new System.Collections.Generic.List<string[]>(allvals.Length);

				// Only the rows filled above are checked, so the trailing null entries never reach
				// the filter.
				for (int i = 0; i < currentRow; i++)
				{
					bool add = true;

					if (removeBlankLines)
					{
						// Blank and comment tests look only at the first cell, so "\tx" counts as
						// blank.
						add = (allvals[i][0].Length > 0);
					}

					if (removeCommentedLines)
					{
						add &= !IsCommentedOut(allvals[i][0]);
					}

					if (add)
					{
						nonblanks.Add(allvals[i]);
					}
				}

				return nonblanks.ToArray();
			}


			return allvals;
		}

		public static bool IsCommentedOut(string s)
		{
			// The length test keeps Substring from throwing on strings shorter than two
			// characters.
			return ((s.Length > 1) && (s.Substring(0, 2) == "//"));
		}

		public static string[] SplitStringAtNewLines(string string2split)
		{
			return SplitStringAtNewLines(System.StringSplitOptions.None, string2split);
		}

		public static string[] SplitStringAtNewLines(System.StringSplitOptions sso, string string2Split)
		{
			// "\r\n" is listed first so a Windows line break counts as one break and not two.
			string[] strs = string2Split.Split(new string[] { "\r\n", "\r", "\n" }, sso);

			// A trailing newline leaves one empty final entry, which is dropped. "a\nb\n" gives
			// {"a","b"}, "a\n\n" gives {"a",""}, and "" gives an empty array.
			if (System.Linq.Enumerable.Last(strs).Equals(string.Empty))
			{
				string[] lessone = new string[strs.Length-1];

				System.Array.ConstrainedCopy(strs, 0, lessone, 0, lessone.Length);
				return lessone;
			}
			else
			return strs;
		}
	}
}
