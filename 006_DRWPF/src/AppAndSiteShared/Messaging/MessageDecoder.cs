/*
 * Parses a small Markdown-like format with one component per line. A line starting with ![] is an
 * image whose address lies between the first '(' and the last ')'. One to five leading '#'
 * characters make a heading of that level, and any other line is body text. Text fails on a
 * blacklisted substring or a '*' or '_' marker, and images fail if their host is outside the
 * accepted domain. The first failing line stops parsing and supplies the error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace AppAndSiteShared.Messaging
{
	public static class MessageDecoder
	{
		/// <summary>
		/// Matched as plain substrings of the lower-cased text, so a word that merely contains xml
		/// or www is rejected too.
		/// </summary>
		public static readonly IReadOnlyList<string> BlackListed = new string[] { "script", "&lt;", "xml", "<h", "<b", "</", "()", "http", "www", "mailto" };

		public static bool TryRead(string document, out IMessageComponent[] read, out string errorMsg)
		{
			// Splitting only on '\n' leaves a trailing '\r' on CRLF lines; the Trim in
			// TryReadBlock removes it. An empty line becomes empty body text.
			string[] split = document.Split(new char[] { '\n' });

			read = new IMessageComponent[split.Length];
			for (int i = 0; i < split.Length; i++)
			{
				// On failure, read still holds the array filled up to the failing line, so callers
				// must go by the return value.
				if (TryReadBlock(split[i], out IMessageComponent block, out errorMsg))
				{
					read[i] = block;
				}
				else return false;
			}
			errorMsg = null;
			return true;
		}

		private static bool TryReadBlock(string block, out IMessageComponent read, out string formattingErrorMessage)
		{
			try
			{
				block = block.Trim();

				if (block.StartsWith(@"![]"))
				{
					//Image
					int startIndexOfLink = block.IndexOf('(') + 1;
					// For ![](x), IndexOf('(') is 3, so the link starts at 4; LastIndexOf(')') is
					// 5, so the length is 1 and the link is x. A missing '(' makes the start 0.
					if (startIndexOfLink == 0) { read = null; formattingErrorMessage = "Image badly formatted. No '('"; return false; }
					int linkLen = block.LastIndexOf(')') - startIndexOfLink;
					// A missing ')' gives a negative length, so Substring throws and the catch
					// below reports Unknown.
					if (!Uri.TryCreate(block.Substring(startIndexOfLink, linkLen), UriKind.Absolute, out Uri URI)) { read = null; formattingErrorMessage = "Image badly formatted. Could not pass URI"; return false; }

					string host = URI.Host.ToLowerInvariant();
					// Only the pritezo.example host and its subdomains are accepted; a leading
					// dot stops hosts that merely end in the name.
					if (!host.EndsWith(".pritezo.example") && (host != "pritezo.example")) { read = null; formattingErrorMessage = "Image must be from pritezo.example or a subdomain"; return false; }

					formattingErrorMessage = null;
					read = new MessageImage(URI);
					return true;
				}
				else
				{
					//Text
					int stripStartAmount;
					MessageText.Type t;
					// Longer prefixes are tested first so that ### is not read as level one. A
					// space after the marks stays, so ## Title gives " Title".
					if (block.StartsWith(@"#####"))
					{
						stripStartAmount = 5;
						t = MessageText.Type.H5;
					}
					else if (block.StartsWith(@"####"))
					{
						stripStartAmount = 4;
						t = MessageText.Type.H4;
					}
					else if (block.StartsWith(@"###"))
					{
						stripStartAmount = 3;
						t = MessageText.Type.H3;
					}
					else if (block.StartsWith(@"##"))
					{
						stripStartAmount = 2;
						t = MessageText.Type.H2;
					}
					else if (block.StartsWith(@"#"))
					{
						stripStartAmount = 1;
						t = MessageText.Type.H1;
					}
					else
					{
						stripStartAmount = 0;
						t = MessageText.Type.Body;
					}
					string txt = block.Substring(stripStartAmount);
					string lowered = txt.ToLowerInvariant();
					if (BlackListed.Any(a => lowered.Contains(a))) { read = null; formattingErrorMessage = "Message contains blacklisted text. Aboid links, scripts, etc."; return false; }
					if (txt.Contains(@"*") || txt.Contains(@"_")) { formattingErrorMessage = "bold and italics are not implemented"; read = null; return false; } //Not implemented

					formattingErrorMessage = null;
					read = new MessageText(txt, t);
					return true;
				}
			}
			catch
			{
				// Any exception while parsing becomes a failed block with a generic message.
				formattingErrorMessage = "Unknown";

				read = null;
				return false;
			}
		}
	}

}
