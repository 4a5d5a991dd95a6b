/*
 * A protobuf-serialised description of a file (name, id, last change and write protection), plus a
 * check for valid names.
 */
using System;
using System.IO;
using ProtoBuf;

namespace ST.Web
{
    [ProtoContract] public class FileDetails
    {
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public long ID { get; set; }
        [ProtoMember(3)] public DateTime LastModified { get; set; }
        [ProtoMember(4)] public bool WriteProtected { get; set; }
        /// <summary>
        /// In database mode a title is valid when it is not blank and has at most 35 characters. In
        /// filename mode it is valid when it contains none of the platform's invalid file-name
        /// characters, so an empty string passes there, while a null title throws.
        /// </summary>
        public static bool FileNameIsValid(string title, bool DbTrueFilenameFalse)
        {
            if (DbTrueFilenameFalse)
                return !(string.IsNullOrWhiteSpace(title) ||
                         title.Length > 35);
            else
                return title.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
