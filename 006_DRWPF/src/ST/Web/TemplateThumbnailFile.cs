/*
 * Protocol Buffers contracts for a template's thumbnail data, with a subtype adding its field
 * pairs.
 */
using DRWPF.SydeRio;
using ProtoBuf;

namespace ST.Web;

[ProtoContract]
[ProtoInclude(1, typeof(TemplateThumbnailFile_Full))]
public class TemplateThumbnailFile
{
	[ProtoMember(2)]
	public long TemplateID;
	[ProtoMember(3)]
	public string? Title;
	[ProtoMember(4)]
	public long[]? TagIDs;
	[ProtoMember(5)]
	public byte[]? Icon;
	[ProtoMember(6)]
	public bool IsDeleteable;
}

[ProtoContract]
public class TemplateThumbnailFile_Full : TemplateThumbnailFile
{
	/// <summary>
	/// Member tags are numbered per type, so this 1 does not clash with the base's include tag.
	/// </summary>
	[ProtoMember(1)]
	public TupleMutable<string, string>[]? Fields;

	/// <summary>
	/// protobuf-net writes nothing for an empty array, so it comes back null; this turns that back
	/// into an empty array.
	/// </summary>
	[ProtoAfterDeserialization]
	public void PostDeser()
	{
		if (Fields == null)
			Fields = new TupleMutable<string, string>[0];
	}
}
