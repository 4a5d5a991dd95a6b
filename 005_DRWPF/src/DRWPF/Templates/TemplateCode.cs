/*
 * Parses template XML with DataContractSerializer and checks that the parsed template meets the
 * submission limits. It also renders previews and icons of the template through PreviewGenerator.
 * The rendering entry points hand their work to GenMethods.ExecuteInSTA at normal thread priority
 * and return whatever it returns, creating a fresh PreviewGenerator for each call.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using DRWPF.SydeRio;
using ST.Web;
using System.IO;
using System.Threading;
using DRWPF.ControlLibrary;

namespace DRWPF.Templates
{
    public static class TemplateCode
    {
        public static bool CheckTemplateXMLLegal(string xml, ref TemplateSubmitMessage legalMessages, out Template generated)
        {
            // Because of short-circuiting, a failed parse stops the checks before generated, which
            // is then null, is dereferenced. Otherwise the template must have one to three pages,
            // at least one page with music, and no label default text longer than 100 characters.
            if (!CheckXMLLegal(xml, out generated) || generated.Pages.Count < 1 || generated.Pages.Count > 3
                || !generated.Pages.Any(a => a.Value.MusicOnThisPage) || generated.Pages.SelectMany(a => a.Value.LabelItems).Select(a => a.DefaultText).Any(a => a != null && a.Length > 100))
            {
                // The flag is ORed in, so flags already set by other checks are kept.
                legalMessages |= TemplateSubmitMessage.TemplateCode;
                return false;
            }

            return true;
        }

        private static bool CheckXMLLegal(string xml, out Template generated)
        {
            try
            {
                // Any exception thrown while parsing is reported as a failed check rather than
                // passed on.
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
            DataContractSerializer dcs = new DataContractSerializer(typeof(Template));

            XmlReader reader = XmlReader.Create(new StringReader(xml));

            // ReadObject's result is cast with as, so a non-Template result gives null instead of
            // an exception.
            return dcs.ReadObject(reader) as Template;
        }
        
        /// <summary>
        /// This function MUST NOT BE CALLED FROM THE UI THREAD. Doing so will cause a hard hang!
        /// </summary>
        public static byte[][] GeneratePreview(string xml, Action<double> progCallback)
        {
            return GenMethods.ExecuteInSTA<byte[][]>(() => GeneratePreview_Sub(xml, progCallback), ThreadPriority.Normal);
        }

        private static byte[][] GeneratePreview_Sub(string xml, Action<double> progCallback)
        {
            var generator = new Publisher.GeneratePreview.PreviewGenerator();
            return generator.GeneratePreview(xml, progCallback);
        }

        /// <summary>
        /// This function MUST NOT BE CALLED FROM THE UI THREAD. Doing so will cause a hard hang!
        /// </summary>
        public static byte[] GenerateIcon(string xml, bool iconSized, Action<double> updateProg = null)
        {
            return GenMethods.ExecuteInSTA<byte[]>(() => GenerateIcon_Sub(xml, iconSized, updateProg), ThreadPriority.Normal);
        }

        private static byte[] GenerateIcon_Sub(string xml, bool iconSized, Action<double> updateProg)
        {
            var generator = new Publisher.GeneratePreview.PreviewGenerator();
            return generator.GenerateIcon(xml, iconSized, updateProg);
        }
    }






}
