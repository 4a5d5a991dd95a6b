namespace AppAndSiteShared.Messaging
{
	/// <summary>
	/// One decoded block of a server message: a line of text or an image (MessageDecoder.TryRead).
	/// </summary>
	public interface IMessageComponent
	{
	}
}
