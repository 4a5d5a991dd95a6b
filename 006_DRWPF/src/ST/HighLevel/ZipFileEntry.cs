using ST;
using System;

namespace ST.HighLevel;

/// <summary>
/// Zip sizes and offsets are held as uint, so an entry or archive over 4 GiB cannot be represented.
/// </summary>
public struct ZipFileEntry {
    public ZipStorer.Compression Method;        // Compression method
    public string FilenameInZip;                // Filename in zip
    public uint FileSize;                // Stored file's size *****this is just the file contents size (32 bit limitation)
    public uint CompressedSize;        // compressed file size
    public uint HeaderOffset;        // Offset of header information inside Zip storage
    public uint FileOffset;                // Offset of file inside Zip storage
    public uint HeaderSize;                // Size of header information
    public uint Crc32;                // 32-bit CRC for this file
    public DateTime ModifyTime;        // Modification time of file
    public string Comment;                // Comment for file
    /// <summary>
    /// When true the name and comment are stored as UTF-8 rather than the default code page.
    /// </summary>
    public bool EncodeUTF8;                // Encoding for this file

    public override string ToString()
    {
        return this.FilenameInZip;
    }
}
