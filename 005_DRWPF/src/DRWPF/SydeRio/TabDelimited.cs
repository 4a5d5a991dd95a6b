/*
 * Reads and writes tab-separated text. Row helpers split each line on tabs and take one column
 * from it, giving null or an empty string for a missing cell and NaN for a missing or unparsable
 * number. The static file readers cut a block of rows and columns into jagged int or string
 * arrays. The string reader can then drop blank rows and rows whose first kept cell starts with
 * two slashes. toTabDelimRow goes the other way and joins values into one line.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace DRWPF.SydeRio
{
    public class TabDelimited
    {
        /// <summary>
        /// Separator used by the instance readers; the static methods cannot use an instance field,
        /// so each builds its own tab array.
        /// </summary>
        private readonly char[] tab = new char[] { '\t' };

        /// <summary>
        /// Returns one entry per row: the cell at zero-based column2Read, or null when the row is
        /// too short or the cell is empty. An empty input array gives null rather than an empty
        /// array. For row "a\t\tc", column 1 gives null and column 2 gives "c".
        /// </summary>
        public string[] readTabDelimColumn_string(string[] allRows, int column2Read)
        {
            string[] output = new string[allRows.Length];
            if (allRows.Length != 0)
            {
                for (int i = 0; i < allRows.Length; i++)
                {
                    string[] substrings = allRows[i].Split(tab);

                    //replacing with value if row is rich enough,else writing null
                    if (substrings.Length > column2Read && !string.IsNullOrEmpty(substrings[column2Read]))
                    {
                        output[i] = substrings[column2Read];
                    }
                    else
                    {
                        output[i] = null;
                    }
                }
            }
            else { output = null; }

            return output;
        }

        /// <summary>
        /// Float version of readTabDelimColumn_string: each row gives its parsed cell or NaN, so
        /// callers test with float.IsNaN instead of catching errors. An empty input array gives
        /// null.
        /// </summary>
        public float[] readTabDelimColumn(string[] allRows, int column2Read)
        {
            float[] output = new float[allRows.Length];

            if (allRows.Length != 0)
            {
                for (int i = 0; i < allRows.Length; i++)
                {
                    string[] substrings = allRows[i].Split(tab);

                    //convert text to single if row is rich enough,else output NaN
                    if (substrings.Length > column2Read && !string.IsNullOrEmpty(substrings[column2Read]))
                    {
                        // A cell such as "abc" makes Convert.ToSingle throw; the catch turns that
                        // into NaN for this row only, and the loop goes on.
                        try
                        {
                            // Parsing uses the invariant culture, so "1.5" reads the same way
                            // on every machine.
                            output[i] = Convert.ToSingle(substrings[column2Read], CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            output[i] = float.NaN;
                        }
                    }
                    else
                    {
                        output[i] = float.NaN;
                    }
                }
            }
            else { output = null; }

            return output;
        }

        /// <summary>
        /// Single-row version of readTabDelimColumn. A null or empty row, a short row, an empty
        /// cell or an unparsable cell all give NaN. For "3\t4.25" and column 1 the result is 4.25f.
        /// </summary>
        public float readSingleColumnVal(string row, int column2Read)
        {
            float output;
            if (string.IsNullOrEmpty(row))
            {
                output = float.NaN;
            }
            else
            {
                string[] substrings = row.Split(tab);

                //convert text to single if row is rich enough,else output NaN
                if (substrings.Length > column2Read && !string.IsNullOrEmpty(substrings[column2Read]))
                {
                    try
                    {
                        output = Convert.ToSingle(substrings[column2Read], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        output = float.NaN;
                    }
                }
                else
                {
                    output = float.NaN;
                }
            }
            return output;
        }

        /// <summary>
        /// Unlike readTabDelimColumn_string, this returns string.Empty rather than null for a short
        /// row or an empty cell. The row must be non-null, since it is split directly.
        /// </summary>
        public string readSingleColumnVal_string(string row, int column2Read)
        {
            string output;

            string[] substrings = row.Split(tab);

            //replacing with value if row is rich enough,else writing an empty string
            if (substrings.Length > column2Read && !string.IsNullOrEmpty(substrings[column2Read]))
            {
                output = substrings[column2Read];
            }
            else
            {
                output = string.Empty;
            }

            return output;
        }

        /// <summary>
        /// Joins the items' ToString results with single tabs and no trailing tab, so {1, 2, 3}
        /// becomes "1\t2\t3". An empty array gives string.Empty.
        /// </summary>
        public static string toTabDelimRow<T>(T[] items)
        {
            if (items.Length != 0)
            {
                StringBuilder builder = new StringBuilder(items[0].ToString());
                for (int i = 1; i < items.Length; i++)
                {
                    builder.Append("\t" + items[i].ToString());
                }
                return builder.ToString();
            }
            else { return string.Empty; }
        }

        public static string[][] readTabDelimitedFile_string(string string2Split)
        {
            return readTabDelimitedFile_string(string2Split, false, false);
        }

        public static string[][] readTabDelimitedFile_string(string string2Split, bool removeBlankLines, bool removeCommentedLines)
        {

            // The row range ends at file.Length and the column end is int.MaxValue; the reader
            // clamps both to what the lines actually hold.
            string[] file = string2Split.ReadAllLines();
            return readTabDelimitedFile_string(file, new Pair_Range_int(0, file.Length), new Pair_Range_int(0, int.MaxValue), removeBlankLines, removeCommentedLines);
        }

        public int[][] readTabDelimitedFile(string[] file, out string[] rowHeaders)
        {
            // Column 0 of each line becomes the row header, and the numeric block starts at column
            // 1 so the header is not parsed as an int.
            rowHeaders = readTabDelimColumn_string(file, 0);
            return readTabDelimitedFile(file, new Pair_Range_int(0, file.Length), new Pair_Range_int(1, int.MaxValue));
        }

        public static int[][] readTabDelimitedFile(string[] file)
        {
            return readTabDelimitedFile(file, new Pair_Range_int(0, file.Length), new Pair_Range_int(0, int.MaxValue));
        }

        /// <summary>
        /// Parses rows From..To and, within each row, cells From..To (both ends inclusive) into
        /// ints. To is clamped to the last row and negative starts are raised to 0. Results are
        /// packed from index 0 in row order, so when From is above 0 the slots after the last
        /// parsed row stay null. A non-integer cell makes Int32.Parse throw, whereas the column
        /// readers give NaN.
        /// </summary>
        public static int[][] readTabDelimitedFile(string[] file, Pair_Range_int rowsFromTo, Pair_Range_int columnsFromTo)
        {
            string[] lineSplit;
            char[] tabSplit = new char[] { '\t' };
            int numRows = file.Length;

            if (rowsFromTo.To > numRows - 1) { rowsFromTo.To = (numRows - 1); }
            if (rowsFromTo.From < 0) { rowsFromTo.From = 0; }
            if (columnsFromTo.From < 0) { columnsFromTo.From = 0; }

            int[][] allVars = new int[numRows][];

            int allVars_line = 0;
            int allVars_col = 0;
            for (int i = rowsFromTo.From; i < rowsFromTo.To + 1; i++)
            {
                lineSplit = file[i].Split(tabSplit);
                // Rows can have different lengths, so each row gets its own column count. A row
                // with no cells in the requested range gives an empty array.
                int columnsEnd = Math.Min(columnsFromTo.To, lineSplit.Length - 1);
                int columnsStart = columnsFromTo.From;
                allVars[allVars_line] = new int[Math.Max(0, columnsEnd - columnsStart + 1)];
                // With columns 1..MaxValue and row "5\t7\t9", columnsEnd is 2 and the row becomes
                // {7, 9}.
                for (int j = columnsStart; j <= columnsEnd; j++)
                {
                    allVars[allVars_line][allVars_col] = Int32.Parse(lineSplit[j].ToString(),CultureInfo.InvariantCulture);
                    allVars_col++;
                }
                allVars_col = 0;
                allVars_line++;
            }

            return allVars;
        } // end of method


        /// <summary>
        /// String version of the block reader, with optional filtering afterwards. Here the column
        /// start is also clamped to the row's last cell. As a result, a row shorter than the
        /// requested start still gives one cell, its last one.
        /// </summary>
        public static string[][] readTabDelimitedFile_string(string[] file, Pair_Range_int rowsFromTo, Pair_Range_int columnsFromTo
                                                            , bool removeBlankLines, bool removeCommentedLines)
        {

            string[] lineSplit;
            char[] tabSplit = new char[] { '\t' };
            int numRows = file.Length;

            if (rowsFromTo.To > numRows - 1) { rowsFromTo.To = (numRows - 1); }
            if (rowsFromTo.From < 0) { rowsFromTo.From = 0; }
            if (columnsFromTo.From < 0) { columnsFromTo.From = 0; }

            string[][] allVars = new string[numRows][];

            int allVars_line = 0;
            int allVars_col = 0;
            for (int i = rowsFromTo.From; i < rowsFromTo.To + 1; i++)
            {
                lineSplit = file[i].Split(tabSplit);
                int columnsEnd = Math.Min(columnsFromTo.To, lineSplit.Length - 1);
                int columnsStart = Math.Min(columnsFromTo.From, lineSplit.Length - 1);
                allVars[allVars_line] = new string[columnsEnd - columnsStart + 1];
                for (int j = columnsStart; j <= columnsEnd; j++)
                {
                    allVars[allVars_line][allVars_col] = lineSplit[j].ToString();
                    allVars_col++;
                }
                allVars_col = 0;
                allVars_line++;
            }

            // Filtering walks only the allVars_line rows that were filled and tests each row's
            // first kept cell. A blank line splits into one empty cell, so its first cell has
            // length 0. When both flags are set, a row is kept only if it passes both tests.
            if (removeBlankLines | removeCommentedLines)
            {
                List<string[]> allVars_removedBlanks = new List<string[]>(allVars.Length);
                for (int i = 0; i < allVars_line; i++)
                {
                    bool addLine = true;
                    if (removeBlankLines) { addLine = allVars[i][0].Length > 0; }
                    if (removeCommentedLines) { addLine = addLine && !IsCommentedOut(allVars[i][0]); }
                    if (addLine) { allVars_removedBlanks.Add(allVars[i]); }
                }
                return allVars_removedBlanks.ToArray();
            }
            else
            {
                return allVars;
            }
        } // end of method

        /// <summary>
        /// True only when the text has at least two characters and starts with "//". A single "/"
        /// or leading spaces do not count.
        /// </summary>
        public static bool IsCommentedOut(string s) { return s.Length > 1 && s.Substring(0, 2) == "//"; }

    }
}
