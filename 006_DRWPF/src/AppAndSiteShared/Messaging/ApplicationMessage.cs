/*
 * Holds a message text and one to three buttons, serialised with XmlSerializer and checked by
 * Validate both on construction and after deserialisation. The text field is excluded from the XML
 * and travels through Ser_Text instead, which encodes line breaks as a literal backslash-n.
 * TryDeserialiseXML wraps DeserialiseXML and turns empty input, malformed XML and validation
 * failures into a false result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
namespace AppAndSiteShared.Messaging
{
	public class ApplicationMessage : IEquatable<ApplicationMessage>
	{
		[XmlIgnore] public string text;
		[XmlArray(ElementName = "buttons")] public ApplicationMessageButtonInformation[] buttons;

		[XmlElement(ElementName = "text")]
		public string Ser_Text
		{
			// With CR LF as the newline, the text a, CR LF, b is written as a, backslash, n, b.
			// The setter reverses this, so a typed backslash-n also reads back as a line break.
			get => text.Replace(Environment.NewLine, @"\n");
			set => text = value?.Replace(@"\n", Environment.NewLine);
		}

		public ApplicationMessage() { }
		/// <summary>
		/// Throws ArgumentException if Validate fails on the given values.
		/// </summary>
		public ApplicationMessage(string text_, ApplicationMessageButtonInformation[] buttons_, bool TESTING_DEBUG_SkipValidation = false)
		{
			text = text_;
			buttons = buttons_;
			if (!Validate()) throw new ArgumentException("Invalid data");
		}

		public bool Validate()
		{
			// Requires one to three buttons with distinct OnClick values and none flagged as
			// dangerous; returns false if buttons is null or contains a null entry.
			return (buttons != null) && buttons.All(a => a != null) && ((buttons.Length != 0) && (buttons.Length < 4))
				&& (buttons.Select(a => a.OnClick).Distinct().Count() == buttons.Length)
				&& (buttons.All(a => a?.ContainsDangerousLink != true));
		}

		public string ToXML()
		{
			XmlSerializer writer = new XmlSerializer(typeof(ApplicationMessage));
			StringBuilder b = new StringBuilder();
			using (StringWriter w = new StringWriter(b))
			{
				writer.Serialize(w, this);
				w.Flush();
				return b.ToString();
			}
		}

		public static bool TryDeserialiseXML(string xml, out string errorMessage, out ApplicationMessage msg)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(xml))
				{
					errorMessage = ("Message empty");
					msg = null;
					return false;
				}
				msg = DeserialiseXML(xml);
				errorMessage = (null);
				return true;
			}
			catch (Exception e) when (e is InvalidOperationException || e is XmlException || e is InsufficientMemoryException || e is OutOfMemoryException)
			{
				// Parse and validation failures are reported only by the false result, and
				// errorMessage stays null.
				msg = null;
				errorMessage = null;
				return false;
			}
		}

		public static ApplicationMessage DeserialiseXML(string xml)
		{
			XmlSerializer serialiser = new XmlSerializer(typeof(ApplicationMessage));

			using (var r = new StringReader(xml))
			{
				object o = serialiser.Deserialize(r);
				// Throws InvalidOperationException, the type TryDeserialiseXML catches, so there
				// invalid content becomes false instead of an exception.
				if (o == null) throw new InvalidOperationException();
				ApplicationMessage msg = (ApplicationMessage)o;
				if (!msg.Validate()) throw new InvalidOperationException("Validation failed");
				return msg;
			}
		}
		/// <summary>
		/// Equal messages share both text and button count, so they hash alike.
		/// </summary>
		public override int GetHashCode() => this.text.GetHashCode() ^ buttons.Length;

		public override bool Equals(object obj)
		{
			return obj is ApplicationMessage msg ? Equals(msg) : base.Equals(obj);
		}
		/// <summary>
		/// Buttons are compared pairwise in order, so the same buttons in a different order are not
		/// equal.
		/// </summary>
		public bool Equals(ApplicationMessage other)
		{
			bool b = this.text == other.text && this.buttons.Length == other.buttons.Length;
			if (b)
			{
				for (int i = 0; i < buttons.Length; i++)
				{
					if (!buttons[i].Equals(other.buttons[i])) return false;
				}
			}
			return b;
		}
	}
}
