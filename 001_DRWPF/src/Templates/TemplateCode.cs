/*
 * Reads template XML into a Template with DataContractSerializer and decides whether it is
 * acceptable. Checks run in order and stop at the first failure, which ORs
 * InvalidTemplateXMLSchema into the caller's flags and returns false. The out Template can
 * therefore be non-null even when the result is false.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Windows;
using System.Xml;
using ST.Web;

namespace DRWPF.Templates
{
    public static class TemplateCode
    {
        /// <summary>
        /// Accepts only when parsing succeeds, there are one to three pages, at least one page has
        /// MusicOnThisPage set, and no label default text exceeds 100 characters; null texts pass.
        /// </summary>
        public static bool CheckTemplateXMLLegal(string xml, ref TemplateSubmitMessage legalMessages, out Template generated)
        {
            if (!CheckXMLLegal(xml, out generated))
                {
                    legalMessages |= TemplateSubmitMessage.InvalidTemplateXMLSchema;
                    return false;
                }

            if (generated.Pages.Count < 1 || generated.Pages.Count > 3)
                {
                    legalMessages |= TemplateSubmitMessage.InvalidTemplateXMLSchema;
                    return false;
                }

            if (!generated.Pages.Any(a => a.Value.MusicOnThisPage))
                {
                    legalMessages |= TemplateSubmitMessage.InvalidTemplateXMLSchema;
                    return false;
                }

            if (generated.Pages.SelectMany(a => a.Value.LabelItems).Select(a => a.DefaultText).Any(a => a != null && a.Length > 100))
                {
                    legalMessages |= TemplateSubmitMessage.InvalidTemplateXMLSchema;
                    return false;
                }
            return true;
        }

        private static bool CheckXMLLegal(string xml, out Template generated)
        {
            try
                {
                    generated = GenerateTemplate(xml);
                }
            catch
                {
                    generated = null;
                    return false;
                }
            return true;
        }
        public static Template GenerateTemplate(string xml)
        {
            var sr = new System.IO.StringReader(xml);
            var xtr = XmlReader.Create(sr);
            var dcs = new DataContractSerializer(typeof(Template));
            return dcs.ReadObject(xtr) as Template;
        }
    }
}
