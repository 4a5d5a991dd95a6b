using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Text.RegularExpressions;


namespace AppAndSiteShared.Messaging
{
    /// <summary>
    /// The information used when drawing a button on a App-or-web-site message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If you add to this, remember to do these steps:
    /// </para>
    /// <para>
    /// 1. Fix the constructors
    /// </para>
    /// <para>
    /// Actually this class shouldn't even be public, but I can't make it private because of the
    /// serializer lib. o_O
    /// </para>
    /// </remarks>
    public class ApplicationMessageButtonInformation : IEquatable<ApplicationMessageButtonInformation>, IXmlSerializable
    {


        private const string XMLName_Link = "Link";
        private const string XMLName_OnClick = "OnClick";
        private const string XMLName_Text = "Text";

        /// <summary>
        /// Must be set in the constructor. It is auto-localised
        /// </summary>
        public string text;// no { get; private set; } // because of the death skeleton in the serialiser... :/

        public System.Uri Link => _link;
        private System.Uri _link;

        public ButtonAction OnClick
        {
            get { return _onClick; }
            private set
            {
                // The bool?ism keeps the Resharper wrath away
                if (true == (this._link == null != !(value == ButtonAction.Link)))
                {
                    //Silly resharper
                    throw new System.ArgumentException(
                        string.Format("{0} must be provided only-and-always if {1} is a link", this.Link, this.OnClick));
                }
                this._onClick = value;
            }
        }
        private ButtonAction _onClick;

        public bool ContainsDangerousLink
        {
            get
            {
                // No link, as with CloseMessage, is never dangerous.
                if (this._link == null)
                    return false;
                // Any scheme other than https counts as dangerous, whatever the host.
                if (this._link.Scheme != "https")
                    return true; // Only https is whitelisted by us, alles else is badsauce

                string usethisonecauseitsalwayslowercase = this._link.ToString().ToLowerInvariant();
                // The trailing "/" keeps a longer account name from passing the prefix test.
                // Anything else on twitter.com, a query string included, falls through to the host
                // check.
                if (usethisonecauseitsalwayslowercase == "https://twitter.com/exampleaccount"
                    || usethisonecauseitsalwayslowercase.StartsWith("https://twitter.com/exampleaccount/"))
                    return false; // Yup Twitter is whitelisted for our advertising purposes

                // The pattern is unanchored, so the position and length test below has to do the
                // anchoring.
                Regex regex = new Regex(@"([a-zA-Z0-9\-_]+\.)*appvendor\.example\b");// Okay. Our domain and subdomains. I guess. Otherwise this could explode in a Regex hack
                Match match = regex.Match(this._link.Host);
                // The match must cover the whole host. "evilappvendor.example" matches only from
                // index 4, and "appvendor.example.other.com" matches 17 of its characters, so both
                // stay dangerous.
                bool wholeMatch = (match.Success && match.Index == 0 && match.Length == this._link.Host.Length);
                if (wholeMatch)
                    return false;

                return true; // This is a bad link.
            }
        }

        public ApplicationMessageButtonInformation() { } // Serializer wants this

        public ApplicationMessageButtonInformation(
            ButtonAction doOnClick, 
            string buttonText,
            System.Uri link_ = null)
        {
            this.text = buttonText;
            // Must come before OnClick is set, because the setter checks _link.
            this._link = link_;
            this.OnClick = doOnClick; // Thank heavens this checks the params for validity.
        }



        /// <summary>
        /// A list of atomic actions programmed on the client.
        /// </summary>
        public enum ButtonAction
        {
            /// <summary>
            /// 0 is no member, so an instance built by the parameterless constructor holds an
            /// action that matches none of these.
            /// </summary>
            CloseMessage = 1,
            //--Min allowed is 1
            ClosePritezo = 2,

            Link = 3,
            ConnectServer = 4,
            // Other spellings of members above; each takes that member's value.
            WebLink = Link
        }



        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            reader.MoveToContent();

            {
                string rawLink;
                // Read before OnClick so that the setter's link check sees it. A value that is not
                // an absolute URI makes new Uri throw.
                if ((rawLink = reader.GetAttribute(XMLName_Link)) != null)
                {
                    this._link = new Uri(rawLink);
                }
            }
            {
                string onCLick = reader.GetAttribute(XMLName_OnClick);
                ButtonAction buttonAction ;
                // A missing attribute gives null, which fails to parse and raises XmlException.
                // Numeric text such as "3" also parses.
                bool parseready = Enum.TryParse(onCLick, out buttonAction);
                if (!parseready)
                {
                    throw new XmlException($"Field: {nameof(XMLName_OnClick)}");
                }
                this.OnClick = buttonAction;
            }
            {
                this.text = reader.GetAttribute(XMLName_Text);
            }
            // Moves the reader past this element, as IXmlSerializable requires of ReadXml.
            reader.Skip();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Link is written only when present, so reading the XML back leaves _link null again.
            if (Link != null)
            {
                writer.WriteAttributeString(XMLName_Link, Link?.ToString());
            }
            writer.WriteAttributeString(XMLName_OnClick, this.OnClick.ToString());
            writer.WriteAttributeString(XMLName_Text, this.text);
        }

        public override int GetHashCode() => this.text.GetHashCode() ^ this.OnClick.GetHashCode();
        public override bool Equals(object obj) => obj is ApplicationMessageButtonInformation && Equals(obj as ApplicationMessageButtonInformation);
        /// <summary>
        /// Uri's == compares by value, not by reference.
        /// </summary>
        public bool Equals(ApplicationMessageButtonInformation other) => other != null &&
            (this.text == other.text) &&
            (this._onClick == other._onClick) &&
            (this._link == other._link);
    }
}
