/*
 * Holds one parsed text line with its style: a heading level from one to five, or body text.
 */
using System.Windows;
using System.Windows.Controls;

namespace AppAndSiteShared.Messaging
{
	public class MessageText : IMessageComponent
	{
		public readonly Type style;
		public readonly string content;
		public MessageText(string content_, Type style_) { style = style_; content = content_; }

		#region Internal types
		public enum Type : int { H1 = 0, H2, H3, H4, H5, Body }
		#endregion
	}
}
