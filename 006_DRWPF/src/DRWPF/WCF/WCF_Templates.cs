/*
 * Protobuf-net contracts for template thumbnails: the base type carries the ID, title, tag IDs,
 * icon bytes and delete permission, and the full subtype, registered through ProtoInclude tag 1,
 * adds string pairs in Fields.
 */
using ProtoBuf;
using DRWPF.WCF;
using DRWPF.SydeRio;

namespace DRWPF.WCF
{
    [ProtoContract]
    [ProtoInclude(1, typeof(TemplateThumbnailFile_Full))]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class TemplateThumbnailFile //Base file when just publishing instead of saving
    {
        [ProtoMember(2)]
        public long TemplateID;
        [ProtoMember(3)]
        public string Title;
        [ProtoMember(4)]
        public long[] TagIDs;
        [ProtoMember(5)]
        public byte[] Icon;
        [ProtoMember(6)]
        public bool IsDeleteable;
    }

    [ProtoContract]
    // ReSharper disable once ClassNeverInstantiated.Global
    public class TemplateThumbnailFile_Full : TemplateThumbnailFile
    {
        [ProtoMember(1)]
        public TupleMutable<string, string>[] Fields;

        /// <summary>
        /// Replaces a null Fields with an empty array after deserializing, so callers can iterate
        /// it without a null check even when the message carried no fields.
        /// </summary>
        [ProtoAfterDeserialization]
        public void PostDeser()
        {
            if (Fields == null)
                Fields = new TupleMutable<string, string>[0];
        }
    }
}
