/*
 * Wraps an ApplicationMessage with an id, a show count and a number of days between repeat
 * showings, and converts whole lists of these to and from XML. Both directions validate every
 * contained message. SerialiseToXML throws before writing anything. DeserialiseXMLToList throws
 * after parsing, and TryDeserialiseXML turns that into a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AppAndSiteShared.Messaging
{
	public class ApplicationMessageInfo
	{
		[XmlElement(ElementName = "uid")] public Guid uid;
		[XmlElement(ElementName = "applicationMessage")] public ApplicationMessage msg;
		[XmlElement(ElementName = "shownotimes")] public short showNoTimes;
		[XmlElement(ElementName = "daysbetweenrepeatshows")] public short daysBetweenRepeatShows;

		public static string SerialiseToXML(List<ApplicationMessageInfo> items, bool DEBUG_skipValidation = false)
		{
			// A null list serialises as an empty one.
			items = items ?? new List<ApplicationMessageInfo>();

			for (int i = 0; i < items.Count; i++)
			{
				// A null entry gives null here, which is not true, so it fails like an invalid
				// message.
				if (items[i]?.msg.Validate() != true) throw new InvalidOperationException("Validation failed");
			}

			XmlSerializer writer = new XmlSerializer(typeof(List<ApplicationMessageInfo>));
			StringBuilder b = new StringBuilder();
			using (StringWriter w = new StringWriter(b))
			{
				writer.Serialize(w, items);
				w.Flush();
				return b.ToString();
			}
		}

		/// <summary>
		/// Serialises only this item and, unlike SerialiseToXML, does not validate its message.
		/// </summary>
		public string ToXML()
		{
			XmlSerializer writer = new XmlSerializer(typeof(ApplicationMessageInfo));
			StringBuilder b = new StringBuilder();
			using (StringWriter w = new StringWriter(b))
			{
				writer.Serialize(w, this);
				w.Flush();
				return b.ToString();
			}
		}

		public static bool TryDeserialiseXML(string xml, out string errorMessage, out List<ApplicationMessageInfo> msg)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(xml))
				{
					errorMessage = ("Message empty");
					msg = null;
					return false;
				}
				msg = DeserialiseXMLToList(xml);
				errorMessage = (null);
				return true;
			}
			catch (Exception e) when (e is InvalidOperationException || e is XmlException || e is InsufficientMemoryException || e is OutOfMemoryException)
			{
				// Only empty input gets an error text; other failures leave errorMessage null.
				msg = null;
				errorMessage = null;
				return false;
			}
		}


		public static List<ApplicationMessageInfo> DeserialiseXMLToList(string xml)
		{
			XmlSerializer serialiser = new XmlSerializer(typeof(List<ApplicationMessageInfo>));

			using (var r = new StringReader(xml))
			{
				object o = serialiser.Deserialize(r);
				if (o == null) throw new InvalidOperationException();
				var ret = (List<ApplicationMessageInfo>)o;
				// A null entry or msg fails validation.
				if (ret.Any(a => a?.msg?.Validate() != true)) throw new InvalidOperationException("Failed validation");
				return ret;
			}
		}
	}
}
