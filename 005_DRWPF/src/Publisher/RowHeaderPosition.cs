/*
 * Lists the row header styles, byte-backed, with None as the zero default.
 */
namespace Publisher
{
	public enum RowHeaderPosition : byte
	{
		None = 0, Text_Normal = 1, Brace_Piano = 2, Text_Piano = 3, Brace_Normal = 4, Bracket = 5
	}
}
