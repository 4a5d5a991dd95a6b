/*
 * Holds the absolute image address from one parsed message line.
 */
using System;

namespace AppAndSiteShared.Messaging
{
	public class MessageImage : IMessageComponent
	{
		public readonly Uri link;
		public MessageImage(Uri link_) { link = link_; }
	}
}
