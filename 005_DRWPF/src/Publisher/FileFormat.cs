/*
 * Lists the publish output formats, each stored as a single byte value.
 */
namespace Publisher
{
	public enum FileFormat : byte
	{
		PDF = 0, PNGZip = 1, XPS = 2
	}
}
