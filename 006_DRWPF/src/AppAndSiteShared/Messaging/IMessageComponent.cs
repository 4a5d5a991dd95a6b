namespace AppAndSiteShared.Messaging
{
    /// <summary>
    /// One decoded block of a server message (text or image); MessageDecoder returns them in
    /// order.
    /// </summary>
    public interface IMessageComponent
    {
    }
}
