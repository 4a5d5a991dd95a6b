/*
 * Holds a file's name, ID, modification time and write-protection flag as a protobuf record, and
 * checks a title either as a database name or as a file name.
 */
using System;
using System.IO;

namespace DRWPF.WCF
{
    [ProtoBuf.ProtoContract]
    public class FileDetails
    {
        [ProtoBuf.ProtoMember(1)]
        public string Name { get; set; }
        [ProtoBuf.ProtoMember(2)]
        public long ID { get; set; }
        [ProtoBuf.ProtoMember(3)]
        public DateTime LastModified { get; set; }
        [ProtoBuf.ProtoMember(4)]
        public bool WriteProtected { get; set; }
        
        static public bool FileNameIsValid(string title, bool DbTrueFilenameFalse)
        {
            // A database title must be non-blank and at most 35 characters long.
            if (DbTrueFilenameFalse)
                return !((string.IsNullOrWhiteSpace(title)) || title.Length > 35);

            // A file name passes when it contains none of the platform's invalid file-name
            // characters.
            return title.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

    }
}
